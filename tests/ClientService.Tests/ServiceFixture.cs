/*
 * Starts one archive server and one client service inside the test process, then lets every test
 * in the "Service" collection share them. The constructor first clears the saved config and
 * history. It then writes the server's interaction data, launches both programs on background
 * threads and blocks until each answers HTTP. The helper methods wrap JSON calls to the client
 * service, and WaitFor is the polling loop the tests use to wait for background work.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ClientService.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClientService.Tests
{
    /// <summary>
    /// Starts the service as Program.Main does, on its own thread, and the archive server stand-in
    /// on a free loopback port with the data file the tests write.
    /// </summary>
    public class ServiceFixture
    {
        /// <summary>
        /// This is the only key in the server's key list, so any other key is refused.
        /// </summary>
        public const string ApiKey = "test-api-key";
        public readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        public readonly string ServerUrl;

        public ServiceFixture()
        {
            // Removing the saved config and history makes the service start from defaults, so
            // assertions on history line counts and ids start from a known state.
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "config.json");
            if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "history"))
                Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "history", true);

            // Binding to port 0 makes the OS pick a free port, which is read back and released so
            // the server can listen on it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ServerUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            string dataPath = Path.Combine(Path.GetTempPath(), $"archive-data-{Guid.NewGuid():N}.json");
            File.WriteAllText(dataPath, ServerData());
            // Loads the server assembly and calls its entry point with the URL and data file.
            // Background threads do not keep the test process alive after the tests finish.
            new Thread(() => Assembly.Load("ArchiveServer").EntryPoint.Invoke(null, new object[] { new[] { "--urls", ServerUrl, "--data", dataPath } })) { IsBackground = true }.Start();

            new Thread(() => Program.Main(new string[0])) { IsBackground = true }.Start();
            // Polls for up to 10 seconds (100 × 100 ms) until Program.Main has loaded a config
            // with the service URL.
            for (int i = 0; i < 100 && string.IsNullOrEmpty(StaticGlobal.Bag?.ArchiveConfig?.ClientWebServicePath); i++)
                Thread.Sleep(100);
            Client.BaseAddress = new Uri(StaticGlobal.Bag.ArchiveConfig.ClientWebServicePath);
            // Both hosts must answer successfully before any test runs.
            WaitFor(() => TryGet(Client, "archive/newid") && TryGet(new HttpClient(), ServerUrl + "dev/productinfo"), 20);
        }

        // two calls and a message on 2026-12-01, and 500 screen recordings on 2026-11-01
        private static string ServerData()
        {
            JArray interactions = JArray.FromObject(new object[]
            {
                new { MediaType = 1, recordId = 1001, interactionDate = "2026-12-01T10:15:00Z", recordingNumber = "R1", extensionId = "201", direction = "inbound", duration = 60, Files = new[] { new { Name = "call-1001.wav", Content = "call audio 1001" } } },
                new { MediaType = 1, recordId = 1002, interactionDate = "2026-12-01T11:00:00Z", recordingNumber = "R2", extensionId = "202", direction = "outbound", duration = 90, Files = new[] { new { Name = "call-1002.wav", Content = "call audio 1002" } } },
                new { MediaType = 4, recordId = 4001, interactionDate = "2026-12-01T12:00:00Z", recordingNumber = "M1", extensionId = "201", messageText = "hello", Files = new[] { new { Name = "message-4001.txt", Content = "hello" } } }
            });
            // The screen recordings are one minute apart, so the 500th falls at 08:19 on the same
            // day.
            for (int i = 0; i < 500; i++)
                interactions.Add(JObject.FromObject(new { MediaType = 3, recordId = 3000 + i, interactionDate = new DateTime(2026, 11, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(i), Files = new[] { new { Name = $"screen-{i}.mp4", Content = "screen recording" } } }));

            return JsonConvert.SerializeObject(new { Version = "1.0", IsBusy = false, ApiKeys = new[] { ApiKey }, Interactions = interactions });
        }

        private static bool TryGet(HttpClient client, string url)
        {
            // Any failure, including a refused connection while a host is still starting, counts
            // as not ready.
            try { return client.GetAsync(url).Result.IsSuccessStatusCode; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The condition is checked before any sleep, so an already-true condition returns at once.
        /// After the deadline passes, the next false result fails the test with "timed out".
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(200);
            }
        }

        public async Task<JToken> Get(string path)
        {
            // GetStringAsync throws on a non-success status, so an error fails the calling test.
            return JToken.Parse(await Client.GetStringAsync(path));
        }

        public async Task<JObject> Post(string path, object body)
        {
            HttpResponseMessage response = await Client.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            // The body is parsed whatever the status code, so callers can read the returned config
            // or status.
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Points the service at the stand-in with the user's settings
        /// </summary>
        public Task<JObject> PostSettings(string username, string rootFolderPath, string apiKey = ApiKey)
        {
            return Post($"archive/settings/{username}", new
            {
                ServerWebServicePath = ServerUrl,
                MaxRows = 1000,
                Settings = new[] { new { Username = username, RootFolderPath = rootFolderPath, APIKey = apiKey, InstanceName = "tests", JobDefinitions = new object[0] } }
            });
        }

        public Task<JObject> PostJobDefinition(string username, object jobDefinition)
        {
            // The id in the URL is read back from the anonymous definition by converting it to
            // JSON.
            return Post($"archive/jobdefinition/{username}/{JObject.FromObject(jobDefinition)["Id"]}", new
            {
                Settings = new[] { new { Username = username, APIKey = ApiKey, JobDefinitions = new[] { jobDefinition } } }
            });
        }
    }

    /// <summary>
    /// Binds the "Service" collection name to ServiceFixture, so xUnit creates a single instance
    /// for every test class marked with that collection.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
