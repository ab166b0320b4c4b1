/*
 * Process-wide static holders for the application bag and the list of archive jobs.
 */
using System.Collections.Generic;

namespace ClientService.Models
{
    public static class StaticGlobal
    {
        public static ApplicationBag Bag { get; set; }
        public static List<ArchiveService.Archive_Job> ArchiveJobs { get; set; }
    }
}
