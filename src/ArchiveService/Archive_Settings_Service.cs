using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using ClientService.Models;
using System;

namespace ClientService.ArchiveService
{
    /// <summary>
    /// Static service that owns StaticGlobal.Bag and its copy in config.json. Every read or write
    /// of the file is meant to run inside SettingsFileLockObject, and API keys are plaintext in
    /// memory but encrypted on disk.
    /// </summary>
    public static class Archive_Settings_Service
    {
        #region Private Properties

        //lock object so concurrent read writes of config.json don't happen
        private static object SettingsFileLockObject = new object();

        //private key for directory cryptography
        private static byte[] _rgbIV = System.Text.Encoding.UTF8.GetBytes("IV_HERE!");

        //private key for directory cryptography
        private static byte[] _rgbKey = System.Text.Encoding.UTF8.GetBytes("KEY_HERE");

        #endregion

        #region Initialize Settings

        /// <summary>
        /// Initialize the application settings used by Archive Services
        /// </summary>
        public static void Initialize()
        {
            //set static application info
            StaticGlobal.Bag = new ApplicationBag
            {
                Info = GetApplicationInfo()
            };

            //load saved config, if one exists
            ApplicationBag bag = GetConfigFromFile();
            // Initialize works in this order: application info, then saved file, then defaults,
            // then client path, then the default id-0 job. A loaded bag gets fresh Info, so the
            // version and user come from this run rather than from the file.
            if (bag != null)
            {
                //save config settings, update client version
                StaticGlobal.Bag = bag;
                // GetConfigFromFile rethrows read and parse errors, so a corrupt config.json makes
                // Initialize throw instead of falling back to defaults.
                StaticGlobal.Bag.Info = GetApplicationInfo();
            }

            //if from new config or from file, config is missing, then define config with defaults
            if (StaticGlobal.Bag.ArchiveConfig == null)
            {
                StaticGlobal.Bag.ArchiveConfig = new Archive_Config
                {
                    ClientWebServicePath = string.Empty,
                    ServerWebServicePath = string.Empty,
                    MaxRows = 1000,
                    Settings = null
                };
            }

            //get the first available port number
            StaticGlobal.Bag.ArchiveConfig.ClientWebServicePath = Archive_Settings_Service.GetFirstAvailableClientServiceWebPath();

            //if list of settings objects is missing, initialize archive settings config 
            if (StaticGlobal.Bag.ArchiveConfig.Settings == null || StaticGlobal.Bag.ArchiveConfig.Settings.Count == 0)
            {
                // A loaded list that exists but is empty stays empty, so no default blank-user
                // entry and no id-0 job are created for it.
                if (StaticGlobal.Bag.ArchiveConfig.Settings == null) //paranoia
                {
                    // initialize settings
                    StaticGlobal.Bag.ArchiveConfig.Settings = new List<Archive_Settings>
                        {
                            new Archive_Settings
                            {
                                Username = string.Empty,
                                RootFolderPath = string.Empty,
                                APIKey = string.Empty
                            }
                        };
                }
            }

            //if no job definition was read from config, create the default for user ''
            foreach (Archive_Settings settings in StaticGlobal.Bag.ArchiveConfig.Settings)
            {
                if (settings.JobDefinitions == null) //paranoia
                    settings.JobDefinitions = new List<Archive_JobDefinition>();

                //if the default user setting was loaded or created, make sure an associated settings object is available
                if (settings.Username.Length == 0)
                {
                    //create a default job definition with id = 0 for the blank username only when the job definition list has no definitions with id = 0
                    if (settings.JobDefinitions.Where(x => x.Id == 0).ToList().Count == 0)
                    {
                        // The 24 Hours entries enable indices 4 through 19, 16 hours in all.
                        // RunNow plus Repeat make this a recurring template that is neither
                        // enabled nor visible.
                        settings.JobDefinitions.Add(new Archive_JobDefinition
                        {
                            Id = 0,
                            Name = string.Empty,
                            Enabled = false,
                            Visible = false,
                            Completed = false,
                            HasArchives = false,
                            HasErrors = false,
                            HasChanges = false,

                            GetCallAudioRecordings = true,
                            GetCallVideoRecordings = true,
                            GetMessageRecordings = true,
                            GetScreenRecordings = true,
                            GetAudioMiningIndexes = false,
                            GetTranscriptions = true,
                            GetArchived = false,
                            GetInteractionMeta = true,
                            GetInteractionMedia = true,

                            SubscriberIds = new List<string>(),
                            MaxDays = 30,

                            UseDateRange = false,
                            FilterStartDateTime = DateTime.UtcNow.AddDays(-30),
                            FilterEndDateTime = DateTime.UtcNow,

                            OrganizeByDate = true,
                            OrganizeBySubscriber = false,

                            DecryptRecordings = true,
                            SetArchivedFlag = true,
                            SetToDeleteFlag = false,

                            Repeat = true,
                            RunNow = true,

                            Months = new List<bool> { true, true, true, true, true, true, true, true, true, true, true, true },
                            Weeks = new List<bool> { true, true, true, true },
                            Days = new List<bool> { true, true, true, true, true, true, true },
                            Hours = new List<bool> { false, false, false, false, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, true, false, false, false, false },
                            Minute = 0,

                            RunOnceDay = 6,
                            RunOnceHour = 6,

                            LastChanged_DateTime = DateTime.UnixEpoch
                        });
                    }
                    else
                    {
                        //updated default dates to current
                        foreach (Archive_JobDefinition defaultJobDefinition in settings
                            .JobDefinitions
                            .Where(x => x.Id == 0))
                        {
                            // On every start, the existing default definition's filter window is
                            // reset to the last 30 days ending now.
                            defaultJobDefinition.FilterStartDateTime = DateTime.UtcNow.AddDays(-30);
                            defaultJobDefinition.FilterEndDateTime = DateTime.UtcNow;
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Saves the config settings for all usernames to config.json 
        /// </summary>
        /// <param name="lockFile">lock the file or not</param>
        internal static void SaveSettings(bool lockFile = true)
        {
            void _dowork()
            {
                string pathToConfig = string.Empty;
                string configJson = string.Empty;
                try
                {
                    pathToConfig = GetPathToConfig();
                }
                catch (Exception e)
                {
                    Logger.LogError($"Archive_Settings_Service.SaveSettings() Error: Could not get path to config.\n{e.Message}");
                }

                try
                {
                    // GetConfigJson checks the server connection and each job's folder access
                    // before serializing, so every save does that network and disk work. The
                    // written file also carries the Status built for that call.
                    configJson = GetConfigJson(lockFile);
                }
                catch (Exception e)
                {
                    Logger.LogError($"{e.Message}\nArchive_Settings_Service.SaveSettings() Error: Could not get config object as Json.");
                }

                // If either value is missing, nothing is written, so an existing config.json is
                // never replaced with empty content.
                if (string.IsNullOrEmpty(pathToConfig) || string.IsNullOrEmpty(configJson))
                    return;

                try
                {
                    // The JSON round trip makes a separate copy, so encrypting keys here never
                    // touches the plaintext keys held in StaticGlobal.Bag.
                    ApplicationBag saveConfig = JsonConvert.DeserializeObject<ApplicationBag>(configJson);
                    foreach (Archive_Settings settings in saveConfig
                        .ArchiveConfig
                        .Settings
                        .Where(x => x.APIKey.Length > 0))
                    {
                        settings.APIKey = EncryptApiKey(settings.APIKey);
                    }
                    configJson = JsonConvert.SerializeObject(saveConfig);
                    File.WriteAllText(pathToConfig, configJson);
                }
                catch (Exception e)
                {
                    // Every failure in the block lands here, including serialization errors and a
                    // null ArchiveConfig, not only missing write access.
                    Logger.LogError($"User {StaticGlobal.Bag.Info.ClientUser} does not have file Write access to {GetPathToConfig()}.\n\n{e.Message}");
                }
            }

            // Pass false only when the caller already holds SettingsFileLockObject, as
            // _SaveConfigForUserAndGetJson does.
            if (lockFile)
            {
                lock (SettingsFileLockObject)
                {
                    //lock the file
                    _dowork();
                }
            }
            else
            {
                //don't lock it
                _dowork();
            }
        }

        /// <summary>
        /// Returns whether a serialized config file is on disk waiting to be loaded.
        /// </summary>
        /// <returns></returns>
        internal static bool HasSavedSettings()
        {
            lock (SettingsFileLockObject)
            {
                try
                {
                    return File.Exists(GetPathToConfig());
                }
                catch (Exception)
                {
                    Logger.LogError($"User {StaticGlobal.Bag.Info.ClientUser} does not have file Read access to {GetPathToConfig()}.");
                }
            }
            return false;
        }

        /// <summary>
        /// Return client version and system env info for this machine
        /// </summary>
        private static ApplicationInfo GetApplicationInfo()
            {
                //get static application info
                ApplicationInfo info = new ApplicationInfo
                {
                    ClientId = Environment.MachineName,
                    ClientUser = Environment.UserName,
                    Version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(),
                    TimeZone = TimeZoneInfo.Local.StandardName,
                    IsWindows = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                };

                // On Windows, ClientUser comes from WindowsIdentity, which includes the domain, so
                // its format differs between platforms.
                if (info.IsWindows) //get more accurate windows username than Environment username
                    info.ClientUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

                return info;
            }

            /// <summary>
            /// Get the path of config.json
            /// </summary>
            /// <returns></returns>
            internal static string GetPathToConfig()
            {
                // The config file sits next to the application binaries, so the process needs
                // write access to its base directory.
                return Archive_TimedWorker.ConvertToSafeFolderPath(AppDomain.CurrentDomain.BaseDirectory + "config.json");
            }

        /// <summary>
        /// Get the base url of the preview web server
        /// </summary>
        /// <returns></returns>
        private static string GetFirstAvailableClientServiceWebPath()
        {
            int port = GetNextAvailablePortNumber();
            return $"http://localhost:{port}/";
        }

        /// <summary>
        /// Find the next available port number between 9218 and 9400
        /// </summary>
        /// <returns></returns>
        private static int GetNextAvailablePortNumber()
        {
            int defaultPort = 0;
            try
            {
                IPEndPoint[] endPoints;
                endPoints = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();

                int portStartIndex = 9218;
                int portEndIndex = 9400;
                int portSkip = 7;

                // Ports are probed from 9218 in steps of 7, giving 27 candidates up to 9400.
                for (int port = portStartIndex; port <= portEndIndex; port += portSkip)
                {
                    bool isAvailable = true;

                    foreach (IPEndPoint endPoint in endPoints)
                    {
                        if (endPoint.Port == port)
                        {
                            isAvailable = false;
                            break;
                        }
                    }

                    if (isAvailable)
                    {
                        defaultPort = port;
                        break;
                    }

                    if (defaultPort > portEndIndex)
                    {
                        return defaultPort;
                    }
                }
                return defaultPort;
            }
            catch (Exception)
            {
                //silently continue to return 0
            }

            // Also returns 0 when listing the TCP listeners throws.
            return defaultPort;
        }

        #endregion

        #region ConfigJson

        /// <summary>
        /// Returns whether the user can save a configjson file to the client settings directory
        /// </summary>
        /// <param name="lockFile">Whether to lock the config file.  Default is true.</param>
        /// <returns></returns>
        internal static bool CanSaveSettings(bool lockFile)
        {
            bool _dowork()
            {
                try
                {
                    // A buffer size of 1 and DeleteOnClose create a probe file that disappears
                    // when the stream closes. It is still created under config.json's own name,
                    // which is why an existing file is checked for first.
                    using (var fs = File.Create(GetPathToConfig(), 1, FileOptions.DeleteOnClose))
                    {
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            //creating the file would truncate an existing config.json, so return true when it exists
            if (HasSavedSettings())
                return true;

            if (lockFile)
            {
                lock (SettingsFileLockObject)
                {
                    return _dowork();
                }
            }
            else
            {
                return _dowork();
            }
        }

        /// <summary>
        /// Return the config json for a specific user
        /// </summary>
        /// <param name="response">HttpResponse object to write to</param>
        /// <param name="username">The username of the associated </param>
        /// <returns></returns>
        internal static string GetUserConfigJson(HttpResponse response, string username)
        {
            response.ContentType = "application/json";
            if (username == null || username.Length == 0)
                throw new Exception("GetUserConfigJson error:  username cannot be null or empty.");

            // Content type is set before the username check, so an empty username throws after the
            // header is set.
            return _GetConfigJson(username);
        }

        /// <summary>
        /// Get the static config values for all users as json.
        /// </summary>
        /// <param name="lockFile">Whether to lock configuration file or not</param>
        /// <returns></returns>
        internal static string GetConfigJson(bool lockFile = true)
        {
            return _GetConfigJson(null, lockFile);
        }

        /// <summary>
        /// Return the full or user-specific config json to the caller
        /// </summary>
        /// <param name="username">The associated </param>
        /// <param name="lockFile">Whether to lock the config file during read/write</param>
        /// <returns></returns>
        private static string _GetConfigJson(string username = null, bool lockFile = true)
        {
            //each request builds its own status, so concurrent requests don't share or clear it
            ApplicationStatus status = new ApplicationStatus
            {
                StatusCode = 200,
                Message = "OK",
                CanConnectToServer = false,
                CanSaveSettings = false
            };

            // This server check runs on every call, including every save, because SaveSettings
            // goes through GetConfigJson.
            status.CanConnectToServer = Archive_Media_Service.CanConnectToServer();

            //only perform when generating configjson for a specific user
            if (status.CanConnectToServer && !string.IsNullOrEmpty(username))
            {
                //check whether saved APIKey(s) available are valid
                foreach (Archive_Settings settings in StaticGlobal.Bag.ArchiveConfig.Settings)
                {
                    // This match is case-sensitive, unlike the filter used when building the JSON.
                    // A user posted with different casing gets no CanAuthenticateToServer refresh.
                    if (settings.Username.Length > 0 && settings.Username == username)
                    {
                        settings.CanAuthenticateToServer = true;
                        if (string.IsNullOrEmpty(settings.APIKey))
                        {
                            settings.CanAuthenticateToServer = false;
                        }
                        else
                        {
                            bool result = false;
                            Archive_Media_Service.GetAuthToken(settings.APIKey, out result);
                            settings.CanAuthenticateToServer = result;
                        }
                    }
                }
            }

            // When config.json already exists, this returns true without probing the directory.
            status.CanSaveSettings = CanSaveSettings(lockFile);

            if (StaticGlobal.Bag.ArchiveConfig.Settings != null)
            {
                //refresh media access and remaining disk space for enabled jobs that are not completed
                foreach (Archive_Settings settings in StaticGlobal.Bag.ArchiveConfig.Settings.Where(x => x.Username.Length > 0))
                {
                    if (settings.JobDefinitions != null)
                    {
                        // Only ids above 0 are refreshed, so the default id-0 definition never
                        // gets CanSaveMedia or disk-space values here.
                        foreach (Archive_JobDefinition defn in settings.JobDefinitions.Where(x => x.Id > 0 && x.Enabled && !x.Completed))
                        {
                            defn.CanSaveMedia = Archive_Media_Service.CanReadWriteDeleteToPath(settings.RootFolderPath);
                            defn.ClientCacheFolderDiskSpaceRemaining = Archive_Media_Service.GetRemainingDiskSize(settings.RootFolderPath);
                        }
                    }
                }
            }


            string configJson = string.Empty;
            try
            {
                // Copies the whole bag through JSON, so adding Status and removing other users
                // below never changes the shared static bag.
                ApplicationBag bag = JsonConvert.DeserializeObject<ApplicationBag>(JsonConvert.SerializeObject(StaticGlobal.Bag));
                bag.Status = status;

                if(username != null && username.Length > 0)
                    bag.ArchiveConfig.Settings.RemoveAll(x => x.Username != null && x.Username.Length > 0 && x.Username.ToLower() != username.ToLower());

                configJson = JsonConvert.SerializeObject(bag);
            }
            catch (Exception)
            {
                Logger.LogError("An attempt was made to get the static config settings and serialize them as json.  However, that attempt went horribly wrong.  Sorry!");
            }

            //don't save this transient, running detail
            StaticGlobal.Bag.Status = null;

            // Returns an empty string if serialization fails. SaveSettings treats that as "do not
            // write".
            return configJson;
        }

        /// <summary>
        /// Load the saved config.json into the static settings
        /// </summary>
        /// <returns></returns>
        internal static ApplicationBag GetConfigFromFile()
        {
            if (HasSavedSettings())
            {
                lock (SettingsFileLockObject)
                {
                    try
                    {
                        string configJson = File.ReadAllText(GetPathToConfig());
                        // An empty file returns nothing here and falls through to null, so
                        // Initialize uses defaults.
                        if (configJson != null && configJson.Length > 0)
                        {
                            ApplicationBag bag = JsonConvert.DeserializeObject<ApplicationBag>(configJson);
                            // A file without ArchiveConfig throws here. The error is logged and
                            // rethrown to the caller.
                            if (bag != null && bag.ArchiveConfig.Settings != null)
                            {
                                // DecryptApiKey returns its input unchanged when decryption fails,
                                // so a key stored in plaintext loads as is and is encrypted on the
                                // next save.
                                foreach (Archive_Settings settings in bag.ArchiveConfig.Settings.Where(x => x.APIKey.Length > 0))
                                {
                                    settings.APIKey = DecryptApiKey(settings.APIKey);
                                }
                            }

                            return bag;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogError($"SettingsService GetConfigFromFile() error:  Could not deserialize saved config settings from config.json ({GetPathToConfig()}). {e.Message}");
                        throw e;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// determines whether the Job associated with the job definition id is a run once and currently in progress
        /// </summary>
        /// <param name="username">The associated </param>
        /// <param name="jobDefinitionId"></param>
        /// <returns></returns>
        internal static bool IsRunOnceJobInProgress(string username, int jobDefinitionId)
        {
            if (StaticGlobal.ArchiveJobs == null)
                return false;

            foreach (Archive_Job job in StaticGlobal.ArchiveJobs
                .Where(x => x.Username.Length > 0 
                    && x.Username == username 
                    && x.JobDefinition.Id == jobDefinitionId 
                    && !x.JobDefinition.Repeat))
            {
                // Only the first matching job is inspected. Its IsRunning value is returned even
                // if another match exists.
                return job.IsRunning;
            }
            return false;
        }

        /// <summary>
        /// Get the completion flag for a job definition that is set to run once
        /// </summary>
        /// <param name="username"></param>
        /// <param name="jobDefinitionId"></param>
        /// <returns></returns>
        internal static bool IsRunOnceJobDefinitionCompleted(string username, int jobDefinitionId)
        {
            Archive_JobDefinition defn = GetJobDefinition(username, jobDefinitionId);
            // A repeating definition never counts as completed.
            if (defn == null || defn.Repeat)
                return false;

            return defn.Completed;
        }

        /// <summary>
        /// Return the job definition by associated username and job definition id
        /// </summary>
        /// <param name="username"></param>
        /// <param name="jobDefinitionId"></param>
        /// <returns></returns>
        internal static Archive_JobDefinition GetJobDefinition(string username, int jobDefinitionId)
        {
            if (StaticGlobal.Bag.ArchiveConfig.Settings == null)
                return null;

            // A blank username never matches, so the default id-0 definition for user '' cannot be
            // looked up here. Username comparison is case-sensitive.
            foreach (Archive_Settings settings in StaticGlobal.Bag.ArchiveConfig.Settings
                .Where(x => x.Username.Length > 0 && x.Username == username))
            {
                foreach (Archive_JobDefinition jobDefinition in settings.JobDefinitions
                    .Where(x => x.Id == jobDefinitionId))
                {
                    return jobDefinition;
                }
            }

            return null;
        }

        /// <summary>
        /// Update all settings for the specific user's job definition from the serve via configjson object
        /// </summary>
        /// <param name="response">The HttpResponse object to receive the return value</param>
        /// <param name="context">The HttpContext holding the posted json</param>
        /// <param name="username">The associated </param>
        /// <param name="jobDefinitionId">the job definition to update</param>
        /// <returns></returns>
        internal static string PostJobDefinitionJson(HttpResponse response, HttpContext context, string username, int jobDefinitionId)
        {
            response.ContentType = "application/json";

            string postedJson = null;
            if (context != null)
            {
                //try to capture posted json
                try
                {
                    using (StreamReader sr = new StreamReader(
                        context.Request.Body,
                        System.Text.Encoding.UTF8, //or pass "null" and the StreamReader will try to detect the encoding
                        true,
                        1024,
                        true))
                    {
                        postedJson = sr.ReadToEnd();
                    }
                }
                catch (Exception)
                {
                    //no posted json available
                }
            }

            //return error if posted config not passed via json
            if (postedJson == null)
            {
                Logger.LogError($"An attempt was made to post a settings config json.  However, no settings config json file was available in the POST data.");
                return string.Empty;
            }

            //merge new settings with config, post changes, refresh the config json, return it
            try
            {
                Archive_Config config = StaticGlobal.Bag.ArchiveConfig;
                // A post without Settings, or one that fails to parse, throws and is caught below,
                // and the handler returns an empty string.
                Archive_Config updatedConfig = JsonConvert.DeserializeObject<Archive_Config>(postedJson);

                //overwrite any existing static settings.Settings per username
                //and any existing static settings.JobDefinition per jobdefinition id
                List<Archive_JobDefinition> refreshedJobDefinitions = new List<Archive_JobDefinition>();

                // Only the first posted settings entry for the user is processed. The break after
                // the loop ends it.
                foreach (Archive_Settings updatedSettings in updatedConfig.Settings.Where(x => x.Username.ToLower() == username.ToLower()))
                {
                    foreach (Archive_JobDefinition newJobDefinition in updatedSettings.JobDefinitions)
                    {
                        bool found = false;
                        // The API key is copied once for each posted definition. If the posted
                        // list of definitions is empty, the key is not updated at all.
                        foreach (Archive_Settings settings in config.Settings.Where(x => x.Username.ToLower() == username.ToLower()))
                        {
                            //save the api key here rather than the else if, since that only happens when the api key is in use by a job that's already archiving
                            settings.APIKey = updatedSettings.APIKey;

                            //job definition admin
                            foreach (Archive_JobDefinition oldJobDefinition in settings.JobDefinitions.Where(x => x.Id == newJobDefinition.Id))
                            {
                                //a job definition with the associate id was already returned
                                found = true;

                                // Only the definition named by jobDefinitionId can take posted
                                // values. Every other existing id keeps its stored definition.
                                if (oldJobDefinition.Id == jobDefinitionId)
                                {
                                    if (newJobDefinition.HasChanges)
                                    {
                                        //sessionStorage.item('save_completed') only concerns user interface scripting
                                        //luckily completed jobs has a hasChanges==false
                                        //so we must handle the case where the user is reopening a completed job that has hasChanges=true from prior save
                                        newJobDefinition.HasChanges = false;

                                        //if its only a name or visibility change to a completed job
                                        if (!oldJobDefinition.Repeat && oldJobDefinition.Completed)
                                        {
                                            oldJobDefinition.Name = newJobDefinition.Name;
                                            oldJobDefinition.LastChanged_DateTime = DateTime.UtcNow;
                                            oldJobDefinition.Visible = newJobDefinition.Visible;
                                            dynamic completedJobHistory = new ExpandoObject();
                                            completedJobHistory.JobDefinition = newJobDefinition;
                                            Archive_History_Service.LogHistoryItem(username, newJobDefinition.Id, 0, null, completedJobHistory, Archive_History_Service.ArchiveHistoryCode.jobRunUpdated, 0, 0);

                                            //keep the completed job definition with its updated name and visibility
                                            refreshedJobDefinitions.Add(oldJobDefinition);
                                            break;
                                        }

                                        //all other changes, regardless of whether run once or recurring
                                        newJobDefinition.LastChanged_DateTime = DateTime.UtcNow;
                                        // Saving moves the scheduled minute to the current UTC
                                        // minute. For example, a save at 14:37 makes the job run
                                        // at minute 37.
                                        newJobDefinition.Minute = DateTime.UtcNow.Minute;
                                        newJobDefinition.RunOnceMinute = DateTime.UtcNow.Minute;
                                        dynamic changedJobHistory = new ExpandoObject();
                                        changedJobHistory.JobDefinition = newJobDefinition;
                                        Archive_History_Service.LogHistoryItem(username, newJobDefinition.Id, 0, null, changedJobHistory, Archive_History_Service.ArchiveHistoryCode.jobRunUpdated, 0, 0);

                                        //save the updated job definition
                                        refreshedJobDefinitions.Add(newJobDefinition);
                                        break;
                                    }

                                    //keep the existing job definition
                                    refreshedJobDefinitions.Add(oldJobDefinition);
                                    break;
                                }

                                //keep the existing job definition
                                refreshedJobDefinitions.Add(oldJobDefinition);
                                break;

                            }

                            break;
                        }

                        //Adding new Job
                        //new job must be added 
                        if (!found)
                        {
                            // A posted id not found in the stored list is added as a new
                            // definition with its schedule minute set to now.
                            newJobDefinition.LastChanged_DateTime = DateTime.UtcNow;
                            newJobDefinition.Minute = DateTime.UtcNow.Minute;
                            newJobDefinition.RunOnceMinute = DateTime.UtcNow.Minute;
                            //enabled new jobs are visible
                            if (newJobDefinition.Enabled)
                            {
                                newJobDefinition.Visible = true;
                            }
                            if (newJobDefinition.HasChanges)
                            {
                                newJobDefinition.HasChanges = false;
                            }
                            dynamic newJobHistory = new ExpandoObject();
                            newJobHistory.JobDefinition = newJobDefinition;
                            Archive_History_Service.LogHistoryItem(username, newJobDefinition.Id, 0, null, newJobHistory, Archive_History_Service.ArchiveHistoryCode.jobRunUpdated, 0, 0);
                            refreshedJobDefinitions.Add(newJobDefinition);
                        }
                    }

                    //all options for adding, changing, or making no changes to job are handled
                    break;
                }


                //retain any jobs running that are being deleted so they can go to completion
                List<Archive_JobDefinition> jobs = new List<Archive_JobDefinition>();
                // Stored definitions that are missing from the post are dropped, except ones with
                // a running job or with archives on disk.
                if (StaticGlobal.ArchiveJobs != null)
                {
                    foreach (Archive_Job job in StaticGlobal.ArchiveJobs
                        .Where(x => x.IsRunning && x.Username.ToLower() == username.ToLower()))
                    {
                        jobs.Add(job.JobDefinition);
                    }
                }

                //retain job definitions that have archives on disk
                foreach (Archive_Settings settings in config.Settings.Where(x => x.Username.ToLower() == username.ToLower()))
                {
                    foreach (Archive_JobDefinition jobDefinition in settings.JobDefinitions.Where(x => x.HasArchives))
                    {
                        jobs.Add(jobDefinition);
                    }
                }

                //add any retained jobs that haven't been added to the list yet
                foreach (Archive_JobDefinition job in jobs)
                {
                    bool alreadyInList = false;
                    foreach (Archive_JobDefinition savedJob in refreshedJobDefinitions)
                    {
                        // Retained definitions are matched by id only, so a posted definition with
                        // the same id wins over the retained one.
                        if (savedJob.Id == job.Id)
                        {
                            alreadyInList = true;
                        }
                    }

                    //if job is not already in the list, add it
                    if (alreadyInList == false)
                    {
                        //add a copy of the job definition rather than a reference to it
                        Archive_JobDefinition copyJob = JsonConvert.DeserializeObject<Archive_JobDefinition>(JsonConvert.SerializeObject(job));
                        refreshedJobDefinitions.Add(copyJob);
                    }
                }

                //ensure organize by date
                foreach (Archive_JobDefinition jobDefinition in refreshedJobDefinitions)
                {
                    // OrganizeBySubscriber always forces OrganizeByDate to true. The reverse is
                    // never applied.
                    jobDefinition.OrganizeByDate = jobDefinition.OrganizeBySubscriber || jobDefinition.OrganizeByDate;
                }

                //finally, replace the config's list of job definitions
                foreach (Archive_Settings settings in config.Settings.Where(x => x.Username.ToLower() == username.ToLower()))
                {
                    // If the user has no stored settings entry, nothing is replaced and the
                    // refreshed list is discarded.
                    settings.JobDefinitions = refreshedJobDefinitions;
                    break;
                }


                //exit out to rebuild the config json with the static value
                return _SaveConfigForUserAndGetJson(response, config, username);
            }
            catch (Exception e)
            {
                Logger.LogError($"Error serializing posted Json and applying new settings to old config.\n{e.Message}");
            }

            return string.Empty;
        }



        /// <summary>
        /// Update all settings for specific user from the settings json via serve
        /// </summary>
        /// <param name="response"></param>
        /// <param name="context">The HttpContext holding the posted json</param>
        /// <param name="username"></param>
        /// <returns></returns>
        internal static string PostSettingsJson(HttpResponse response, HttpContext context, string username)
        {
            response.ContentType = "application/json";

            string postedJson = null;
            if (context != null)
            {
                //try to capture posted json
                try
                {
                    using (StreamReader sr = new StreamReader(
                        context.Request.Body,
                        System.Text.Encoding.UTF8, //or pass "null" and the StreamReader will try to detect the encoding
                        true,
                        1024,
                        true))
                    {
                        postedJson = sr.ReadToEnd();
                    }
                }
                catch (Exception)
                {
                    //no posted json available
                }
            }

            //return error if posted config not passed via json
            if (postedJson == null)
            {
                Logger.LogError($"An attempt was made to post a settings config json.  However, no settings config json file was available in the POST data.");
                return string.Empty;
            }

            //merge new settings with config, post changes, refresh the config json, return it
            try
            {
                Archive_Config config = StaticGlobal.Bag.ArchiveConfig;
                Archive_Config updatedConfig = JsonConvert.DeserializeObject<Archive_Config>(postedJson);

                //only one saved web service path allowed, not multiple
                config.ServerWebServicePath = updatedConfig.ServerWebServicePath;
                config.ClientWebServicePath = updatedConfig.ClientWebServicePath;
                config.MaxRows = updatedConfig.MaxRows;

                //overwrite any existing static settings.RootFolderPath based on username
                bool foundUsername = false;
                foreach (Archive_Settings settings in config.Settings.Where(x => x.Username.ToLower() == username.ToLower()))
                {
                    foundUsername = true;
                    foreach (Archive_Settings updatedSettings in updatedConfig.Settings.Where(x => x.Username.ToLower() == username.ToLower()))
                    {
                        settings.RootFolderPath = updatedSettings.RootFolderPath;
                        // A trailing backslash is always appended, so an empty path becomes a
                        // single backslash.
                        if (!settings.RootFolderPath.EndsWith("\\"))
                            settings.RootFolderPath += "\\";
                        settings.InstanceName = updatedSettings.InstanceName;

                        //always save the api key, since a service can start with an unauthorized api key, we don't validate without new api keys until post save
                        //it also means save all form fields, only validate those that change
                        settings.APIKey = updatedSettings.APIKey;
                        break;
                    }
                    break;
                }

                //create new item for user
                if (!foundUsername)
                {
                    // An unknown user is added exactly as posted, including its job definitions
                    // and API key.
                    foreach (Archive_Settings updatedSettings in updatedConfig.Settings.Where(x => x.Username.ToLower() == username.ToLower()))
                    {
                        if (!updatedSettings.RootFolderPath.EndsWith("\\"))
                            updatedSettings.RootFolderPath += "\\";
                        config.Settings.Add(updatedSettings);
                        break;
                    }
                }

                //exit out to rebuild the config json with the static value
                return _SaveConfigForUserAndGetJson(response, config, username);
            }
            catch (Exception e)
            {
                Logger.LogError($"Error serializing posted Json and applying new settings to old config.\n{e.Message}");
            }

            return string.Empty;
        }

        /// <summary>
        /// Save all configuration settings for a job based on the configuration object passed and get the current json representation
        /// </summary>
        /// <param name="response"></param>
        /// <param name="config"></param>
        /// <param name="username">The associated </param>
        /// <returns></returns>
        private static string _SaveConfigForUserAndGetJson(HttpResponse response, Archive_Config config, string username)
        {
            response.ContentType = "application/json";

            //refresh the static object and save it
            lock (SettingsFileLockObject)
            {
                //refresh / save static config values
                try
                {
                    // config is normally the same object as StaticGlobal.Bag.ArchiveConfig, so
                    // these copies only matter for a different instance. ClientWebServicePath is
                    // not copied.
                    StaticGlobal.Bag.ArchiveConfig.ServerWebServicePath = config.ServerWebServicePath;
                    StaticGlobal.Bag.ArchiveConfig.MaxRows = config.MaxRows;
                }
                catch (Exception e)
                {
                    Logger.LogError($"An attempt was made to deserialize a posted settings config json.  However, that attempt went horribly wrong.  Sorry!\n{e.Message}");
                    return string.Empty;
                }
                try
                {
                    // Passes false because SettingsFileLockObject is already held. SaveSettings
                    // catches its own errors, so this catch is seldom reached.
                    SaveSettings(false);
                }
                catch (Exception)
                {
                    Logger.LogError($"User {StaticGlobal.Bag.Info.ClientUser} does not have file Write access to {GetPathToConfig()}.");
                }
            }

            // The returned JSON is built after the lock is released, with fresh server and disk
            // checks.
            return GetUserConfigJson(response, username);
        }

        internal static int GetNewId(HttpResponse response, int id = 0)
        {
            response.ContentType = "application/json";

            // Returns one more than the largest id in running jobs and saved definitions. For
            // example, with ids 0, 3 and 5 a call with 0 tries 1, then 2, and so on, and returns
            // 6.
            id++;

            //check running jobs
            if (StaticGlobal.ArchiveJobs != null)
            {
                foreach (Archive_Job job in StaticGlobal.ArchiveJobs)
                {
                    //are any running jobs already using the generated id?  then try another number
                    if (job.JobDefinition.Id >= id)
                    {
                        // Each recursion raises the candidate by one, so recursion depth grows
                        // with the largest id in use.
                        return GetNewId(response, id);
                    }
                }
            }

            //check jobdefinitions already saved
            foreach (Archive_Settings settings in StaticGlobal.Bag.ArchiveConfig.Settings)
            {
                foreach (Archive_JobDefinition job in settings.JobDefinitions)
                {
                    //are any job definitions already using the generated id?  then try another number
                    if (job.Id >= id)
                    {
                        return GetNewId(response, id);
                    }
                }
            }

            //number is not already in use, return it
            return id;
        }

        #endregion

        #region Cancel & Restart Jobs

        internal static int CancelRunningJob(HttpResponse response, string username, int jobId)
        {
            response.ContentType = "application/json";

            if (string.IsNullOrEmpty(username))
                return 0;

            // If there is no job list at all, 1 is returned without cancelling anything. With a
            // list, 0 means no job matched the username and id.
            int successCode = 1;
            try
            {
                if (StaticGlobal.ArchiveJobs != null)
                {
                    successCode = 0;
                    foreach (Archive_Job job in StaticGlobal.ArchiveJobs
                        .Where(x => x.Username.ToLower() == username.ToLower().Trim() && x.JobDefinition != null && x.JobDefinition.Id == jobId))
                    {
                        //cancel job
                        Logger.LogInformation($"Job Definition '{job.JobDefinition.Name}' ({job.JobDefinition.Id}) was cancelled by User {job.Username}.  This Job Definition will be marked as disabled and completed.");

                        job.IsCancelled = true;

                        //wait up to 30 seconds until the cancelled job stops running
                        int runningCounter = 0;
                        // The wait is 120 polls of 250 ms each, so at most 30 seconds, and it
                        // blocks the request thread. After the timeout the definition is disabled
                        // and saved even if the job is still running.
                        while (job != null && job.IsRunning && runningCounter < 120)
                        {
                            runningCounter++;
                            System.Threading.Thread.Sleep(250);
                        }

                        //save disabled state
                        lock (Archive_TimedWorker.ThreadsCompletedHandlerLockObject)
                        {
                            Archive_TimedWorker.SetJobDefinitionIsEnabledState(job.Username, job.JobDefinition.Id, false);
                            SaveSettings();
                        }

                        successCode = 1;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"Archive_Settings_Service.CancelRunningJob() error: {e.Message}");
            }

            return successCode;
        }

        internal static int RestartCompletedRunOnceJob(HttpResponse response, string username, int jobId)
        {
            response.ContentType = "application/json";

            if (string.IsNullOrEmpty(username))
                return 0;

            int successCode = 0;
            try
            {
                //try to look up the username in correct format from config
                foreach (Archive_Settings jobSettings in StaticGlobal.Bag.ArchiveConfig.Settings)
                {
                    // The stored casing is used so later lookups match exactly. If several entries
                    // match, the last one wins.
                    if (jobSettings.Username.ToLower() == username.ToLower().Trim())
                        username = jobSettings.Username;
                }

                Logger.LogInformation($"Job Definition ({jobId}) was restarted by User {username}.  This Job Definition will be marked as enabled and not completed.");

                //save enabled and not completed state
                lock (Archive_TimedWorker.ThreadsCompletedHandlerLockObject)
                {
                    // Enabled is set before Completed is cleared, and both are saved under the
                    // same lock.
                    Archive_TimedWorker.SetJobDefinitionIsEnabledState(username, jobId, true);
                    Archive_TimedWorker.SetJobDefinitionCompletedState(username, jobId, false);
                    SaveSettings();
                }

                successCode = 1;
            }
            catch (Exception e)
            {
                Logger.LogError($"Archive_Settings_Service.RestartCompletedRunOnceJob() error: {e.Message}");
            }

            return successCode;
        }

        #endregion

        #region Cryptography

        /// <summary>
        /// Encrypt text using DES encryption with simple key
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private static string EncryptApiKey(string text)
        {
            string result = string.Empty;

            try
            {
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(text);

                // The same fixed key and IV are used for every value, so equal API keys encrypt to
                // equal text.
                using (DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider())
                {
                    MemoryStream memoryStream = new MemoryStream();
                    CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateEncryptor(Archive_Settings_Service._rgbKey, Archive_Settings_Service._rgbIV), CryptoStreamMode.Write);
                    cryptoStream.Write(buffer, 0, buffer.Length);
                    cryptoStream.FlushFinalBlock();
                    // The Base64 output is what config.json stores. An empty result means
                    // encryption failed, and the key is then saved empty.
                    result = Convert.ToBase64String(memoryStream.ToArray());
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"Archive_Settings_Service.EncryptApiKey() Error:\n{e.Message}");
            }

            return result;
        }

        /// <summary>
        /// Decrypt text using DES decryption with simple key
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        internal static string DecryptApiKey(string text)
        {
            string result = string.Empty;

            try
            {
                MemoryStream stream = null;
                // Spaces are turned back into '+' because a Base64 string passed through URL
                // decoding loses its '+' characters.
                byte[] buffer = Convert.FromBase64String(text.Replace(" ", "+"));

                using (DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider())
                {
                    stream = new MemoryStream();
                    CryptoStream cryptoStream = new CryptoStream(stream, cryptoProvider.CreateDecryptor(Archive_Settings_Service._rgbKey, Archive_Settings_Service._rgbIV), CryptoStreamMode.Write);
                    cryptoStream.Write(buffer, 0, buffer.Length);
                    cryptoStream.FlushFinalBlock();
                    // Invalid Base64 or a padding error throws and is caught below, where the
                    // input is returned unchanged.
                    result = System.Text.Encoding.UTF8.GetString(stream.ToArray());
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"Archive_Settings_Service.DecryptApiKey() Error:\n{e.Message}");
                return text; //may be decrypted already when reloading string; allow it to pass through so effect is cosmetic
            }

            return result;
        }
        #endregion

    }
}
