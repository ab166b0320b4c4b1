/*
 * Runs archive jobs on a schedule: a timer calls CheckJobDefinitions, which uses IsDue to pick
 * each enabled, not completed job definition of each user that has no running job, and starts
 * RunJob for it on its own background thread unless the server is busy. RunJob gets an auth token,
 * fetches the interactions of every enabled media type in the date window and hands each to
 * ArchiveInteraction, which downloads media, writes metadata, sets server flags and logs one
 * history item. At the end RunJob updates the stored definition, logs an end item and saves
 * settings under ThreadsCompletedHandlerLockObject. StaticGlobal.ArchiveJobs holds the latest job
 * per user and definition, and its IsRunning and StartTime decide what the next check may start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using ClientService.Models;

namespace ClientService.ArchiveService
{
    public class Archive_TimedWorker
    {
        //lock object so a finishing job and a user's cancel or restart don't change job definitions at the same time
        public static object ThreadsCompletedHandlerLockObject = new object();

        //one http client shared by the downloads of all runs
        private static HttpClient DownloadHttpClient = new HttpClient();

        /// <summary>
        /// Kept in a static field so the timer stays referenced; a System.Threading.Timer with no
        /// reference left can be collected and stop firing.
        /// </summary>
        private static Timer CheckTimer;

        //1 while a check is running, so checks don't overlap
        private static int IsChecking = 0;

        /// <summary>
        /// Start the timer that checks for due job definitions: first 5 seconds after start, then every 30 seconds
        /// </summary>
        public void Initialize()
        {
            // Made only when null, so jobs already listed are kept.
            if (StaticGlobal.ArchiveJobs == null)
                StaticGlobal.ArchiveJobs = new List<Archive_Job>();

            // The callback runs on a thread pool thread, and a new one starts every 30 seconds
            // even while the last is still going, which IsChecking guards against.
            CheckTimer = new Timer(x => CheckJobDefinitions(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Start a job on its own thread for every enabled job definition that is due, unless the server is busy
        /// </summary>
        internal static void CheckJobDefinitions()
        {
            // Exchange stores 1 and returns the old value; an old value of 1 means another
            // callback is mid-check, so this one leaves at once.
            if (Interlocked.Exchange(ref IsChecking, 1) == 1)
                return;

            try
            {
                // One local time for the whole check: every definition is judged against it and
                // each new job's StartTime is set to it, which IsDue later compares by date and
                // hour.
                DateTime now = DateTime.Now;
                List<Archive_Job> dueJobs = new List<Archive_Job>();

                // Skips settings with no user name or no job definitions, looping over copies made
                // by ToList.
                foreach (Archive_Settings settings in StaticGlobal.Bag.ArchiveConfig.Settings.ToList()
                    .Where(x => !string.IsNullOrEmpty(x.Username) && x.JobDefinitions != null))
                {
                    // Only definitions with a positive id that are enabled and not completed are
                    // considered; a non-repeating definition is set completed after its run and so
                    // drops out here.
                    foreach (Archive_JobDefinition jobDefinition in settings.JobDefinitions.ToList()
                        .Where(x => x.Id > 0 && x.Enabled && !x.Completed))
                    {
                        // The newest job for this user and definition, if any.
                        Archive_Job lastJob = StaticGlobal.ArchiveJobs
                            .LastOrDefault(x => x.Username == settings.Username && x.JobDefinition.Id == jobDefinition.Id);

                        // A definition whose last job is still running is not queued again, even
                        // with RunNow set.
                        if ((lastJob == null || !lastJob.IsRunning) && IsDue(jobDefinition, lastJob, now))
                        {
                            dueJobs.Add(new Archive_Job
                            {
                                Username = settings.Username,
                                Settings = settings,
                                JobDefinition = jobDefinition,
                                StartTime = now,
                                IsRunning = true
                            });
                        }
                    }
                }

                // When nothing is due or the server reports busy, no job starts and nothing is
                // recorded, so the same definitions are judged again at the next check.
                if (dueJobs.Count == 0 || Archive_Media_Service.GetBusyStatus())
                    return;

                foreach (Archive_Job job in dueJobs)
                {
                    // Run ids are UTC ticks and so positive, which GetJobRunsJson relies on by
                    // listing only items with R above 0, grouped by R.
                    job.RunId = DateTime.UtcNow.Ticks;

                    //replace the list rather than changing it, since it is enumerated while jobs end
                    List<Archive_Job> jobs = StaticGlobal.ArchiveJobs
                        .Where(x => !(x.Username == job.Username && x.JobDefinition.Id == job.JobDefinition.Id))
                        .ToList();
                    jobs.Add(job);
                    // The filter drops the previous job of this user and definition, so the list
                    // keeps one job per pair and the lookup above finds this run next time.
                    StaticGlobal.ArchiveJobs = jobs;

                    Logger.LogInformation($"Job Definition '{job.JobDefinition.Name}' ({job.JobDefinition.Id}) of User {job.Username} started with run id {job.RunId}.");
                    // A background thread does not keep the process alive at shutdown; each
                    // iteration captures its own job, so each thread runs the job it was started
                    // for.
                    new Thread(() => RunJob(job)) { IsBackground = true, Name = $"Job {job.JobDefinition.Id}" }.Start();
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"Archive_TimedWorker.CheckJobDefinitions() error: {e.Message}");
            }
            finally
            {
                // Reset in finally, so an exception or the early return above still lets the next
                // timer tick check.
                IsChecking = 0;
            }
        }

        /// <summary>
        /// Whether a job definition is due at the local time now, given the last job started for it
        /// </summary>
        internal static bool IsDue(Archive_JobDefinition jobDefinition, Archive_Job lastJob, DateTime now)
        {
            // RunNow wins over any schedule; RunJob clears it at the end of the run, and the
            // IsRunning check in CheckJobDefinitions keeps it from starting twice meanwhile.
            if (jobDefinition.RunNow)
                return true;

            if (jobDefinition.Repeat)
            {
                // Weeks maps day 1 to 7 to 0, 8 to 14 to 1, and 22 to 31 all to 3; Days uses
                // DayOfWeek with Sunday as 0. The last test allows one start per clock hour: with
                // Minute 15, a job started at 10:15 makes later checks in the 10 o'clock hour
                // false, and 11:15 is due again.
                return jobDefinition.Months[now.Month - 1]
                    && jobDefinition.Weeks[Math.Min((now.Day - 1) / 7, 3)]
                    && jobDefinition.Days[(int)now.DayOfWeek]
                    && jobDefinition.Hours[now.Hour]
                    && now.Minute >= jobDefinition.Minute
                    && (lastJob == null || lastJob.StartTime.Date != now.Date || lastJob.StartTime.Hour != now.Hour);
            }

            // A run-once definition is due in its hour of its weekday (Sunday 0) from
            // RunOnceMinute on; RunJob then sets it completed, so CheckJobDefinitions skips it
            // after that.
            return (int)now.DayOfWeek == jobDefinition.RunOnceDay
                && now.Hour == jobDefinition.RunOnceHour
                && now.Minute >= jobDefinition.RunOnceMinute;
        }

        /// <summary>
        /// Archive the interactions of the job's definition, then save the definition's state and the run's history
        /// </summary>
        private static void RunJob(Archive_Job job)
        {
            Archive_JobDefinition jobDefinition = job.JobDefinition;
            // Stays jobRunCompleted unless no token is had, an exception is thrown or the job is
            // cancelled.
            Archive_History_Service.ArchiveHistoryCode code = Archive_History_Service.ArchiveHistoryCode.jobRunCompleted;
            string message = null;
            int archived = 0;
            int failed = 0;

            try
            {
                // A job level item (record id 0) holding the definition as it stood at start;
                // history summaries and job run lists read only such items.
                Archive_History_Service.LogHistoryItem(job.Username, jobDefinition.Id, job.RunId, null, new { JobDefinition = jobDefinition }, Archive_History_Service.ArchiveHistoryCode.jobRunStarted, 0, 0);

                // With no token the run ends here; the out flag picks which message is logged, and
                // the finally block still logs the end item and saves settings.
                string authToken = Archive_Media_Service.GetAuthToken(job.Settings.APIKey, out bool canAuthenticateToServer);
                if (string.IsNullOrEmpty(authToken))
                {
                    code = Archive_History_Service.ArchiveHistoryCode.jobRunFailed;
                    message = canAuthenticateToServer ? "No auth token could be had from the server." : "The server did not accept the API key.";
                    return;
                }

                // Without a date range the window is the last MaxDays days up to now in UTC, e.g.
                // MaxDays 30 gives now minus 30 days to now; with it, the filter dates are passed
                // as set.
                DateTime utcStartDateTime = jobDefinition.UseDateRange ? jobDefinition.FilterStartDateTime : DateTime.UtcNow.AddDays(-jobDefinition.MaxDays);
                DateTime utcEndDateTime = jobDefinition.UseDateRange ? jobDefinition.FilterEndDateTime : DateTime.UtcNow;

                // Pairs each media type id with the Get flag that turns it on; only ids whose flag
                // is true are fetched, each with its own GetInteractions call.
                Dictionary<short, bool> mediaTypes = new Dictionary<short, bool>
                {
                    { 1, jobDefinition.GetCallAudioRecordings },
                    { 2, jobDefinition.GetAudioMiningIndexes },
                    { 3, jobDefinition.GetScreenRecordings },
                    { 4, jobDefinition.GetMessageRecordings },
                    { 5, jobDefinition.GetCallVideoRecordings },
                    { 6, jobDefinition.GetTranscriptions }
                };

                foreach (short mediaType in mediaTypes.Where(x => x.Value).Select(x => x.Key))
                {
                    // MaxRows caps the interactions fetched per media type in a run and also sets
                    // the page size of the history lists.
                    List<Archive_Interaction> interactions = Archive_Media_Service.GetInteractions(mediaType, authToken, utcStartDateTime, utcEndDateTime, StaticGlobal.Bag.ArchiveConfig.MaxRows, out bool hasErrors, jobDefinition.SubscriberIds, jobDefinition.GetArchived);
                    // A failed query counts as one failure, whatever number of interactions it may
                    // have missed.
                    if (hasErrors)
                        failed++;

                    foreach (Archive_Interaction interaction in interactions)
                    {
                        // Cancellation is seen between interactions; break ends only this media
                        // type's loop, so each remaining type is still queried but archives
                        // nothing.
                        if (job.IsCancelled)
                            break;

                        if (ArchiveInteraction(job, authToken, interaction, mediaType))
                            archived++;
                        else
                            failed++;
                    }
                }

                // Reached only when nothing was thrown; a run that throws ends as failed even if
                // it was cancelled.
                if (job.IsCancelled)
                    code = Archive_History_Service.ArchiveHistoryCode.jobRunCancelled;
            }
            catch (Exception e)
            {
                code = Archive_History_Service.ArchiveHistoryCode.jobRunFailed;
                message = e.Message;
                Logger.LogError($"Archive_TimedWorker.RunJob() error: {e.Message}");
            }
            finally
            {
                lock (ThreadsCompletedHandlerLockObject)
                {
                    //a post may have replaced the job definition while the job ran
                    Archive_JobDefinition savedJobDefinition = Archive_Settings_Service.GetJobDefinition(job.Username, jobDefinition.Id) ?? jobDefinition;
                    // Cleared so a manual run does not start again at the next check.
                    savedJobDefinition.RunNow = false;
                    // HasArchives and HasErrors only turn true here; a later clean run leaves an
                    // earlier true as it is.
                    savedJobDefinition.HasArchives = savedJobDefinition.HasArchives || archived > 0;
                    savedJobDefinition.HasErrors = savedJobDefinition.HasErrors || failed > 0 || code == Archive_History_Service.ArchiveHistoryCode.jobRunFailed;
                    // A non-repeating definition is marked completed after any ending, failed or
                    // cancelled included, so it is not picked again.
                    if (!savedJobDefinition.Repeat)
                        SetJobDefinitionCompletedState(job.Username, jobDefinition.Id, true);

                    // This end item is job level, so it is the last such item of the run id and is
                    // what GetJobRunsJson shows for the run.
                    Archive_History_Service.LogHistoryItem(job.Username, jobDefinition.Id, job.RunId, null, new { Archived = archived, Failed = failed, Message = message }, code, 0, 0);
                    Archive_Settings_Service.SaveSettings();
                    // Cleared last, after history and settings are written, so the next check can
                    // queue the definition again only after that.
                    job.IsRunning = false;
                }
            }
        }

        /// <summary>
        /// Save one interaction's media and metadata into its folder, flag it on the server when all was saved, and log it
        /// </summary>
        private static bool ArchiveInteraction(Archive_Job job, string authToken, Archive_Interaction interaction, short mediaType)
        {
            Archive_JobDefinition jobDefinition = job.JobDefinition;
            List<Archive_History.Archive_History_File> files = new List<Archive_History.Archive_History_File>();

            // Builds the root, then an optional extension id folder, then an optional date folder,
            // each ending in a separator; e.g. root C:/Archive on Windows with both options and
            // extension 101 gives C:\Archive\101\ followed by the date as yyyy-MM-dd and a
            // separator.
            string folder = ConvertToSafeFolderPath(job.Settings.RootFolderPath);
            if (!folder.EndsWith(Path.DirectorySeparatorChar))
                folder += Path.DirectorySeparatorChar;
            if (jobDefinition.OrganizeBySubscriber)
                folder += ConvertToSafeFileName(interaction.extensionId ?? string.Empty) + Path.DirectorySeparatorChar;
            if (jobDefinition.OrganizeByDate)
                folder += ConvertToSafeFileName(interaction.interactionDate.ToString("yyyy-MM-dd")) + Path.DirectorySeparatorChar;

            string mediaFileName = string.Empty;
            long mediaContentLength = 0;
            if (jobDefinition.GetInteractionMedia)
            {
                // A null answer or null link list adds one failed entry, so the interaction cannot
                // count as archived; an empty link list adds no entry.
                Archive_Interaction mediaLinks = Archive_Media_Service.GetMediaLinks(authToken, interaction.recordId, mediaType);
                if (mediaLinks == null || mediaLinks.mediaLinks == null)
                    files.Add(new Archive_History.Archive_History_File { C = 0 });
                else
                {
                    foreach (string mediaLink in mediaLinks.mediaLinks)
                    {
                        // Every link is tried; a failed download adds an entry with whatever file
                        // name the result gives and C 0, and the loop goes on.
                        Archive_Media_DownloadResult result = Archive_Media_Service.DownloadFile(mediaLink, folder, DownloadHttpClient);
                        if (result == null || result.HasError)
                        {
                            files.Add(new Archive_History.Archive_History_File { P = result?.FileName, C = 0 });
                            continue;
                        }

                        files.Add(new Archive_History.Archive_History_File { P = Path.GetFileName(result.LocalFilePath), C = 1 });
                        // Only the first saved file's name and length are passed on to the
                        // metadata file.
                        if (mediaFileName.Length == 0)
                        {
                            mediaFileName = Path.GetFileName(result.LocalFilePath);
                            mediaContentLength = result.ContentLength;
                        }
                    }
                }
            }

            if (jobDefinition.GetInteractionMeta)
            {
                // Seeded with one blank entry that SaveInteractionDetailsAsJsonFile can fill or
                // replace through the ref argument; its first item goes into files.
                List<Archive_History.Archive_History_File> metaFiles = new List<Archive_History.Archive_History_File> { new Archive_History.Archive_History_File() };
                Archive_Media_Service.SaveInteractionDetailsAsJsonFile(new Archive_Interaction_Media { Interaction = interaction, MediaTypeId = mediaType }, folder, mediaFileName, mediaType, mediaContentLength, ref metaFiles);
                files.Add(metaFiles[0]);
            }

            // True only when every entry has C 1; with both GetInteractionMedia and
            // GetInteractionMeta off, files is empty, All gives true and the interaction counts as
            // archived.
            bool isArchived = files.All(x => x.C == 1);
            if (isArchived)
            {
                // Server flags are set only after every file was saved; a null InstanceName is
                // sent as an empty label.
                if (jobDefinition.SetArchivedFlag)
                    Archive_Media_Service.SetInteractionIsArchivedFlag(authToken, interaction.recordId, mediaType, job.Settings.InstanceName ?? string.Empty);
                if (jobDefinition.SetToDeleteFlag)
                    Archive_Media_Service.SetInteractionToDeleteFlag(authToken, interaction.recordId, mediaType);
            }

            // One item per interaction, carrying its record id, so it appears in the run's detail
            // pages but not in summaries or job run lists.
            Archive_History_Service.LogHistoryItem(job.Username, jobDefinition.Id, job.RunId, files, null, isArchived ? Archive_History_Service.ArchiveHistoryCode.interactionArchived : Archive_History_Service.ArchiveHistoryCode.interactionFailed, interaction.recordId, mediaType);
            return isArchived;
        }

        /// <summary>
        /// Changes only the in-memory definition and saves nothing; an unknown user or id is
        /// ignored.
        /// </summary>
        internal static void SetJobDefinitionIsEnabledState(string username, int jobDefinitionId, bool enabled)
        {
            Archive_JobDefinition jobDefinition = Archive_Settings_Service.GetJobDefinition(username, jobDefinitionId);
            if (jobDefinition != null)
                jobDefinition.Enabled = enabled;
        }

        /// <summary>
        /// Same lookup as above; RunJob saves settings right after calling this.
        /// </summary>
        internal static void SetJobDefinitionCompletedState(string username, int jobDefinitionId, bool completed)
        {
            Archive_JobDefinition jobDefinition = Archive_Settings_Service.GetJobDefinition(username, jobDefinitionId);
            if (jobDefinition != null)
                jobDefinition.Completed = completed;
        }

        /// <summary>
        /// Turn every '\' and '/' of a path into this platform's directory separator
        /// </summary>
        internal static string ConvertToSafeFolderPath(string path)
        {
            // Only separators change: a\b/c becomes a/b/c on Linux and a\b\c on Windows.
            return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Turn every character that a file name cannot hold, '\' and '/' included, into '_'
        /// </summary>
        internal static string ConvertToSafeFileName(string fileName)
        {
            // Both separators are added because on Linux the invalid list holds only '/' and the
            // null char; e.g. a\b:c becomes a_b:c on Linux, where ':' is allowed, and a_b_c on
            // Windows.
            foreach (char invalidChar in Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/' }))
                fileName = fileName.Replace(invalidChar, '_');

            return fileName;
        }
    }
}
