/*
 * Connects the client service to the archive platform's web API and to the local disk. It checks
 * that an archive folder can be written, reads free space, gets an auth token, lists interactions,
 * fetches media links, downloads media files, writes a JSON metadata file beside each one, and
 * marks records as archived or deleted on the server. Every API call goes through
 * GetApiResponseAsJsonString, which builds the URL from the configured ServerWebServicePath,
 * returns the body as a string or null, and reports an HTTP status through an out parameter. Most
 * failure paths give callers fallback values instead of exceptions (empty strings, empty lists,
 * null or false), with details written to the Logger. Downloads and JSON saves both pick a free
 * local name through GetFilePathAndIncrementForExistingFile, so a file already on disk is not
 * overwritten, and each uses its own static lock.
 */
using ClientService.Models;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace ClientService.ArchiveService
{
    /// <summary>
    /// Every member is static, so the two lock objects are shared by all threads in the process.
    /// </summary>
    public class Archive_Media_Service
    {

        /// <summary>
        /// Held around creating the download folder and around each chunk's read and write in
        /// DownloadFile; because it is static, concurrent downloads take turns chunk by chunk.
        /// </summary>
        private static Object DownloadFile_FileSave_Lock = new Object();
        /// <summary>
        /// Serializes the name choice and file write in SaveInteractionDetailsAsJsonFile across
        /// threads.
        /// </summary>
        private static Object SaveInteractionAsFile_Lock = new Object();

        #region Path & Disk Space Methods

        /// <summary>
        /// Returns true only if the path is well formed, its directory can be created, and a file
        /// can be created and deleted inside it; any failure is logged and returns false instead of
        /// throwing.
        /// </summary>
        internal static bool CanReadWriteDeleteToPath(string path)
        {
            try
            {
                // A null path is turned into an exception so that it gets the same logging and
                // false result as every other failure.
                if (path == null)
                    throw new Exception("MediaService CanReadWriteDeleteToPath error:  Path is null.");

                path = Archive_TimedWorker.ConvertToSafeFolderPath(path);

                // Splitting on the platform separator gives one part per folder, plus an empty
                // last part when the path ends in a separator; for example "/data/archive/"
                // becomes "", "data", "archive", "".
                string[] pathParts = path.Split(StaticGlobal.Bag.Info.IsWindows ? "\\" : "/");

                if (pathParts.Length < (StaticGlobal.Bag.Info.IsWindows ? 2 : 0))
                    throw new Exception(string.Format("MediaService CanReadWriteDeleteToPath error:  Path ({0}) is too short.", path));
                // The path must end in a separator; "/data/archive" leaves "archive" as the last
                // part and fails here.
                if (pathParts[pathParts.Length - 1].Length > 0)
                    throw new Exception(string.Format("MediaService CanReadWriteDeleteToPath error:  Path ({0}) does not end in a {1}.", path, StaticGlobal.Bag.Info.IsWindows ? "\\" : "/"));
                // Rejects any empty middle part, so a doubled separator as in "/data//archive/"
                // fails. On Windows the check starts at index 2 so that the two empty leading
                // parts of a UNC path such as \\server\share\ are allowed.
                for (int i = (StaticGlobal.Bag.Info.IsWindows ? 2 : 1); i < pathParts.Length - 1; i++)
                {
                    if (pathParts[i].Length == 0)
                        throw new Exception(string.Format("MediaService CanReadWriteDeleteToPath error:  Path ({0}) is poorly formed.", path));
                }

                // Creates the folder and any missing parents; an existing folder is not an error.
                Directory.CreateDirectory(path);

                // Check "delete" privileges
                using (FileStream fs = File.Create(Path.Combine(path, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose)) { }
            }
            catch (Exception e)
            {
                Logger.LogError(string.Format("Archive_Media_Service.CanReadWriteDeleteToPath({0})\n{1}", path, e.Message));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the free space of the ready drive with the longest name that is a
        /// case-insensitive prefix of the path, so a volume mounted below root wins. Returns
        /// 0 when no drive matches or on error, so callers see "no space" rather than an exception.
        /// </summary>
        internal static long GetRemainingDiskSize(string path)
        {
            try
            {
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                DriveInfo drive = null;

                foreach (DriveInfo d in allDrives)
                {
                    // With drives "/" and "/mnt/data/" and the path "/mnt/data/rec", both prefixes
                    // match and the longer "/mnt/data/" is kept; drives that are not ready are
                    // skipped even when they match.
                    if (path.ToLower().StartsWith(d.Name.ToLower()) && d.IsReady && (drive == null || d.Name.Length > drive.Name.Length))
                    {
                        drive = d;
                    }
                }

                if (drive != null)
                    return drive.AvailableFreeSpace;
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
            }
            return 0;
        }

        #endregion

        #region Arhive Platform API Web Service Methods

        /// <summary>
        /// The server counts as reachable only when product info comes back with a non-empty
        /// Version, since GetProductInfo returns an empty object rather than null on failure; a
        /// network failure here returns false only after the 30-second wait in
        /// GetApiResponseAsJsonString.
        /// </summary>
        public static bool CanConnectToServer()
        {
            Archive_WebServiceProductInfo prodInfo = GetProductInfo();
            return (prodInfo != null && prodInfo.Version != null && prodInfo.Version.Length > 0);
        }


        /// <summary>
        /// Requests a client-service token by POSTing the API key as the JSON body. The out flag is
        /// false for a missing key or a 401 response and true otherwise. Other failures, such as a
        /// timeout, return an empty token while still reporting that authentication may work.
        /// </summary>
        internal static string GetAuthToken(string apiKey, out bool canAuthenticateToServer)
        {
            canAuthenticateToServer = false;

            if (string.IsNullOrEmpty(apiKey))
                return string.Empty;

            canAuthenticateToServer = true;

            HttpStatusCode statusCode = HttpStatusCode.OK;

            string jsonStr = GetApiResponseAsJsonString("dev/AuthToken/ClientServiceAuthToken/", RequestMethod.POST, apiKey, out statusCode);

            if (jsonStr == null)
            {
                if (statusCode == HttpStatusCode.Unauthorized)
                    canAuthenticateToServer = false;

                return string.Empty;
            }

            // The response is read as a flat object of string values, and the token is taken from
            // its "authToken" key; an absent key gives an empty string. Nothing here catches a
            // deserialization exception, so one would reach the caller.
            Dictionary<string, string> jsonParsed = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonStr);
            if (jsonParsed.ContainsKey("authToken"))
            {
                string authToken = string.Empty;
                jsonParsed.TryGetValue("authToken", out authToken);

                return authToken;
            }

            return string.Empty;
        }

        /// <summary>
        /// Unauthenticated GET of the product info. On an empty or failed response it logs and
        /// returns a new, empty object instead of null, so callers test its fields, as
        /// CanConnectToServer does with Version.
        /// </summary>
        internal static Archive_WebServiceProductInfo GetProductInfo()
        {
            HttpStatusCode statusCode;

            string jsonStr = GetApiResponseAsJsonString("dev/productinfo", RequestMethod.GET, null, out statusCode);

            if (!string.IsNullOrEmpty(jsonStr))
                return JsonConvert.DeserializeObject<Archive_WebServiceProductInfo>(jsonStr);

            Logger.LogError("Archive_Media_Service.GetProductInfo() Error: Response JSON was empty. Status Code: " + statusCode);
            return new Archive_WebServiceProductInfo();
        }


        /// <summary>
        /// Lists interactions of one media type between two UTC times. When the response is empty
        /// or can't be deserialized, hasErrors is set and an empty list is returned, so an empty
        /// list alone does not tell a failure from a period with no interactions.
        /// </summary>
        internal static List<Archive_Interaction> GetInteractions(short mediaType, string authToken, DateTime utcStartDateTime, DateTime utcEndDateTime, int maxResults, out bool hasErrors, List<string> extensionGuids, bool includeArchived = false, bool includeDeleted = false)
        {
            hasErrors = false;

            // Each parameter starts with "&" because the string is appended after
            // "?authtoken=...". Times are sent to the minute with seconds forced to zero, so
            // 14:37:52 is sent as 14:37:00.000Z. Booleans go out as "True" or "False", and
            // extensionIds is left out when the list is null or empty.
            string queryString =
                "&mediatype=" + mediaType.ToString()
                + "&startdatetimestamp=" + utcStartDateTime.ToString("yyyy-MM-ddTHH:mm:00.000Z", CultureInfo.InvariantCulture)
                + "&enddatetimestamp=" + utcEndDateTime.ToString("yyyy-MM-ddTHH:mm:00.000Z", CultureInfo.InvariantCulture)
                + "&maxresults=" + maxResults.ToString()
                + "&includearchived=" + includeArchived.ToString()
                + "&includedeleted=" + includeDeleted.ToString()
                + ((extensionGuids != null && extensionGuids.Count > 0)
                    ? "&extensionIds=" + GetCsv((from c
                                                 in extensionGuids
                                                 select c.ToString()).ToList())
                    : string.Empty);

            // The logged URL shows a placeholder where the token goes, so this line never writes
            // the token to the log.
            Logger.LogInformation(StaticGlobal.Bag.ArchiveConfig.ServerWebServicePath + "dev/interactions?authtoken=[[secret]]" + queryString);

            HttpStatusCode statusCode;

            string jsonStr = GetApiResponseAsJsonString("dev/interactions?authtoken=" + authToken + queryString, RequestMethod.GET, null, out statusCode);

            try
            {
                if (!string.IsNullOrEmpty(jsonStr))
                    return JsonConvert.DeserializeObject<List<Archive_Interaction>>(jsonStr);
            }
            catch (Exception)
            {
                Logger.LogError("Archive_Media_Service.GetInteractions() Error: Response JSON could not be deserialized. Status Code: " + statusCode);
            }

            // Reached only when nothing was returned above, whether the body was empty or failed
            // to deserialize.
            hasErrors = true;

            Logger.LogError("Archive_Media_Service.GetInteractions() Error: Response JSON was empty. Status Code: " + statusCode);
            return new List<Archive_Interaction>();
        }

        /// <summary>
        /// Joins the items with commas and no spaces, so a, b, c becomes "a,b,c"; a null or empty
        /// list gives an empty string.
        /// </summary>
        private static string GetCsv(List<string> stringList)
        {
            if (stringList == null)
                return string.Empty;

            StringBuilder retVal = new StringBuilder();

            int i = 0;

            foreach (string item in stringList)
            {
                retVal.Append((i == 0) ? item : "," + item);
                i++;
            }

            return retVal.ToString();
        }


        /// <summary>
        /// Asks the server whether it is busy. An empty body, unreadable JSON or a failed call all
        /// return true, so a failure reads the same as a busy server.
        /// </summary>
        internal static bool GetBusyStatus()
        {
            HttpStatusCode statusCode;

            string jsonStr = GetApiResponseAsJsonString("dev/status/isbusy", RequestMethod.GET, null, out statusCode);

            try
            {
                if (!string.IsNullOrEmpty(jsonStr))
                    return JsonConvert.DeserializeObject<bool>(jsonStr);
            }
            catch (Exception)
            {
                Logger.LogError("Archive_Media_Service.GetBusyStatus() Error: Response JSON could not be deserialized. Status Code: " + statusCode);
            }

            Logger.LogError("Archive_Media_Service.GetBusyStatus() Error: Response JSON was empty. Status Code: " + statusCode);
            return true;
        }

        /// <summary>
        /// Fetches one interaction's media links by record id and media type; after logging, it
        /// returns null when the body is empty or can't be deserialized.
        /// </summary>
        internal static Archive_Interaction GetMediaLinks(string authToken, long recordId, short mediaType)
        {
            string queryString = "?authtoken=" + authToken
                    + "&mediatype=" + mediaType.ToString()
                    + "&recordId=" + recordId.ToString();

            HttpStatusCode statusCode;

            string jsonStr = GetApiResponseAsJsonString("dev/interaction/getmedialinks" + queryString, RequestMethod.GET, null, out statusCode);

            try
            {
                if (!string.IsNullOrEmpty(jsonStr))
                    return JsonConvert.DeserializeObject<Archive_Interaction>(jsonStr);

                Logger.LogError("Archive_Media_Service.GetMediaLinks() Error: Response JSON was empty. Status Code: " + statusCode);
                return null;
            }
            catch (Exception)
            {
                Logger.LogError("Archive_Media_Service.GetMediaLinks() Error: Response JSON could not be deserialized. Status Code: " + statusCode);
                return null;
            }
        }

        /// <summary>
        /// The member names are sent as the HTTP verb through ToString, so renaming one changes the
        /// method used on the wire.
        /// </summary>
        internal enum RequestMethod
        {
            GET,
            POST
        }

        /// <summary>
        /// Replaces the value after any "authtoken=", up to the next "&amp;" or the end, ignoring
        /// case; "x?authtoken=abc&amp;mediatype=1" becomes
        /// "x?authtoken=[[secret]]&amp;mediatype=1". Null or empty input comes back unchanged.
        /// </summary>
        private static string MaskAuthToken(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
                return relativePath;

            return Regex.Replace(relativePath, "authtoken=[^&]*", "authtoken=[[secret]]", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Calls a web method and returns the response JSON.
        /// </summary>
        private static string GetApiResponseAsJsonString(string relativePath, RequestMethod method, object postBody, out HttpStatusCode statusCode)
        {
            // On success it returns the body text with status OK. On failure it returns null with
            // a status: NotAcceptable when no server path is configured, the server's own status
            // when an HTTP error response came back, and ServiceUnavailable otherwise.
            string retVal = null;

            try
            {
                if (string.IsNullOrEmpty(StaticGlobal.Bag.ArchiveConfig.ServerWebServicePath))
                {
                    statusCode = HttpStatusCode.NotAcceptable;
                    return null;
                }

                // The relative path is appended directly, so the configured base path must end
                // with the separator that paths such as "dev/productinfo" need, and each relative
                // path carries its own query string.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(StaticGlobal.Bag.ArchiveConfig.ServerWebServicePath + (relativePath ?? string.Empty));
                // Gzip responses are decompressed before the body is read.
                request.AutomaticDecompression = DecompressionMethods.GZip;
                request.Method = method.ToString();
                // 120000 ms is a two-minute limit on the request.
                request.Timeout = 120000;

                // JSON is written only for a POST with a body; GET ignores postBody, and a POST
                // with a null body sends no content.
                if (method == RequestMethod.POST && postBody != null)
                {
                    request.ContentType = "application/json";
                    using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                    {
                        streamWriter.Write(JsonConvert.SerializeObject(postBody));
                    }
                }

                // The nested usings dispose reader, stream and response once the whole body has
                // been read into one string.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(responseStream))
                        {
                            retVal = streamReader.ReadToEnd();
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                // ServiceUnavailable covers failures with no HTTP response, such as a timeout or
                // refused connection. When the server did answer with an error, its status code
                // replaces the fallback, which is how GetAuthToken sees a 401.
                statusCode = HttpStatusCode.ServiceUnavailable;
                try
                {
                    statusCode = (ex.Response != null) ? ((HttpWebResponse)ex.Response).StatusCode : statusCode;
                }
                catch (Exception)
                { }

                // The log shows the masked path and the serialized post body, except for the
                // auth-token request, whose body is the API key and is logged as a placeholder.
                Logger.LogError(string.Format("Archive_Media_Service.GetApiResponseAsJsonString() " + statusCode.ToString() + " WebException retreiving and reading response JSON.\n{0}\n\n{1}:{2}\n\n{3}",
                        ex.Message,
                    method.ToString(),
                        MaskAuthToken(relativePath),
                        (relativePath.ToLower().Contains("/clientserviceauthtoken/")) ? "[[secret]]" : JsonConvert.SerializeObject((postBody == null) ? string.Empty : postBody)));
                Logger.LogInformation("Waiting 30 seconds for network issues to resolve.");
                // After any WebException the calling thread is blocked before null is returned, so
                // a timed-out call takes about two and a half minutes to come back: 120 seconds of
                // request timeout plus this 30-second wait.
                Thread.Sleep(30 * 1000);

                return null;
            }
            catch (Exception ex)
            {
                // Exceptions that are not WebExceptions are logged the same way but return at
                // once, without the wait.
                statusCode = HttpStatusCode.ServiceUnavailable;
                Logger.LogError(string.Format("Archive_Media_Service.GetApiResponseAsJsonString() " + statusCode.ToString() + " Exception retreiving and reading response JSON.\n{0}\n\n{1}:{2}\n\n{3}",
                        ex.Message,
                    method.ToString(),
                        MaskAuthToken(relativePath),
                        (relativePath.ToLower().Contains("/clientserviceauthtoken/")) ? "[[secret]]" : JsonConvert.SerializeObject((postBody == null) ? string.Empty : postBody)));

                return null;
            }

            // OK is assigned only here, after the body was read without an exception.
            statusCode = HttpStatusCode.OK;
            return retVal;
        }


        /// <summary>
        /// Streams one media file from urlPath into localCompleteFolderPath, which is joined
        /// directly to the file name and so needs its trailing separator. Most failures return
        /// null, including a download shorter than Content-Length. When the headers announce zero
        /// bytes or a .zip under 50 bytes, it returns a result with HasError set and writes no
        /// file. Otherwise the result holds the file name, the local path and the announced length.
        /// </summary>
        internal static Archive_Media_DownloadResult DownloadFile(string urlPath, string localCompleteFolderPath, System.Net.Http.HttpClient httpClient)
        {
            Archive_Media_DownloadResult retVal = new Archive_Media_DownloadResult()
            {
                HasError = false,
                ErrorMessage = string.Empty,
                MediaFilePath = urlPath,
                LocalFilePath = string.Empty,
                FileName = string.Empty,
                ContentLength = 0
            };

            FileStream file = null;

            try
            {
                System.Net.Http.HttpResponseMessage httpResponseMessage = null;

                if (string.IsNullOrEmpty(urlPath))
                {
                    Logger.LogError("DownloadFile() error: URL path is empty.");
                    return null;
                }

                if (string.IsNullOrEmpty(localCompleteFolderPath))
                {
                    Logger.LogError("DownloadFile() error: Local file path is empty.");
                    return null;
                }

                try
                {
                    // Cancellation after 120000 ms surfaces as an exception from GetAsync, which
                    // the catch below turns into a logged null result.
                    CancellationTokenSource httpClientTimeoutSource = new CancellationTokenSource();
                    httpClientTimeoutSource.CancelAfter(120000);
                    // ResponseHeadersRead returns once the headers are in, so this 120-second
                    // cancellation covers the request, and the body is read under the 60-minute limit below.
                    httpResponseMessage = httpClient.GetAsync(urlPath, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, httpClientTimeoutSource.Token).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Logger.LogError("DownloadFile() error: Exception on HttpClient.GetAsync(): " + ex.Message);
                    return null;
                }

                if (httpResponseMessage == null)
                {
                    Logger.LogError("DownloadFile() error: HttpResponseMessage is null.");
                    return null;
                }

                if (httpResponseMessage.Content == null || httpResponseMessage.Content.Headers == null)
                {
                    Logger.LogError("DownloadFile() error: API Http Response Message Header is null.");
                    return null;
                }

                // Content-Disposition and Content-Length are both required: the first supplies the
                // local file name and the second the expected size checked after the download. A
                // response without either is rejected before anything is written.
                var httpResponseMessageHeaderContentDisposition = httpResponseMessage.Content.Headers.ContentDisposition;
                var httpResponseMessageHeaderContentLength = httpResponseMessage.Content.Headers.ContentLength;

                if (httpResponseMessageHeaderContentDisposition == null)
                {
                    Logger.LogError("DownloadFile() error: API Header Content-Disposition is null.");
                    return null;
                }

                if (httpResponseMessageHeaderContentLength == null)
                {
                    Logger.LogError("DownloadFile() error: API Header Content-Length is null.");
                    return null;
                }

                string fileName = httpResponseMessageHeaderContentDisposition.FileName ?? string.Empty;

                if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(fileName.Trim()))
                {
                    Logger.LogError("DownloadFile() error: File Content Disposition header did not contain a 'filename' value.");
                    return null;
                }

                // Whitespace and quotes are trimmed, and Path.GetFileName drops any folder part,
                // so a quoted header name of ../x/rec.wav becomes rec.wav before
                // ConvertToSafeFileName runs. A name that ends up empty, "." or ".." is refused by
                // the next check.
                fileName = Archive_TimedWorker.ConvertToSafeFileName(Path.GetFileName(fileName.Trim().Trim('"')) ?? string.Empty).Trim();

                if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..")
                {
                    Logger.LogError("DownloadFile() error: File Content Disposition header did not contain a usable 'filename' value.");
                    return null;
                }

                // A file that already has this name is not overwritten; the path gets a numbered
                // suffix instead, such as rec.(1).wav.
                string localFilePath = GetFilePathAndIncrementForExistingFile(localCompleteFolderPath + fileName);

                retVal.FileName = fileName;
                retVal.LocalFilePath = localFilePath;
                long localBytesLength = 0;
                retVal.ContentLength = httpResponseMessageHeaderContentLength ?? 0;

                // Zero-length and tiny .zip responses are refused from the headers alone; these
                // branches set HasError, create no file, and fall through to return the result
                // object, not null.
                if (retVal.ContentLength == 0)
                {
                    string errorMessage = "We expected a file of 0 bytes.  We are throwing it away.\n" + fileName;
                    retVal.HasError = true;
                    retVal.ErrorMessage = errorMessage;
                    Logger.LogError(errorMessage);
                }
                else if (fileName.EndsWith(".zip") && retVal.ContentLength < 50)
                {
                    string errorMessage = string.Format("We expected a .zip file of {0} bytes.  This is too small to contain any files.  We are throwing it away.\n" + fileName, retVal.ContentLength.ToString());
                    retVal.HasError = true;
                    retVal.ErrorMessage = errorMessage;
                    Logger.LogError(errorMessage);
                }
                else if (retVal.ContentLength > 0)
                {
                    lock (DownloadFile_FileSave_Lock)
                    {
                        // Only the folder creation is under the lock; the file is opened after the
                        // lock is released.
                        Directory.CreateDirectory(Archive_TimedWorker.ConvertToSafeFolderPath(localCompleteFolderPath));
                    } // End lock (DownloadFile_FileSave_Lock)
                    // File.OpenWrite creates the file, or opens an existing one for writing from
                    // the start; the path here was just checked to be free.
                    if ((file = File.OpenWrite(localFilePath)) != null)
                    {
                        retVal.LocalFilePath = localFilePath;

                        // Reads 16 KB at a time; each chunk is written and flushed before the next
                        // read.
                        var bufferBytes = new byte[16384];
                        Stream responseStream = null;

                        try
                        {
                            responseStream = httpResponseMessage.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("DownloadFile() Error in response.GetResponseStream(): " + ex.Message);
                            file.Close();
                            return null;
                        }

                        if (responseStream == null || !responseStream.CanRead)
                        {
                            Logger.LogError("DownloadFile() error: Could not get stream when calling response.GetResponseStream()");
                            file.Close();
                            return null;
                        }

                        // The 60-minute limit is checked between reads, so it stops the loop at
                        // the next chunk boundary rather than interrupting a read in progress.
                        var endTime = DateTime.UtcNow.AddMinutes(60);

                        try
                        {
                            int length = 0;
                            int read = -1;
                            // The loop ends when Read returns 0 at the end of the stream; read
                            // starts at -1 so the first pass always runs.
                            while (responseStream.CanRead && read != 0)
                            {
                                if (DateTime.UtcNow > endTime)
                                {
                                    string errorMessage = "DownloadFile() error: File could not be downloaded in the time allowed (60 minutes).";
                                    Logger.LogError(errorMessage);
                                    retVal.HasError = true;
                                    retVal.ErrorMessage = errorMessage;
                                    break;
                                }

                                try
                                {
                                    // The lock is taken once per chunk, so concurrent downloads
                                    // interleave in 16 KB steps, and each chunk is flushed before
                                    // the lock is released.
                                    lock (DownloadFile_FileSave_Lock)
                                    {
                                        read = responseStream.Read(bufferBytes, 0, bufferBytes.Length);
                                        length += read;
                                        file.Write(bufferBytes, 0, read);
                                        file.Flush();
                                    } // End lock (DownloadFile_FileSave_Lock)
                                }
                                catch (Exception)
                                {
                                    string errorMessage = "DownloadFile() error: Error reading bytes from file Stream.";
                                    Logger.LogError(errorMessage);
                                    retVal.HasError = true;
                                    retVal.ErrorMessage = errorMessage;
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            string errorMessage = "DownloadFile() error: " + ex.Message;
                            Logger.LogError(errorMessage);
                            retVal.HasError = true;
                            retVal.ErrorMessage = errorMessage;
                        }
                        finally
                        {
                            // The length is read from the open file before it is closed, and the
                            // checks below compare it with Content-Length; both streams are closed
                            // whichever way the loop exits.
                            localBytesLength = file.Length;
                            file.Close();
                            responseStream.Close();
                            file = null;
                        }

                    } // End if ((file = File.OpenWrite(localFilePath)) != null)

                    // These checks use the bytes actually written. For example, a Content-Length
                    // of 1000 with 600 bytes on disk fails the last check and returns null; this
                    // method does not remove the partial file.
                    if (localBytesLength == 0)
                    {
                        string errorMessage = string.Format("We expected a file of {0} bytes, but downloaded a file of 0 bytes.  We are throwing it away.\n" + fileName, retVal.ContentLength.ToString());
                        retVal.HasError = true;
                        retVal.ErrorMessage = errorMessage;
                        Logger.LogError(errorMessage);
                        return null;
                    }

                    if (fileName.EndsWith(".zip") && localBytesLength < 50)
                    {
                        string errorMessage = string.Format("We downloaded a .zip file of {0} bytes.  This is too small to contain any files.  We are throwing it away.\n" + fileName, retVal.ContentLength.ToString());
                        retVal.HasError = true;
                        retVal.ErrorMessage = errorMessage;
                        Logger.LogError(errorMessage);
                        return null;
                    }

                    if (retVal.ContentLength > 0 && localBytesLength < retVal.ContentLength)
                    {
                        string errorMessage = string.Format("We received {0} bytes. But we expected {1} bytes when downloading the file.  We are keeping the file anyway.\n" + fileName, localBytesLength, retVal.ContentLength);
                        retVal.HasError = true;
                        retVal.ErrorMessage = errorMessage;
                        Logger.LogError(errorMessage);
                        return null;
                    }
                } // End if (contentLength > 0)
            }
            catch (Exception ex)
            {
                // Any other exception, such as a failure to open the local file, is logged with
                // the URL, closes the file if it is still open, and returns null.
                retVal.HasError = true;
                retVal.ErrorMessage = ex.Message;
                Logger.LogError(string.Format("Archive_Media_Service DownloadFile() error: An \"{0}\" exception was caught while trying to make the \"{1}\" web request.\nException Details:\n{2}", ex.GetType().Name, urlPath, ex.Message));
                if (file != null)
                    file.Close();
                return null;
            }

            return retVal;
        }

        /// <summary>
        /// Returns filePath if no file exists there, or else the first free name with a numbered
        /// suffix before the extension. With rec.wav taken, the first pass gives rec.(1).wav. If
        /// that is taken too, the two GetFileNameWithoutExtension calls strip ".wav" and then
        /// ".(1)", giving rec.(2).wav, and so on.
        /// </summary>
        private static string GetFilePathAndIncrementForExistingFile(string filePath)
        {
            filePath = Archive_TimedWorker.ConvertToSafeFolderPath(filePath);
            string extension = Path.GetExtension(filePath);
            string fileName = Path.GetFileName(filePath);
            // The folder part keeps its trailing separator, so folder + fileName rebuilds a full
            // path.
            string folder = filePath.Replace(fileName, string.Empty);

            int i = 0;
            while (File.Exists(folder + fileName))
            {
                i++;
                if (i == 1)
                    fileName = string.Format("{0}.({1}){2}", Path.GetFileNameWithoutExtension(fileName), i, extension);
                else
                    fileName = string.Format("{0}.({1}){2}", Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(fileName)), i, extension);
            }

            return folder + fileName;
        }

        /// <summary>
        /// Writes a JSON metadata file for one interaction into localFolderPath and records the
        /// outcome in the first entry of interactionFileResult, which must hold at least one
        /// element. P gets the saved file name, and C is set to 1 only after the write succeeds.
        /// Nothing is written when the interaction or the folder path is missing.
        /// </summary>
        internal static void SaveInteractionDetailsAsJsonFile(Archive_Interaction_Media interactionMedia, string localFolderPath, string localMediaFileName, short mediaTypeId, long contentLength, ref List<Archive_History.Archive_History_File> interactionFileResult)
        {
            if (interactionMedia == null || interactionMedia.Interaction == null || string.IsNullOrEmpty(localFolderPath))
                return;

            // A metadata file name supplied by the server is used as is; otherwise a name is built
            // from the media type, the interaction date and time, the record id and the type id.
            string fileName = interactionMedia.Interaction.MetaDataFilename;

            if (string.IsNullOrEmpty(interactionMedia.Interaction.MetaDataFilename))
            {
                string mediaType = "call";

                // Type ids 1 and 5 both map to "call", and any id not listed, including 7, maps to
                // "other".
                switch (interactionMedia.MediaTypeId)
                {
                    case 1:
                        mediaType = "call";
                        break;
                    case 2:
                        mediaType = "audiominingindex";
                        break;
                    case 3:
                        mediaType = "screen";
                        break;
                    case 4:
                        mediaType = "message";
                        break;
                    case 5:
                        mediaType = "call";
                        break;
                    case 6:
                        mediaType = "transcription";
                        break;
                    default:
                        mediaType = "other";
                        break;
                }

                // For example, type 3 with record id 42 gives "screen-", the date as yyyyMMdd,
                // "-", the time as HHmmss, then "-42-3"; ".json" is added next.
                fileName = (mediaType + "-" + interactionMedia.Interaction.interactionDate.ToString("yyyyMMdd") + "-" + interactionMedia.Interaction.interactionDate.ToString("HHmmss") + "-" + interactionMedia.Interaction.recordId + "-" + interactionMedia.MediaTypeId);

            }

            fileName += ".json";

            string localCompleteFilePath = string.Empty;

            try
            {
                // Holding the lock from name choice to file creation stops a second save from
                // picking the same incremented name before this file exists.
                lock (SaveInteractionAsFile_Lock)
                {
                    localCompleteFilePath = Archive_TimedWorker.ConvertToSafeFolderPath(localFolderPath) + Archive_TimedWorker.ConvertToSafeFileName(fileName);
                    localCompleteFilePath = GetFilePathAndIncrementForExistingFile(localCompleteFilePath);

                    // Creates the folder part of the final path, that is, the path with its file
                    // name removed.
                    Directory.CreateDirectory(localCompleteFilePath.Replace(Path.GetFileName(localCompleteFilePath), string.Empty));

                    string tempFileName = Path.GetFileName(localCompleteFilePath);
                    tempFileName = ((tempFileName.ToLower() == "badrequestresponse.bin") ? string.Empty : tempFileName);

                    // P is set before the write, so after a failed write it holds the name while C
                    // stays unchanged.
                    interactionFileResult[0].P = tempFileName;

                    using (FileStream fs = File.Create(localCompleteFilePath))
                    {
                        // An ExpandoObject lets each media type carry only its own fields;
                        // properties never assigned are left out of the JSON rather than written
                        // as null.
                        dynamic obj = new System.Dynamic.ExpandoObject();
                        obj.recordId = interactionMedia.Interaction.recordId;
                        obj.interactionDate = interactionMedia.Interaction.interactionDate;
                        obj.recordingNumber = interactionMedia.Interaction.recordingNumber;
                        // filePath names the media file as localMediaFileName inside the same
                        // folder as this JSON file.
                        obj.filePath = localCompleteFilePath.Replace(Path.GetFileName(localCompleteFilePath), string.Empty) + localMediaFileName;
                        obj.contentLength = contentLength;
                        // Types 1, 5 and 7 get redirect fields; 1, 5, 7 and 4 get from, to and
                        // direction; 1, 5, 7 and 3 get duration; only type 4 gets messageText.
                        if (new int[] { 1, 5, 7 }.Contains(interactionMedia.MediaTypeId))
                        {
                            obj.RedirectedFrom = interactionMedia.Interaction.redirectedFrom;
                            obj.RedirectedTo = interactionMedia.Interaction.redirectedTo;
                        }
                        if (new int[] { 1, 5, 7, 4 }.Contains(interactionMedia.MediaTypeId))
                        {
                            obj.fromNumber = interactionMedia.Interaction.fromNumber;
                            obj.toNumber = interactionMedia.Interaction.toNumber;
                            obj.direction = interactionMedia.Interaction.direction;
                        }
                        if (new int[] { 1, 5, 7, 3 }.Contains(interactionMedia.MediaTypeId))
                        {
                            obj.duration = interactionMedia.Interaction.duration;
                        }
                        if (interactionMedia.MediaTypeId == 4)
                        {
                            obj.messageText = interactionMedia.Interaction.messageText;
                        }

                        var file = JsonConvert.SerializeObject(obj);
                        // The JSON is written as UTF-8 bytes with no byte-order mark.
                        fs.Write(Encoding.UTF8.GetBytes(file));
                    }
                }

                interactionFileResult[0].C = 1;
            }
            catch (Exception ex)
            {
                // Failures go to the console rather than the Logger and are not rethrown, so the
                // caller sees them only as C left unset.
                Console.WriteLine(string.Format("Archive_Media_Service SaveInteractionAsFile() error: An \"{0}\" exception was caught while save the \"{1}\" file.\nException Details:\n{2}", ex.GetType().Name, localCompleteFilePath, ex.ToString()));
            }
        }

        /// <summary>
        /// Tells the server the record is archived, with the label URL-escaped. The response is
        /// ignored, so a failure shows only in the log, after the 30-second wait that follows a
        /// network error.
        /// </summary>
        internal static void SetInteractionIsArchivedFlag(string authToken, long recordId, short mediaType, string archiveLabel = "")
        {
            string queryString = "?authtoken=" + authToken
                    + "&mediatype=" + mediaType.ToString()
                    + "&recordId=" + recordId.ToString()
                    + "&archiveLabel=" + System.Uri.EscapeDataString(archiveLabel);

            HttpStatusCode statusCode;

            GetApiResponseAsJsonString("dev/interaction/markasarchived" + queryString, RequestMethod.GET, null, out statusCode);
        }

        /// <summary>
        /// Asks the server, through a GET, to mark the record as deleted; as with the archive flag,
        /// the response and status are discarded.
        /// </summary>
        internal static void SetInteractionToDeleteFlag(string authToken, long recordId, short mediaType, bool markAsToDelete = true)
        {
            string queryString = "?authtoken=" + authToken
                    + "&mediatype=" + mediaType.ToString()
                    + "&recordId=" + recordId.ToString();

            HttpStatusCode statusCode;

            GetApiResponseAsJsonString("dev/interaction/markasdeleted" + queryString, RequestMethod.GET, null, out statusCode);
        }
        #endregion
    }
}
