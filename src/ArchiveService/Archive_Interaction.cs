/*
 * An interaction as the worker uses it: its record id, date and extension id place, log and flag
 * it, and on a GetMediaLinks answer mediaLinks lists the files to download.
 */
using System;
using System.Collections.Generic;

namespace ClientService.ArchiveService
{
    public class Archive_Interaction
    {
        public long recordId { get; set; }
        public DateTime interactionDate { get; set; }
        public string MetaDataFilename { get; set; }
        public string recordingNumber { get; set; }
        public string extensionId { get; set; }
        public string fromNumber { get; set; }
        public string toNumber { get; set; }
        public string direction { get; set; }
        public int duration { get; set; }
        public string redirectedFrom { get; set; }
        public string redirectedTo { get; set; }
        public string messageText { get; set; }
        public List<string> mediaLinks { get; set; }
    }
}
