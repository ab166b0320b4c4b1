/*
 * Holds the archive configuration; Startup passes ClientWebServicePath to UseUrls as the address
 * the web host listens on.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ClientService.ArchiveService
{
    public class Archive_Config
    {
        public string ClientWebServicePath { get; set; }
        public string ServerWebServicePath { get; set; }
        public int MaxRows { get; set; }
        public List<Archive_Settings> Settings { get; set; }
    }
}
