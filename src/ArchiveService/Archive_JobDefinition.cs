/*
 * Settings of one archive job of a user: which media to fetch, from which dates and subscribers,
 * how to lay out folders, which server flags to set, and when to run. CheckJobDefinitions and
 * IsDue read the enable and schedule fields, RunJob and ArchiveInteraction read the rest, and
 * RunJob sets RunNow, HasArchives, HasErrors and Completed after each run.
 */
using System;
using System.Collections.Generic;

namespace ClientService.ArchiveService
{
    public class Archive_JobDefinition
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public bool Visible { get; set; }
        public bool Completed { get; set; }
        public bool HasArchives { get; set; }
        public bool HasErrors { get; set; }
        public bool HasChanges { get; set; }

        public bool GetCallAudioRecordings { get; set; }
        public bool GetCallVideoRecordings { get; set; }
        public bool GetMessageRecordings { get; set; }
        public bool GetScreenRecordings { get; set; }
        public bool GetAudioMiningIndexes { get; set; }
        public bool GetTranscriptions { get; set; }
        public bool GetArchived { get; set; }
        /// <summary>
        /// These two pick what ArchiveInteraction saves; with both off nothing is saved and each
        /// interaction still counts as archived.
        /// </summary>
        public bool GetInteractionMeta { get; set; }
        public bool GetInteractionMedia { get; set; }

        public List<string> SubscriberIds { get; set; }
        /// <summary>
        /// Used only when UseDateRange is false: the run covers MaxDays days back from now, in UTC.
        /// </summary>
        public int MaxDays { get; set; }

        public bool UseDateRange { get; set; }
        public DateTime FilterStartDateTime { get; set; }
        public DateTime FilterEndDateTime { get; set; }

        public bool OrganizeByDate { get; set; }
        public bool OrganizeBySubscriber { get; set; }

        public bool DecryptRecordings { get; set; }
        public bool SetArchivedFlag { get; set; }
        public bool SetToDeleteFlag { get; set; }

        public bool Repeat { get; set; }
        public bool RunNow { get; set; }

        /// <summary>
        /// IsDue reads these by index, so they need at least 12, 4, 7 and 24 items.
        /// </summary>
        public List<bool> Months { get; set; }
        public List<bool> Weeks { get; set; }
        public List<bool> Days { get; set; }
        public List<bool> Hours { get; set; }
        public int Minute { get; set; }

        public int RunOnceDay { get; set; }
        public int RunOnceHour { get; set; }
        public int RunOnceMinute { get; set; }

        public DateTime LastChanged_DateTime { get; set; }

        public bool CanSaveMedia { get; set; }
        public long ClientCacheFolderDiskSpaceRemaining { get; set; }
    }
}
