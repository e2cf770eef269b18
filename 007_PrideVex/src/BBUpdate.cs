/*
 * Downloads an installer for a chosen version into a folder on a background thread, resumes
 * partial downloads where the server allows it, checks the file's MD5 and can then launch the
 * result. GetLastUpdate asks a SOAP service for the newest version and its URL, and
 * SetDesiredVersion stores them. StartDownloadUpdate then deletes other files from the folder and
 * writes to a ".download" file; once the MD5 matches, that file is renamed to the final installer
 * name. IsAvailableUpdate and InstallUpdate only look at that final file. The downloadThread field
 * is the shared state: it is non-null while a download runs, and both the thread and
 * StopDownloadUpdate clear it.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.ServiceModel;
using BBLogLibraryCore;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;


namespace PrideVex
{
    public class BBUpdate
    {
        #region Declaration
        /// <summary>
        /// Both values count bytes for the current session only; on a resumed download they exclude
        /// bytes already on disk.
        /// </summary>
        public delegate void ProgressHandler(Int64 current, Int64 total);
        /// <summary>
        /// Raised once per download attempt that is not retried; false covers a checksum mismatch,
        /// a stop request and any exception.
        /// </summary>
        public delegate void CompleteHandler(bool success);

        public event ProgressHandler Progress;
        public event CompleteHandler Complete;
        #endregion

        #region Properties
        public string updateVersion { get; private set; }

        /// <summary>
        /// Reports only whether a thread reference is held, so it turns false when the thread
        /// clears the field at its end or when StopDownloadUpdate clears it.
        /// </summary>
        public bool IsDownloading
        {
            get
            {
                return downloadThread != null;
            }
        }
        /// <summary>
        /// True only when the renamed, checksum-verified installer exists; a leftover ".download"
        /// file does not count.
        /// </summary>
        public bool IsAvailableUpdate
        {
            get
            {
                var exist = File.Exists(GetFilePath(this.updateVersion));
                BBLog.Info(MethodBase.GetCurrentMethod(), "{0}, updateVersion {1}", exist, this.updateVersion);
                return exist;
            }
        }
        #endregion

        #region Fields
        private String updateVersionUrl;
        private string updatesPath;
        private string updatesFileNamePattern;

        /// <summary>
        /// Written by the caller's thread and polled by the download thread in its read loop;
        /// volatile makes the loop see the change.
        /// </summary>
        private volatile bool stopThread = false;
        private Thread downloadThread = null;
        #endregion

        #region Constructor
        /// <summary>
        /// The pattern takes the version as {0} in string.Format, so the default gives names such
        /// as "Update_v2.1.exe".
        /// </summary>
        public BBUpdate(string updatesPath, string updatesFileNamePattern = "Update_v{0}.exe")
        {
            this.updatesPath = updatesPath;
            this.updatesFileNamePattern = updatesFileNamePattern;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// A new version or URL is ignored while a download runs, so the running thread never sees
        /// its target file name change mid-transfer.
        /// </summary>
        public void SetDesiredVersion(string updateVersion, string updateVersionUrl)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (IsDownloading == false)
            {
                this.updateVersion = updateVersion;
                this.updateVersionUrl = updateVersionUrl;
            }
            else
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Can't update version, in download state");
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Keeps only the two files that belong to the current version, both the final and the
        /// partial one, so a partial download of the same version survives to be resumed. With
        /// version "2.1" and the default pattern, "Update_v2.1.exe" and "Update_v2.1.exe.download"
        /// stay and every other file is deleted. A failed delete is not caught here and propagates
        /// out of StartDownloadUpdate.
        /// </summary>
        private void CheckDownloads()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            foreach (string dir in Directory.EnumerateFiles(updatesPath))
            {
                if ((dir != Path.Combine(updatesPath, GetFileName(this.updateVersion))) &&
                    (dir != Path.Combine(updatesPath, GetFileName(this.updateVersion, true))))
                {
                    File.Delete(dir);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Deletes every file in the folder regardless of version; a missing folder is a no-op, and
        /// a file that cannot be deleted is logged and skipped.
        /// </summary>
        public static void CleanDownloads(string updatesPath)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (Directory.Exists(updatesPath))
            {
                foreach (string dir in Directory.EnumerateFiles(updatesPath))
                {
                    try
                    {
                        File.Delete(dir);
                    }
                    catch (Exception e)
                    {
                        BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                    }
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The ".download" suffix marks the partial file that is written during transfer and
        /// renamed after the MD5 check.
        /// </summary>
        private string GetFileName(string version, bool download = false)
        {
            string ret = string.Format(updatesFileNamePattern, version);

            if (download)
            {
                ret += ".download";
            }

            return ret;
        }

        private string GetFilePath(string version, bool download = false)
        {
            return Path.Combine(this.updatesPath, GetFileName(version, download));
        }

        /// <summary>
        /// Launches the final installer through the shell with the given arguments. It returns true
        /// only if Process.Start returned a process object, and false when the file is missing or
        /// starting it throws.
        /// </summary>
        public bool InstallUpdate(string cmdLine)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool ret = false;
            try
            {
                string path = GetFilePath(this.updateVersion);
                if (File.Exists(path))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Installer found, starting");

                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = path;
                    psi.Arguments = cmdLine;
                    psi.UseShellExecute = true;
                    ret = Process.Start(psi) != null;
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);
            return ret;
        }

        /// <summary>
        /// Returns at once if a thread is already held, so at most one download runs per instance.
        /// The folder is created before cleanup, so enumerating it cannot fail on a missing
        /// directory.
        /// </summary>
        public void StartDownloadUpdate()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (downloadThread != null)
            {
                return;
            }

            stopThread = false;
            Directory.CreateDirectory(updatesPath);

            // Remove unrelated updates
            CheckDownloads();

            // With no URL set, the call only cleans the folder and starts nothing.
            if (String.IsNullOrEmpty(updateVersionUrl) == false)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "New version exists");

                //Check for exists
                if (!File.Exists(GetFilePath(this.updateVersion)))
                {
                    //Start download
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Create download thread");
                    // The loop runs once, except for a single restart after a 416 response; every
                    // other path reaches the break.
                    downloadThread = new Thread(delegate ()
                    {
                        BBLog.SetThreadName("BBUpdateThread");
                        bool wasRestarted = false;
                        while (true)
                        {
                            string tempFile = "";
                            try
                            {
                                //Create file
                                tempFile = GetFilePath(this.updateVersion, true);
                                BBLog.Info(MethodBase.GetCurrentMethod(), "Create file for download: {0}", tempFile);
                                string md5 = null;
                                // OpenOrCreate keeps the bytes already in a partial file so the
                                // transfer can continue after them.
                                using (FileStream fn = File.Open(tempFile, FileMode.OpenOrCreate, FileAccess.Write))
                                {
                                    HttpWebRequest webex = (HttpWebRequest)WebRequest.Create(updateVersionUrl);
                                    WebResponse webResponse = webex.GetResponse();
                                    // The expected MD5 comes from the first, full-file response,
                                    // before any range request is made.
                                    md5 = BBUtils.GetMD5FromWebResponse(webResponse);
                                    long totalLength = webResponse.ContentLength;

                                    // A partial file that is already the full length or longer is
                                    // trimmed to the server's length and not downloaded again, so
                                    // the MD5 check alone decides whether it is usable.
                                    if (fn.Length >= totalLength)
                                    {
                                        BBLog.Info(MethodBase.GetCurrentMethod(), "Existing file has larger size, cut it");
                                        fn.SetLength(totalLength);
                                    }
                                    else
                                    {
                                        // Without "Accept-Ranges: bytes" the server may not honour
                                        // a range, so writing restarts at offset 0 and overwrites
                                        // the old bytes.
                                        if (webResponse.Headers["Accept-Ranges"]?.ToLower() != "bytes")
                                        {
                                            BBLog.Warning(MethodBase.GetCurrentMethod(), "Accept-Ranges header doesn't exist");
                                            fn.Position = 0;
                                        }
                                        else
                                        {
                                            fn.Position = fn.Length;
                                        }

                                        // Example: the server reports 10000 bytes and 4096 are on
                                        // disk with ranges allowed. The first response is closed
                                        // and a new request asks for bytes 4096 to 9999, so
                                        // receivedLength becomes 5904.
                                        if (fn.Position != 0)
                                        {
                                            BBLog.Info(MethodBase.GetCurrentMethod(), "Resume download from position {0}", fn.Position);

                                            webResponse.Close();
                                            webex = (HttpWebRequest)WebRequest.Create(updateVersionUrl);
                                            webex.AddRange(fn.Position, totalLength - 1);
                                            webResponse = webex.GetResponse();
                                        }

                                        BBLog.Info(MethodBase.GetCurrentMethod(), "Start downloading");
                                        Int64 consumedLength = 0;
                                        Int64 receivedLength = totalLength - fn.Length;
                                        using (Stream str = webResponse.GetResponseStream())
                                        {
                                            byte[] bytes = new byte[0x1000];
                                            int count = 0;
                                            // The loop ends on end of stream (a zero-byte read
                                            // writes nothing) or on a stop request. Progress is
                                            // raised on this download thread, not the caller's.
                                            do
                                            {
                                                count = str.Read(bytes, 0, 0x1000);
                                                fn.Write(bytes, 0, count);
                                                consumedLength += count;

                                                Progress?.Invoke(consumedLength, receivedLength);
                                            } while (count > 0 && !stopThread);
                                        }
                                        BBLog.Info(MethodBase.GetCurrentMethod(), "Download completed");
                                    }
                                }


                                bool success = false;
                                // After a stop request the partial file is left in place, so a
                                // later StartDownloadUpdate for the same version resumes it.
                                if (!stopThread)
                                {
                                    // Check MD5
                                    if (BBUtils.GetFileMD5(tempFile) == md5)
                                    {
                                        BBLog.Info(MethodBase.GetCurrentMethod(), "Checksum is correct, rename file");
                                        // Renaming only after the checksum matches means the final
                                        // file name always refers to a verified installer.
                                        File.Move(tempFile, GetFilePath(this.updateVersion));
                                        success = true;
                                    }
                                    else
                                    {
                                        BBLog.Error(MethodBase.GetCurrentMethod(), "Checksum is incorrect, delete file");
                                        if (File.Exists(tempFile))
                                        {
                                            File.Delete(tempFile);
                                        }
                                    }
                                }
                                else
                                {
                                    BBLog.Info(MethodBase.GetCurrentMethod(), "Stop thread called");
                                }

                                Complete?.Invoke(success);
                            }
                            catch (WebException webex)
                            {
                                if (webex.Response != null)
                                {
                                    // 416 means the requested range does not fit the server's
                                    // file. The partial file is deleted and the whole download is
                                    // retried once from scratch; a second 416 is reported as a
                                    // failure.
                                    if (((HttpWebResponse)webex.Response).StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                                    {
                                        BBLog.Error(MethodBase.GetCurrentMethod(), "Server returned RequestedRangeNotSatisfiable error");
                                        BBUtils.TryDeleteFile(tempFile);

                                        if (wasRestarted == false)
                                        {
                                            BBLog.Warning(MethodBase.GetCurrentMethod(), "Restart download from beginning");
                                            wasRestarted = true;
                                            continue;
                                        }
                                        else
                                        {
                                            BBLog.Warning(MethodBase.GetCurrentMethod(), "Already restarted, report an error");
                                        }
                                    }
                                    else
                                    {
                                        BBLog.Error(MethodBase.GetCurrentMethod(), "Server returned {0} error", ((HttpWebResponse)webex.Response).StatusCode);
                                        BBLog.Exception(MethodBase.GetCurrentMethod(), webex);
                                    }
                                }
                                else
                                {
                                    BBLog.Error(MethodBase.GetCurrentMethod(), "webex.Response == null");
                                    BBLog.Exception(MethodBase.GetCurrentMethod(), webex);
                                }

                                Complete?.Invoke(false);
                            }
                            catch (Exception e)
                            {
                                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                                Complete?.Invoke(false);
                            }

                            break;
                        }

                        // Clearing the field on exit makes IsDownloading false and lets
                        // StartDownloadUpdate begin a new download.
                        downloadThread = null;
                    });
                    // As a background thread it does not keep the process alive when the
                    // application exits.
                    downloadThread.IsBackground = true;
                    downloadThread.Start();

                }
                else
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "New installer is available");
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Sets the stop flag, which the read loop checks after each block, then waits for the
        /// thread. After a timed-out Join the field is cleared whether or not the thread has
        /// finished.
        /// </summary>
        public void StopDownloadUpdate(TimeSpan? timeout = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, timeout: {0}", timeout);

            var thread = downloadThread;
            if (thread == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no download thread");
                return;
            }

            stopThread = true;
            if (timeout != null)
            {
                thread.Join(timeout.Value);
            }
            else
            {
                thread.Join();
            }
            downloadThread = null;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Waits without a timeout and does not request a stop, so it returns only when the
        /// download ends on its own.
        /// </summary>
        public void WaitDownloadUpdateFinish()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var thread = downloadThread;
            if (thread == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no download thread");
                return;
            }

            thread.Join();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The binding uses transport security only when the URL starts with "https:"
        /// (case-insensitive). The return value is whatever the service reports; an exception is
        /// logged and gives false.
        /// </summary>
        public static bool GetLastUpdate(string productName, bool releaseOnly, bool forceUpdateOnly, out string version, out string updateUrl, string url = "https://updates.vendor.example/updates.asmx")
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, productName: {0}, releaseOnly: {1}, forceUpdateOnly: {2}", productName, releaseOnly, forceUpdateOnly);

            bool ret = false;
            version = null;
            updateUrl = null;
            try
            {
                BasicHttpBinding binding = new BasicHttpBinding(url.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);

                using (UpdatesService.UpdatesSoapClient client = new UpdatesService.UpdatesSoapClient(binding, new EndpointAddress(url)))
                {
                    ret = client.GetProductLastBuild(productName, releaseOnly, forceUpdateOnly, out version, out updateUrl);
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}, version: {1}", ret, version);

            return ret;
        }
        #endregion
    }
}
