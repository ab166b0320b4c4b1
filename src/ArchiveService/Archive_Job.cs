/*
 * One run of a user's job definition: CheckJobDefinitions creates it running, RunJob clears
 * IsRunning at the end, and RunJob stops archiving once IsCancelled is set.
 */
using System;

namespace ClientService.ArchiveService
{
    public class Archive_Job
    {
        public string Username { get; set; }
        public Archive_Settings Settings { get; set; }
        public Archive_JobDefinition JobDefinition { get; set; }
        public long RunId { get; set; }
        public DateTime StartTime { get; set; }
        public bool IsRunning { get; set; }
        public bool IsCancelled { get; set; }
    }
}
