/*
 * Integration tests that drive archive runs end to end through the shared service and check the
 * scheduling rules directly. Each run test first posts a user's settings and a job definition over
 * HTTP. It then calls the timed worker's check itself while polling the user's history for a
 * terminal entry. Outcomes are checked in four places: the archive folder on disk, the saved
 * config file, the history endpoints and the archive server's own listing. The final test calls
 * IsDue with fixed clock values, so it needs no running service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClientService.ArchiveService;
using ClientService.Models;
using Newtonsoft.Json.Linq;
using Xunit;
using Code = ClientService.ArchiveService.Archive_History_Service.ArchiveHistoryCode;

namespace ClientService.Tests
{
    [Collection("Service")]
    public class SchedulerTests
    {
        private readonly ServiceFixture _service;

        public SchedulerTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Builds the body for a one-off job that starts at once and archives only interactions
        /// inside the given date range. The three flags choose calls, messages and screen
        /// recordings, and the other options organise output by date and set the archived flag on
        /// the server.
        /// </summary>
        private static object RunOnceDefinition(int id, string start, string end, bool calls, bool messages, bool screens)
        {
            return new
            {
                Id = id, Name = "run once", Enabled = true, RunNow = true, Repeat = false,
                UseDateRange = true, FilterStartDateTime = start, FilterEndDateTime = end,
                GetCallAudioRecordings = calls, GetMessageRecordings = messages, GetScreenRecordings = screens,
                OrganizeByDate = true, GetInteractionMedia = true, GetInteractionMeta = true, SetArchivedFlag = true
            };
        }

        /// <summary>
        /// Each poll runs the worker's definition check and then reads the job's history. This
        /// keeps the loop going until a completed, cancelled or failed entry appears, or WaitFor
        /// fails the test after 60 seconds.
        /// </summary>
        private async Task<JToken> WaitForRunEnd(string username, int id)
        {
            JToken ended = null;
            ServiceFixture.WaitFor(() =>
            {
                Archive_TimedWorker.CheckJobDefinitions();
                // Blocks on .Result because WaitFor takes a synchronous condition.
                ended = _service.Get($"archive/history/{username}/{id}").Result
                    .FirstOrDefault(x => (int)x["C"] == (int)Code.jobRunCompleted || (int)x["C"] == (int)Code.jobRunCancelled || (int)x["C"] == (int)Code.jobRunFailed);
                return ended != null;
            }, 60);
            return ended;
        }

        [Fact]
        public async Task RunArchivesMediaAndMetadataAndMarksThemOnTheServer()
        {
            // A fresh folder per run keeps the exact file list below free of files left by earlier
            // runs.
            string root = Path.Combine(Path.GetTempPath(), "archive-" + Guid.NewGuid().ToString("N"));
            await _service.PostSettings("erin", root);
            // Calls and messages are requested and screens are not, so only the two calls and the
            // one message of the first day fall in range.
            await _service.PostJobDefinition("erin", RunOnceDefinition(11, "2026-12-01T00:00:00Z", "2026-12-02T00:00:00Z", true, true, false));

            JToken ended = await WaitForRunEnd("erin", 11);

            Assert.Equal((int)Code.jobRunCompleted, (int)ended["C"]);
            // 3 is those two calls plus the one message.
            Assert.Equal(3, (int)ended["O"]["Archived"]);
            // With OrganizeByDate, files go into a subfolder named after the interaction date
            // under the root.
            string folder = Path.Combine(root, "2026-12-01");
            // Media files keep their server names, and each interaction also gets a metadata file
            // named by type, date, time, record id and media type. Ordinal sorting matches the
            // order of the expected array.
            Assert.Equal(new[] { "call-1001.wav", "call-1002.wav", "call-20261201-101500-1001-1.json", "call-20261201-110000-1002-1.json", "message-20261201-120000-4001-4.json", "message-4001.txt" },
                Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            JObject meta = JObject.Parse(File.ReadAllText(Path.Combine(folder, "message-20261201-120000-4001-4.json")));
            Assert.Equal("hello", (string)meta["messageText"]);
            Assert.Equal(Path.Combine(folder, "message-4001.txt"), (string)meta["filePath"]);

            JToken saved = JObject.Parse(File.ReadAllText(Archive_Settings_Service.GetPathToConfig()))["ArchiveConfig"]["Settings"]
                .Single(x => (string)x["Username"] == "erin")["JobDefinitions"].Single();
            // A finished run-once definition is saved as completed with archives, with RunNow
            // cleared and no errors.
            Assert.True((bool)saved["Completed"] && (bool)saved["HasArchives"] && !(bool)saved["RunNow"] && !(bool)saved["HasErrors"]);

            JToken runs = await _service.Get("archive/jobruns/erin/1");
            JToken details = await _service.Get($"archive/history/erin/11/{(long)runs.Single()["R"]}/1");
            // The run's first detail page lists the three record ids in archive order, between two
            // entries whose X is 0.
            Assert.Equal(new long[] { 0, 1001, 1002, 4001, 0 }, details.Select(x => (long)x["X"]));

            string authToken = Archive_Media_Service.GetAuthToken(ServiceFixture.ApiKey, out bool canAuthenticate);
            // Once the run has set their archived flag, the server returns none of that day's
            // interactions.
            Assert.Empty(Archive_Media_Service.GetInteractions(1, authToken, new DateTime(2026, 12, 1), new DateTime(2026, 12, 2), 10, out bool hasErrors, null));
        }

        [Fact]
        public async Task CancelDisablesARunningJobAndRestartEnablesItAgain()
        {
            await _service.PostSettings("frank", Path.Combine(Path.GetTempPath(), "archive-" + Guid.NewGuid().ToString("N")));
            await _service.PostJobDefinition("frank", RunOnceDefinition(12, "2026-11-01T00:00:00Z", "2026-11-02T00:00:00Z", false, false, true));

            // Waits until the user has a running job whose history already holds more than two
            // entries, so the cancel lands mid-run.
            ServiceFixture.WaitFor(() =>
            {
                Archive_TimedWorker.CheckJobDefinitions();
                Archive_Job job = StaticGlobal.ArchiveJobs.FirstOrDefault(x => x.Username == "frank" && x.IsRunning);
                return job != null && _service.Get($"archive/history/frank/12/{job.RunId}/1").Result.Count() > 2;
            }, 60);
            // The cancel endpoint answers "1" on success.
            Assert.Equal("1", await _service.Client.GetStringAsync("job/cancel/frank/12"));

            JToken ended = await WaitForRunEnd("frank", 12);
            Assert.Equal((int)Code.jobRunCancelled, (int)ended["C"]);
            // The lower bound shows work was done before the cancel, and the upper bound below 500
            // shows the cancel stopped the run before it archived all 500 screen recordings.
            Assert.InRange((int)ended["O"]["Archived"], 2, 499);
            Archive_JobDefinition definition = Archive_Settings_Service.GetJobDefinition("frank", 12);
            // A cancelled job is left disabled and marked completed, so the scheduler does not
            // pick it up again.
            Assert.False(definition.Enabled);
            Assert.True(definition.Completed);

            Assert.Equal("1", await _service.Client.GetStringAsync("job/restart/frank/12"));
            definition = Archive_Settings_Service.GetJobDefinition("frank", 12);
            Assert.True(definition.Enabled);
            Assert.False(definition.Completed);
        }

        [Fact]
        public async Task RunWithARefusedKeyFailsAndSetsHasErrors()
        {
            // The key is not in the server's key list, so the saved settings report that
            // authentication is impossible.
            JObject config = await _service.PostSettings("hank", Path.GetTempPath(), "refused-key");
            Assert.False((bool)config["ArchiveConfig"]["Settings"].Single(x => (string)x["Username"] == "hank")["CanAuthenticateToServer"]);
            // The definition is added straight to the in-memory settings, and the worker check in
            // WaitForRunEnd then starts it.
            StaticGlobal.Bag.ArchiveConfig.Settings.Single(x => x.Username == "hank").JobDefinitions.Add(new Archive_JobDefinition { Id = 13, Enabled = true, RunNow = true, GetCallAudioRecordings = true });

            JToken ended = await WaitForRunEnd("hank", 13);

            Assert.Equal((int)Code.jobRunFailed, (int)ended["C"]);
            // A failed run leaves HasErrors set on the stored definition.
            Assert.True(Archive_Settings_Service.GetJobDefinition("hank", 13).HasErrors);
        }

        [Fact]
        public void DueRules()
        {
            List<bool> all(int count) => Enumerable.Repeat(true, count).ToList();
            // Enables every month, week, day and hour, so only Minute and the previous job decide
            // the result.
            Archive_JobDefinition repeat = new Archive_JobDefinition { Repeat = true, Months = all(12), Weeks = all(4), Days = all(7), Hours = all(24), Minute = 20 };
            DateTime monday = new DateTime(2026, 12, 14, 10, 30, 0); // the second week of December

            // At 10:30 the run is due with no previous job, but at 10:19 it is not, because that
            // is before minute 20.
            Assert.True(Archive_TimedWorker.IsDue(repeat, null, monday));
            Assert.False(Archive_TimedWorker.IsDue(repeat, null, monday.AddMinutes(-11)));
            // A job that started 5 minutes earlier blocks a new run, while one that started 35
            // minutes earlier does not.
            Assert.False(Archive_TimedWorker.IsDue(repeat, new Archive_Job { StartTime = monday.AddMinutes(-5) }, monday));
            Assert.True(Archive_TimedWorker.IsDue(repeat, new Archive_Job { StartTime = monday.AddMinutes(-35) }, monday));
            // December, the second week, Monday, 10 o'clock: each flag alone stops it
            foreach ((List<bool> flags, int index) in new[] { (repeat.Months, 11), (repeat.Weeks, 1), (repeat.Days, 1), (repeat.Hours, 10) })
            {
                // Indices are zero-based: 11 is December, 1 the second week, 1 Monday and 10 the
                // tenth hour. Clearing any one flag makes the run not due, and the next line
                // restores it.
                flags[index] = false;
                Assert.False(Archive_TimedWorker.IsDue(repeat, null, monday));
                flags[index] = true;
            }
            // RunNow makes a repeating job due even when every hour flag is false.
            Assert.True(Archive_TimedWorker.IsDue(new Archive_JobDefinition { Repeat = true, RunNow = true, Hours = new List<bool>(new bool[24]) }, null, monday));

            Archive_JobDefinition once = new Archive_JobDefinition { Repeat = false, RunOnceDay = 1, RunOnceHour = 10, RunOnceMinute = 30 };
            // Day 1 matches the Monday, so the run is due exactly at 10:30. It is not due a minute
            // earlier, on the next day, or an hour later.
            Assert.True(Archive_TimedWorker.IsDue(once, null, monday));
            Assert.False(Archive_TimedWorker.IsDue(once, null, monday.AddMinutes(-1)));
            Assert.False(Archive_TimedWorker.IsDue(once, null, monday.AddDays(1)));
            Assert.False(Archive_TimedWorker.IsDue(once, null, monday.AddHours(1)));
        }
    }
}
