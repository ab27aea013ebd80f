/*
 * Downloads firmware files from Azure blob containers into temp files and uploads the
 * application's log4net file to a logs container. Both download methods clear a shared static
 * version string, parse the version from the chosen blob name and return the temp file path or
 * null. FwVersion reads that string, so call it after a download completes. DownloadSa2 picks a
 * blob by a name taken from a JSON list fetched through HttpRequestsHelpers when no name is given,
 * while Download takes the only blob in a container. UploadLogFile copies the current log to the
 * temp folder, uploads the copy, then calls EraseLogFile to truncate the log and write system
 * details at debug level.
 */
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DorriRa.Helpers;
using Microsoft.Win32;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;

namespace DorriRa.Models
{
    public static class BlobStorageHelper
    {
        /// <summary>
        /// Container that receives the uploaded log files.
        /// </summary>
        static string logsContainerName = "trk-updater-logs";
        //stable version
        static string containerSa1Name = "prod-fws";
        static string containerSa2Name = "sa2fws";
        /// <summary>
        /// This value and the connection string below are read from environment variables once,
        /// when the class is first used, and fall back to the built-in values.
        /// </summary>
        static string fwUpdateSa2Json = Environment.GetEnvironmentVariable("DORRIRA_SA2_FW_UPDATE_JSON") ?? "https://norribex.blob.core.windows.net/sa2fws/sa2FwUpdater.json";
        static string connectionString = Environment.GetEnvironmentVariable("DORRIRA_STORAGE_CONNECTION_STRING") ?? "DefaultEndpointsProtocol=https;AccountName=norribex;AccountKey=<storage-account-key>;EndpointSuffix=core.windows.net";

        /// <summary>
        /// Holds the version parsed by the last successful download. It becomes an empty string at
        /// the start of each download and after any failure.
        /// </summary>
        static string fwVer = "";

        public static string FwVersion()
        {
            return fwVer;
        }

        /// <summary>
        /// Returns the temp file path of the downloaded blob. Returns null when the JSON list is
        /// empty or unavailable, when no blob name contains filename, or when any step throws.
        /// </summary>
        public static async Task<string> DownloadSa2(String filename = null)
        {
            fwVer = "";
            try
            {
                CloudStorageAccount storageAccount = CloudStorageAccount.Parse(connectionString);
                CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();

                //If no filename is provided, try to get from json
                if (string.IsNullOrWhiteSpace(filename))
                {
                    HttpRequestsHelpers _helper = new HttpRequestsHelpers();
                    List<FotaInfoModel> _res = await _helper.GetFotaFwsInfo(fwUpdateSa2Json);
                    if (_res == null || _res.Count <= 0)
                    {
                        return null;
                    }
                    // Keeps only the part after the last slash, so a fwName of "a/b/fw_1.2.bin"
                    // gives "fw_1.2.bin".
                    filename = _res[0].FwName.Split("/".ToCharArray()).Last();
                }

                CloudBlobContainer container = blobClient.GetContainerReference(containerSa2Name);
                // The flat listing returns no directory entries. A non-block blob would make the
                // cast throw during enumeration, and the catch turns that into a null result.
                IEnumerable<CloudBlockBlob> blockslist =
                blobClient.GetContainerReference(containerSa2Name).ListBlobs(null,
                    true, BlobListingDetails.All, null, null).Cast<CloudBlockBlob>();

                if (blockslist != null)
                {
                    foreach(var b in blockslist)
                    { }

                    // Matching is by substring, so the first blob whose name contains filename
                    // wins, including names under virtual folders.
                    if (blockslist.Count() > 0 && blockslist.Any(b => b.Name.Contains(filename)))
                    {
                        string fname = blockslist.First(f => f.Name.Contains(filename)).Name;

                        // The version is the text between the last underscore and the last dot.
                        // For "fw_1.4.7.bin", underscoreIndex is 2 and the last dot is at 8, so
                        // Substring(3, 5) gives "1.4.7". A name with no dot gives a negative
                        // length, and the catch handles the throw.
                        int underscoreIndex = fname.LastIndexOf("_");
                        var lengthToDot = fname.LastIndexOf(".") - underscoreIndex;
                        fwVer = fname.Substring(underscoreIndex + 1, lengthToDot - 1);

                        // GetTempFileName creates an empty file, and FileMode.Create overwrites it
                        // with the blob.
                        String destinationFile = Path.GetTempFileName();
                        await container.GetBlockBlobReference(fname).DownloadToFileAsync(destinationFile, FileMode.Create);
                        return destinationFile;
                    }
                }
            }
            catch (Exception e)
            {
                fwVer = "";
            }
            return null;
        }

        /// <summary>
        /// Uses the named container, or the default firmware container when the name is blank.
        /// Downloads only when the container holds exactly one blob; zero or several blobs give
        /// null.
        /// </summary>
        public static async Task<string> Download(String _containerName = null)
        {
            fwVer = "";
            try
            {
                CloudStorageAccount storageAccount = CloudStorageAccount.Parse(connectionString);
                CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();

                String containerStr = _containerName;
                if (string.IsNullOrWhiteSpace(_containerName))
                {
                    containerStr = containerSa1Name ;
                }

                CloudBlobContainer container = blobClient.GetContainerReference(containerStr);
                container.ListBlobs(null, false, BlobListingDetails.None);
                foreach (var item in container.ListBlobs(null, false, BlobListingDetails.None))
                {  }

                IEnumerable<CloudBlockBlob> list =
                blobClient.GetContainerReference(containerStr).ListBlobs(null,
                    true, BlobListingDetails.All, null, null).Cast<CloudBlockBlob>();
                if (list != null)
                {
                    foreach (var c in list)
                    { }
                    // Materializes the listing once, so the count check and the index read the
                    // same snapshot.
                    List<CloudBlockBlob> listblob = list.ToList();

                    if (listblob.Count == 1)
                    {
                        string fname = listblob[0].Name;
                        int underscoreIndex = fname.LastIndexOf("_");
                        var lengthToDot = fname.LastIndexOf(".") - underscoreIndex;
                        // Same version parse as in DownloadSa2, for example "fw_2.0.1.bin" gives
                        // "2.0.1".
                        fwVer = fname.Substring(underscoreIndex + 1, lengthToDot - 1);

                        String destinationFile = Path.GetTempFileName();
                        await container.GetBlockBlobReference(fname).DownloadToFileAsync(destinationFile, FileMode.Create);
                        return destinationFile;
                    }
                }

            }
            catch (Exception e)
            {
                fwVer = "";
            }

            return null;
        }

        /// <summary>
        /// Being async void, callers cannot await this method or observe its failures, and every
        /// exception is caught inside. The default blob name is "trk_WIN_&lt;local
        /// timestamp&gt;_&lt;guid&gt;.log". A non-empty userInfoText takes the place of the guid.
        /// </summary>
        public static async void UploadLogFile(String userInfoText = null)
        {
            try
            {
                CloudStorageAccount storageAccount = CloudStorageAccount.Parse(connectionString);
                CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();

                CloudBlobContainer container = blobClient.GetContainerReference(logsContainerName);

                string nowDate = (DateTime.Now).ToString("yyyy-MM-dd-HH_mm_ss");
                string fName = "trk_WIN_" + nowDate + "_" + Guid.NewGuid().ToString() + ".log";
                fName = fName.Replace("/", "-");
                if (userInfoText != null && userInfoText.Length > 0)
                {
                    fName = "trk_WIN_" + nowDate + "_" + userInfoText;
                    // Slashes in userInfoText become underscores, so the text cannot add virtual
                    // folder levels to the blob name.
                    fName = fName.Replace("/", "_") + ".log";
                }

                //Get current file path
                var fileAppender = ((Hierarchy)LogManager.GetRepository()).Root.Appenders.OfType<FileAppender>().FirstOrDefault();
                // Without a FileAppender, originalFile is empty and File.Copy throws, so nothing
                // is uploaded and the log is not erased.
                string originalFile = fileAppender != null ? fileAppender.File : string.Empty;

                //copy to temp folder to prevent file locked by other process
                string _cpy = Path.Combine(Path.GetTempPath(), Path.GetFileName(originalFile));
                // Overwrite is true, so a copy left by an earlier upload is replaced.
                File.Copy(originalFile, _cpy, true);

                await container.GetBlockBlobReference(fName).UploadFromFileAsync(_cpy);

                // Erasing happens only after the upload completes, so a failed upload leaves the
                // log intact.
                EraseLogFile();
            }
            catch (Exception e) { }
        }

        /// <summary>
        /// For each rolling file appender, switches to minimal locking so the file is not held
        /// open, then truncates the file. It then logs user, machine and OS details at debug level,
        /// so the emptied log starts with them.
        /// </summary>
        public static void EraseLogFile()
        {
            var _log = LogManager.GetLogger(typeof(App));
            try
            {
                foreach (var appender in LogManager.GetRepository().GetAppenders())
                {
                    var fileAppender = appender as RollingFileAppender;
                    if (fileAppender != null)
                    {
                        fileAppender.ImmediateFlush = true;
                        // MinimalLock opens the file only during each write, which lets the
                        // FileStream below open it. ActivateOptions applies the new settings.
                        fileAppender.LockingModel = new FileAppender.MinimalLock();
                        fileAppender.ActivateOptions();


                        if (fileAppender != null && File.Exists(fileAppender.File))
                        {
                            String _fileLog = fileAppender.File;
                            fileAppender.File = _fileLog;
                            FileStream fs = null;
                            try
                            {
                                // FileMode.Create truncates the existing file to zero length. If
                                // opening fails, the error is logged and the loop moves to the
                                // next appender.
                                fs = new FileStream(_fileLog, FileMode.Create);
                            }
                            catch (Exception ex)
                            {
                                _log.Error("Could not clear the file log", ex);
                            }
                            finally
                            {
                                if (fs != null)
                                { fs.Close(); }
                            }


                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Generic Exception: Could not clear the file log", ex);
            }

            // The empty default is used when the key exists but has no ReleaseId value.
            var windowsVersion = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId", "").ToString();

            Console.WriteLine(windowsVersion);
            // The block starts with a line break, so it begins on its own line after the log entry
            // prefix.
            string systemInfo = "\r\n" +
                "----- SYSTEM INFO -----" +
                "\r\n" + "username: " + Environment.UserName +
                "\r\n" + "machine name: " + Environment.MachineName +
                "\r\n" + "os version: " + windowsVersion +
                "\r\n" + String.Format("is 64 bit: {0}", Environment.Is64BitOperatingSystem) +
                "\r\n" + "current path: " + Environment.CurrentDirectory +
                "\r\n" + "----- END SYSTEM INFO -----";

            _log.Debug(systemInfo);

        }
    }
}
