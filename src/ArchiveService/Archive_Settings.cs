/*
 * Plain settings object grouping a root folder, server credentials with an authentication flag, an
 * instance name and archive job definitions.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ClientService.ArchiveService
{
    public class Archive_Settings
    {
        public string RootFolderPath { get; set; }
        public string Username { get; set; }
        public string APIKey { get; set; }
        public bool CanAuthenticateToServer { get; set; }

        public string InstanceName { get; set; }

        /// <summary>
        /// Null until assigned, since nothing here creates an empty list.
        /// </summary>
        public List<Archive_JobDefinition> JobDefinitions { get; set; }

    }
}
