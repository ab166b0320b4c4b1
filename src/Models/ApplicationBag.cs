/*
 * Groups the status, client info and archive configuration that StaticGlobal.Bag exposes to the
 * whole process.
 */
using ClientService.ArchiveService;

namespace ClientService.Models
{
    public class ApplicationBag
    {
        public ApplicationStatus Status { get; set; }
        public ApplicationInfo Info { get; set; }
        public Archive_Config ArchiveConfig { get; set; }
    }
}
