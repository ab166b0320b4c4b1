/*
 * Checks history paging and the job run list for one user: it logs two runs, shrinks the shared
 * MaxRows to 2 and reads the results through the service fixture. With five items in run 100, page
 * 1 holds the start item and record 1 and page 3 only the end item, while the run list gives run
 * 200 then run 100, each with its last job level code.
 */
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
    public class HistoryTests
    {
        private readonly ServiceFixture _service;

        public HistoryTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task RunDetailsArePagedAndJobRunsListTheirLatestItem()
        {
            Archive_History_Service.LogHistoryItem("dave", 7, 100, null, null, Code.jobRunStarted, 0, 0);
            for (long recordId = 1; recordId <= 3; recordId++)
                Archive_History_Service.LogHistoryItem("dave", 7, 100, null, null, Code.interactionArchived, recordId, 1);
            Archive_History_Service.LogHistoryItem("dave", 7, 100, null, null, Code.jobRunCompleted, 0, 0);
            Archive_History_Service.LogHistoryItem("dave", 8, 200, null, null, Code.jobRunStarted, 0, 0);
            Archive_History_Service.LogHistoryItem("dave", 8, 200, null, null, Code.jobRunCancelled, 0, 0);

            int maxRows = StaticGlobal.Bag.ArchiveConfig.MaxRows;
            // Set to 2 and restored in finally, since StaticGlobal and the fixture are shared by
            // every test of the Service collection.
            StaticGlobal.Bag.ArchiveConfig.MaxRows = 2;
            try
            {
                JToken page1 = await _service.Get("archive/history/dave/7/100/1");
                JToken page3 = await _service.Get("archive/history/dave/7/100/3");
                Assert.Equal(new long[] { 0, 1 }, page1.Select(x => (long)x["X"]));
                Assert.Equal((int)Code.jobRunCompleted, (int)page3.Single()["C"]);

                // The capitalised name reads the same file, as GetPathToHistory lowercases the
                // user name; both runs fit on page 1, so page 2 is empty.
                JToken runs = await _service.Get("archive/jobruns/Dave/1");
                Assert.Equal(new[] { (200L, (int)Code.jobRunCancelled), (100L, (int)Code.jobRunCompleted) }, runs.Select(x => ((long)x["R"], (int)x["C"])));
                Assert.Empty(await _service.Get("archive/jobruns/dave/2"));
                // A user with no history file reads as an empty list.
                Assert.Empty(await _service.Get("archive/history/nobody/7"));
            }
            finally
            {
                StaticGlobal.Bag.ArchiveConfig.MaxRows = maxRows;
            }
        }
    }
}
