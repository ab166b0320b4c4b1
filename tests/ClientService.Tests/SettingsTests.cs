/*
 * Tests the settings endpoints and the config persistence behind them, using the shared service
 * fixture. The tests read the defaults and status info, save settings and check how the key is
 * stored on disk, and change a job definition while watching its history. A further test checks
 * the disk-space helper, and the last confirms that new-id allocation follows the highest existing
 * definition id.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClientService.ArchiveService;
using ClientService.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ClientService.Tests
{
    [Collection("Service")]
    public class SettingsTests
    {
        private readonly ServiceFixture _service;

        public SettingsTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task SettingsAreReadWithStatusInfoAndDefaults()
        {
            JToken config = await _service.Get("archive/settings/alice");

            Assert.Equal(200, (int)config["Status"]["StatusCode"]);
            Assert.Equal(Environment.MachineName, (string)config["Info"]["ClientId"]);
            // The defaults are kept as a settings entry with an empty username, and its first job
            // definition has id 0.
            JToken defaults = config["ArchiveConfig"]["Settings"].Single(x => (string)x["Username"] == "");
            Assert.Equal(0, (int)defaults["JobDefinitions"][0]["Id"]);

            // concurrent requests each get their own status
            JToken[] configs = await Task.WhenAll(Enumerable.Range(0, 4).Select(x => _service.Get("archive/settings/alice")));
            // Four parallel reads must each report 200, which shows one request's status does not
            // leak into another's.
            Assert.All(configs, x => Assert.Equal(200, (int)x["Status"]["StatusCode"]));
        }

        [Fact]
        public void RemainingDiskSizeIsThatOfTheVolumeHoldingThePath()
        {
            // The trailing backslash is the form the service gives root folder paths, and the
            // helper must still resolve the volume holding the path.
            Assert.Equal(new DriveInfo("/dev/shm").AvailableFreeSpace, Archive_Media_Service.GetRemainingDiskSize("/dev/shm/archive\\"));
        }

        [Fact]
        public async Task SettingsAreSavedWithTheKeyEncryptedOnDiskAndDecryptedOnReload()
        {
            JObject config = await _service.PostSettings("Bob", "/tmp/bob-archive");

            Assert.True((bool)config["Status"]["CanConnectToServer"]);
            JToken bob = config["ArchiveConfig"]["Settings"].Single(x => (string)x["Username"] == "Bob");
            // Saving appends a trailing backslash to the root folder path.
            Assert.Equal("/tmp/bob-archive\\", (string)bob["RootFolderPath"]);
            Assert.Equal("tests", (string)bob["InstanceName"]);
            Assert.True((bool)bob["CanAuthenticateToServer"]);
            // The key must not appear in plain text in the config file, yet reading the file back
            // returns it decrypted.
            Assert.DoesNotContain(ServiceFixture.ApiKey, File.ReadAllText(Archive_Settings_Service.GetPathToConfig()));
            Assert.Equal(ServiceFixture.ApiKey, Archive_Settings_Service.GetConfigFromFile().ArchiveConfig.Settings.Single(x => x.Username == "Bob").APIKey);
        }

        [Fact]
        public async Task JobDefinitionIsAddedThenChangedAndKeptInTheHistory()
        {
            await _service.PostSettings("carol", "/tmp/carol-archive");

            await _service.PostJobDefinition("carol", new { Id = 5, Name = "first", Enabled = false });
            // HasChanges makes the second post replace the stored definition, and the flag is
            // cleared in the response.
            JObject config = await _service.PostJobDefinition("carol", new { Id = 5, Name = "second", Enabled = false, HasChanges = true });

            JToken definition = config["ArchiveConfig"]["Settings"].Single(x => (string)x["Username"] == "carol")["JobDefinitions"].Single();
            Assert.Equal("second", (string)definition["Name"]);
            Assert.False((bool)definition["HasChanges"]);
            JToken history = await _service.Get("archive/history/CAROL/5");
            // The username is matched case-insensitively. History comes back newest first, with
            // one jobRunUpdated entry holding the definition as posted each time.
            Assert.Equal(new[] { "second", "first" }, history.Select(x => (string)x["O"]["JobDefinition"]["Name"]));
            Assert.All(history, x => Assert.Equal((int)Archive_History_Service.ArchiveHistoryCode.jobRunUpdated, (int)x["C"]));
            // The history file is named by the lower-case username and holds one line per entry.
            Assert.Equal(2, File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "history/carol.json").Length);

            int newId = (int)await _service.Get("archive/newid");
            // The new id is one more than the highest id across all users' definitions.
            Assert.Equal(StaticGlobal.Bag.ArchiveConfig.Settings.SelectMany(x => x.JobDefinitions).Max(x => x.Id) + 1, newId);
        }
    }
}
