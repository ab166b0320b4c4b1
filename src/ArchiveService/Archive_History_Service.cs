using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ClientService.Models;

namespace ClientService.ArchiveService
{
    public static class Archive_History_Service
    {
        public static ILogger ArchiveActionLogs;

        //lock object so concurrent writes and reads of the history files don't happen
        private static object HistoryFileLockObject = new object();

        public enum ArchiveHistoryCode
        {
            jobRunUpdated,
            jobRunStarted,
            jobRunCompleted,
            jobRunCancelled,
            jobRunFailed,
            interactionArchived,
            interactionFailed
        }

        /// <summary>
        /// Append one history item as a json line to history/username.json in the program folder
        /// </summary>
        public static void LogHistoryItem(string username, int jobDefinitionId, long runId, List<Archive_History.Archive_History_File> files, object details, ArchiveHistoryCode code, long recordId, short mediaType)
        {
            Archive_History item = new Archive_History
            {
                D = DateTime.UtcNow.ToString("o"),
                I = jobDefinitionId,
                C = (int)code,
                X = recordId,
                R = runId,
                T = mediaType,
                O = details,
                F = files
            };

            try
            {
                lock (HistoryFileLockObject)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(GetPathToHistory(username)));
                    File.AppendAllText(GetPathToHistory(username), JsonConvert.SerializeObject(item) + Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"Archive_History_Service.LogHistoryItem() Error: Could not write to {GetPathToHistory(username)}.\n{e.Message}");
            }

            if (ArchiveActionLogs != null)
                ArchiveActionLogs.LogInformation($"User {username}, Job Definition {jobDefinitionId}: {code}" + (recordId > 0 ? $", Record {recordId}" : string.Empty));
        }

        /// <summary>
        /// Return the job level history items (changes, run starts and ends) of a job definition, newest first
        /// </summary>
        public static string GetHistorySummaryJson(HttpResponse response, string username, int jobDefinitionId)
        {
            response.ContentType = "application/json";

            return JsonConvert.SerializeObject(ReadHistory(username)
                .Where(x => x.I == jobDefinitionId && x.X == 0)
                .Reverse());
        }

        /// <summary>
        /// Return one page of the history items of a job definition's run, oldest first
        /// </summary>
        public static string GetHistoryDetailJson(HttpResponse response, string username, int jobDefinitionId, long runId, int page)
        {
            response.ContentType = "application/json";

            return JsonConvert.SerializeObject(GetPage(ReadHistory(username)
                .Where(x => x.I == jobDefinitionId && x.R == runId), page));
        }

        /// <summary>
        /// Return one page of the user's job runs, each as its latest job level history item, newest first
        /// </summary>
        public static string GetJobRunsJson(HttpResponse response, string username, int page)
        {
            response.ContentType = "application/json";

            return JsonConvert.SerializeObject(GetPage(ReadHistory(username)
                .Where(x => x.R > 0 && x.X == 0)
                .GroupBy(x => x.R)
                .Select(x => x.Last())
                .Reverse(), page));
        }

        private static IEnumerable<Archive_History> GetPage(IEnumerable<Archive_History> items, int page)
        {
            int maxRows = StaticGlobal.Bag.ArchiveConfig.MaxRows;
            return items.Skip((page - 1) * maxRows).Take(maxRows);
        }

        /// <summary>
        /// Read all history items of a user, oldest first
        /// </summary>
        private static List<Archive_History> ReadHistory(string username)
        {
            lock (HistoryFileLockObject)
            {
                string pathToHistory = GetPathToHistory(username);
                if (!File.Exists(pathToHistory))
                    return new List<Archive_History>();

                return File.ReadAllLines(pathToHistory)
                    .Where(x => x.Length > 0)
                    .Select(x => JsonConvert.DeserializeObject<Archive_History>(x))
                    .ToList();
            }
        }

        private static string GetPathToHistory(string username)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "history", Archive_TimedWorker.ConvertToSafeFileName(username.ToLower()) + ".json");
        }
    }
}
