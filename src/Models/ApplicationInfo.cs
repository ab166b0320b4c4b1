/*
 * Plain data holder for the client's version, id, user, time zone and whether it runs on Windows.
 */
using System;

namespace ClientService.Models
{
    public class ApplicationInfo
    {
        public string Version { get; set; }
        public string ClientId { get; set; }
        public string ClientUser { get; set; }
        public string TimeZone { get; set; }
        public bool IsWindows { get; set; }
    }
}
