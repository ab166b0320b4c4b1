/*
 * Holds a single version string.
 */
namespace ClientService.ArchiveService
{
    public class Archive_WebServiceProductInfo
    {
        public string Version { get; set; }
    }
}
