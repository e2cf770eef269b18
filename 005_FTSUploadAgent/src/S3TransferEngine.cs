/*
 * Runs S3 uploads on a background thread and lets callers queue, cancel, pause, resume, retitle
 * and list them. The constructor starts a thread that builds the transfer object s3ft and the
 * description handler, signals startedEvent, then calls the handler's UploadFiles; once that
 * returns or throws, s3ft is disposed and cleared. AddFileToUpload asks the FTS web service for
 * upload settings, writes them into a description file and moves that file into the handler's
 * queue folder. The other public methods look up descriptions while holding the handler's lock.
 * The private handlers forward progress and state changes to subscribers, complete or cancel
 * uploads on the server, and renew AWS credentials that are close to expiring before an upload
 * starts.
 */
using FBUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Reflection;
using BBLogLibraryCore;
using Blueberry.TDFHandler;
using Blueberry.S3FileTransfer;
using System.Security.Cryptography;

namespace FTSUploadAgent
{
    /// <summary>
    /// s3ft and dtfHandler are assigned on the engine thread and read by the public methods from
    /// other threads. While s3ft is null, each public method returns ServerNotReady or null instead
    /// of touching the handler.
    /// </summary>
    class S3TransferEngine
    {
        /// <summary>
        /// The engine thread. Stop joins it after stopping the handler's watching.
        /// </summary>
        private Thread mainThread;

        /// <summary>
        /// Null before the engine thread creates it and again after that thread exits; the public
        /// methods treat null as "not ready".
        /// </summary>
        public Blueberry.S3FileTransfer.S3FileTransfer s3ft;
        /// <summary>
        /// Supplies queueFolder and the lockAccess object that the public methods hold while they
        /// search or change the description list.
        /// </summary>
        public TDFHandler dtfHandler;
        /// <summary>
        /// New description files are written here first and then moved into the queue folder. The
        /// constructor creates it if it is absent.
        /// </summary>
        string tempFolder;
        string workingFolder;
        /// <summary>
        /// Manual-reset event that the engine thread sets once dtfHandler is assigned, or in its
        /// finally block if setup failed, so a waiter is always released.
        /// </summary>
        ManualResetEvent startedEvent;

        /// <summary>
        /// The four delegate types below back subscriber callbacks. Each is stored in a field, set
        /// through its matching property and invoked by the private handlers.
        /// </summary>
        public delegate void ProgressPartEvent(Part part);
        ProgressPartEvent progressPartEvent;

        public delegate void StateChangeEvent(TransferDescription td);
        StateChangeEvent stateChangeEvent;

        public delegate void OnIdleEvent();
        OnIdleEvent onIdleEvent;

        public delegate void OnLoadedEvent();
        OnLoadedEvent onLoadedEvent;

        /// <summary>
        /// Flag values for the Win32 MoveFileEx call. DeleteFile uses only the delay-until-reboot
        /// flag.
        /// </summary>
        [Flags]
        internal enum MoveFileFlags
        {
            MOVEFILE_REPLACE_EXISTING = 0x00000001,
            MOVEFILE_COPY_ALLOWED = 0x00000002,
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
            MOVEFILE_WRITE_THROUGH = 0x00000008
        }

        /// <summary>
        /// Called with a null new name and the delay-until-reboot flag, Windows marks the file for
        /// deletion at the next restart. DeleteFile uses this when the source file cannot be
        /// deleted right away.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        /// <summary>
        /// Returns as soon as the thread has started and does not wait for its setup. Until the
        /// thread assigns s3ft, the public methods answer with ServerNotReady or null.
        /// </summary>
        public S3TransferEngine()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Created");

            // Start working thread

            workingFolder = FBSettings.GetFTSPath();

            // Sits under the user's local application data, so each Windows user gets a separate
            // temp folder.
            tempFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Temp\Ex7FTSUploadAgentTemp");
            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }

            // Created unset before the thread starts, so Stop has something to wait on even if the
            // thread has not run yet.
            startedEvent = new ManualResetEvent(false);

            try
            {
                mainThread = new Thread(MainTransferEngineThread);

                mainThread.Name = "Main Transfer Engine";

                BBLog.Info(MethodBase.GetCurrentMethod(), "Before starting main thread");
                mainThread.Start();
            }
            catch (ThreadAbortException tae)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed creating MainTransferEngineThread");
                BBLog.Exception(MethodBase.GetCurrentMethod(), tae);
                mainThread = null;
                // mainThread is cleared before rethrowing, so Stop will not try to join it.
                throw;
            }
        }

        /// <summary>
        /// Waits for the engine thread to finish setup, stops the handler's watching and then joins
        /// the thread, whose finally block disposes s3ft. If the handler was never created,
        /// dtfHandler is null and Stop returns without joining.
        /// </summary>
        public void Stop()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Without this wait, a Stop called right after construction could find dtfHandler
            // still null and return while the thread goes on to start uploading.
            startedEvent.WaitOne();

            if (dtfHandler != null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "dtfHandler != null");

                dtfHandler.StopWatching();

                if (mainThread != null)
                {
                    mainThread.Join();
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Returns Ok only when the server answers with result code Ok and agent AmazonS3 and the
        /// description has been queued. It returns NotSupported for any other agent, the server's
        /// own code for an answer that is not Ok, and Error for an empty answer. ResultParam gets
        /// the server's ResultParam text whenever an answer is parsed, whatever the code.
        /// </summary>
        public FTS.FTSClientErrorCode AddFileToUpload(string file, string node, string fileTitle, string userName, string userPassword, string ftsWebServiceURL,
                                                      FTS.FTSClientMetadata metadata, bool deleteOnComplete, bool DeleteTDFOnComplete,
                                                      FTS.FBCPublicity Shared, string Type, string SubType, string Guid,
                                                      out string ResultParam)
        {
            ResultParam = null;

            if (s3ft == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "s3ft == null");
                return FTS.FTSClientErrorCode.ServerNotReady;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "File: {0}", file);

            FTS.FTSClient ftsClient = new FTS.FTSClient(ftsWebServiceURL);
            
            ftsClient.SetLoginDetails(userName, userPassword);

            // node is passed by ref, so the value the server hands back is the one saved into the
            // description and later used to complete, cancel or refresh the upload.
            string result = ftsClient.StartUploadFile(ref node, file, metadata);

            BBLog.Info(MethodBase.GetCurrentMethod(), "StartUploadFile returned {0} characters", result != null ? result.Length : 0);

            if (result != null && result.Length > 0)
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(result);

                XmlNode root = xml.SelectSingleNode("Settings");
                
                // A missing ResultCode element yields an empty string. TryParse rejects it, and
                // the code is then treated as ServerNotReady.
                string resultCodeStr = (root.SelectSingleNode("ResultCode") != null) ? root.SelectSingleNode("ResultCode").InnerText : "";

                int resultCode;

                if (!int.TryParse(resultCodeStr, out resultCode))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Cannot read ResultCode: '{0}'", resultCodeStr);
                    resultCode = (int)FTS.FTSClientErrorCode.ServerNotReady;
                }

                ResultParam = root.SelectSingleNode("ResultParam")?.InnerText;

                if (resultCode == (int)FTS.FTSClientErrorCode.Ok)
                {
                    string agent = (root.SelectSingleNode("Agent") != null) ? root.SelectSingleNode("Agent").InnerText : "";

                    if (agent == "AmazonS3")
                    {
                        string bucket = (root.SelectSingleNode("Bucket") != null) ? root.SelectSingleNode("Bucket").InnerText : "";

                        string region = (root.SelectSingleNode("Region") != null) ? root.SelectSingleNode("Region").InnerText : "";

                        // An empty region stays empty. A known code becomes its endpoint URL, for
                        // example "EU" becomes the eu-west-1 endpoint. An unknown code that is not
                        // an absolute URL also becomes empty.
                        if (region.Length > 0)
                        {
                            // Retrieve URL from region code

                            region = GetS3RegionURL(region);
                        }

                        string key = (root.SelectSingleNode("Key") != null) ? root.SelectSingleNode("Key").InnerText : "";

                        string awsAccessKey = (root.SelectSingleNode("AWSAccessKey") != null) ? root.SelectSingleNode("AWSAccessKey").InnerText : "";
                        string awsSecretKey = (root.SelectSingleNode("AWSSecretKey") != null) ? root.SelectSingleNode("AWSSecretKey").InnerText : "";

                        string awsAccessToken = (root.SelectSingleNode("AccessToken") != null) ? root.SelectSingleNode("AccessToken").InnerText : "";

                        string expiration = (root.SelectSingleNode("Expiration") != null) ? root.SelectSingleNode("Expiration").InnerText : "";

                        DateTime awsExpiration;

                        try
                        {
                            // The "u" pattern expects the universal sortable form, with date, time
                            // and a trailing Z. An empty or differently formatted value falls back
                            // to 24 hours from now in UTC, which OnHandlerBeforeUploadEvent renews
                            // once less than two hours remain.
                            awsExpiration = DateTime.ParseExact(expiration, "u", CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex)
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "AWSExpiration cannot be parsed: {0}", expiration);
                            BBLog.Exception(MethodBase.GetCurrentMethod(), ex);

                            awsExpiration = DateTime.UtcNow + new TimeSpan(24, 0, 0);
                        }

                        String fileURL = (root.SelectSingleNode("FileURL") != null) ? root.SelectSingleNode("FileURL").InnerText : "";

                        BBLog.Info(MethodBase.GetCurrentMethod(), "Add file to descriptions");

                        DateTime now = DateTime.Now;

                        // The name is "TDF_", the sortable local timestamp with colons turned into
                        // hyphens, a hyphen, the milliseconds padded to three digits (7 becomes
                        // "007") and ".txt". Two calls in the same millisecond would produce the
                        // same name.
                        string TDFFileName = Path.Combine(tempFolder,
                            string.Format("{0}_{1}-{2}{3}", "TDF", now.ToString("s").Replace(":", "-"), now.Millisecond.ToString("D03"), ".txt"));

                        // Writes every setting needed to run, complete, cancel or refresh the
                        // upload later into the description file, including the FTS login and the
                        // AWS credentials.
                        TransferDescription.CreateTDF(TDFFileName, file, fileTitle, fileURL, bucket, key, s3ft.IsMultiClient, s3ft.ChunkSizeInParts,
                                                                                node, userName, userPassword, ftsWebServiceURL, region, awsAccessKey, awsSecretKey, awsAccessToken,
                                                                                awsExpiration, deleteOnComplete, DeleteTDFOnComplete, Shared,
                                                                                Type, SubType, Guid);

                        // The description file is written outside the queue folder and then moved
                        // in, so the queue folder receives the finished file in one move.
                        TDFHandler.MoveFile(TDFFileName, dtfHandler.queueFolder);
                        // Run after the move, so the file is already in the queue folder when the
                        // handler is prompted.
                        dtfHandler.ForceExecution();

                        BBLog.Info(MethodBase.GetCurrentMethod(), "File successfully added");

                        return FTS.FTSClientErrorCode.Ok;
                    }

                    BBLog.Error(MethodBase.GetCurrentMethod(), "Unsupported upload agent: {0}", agent);

                    return FTS.FTSClientErrorCode.NotSupported;
                }

                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with {0}", (FTS.FTSClientErrorCode)resultCode);

                return (FTS.FTSClientErrorCode)resultCode;
            }

            BBLog.Error(MethodBase.GetCurrentMethod(), "StartUploadFile returned empty settings");

            return FTS.FTSClientErrorCode.Error;
        }

        /// <summary>
        /// Aborts an active upload, removes its description from the list and from disk, and asks
        /// the server to cancel it if it had not completed. Returns the description it found, or
        /// null when nothing matched, the engine is not running, or s3ft refused the abort.
        /// </summary>
        public TransferDescription DeleteFile(string file)
        {
            if (s3ft == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "s3ft == null");
                return null;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            TransferDescription td;
            // Set for every state other than Completed, including Ready, so the server is also
            // told to cancel uploads that never started.
            bool fileStillUploading = false;

            // The lookup and the removal run under the handler's lock, so the handler cannot load
            // or change the list between them.
            lock (dtfHandler.lockAccess)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "lock");

                // Called inside the lock and before the search, so the lookup sees the list as
                // this handler call leaves it. The same pattern appears in PauseFile, ResumeFile
                // and SetFileTitle.
                dtfHandler.ForceExecution();

                // Searches the active list first and then the finished one, so a completed upload
                // can still be found and removed.
                td = s3ft.TransferDescriptions.FindSource(file);

                if (td == null)
                {
                    td = s3ft.TransferDescriptions.FindSourceFinished(file);
                }

                if (td != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Found file");

                    if (td.State != TransferDescription.TransferStates.Completed)
                    {
                        fileStillUploading = true;
                    }

                    if (td.State == TransferDescription.TransferStates.InProgress ||
                        td.State == TransferDescription.TransferStates.Scheduled ||
                        td.State == TransferDescription.TransferStates.Paused)
                    {
                        // If s3ft refuses to abort, the method returns null at once. The
                        // description stays in the list and the server is not contacted.
                        if (!s3ft.AbortUpload(td))
                        {
                            return null;
                        }

                        // The source file is removed only for descriptions flagged to delete it on
                        // success. If File.Delete throws, for example because the file is still
                        // open, the file is marked for deletion at reboot instead.
                        if (td.DeleteTransferredFileOnSuccess && File.Exists(td.Source))
                        {
                            try
                            {
                                File.Delete(td.Source);
                            }
                            catch
                            {
                                MoveFileEx(td.Source, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
                            }
                        }
                    }

                    // Failures removing the entry or its description file are logged. They do not
                    // skip the server cancel that follows.
                    try
                    {
                        s3ft.TransferDescriptions.Remove(td);

                        File.Delete(td.DescriptionFile);
                    }
                    catch (Exception ex)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Delete file failed");
                        BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                    }
                }

                BBLog.Info(MethodBase.GetCurrentMethod(), "unlock");
            }

            // The web call runs after the lock is released, so a slow request does not hold up
            // other callers waiting on the handler's lock. td is not null here, because
            // fileStillUploading is set only when a description was found.
            if (fileStillUploading)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Cancel uploading");

                try
                {
                    FTS.FTSClient ftsClient = new FTS.FTSClient(td.FTSWebServiceURL);
                    ftsClient.SetLoginDetails(td.AppUserName, td.AppUserPassword);

                    ftsClient.CancelUploadFile(td.FTSNode);
                }
                catch (Exception ex)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Cancelling upload failed");
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit td {0}", td != null ? "True" : "False");

            return td;
        }

        /// <summary>
        /// Pauses only an InProgress upload. A description found in any other state is returned
        /// unchanged, so a non-null result does not prove that a pause happened. Exceptions are
        /// logged, and whatever description was found so far is still returned.
        /// </summary>
        public TransferDescription PauseFile(string file)
        {
            if (s3ft == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "s3ft == null");
                return null;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            TransferDescription td = null;

            try
            {
                lock (dtfHandler.lockAccess)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "lock");

                    dtfHandler.ForceExecution();

                    td = s3ft.TransferDescriptions.FindSource(file);

                    if (td == null)
                    {
                        td = s3ft.TransferDescriptions.FindSourceFinished(file);
                    }

                    if (td != null && td.State == TransferDescription.TransferStates.InProgress)
                    {
                        s3ft.PauseUpload(td);
                    }

                    BBLog.Info(MethodBase.GetCurrentMethod(), "unlock");
                }
            }
            catch (Exception ex)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Pause file failed");
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit td {0}", td != null ? "True" : "False");

            return td;
        }

        /// <summary>
        /// Acts only on a Paused description, and like PauseFile returns whatever was found, even
        /// when nothing changed.
        /// </summary>
        public TransferDescription ResumeFile(string file)
        {
            if (s3ft == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "s3ft == null");
                return null;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            TransferDescription td = null;

            try
            {
                lock (dtfHandler.lockAccess)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "lock");

                    dtfHandler.ForceExecution();

                    td = s3ft.TransferDescriptions.FindSource(file);

                    if (td == null)
                    {
                        td = s3ft.TransferDescriptions.FindSourceFinished(file);
                    }

                    if (td != null && td.State == TransferDescription.TransferStates.Paused)
                    {
                        // A paused upload that still has its upload thread is resumed in place.
                        // Without a thread, the description is removed from the list and its file
                        // is moved back into the queue folder, so the handler loads it again as a
                        // new entry.
                        if (td.uploadThread != null)
                        {
                            s3ft.ResumeUpload(td);
                        }
                        else
                        {
                            s3ft.TransferDescriptions.Remove(td);
                            TDFHandler.MoveFile(td.DescriptionFile, dtfHandler.queueFolder);
                        }
                    }

                    BBLog.Info(MethodBase.GetCurrentMethod(), "unlock");
                }
            }
            catch (Exception ex)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Resume file failed");
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit td {0}", td != null ? "True" : "False");

            return td;
        }

        /// <summary>
        /// Changes the title both in memory and in the description file, so the new title is kept
        /// when the description is loaded again.
        /// </summary>
        public TransferDescription SetFileTitle(string filePath, string fileTitle)
        {
            if (s3ft == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "s3ft == null");
                return null;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            TransferDescription td = null;

            try
            {
                lock (dtfHandler.lockAccess)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "lock");

                    dtfHandler.ForceExecution();

                    td = s3ft.TransferDescriptions.FindSource(filePath);

                    if (td == null)
                    {
                        td = s3ft.TransferDescriptions.FindSourceFinished(filePath);
                    }

                    if (td != null)
                    {
                        td.FileTitle = fileTitle;
                        td.UpdateTitleInFile();
                    }

                    BBLog.Info(MethodBase.GetCurrentMethod(), "unlock");
                }
            }
            catch (Exception ex)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "SetFileTitle failed");
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit td {0}", td != null ? "True" : "False");

            return td;
        }

        /// <summary>
        /// Returns a new list, so callers can enumerate it without holding the lock, but its items
        /// are the live description objects. Descriptions in states other than the five listed are
        /// left out. Returns null rather than an empty list when the engine is not running.
        /// </summary>
        public List<TransferDescription> GetAllFiles()
        {
            if (s3ft == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "s3ft == null");
                return null;
            }

            List<TransferDescription> allfiles = new List<TransferDescription>();

            // Holding the handler lock keeps the handler from loading or removing descriptions
            // while the list is read.
            lock (dtfHandler.lockAccess)
            {
                foreach (TransferDescription td in s3ft.TransferDescriptions)
                {
                    if (td.State == TransferDescription.TransferStates.Ready ||
                        td.State == TransferDescription.TransferStates.Completed ||
                        td.State == TransferDescription.TransferStates.InProgress ||
                        td.State == TransferDescription.TransferStates.Scheduled ||
                        td.State == TransferDescription.TransferStates.Paused)
                    {
                        allfiles.Add(td);
                    }
                }
            }

            return allfiles;
        }

        /// <summary>
        /// Finds the first description whose Source matches the given path, ignoring case. Unlike
        /// the methods above, it neither prompts the handler nor falls back to the finished list.
        /// </summary>
        public TransferDescription GetFileDescription(string file)
        {
            if (s3ft == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "s3ft == null");
                return null;
            }

            lock (dtfHandler.lockAccess)
            {
                foreach (TransferDescription td in s3ft.TransferDescriptions)
                {
                    if (td.Source != null)
                    {
                        if (td.Source.Equals(file, StringComparison.OrdinalIgnoreCase))
                        {
                            return td;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Maps the server's short region codes to S3 endpoint URLs. Any other value is kept only
        /// if it is an absolute URL; otherwise it becomes empty.
        /// </summary>
        private static string GetS3RegionURL(string region)
        {
            // List at http://docs.aws.amazon.com/general/latest/gr/rande.html#s3_region

            switch (region)
            {
                case "US":
                    return "https://s3.amazonaws.com";

                case "USW1":
                    return "https://s3-us-west-1.amazonaws.com";

                case "USW2":
                    return "https://s3-us-west-2.amazonaws.com";

                case "EU":
                    return "https://s3-eu-west-1.amazonaws.com";

                case "APS1":
                    return "https://s3-ap-southeast-1.amazonaws.com";

                case "APN1":
                    return "https://s3-ap-northeast-1.amazonaws.com";

                case "SAE1":
                    return "https://s3-sa-east-1.amazonaws.com";
            }

            // An answer may give the endpoint URL itself.
            return Uri.IsWellFormedUriString(region, UriKind.Absolute) ? region : "";
        }

        /// <summary>
        /// Body of the engine thread. Setup happens here rather than in the constructor, so s3ft
        /// and the handler are created, used and disposed on the same thread.
        /// </summary>
        private void MainTransferEngineThread()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool started = false;

            try
            {
                s3ft = new Blueberry.S3FileTransfer.S3FileTransfer();

                s3ft.MachineId = "";

                // The progress and state handlers are attached before the handler is created and
                // before UploadFiles runs, so no early event is lost.
                s3ft.UploadPartProgress_Event += UploadPartProgressEvent;
                s3ft.UploadStateChange_Event += UploadStateChangeEvent;

                dtfHandler = new TDFHandler(workingFolder, 5000, true);

                dtfHandler.OnIdle_Event += OnHandlerIdleEvent;
                dtfHandler.OnLoaded_Event += OnHandlerLoadedEvent;

                dtfHandler.OnBeforeUpload_Event += OnHandlerBeforeUploadEvent;

                // Set only after dtfHandler is assigned, which Stop relies on. started tells the
                // finally block not to set the event a second time.
                startedEvent.Set();
                started = true;

                // Runs on this thread until it returns or throws. After that, the finally block
                // disposes s3ft.
                dtfHandler.UploadFiles(s3ft);
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
            finally
            {
                // If setup threw before the event was set, it is set here, so Stop does not wait
                // forever.
                if (!started)
                {
                    startedEvent.Set();
                }

                try
                {
                    if (s3ft != null)
                    {
                        s3ft.Dispose();
                        // Once s3ft is cleared, every public method reports "not ready" from this
                        // point on.
                        s3ft = null;
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Event raised by S3FileTransfer when one of the parts is updated. This event can be used to track the progress of the upload and
        /// update the user interface.
        /// </summary>
        /// <param name="part">The optional callback argument is an instance of class Part that describes the updated part.
        /// It provides all the data required to track the progress of the upload and update the user interface:</param>
        private void UploadPartProgressEvent(Part part)
        {
            // Speed and remaining time are recalculated only when a subscriber is attached and a
            // part is given. With no subscriber, these values are not updated here.
            if (progressPartEvent != null)
            {
                if (part != null)
                {
                    part.td.UpdateSpeedAndSecondsRemain();

                    progressPartEvent.Invoke(part);
                }
            }
        }

        /// <summary>
        /// Event raised by s3ft when the status of the upload changes. This event can be used to monitor the status of the upload and update
        /// the user interface.
        /// </summary>
        /// <param name="td">The optional callback argument is an instance of class TransferDescription that describes the upload that has changed status.
        /// It provides all the data required to monitor the status of the upload and update the user interface.</param>
        private void UploadStateChangeEvent(TransferDescription td, out FTS.FTSClientErrorCode FTSResult)
        {
            // Starts as Ok, so every state other than Completed reports success back to s3ft.
            FTSResult = FTS.FTSClientErrorCode.Ok;

            if (td.State == TransferDescription.TransferStates.Completed)
            {
                try
                {
                    FTS.FTSClient ftsClient = new FTS.FTSClient(td.FTSWebServiceURL);
                    ftsClient.SetLoginDetails(td.AppUserName, td.AppUserPassword);
                    
                    // Tells the server the upload has finished. A result other than Ok leads to a
                    // cancel, and the completion's failing code, not the cancel's, is what s3ft
                    // receives.
                    FTSResult = ftsClient.CompleteUploadFile(td.FTSNode);

                    if (FTSResult != FTS.FTSClientErrorCode.Ok)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "ftsClient.CompleteUploadFile failed with error {0}", FTSResult);

                        FTS.FTSClientErrorCode canResult = ftsClient.CancelUploadFile(td.FTSNode);

                        if (canResult != FTS.FTSClientErrorCode.Ok)
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "ftsClient.CancelUploadFile failed with error {0}", canResult);
                        }
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Complete upload failed");
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);

                    // An exception during completion or cancel is reported to s3ft as Error.
                    FTSResult = FTS.FTSClientErrorCode.Error;
                }
            }

            // Subscribers are notified after any server call, for every state change and whatever
            // its outcome.
            if (stateChangeEvent != null)
            {
                stateChangeEvent.Invoke(td);
            }
        }

        /// <summary>
        /// A plain get and set of one delegate. Assigning a new value replaces the earlier
        /// subscriber instead of adding to it; the same holds for the other three properties.
        /// </summary>
        public ProgressPartEvent ProgressPart_Event
        {
            get
            {
                return progressPartEvent;
            }
            set
            {
                progressPartEvent = value;
            }
        }

        public StateChangeEvent StateChange_Event
        {
            get
            {
                return stateChangeEvent;
            }
            set
            {
                stateChangeEvent = value;
            }
        }

        /// <summary>
        /// Forwards the handler's idle notification to the subscriber, if one is set.
        /// </summary>
        private void OnHandlerIdleEvent()
        {
            if (onIdleEvent != null)
            {
                onIdleEvent.Invoke();
            }
        }

        public OnIdleEvent OnIdle_Event
        {
            get
            {
                return onIdleEvent;
            }
            set
            {
                onIdleEvent = value;
            }
        }

        private void OnHandlerLoadedEvent()
        {
            if (onLoadedEvent != null)
            {
                onLoadedEvent.Invoke();
            }
        }

        /// <summary>
        /// Called by the handler before an upload starts; returning true lets the upload go ahead.
        /// Credentials with two hours or more left are used unchanged. For example, an expiration
        /// 90 minutes away triggers a refresh, while one 3 hours away returns true at once without
        /// a server call.
        /// </summary>
        private bool OnHandlerBeforeUploadEvent(TransferDescription td)
        {
            if (td.AWSExpiration - DateTime.UtcNow < TimeSpan.FromHours(2))
            {
                bool updated = false;

                try
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "File {0}", td.Source);

                    FTS.FTSClient ftsClient = new FTS.FTSClient(td.FTSWebServiceURL);
                    ftsClient.SetLoginDetails(td.AppUserName, td.AppUserPassword);

                    // Asks the server again for the settings of the upload identified by the
                    // stored FTS node.
                    string result = ftsClient.UpdateUploadFileSettings(td.FTSNode);

                    BBLog.Info(MethodBase.GetCurrentMethod(), "UpdateUploadFileSettings returned {0} characters", result != null ? result.Length : 0);

                    if (result != null && result.Length > 0)
                    {
                        XmlDocument xml = new XmlDocument();
                        xml.LoadXml(result);

                        XmlNode root = xml.SelectSingleNode("Settings");

                        string resultCodeStr = (root.SelectSingleNode("ResultCode") != null) ? root.SelectSingleNode("ResultCode").InnerText : "";

                        int resultCode;

                        // Here an unreadable code counts as Error, not ServerNotReady as in
                        // AddFileToUpload. In either case the credentials are left unchanged.
                        if (!int.TryParse(resultCodeStr, out resultCode))
                        {
                            resultCode = (int)FTS.FTSClientErrorCode.Error;
                        }

                        if (resultCode == (int)FTS.FTSClientErrorCode.Ok)
                        {
                            string agent = (root.SelectSingleNode("Agent") != null) ? root.SelectSingleNode("Agent").InnerText : "";

                            if (agent == "AmazonS3")
                            {
                                string awsAccessKey = (root.SelectSingleNode("AWSAccessKey") != null) ? root.SelectSingleNode("AWSAccessKey").InnerText : "";
                                string awsSecretKey = (root.SelectSingleNode("AWSSecretKey") != null) ? root.SelectSingleNode("AWSSecretKey").InnerText : "";

                                string awsAccessToken = (root.SelectSingleNode("AccessToken") != null) ? root.SelectSingleNode("AccessToken").InnerText : "";

                                string expiration = (root.SelectSingleNode("Expiration") != null) ? root.SelectSingleNode("Expiration").InnerText : "";

                                DateTime awsExpiration;

                                try
                                {
                                    awsExpiration = DateTime.ParseExact(expiration, "u", CultureInfo.InvariantCulture);
                                }
                                catch (Exception ex)
                                {
                                    BBLog.Error(MethodBase.GetCurrentMethod(), "AWSExpiration cannot be parsed: {0}", expiration);
                                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);

                                    awsExpiration = DateTime.UtcNow + new TimeSpan(24, 0, 0);
                                }

                                BBLog.Info(MethodBase.GetCurrentMethod(), "Update s3client");

                                // The fields are set before UpdateS3Client and
                                // UpdateAWSDataInFile, so both use the new credentials and
                                // expiration.
                                td.AWSAccessKey = awsAccessKey;
                                td.AWSSecretKey = awsSecretKey;

                                td.AWSAccessToken = awsAccessToken;

                                td.AWSExpiration = awsExpiration;

                                td.UpdateS3Client();

                                td.UpdateAWSDataInFile();

                                BBLog.Info(MethodBase.GetCurrentMethod(), "s3client updated");

                                updated = true;
                            }
                            else
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "UpdateUploadFileSettings unsupported upload agent");
                            }
                        }
                        else
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "UpdateUploadFileSettings returned result code {0}", resultCode);
                        }
                    }
                    else
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "UpdateUploadFileSettings returned empty settings");
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "UpdateUploadFileSettings failed");
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }

                // Every failure (an empty answer, an exception, a code that is not Ok, or another
                // agent) removes the upload through DeleteFile and returns false. DeleteFile also
                // cancels the upload on the server unless it had completed.
                if (!updated)
                {
                    // Abort and delete file

                    DeleteFile(td.Source);
                }

                return updated;
            }

            return true;
        }

        /// <summary>
        /// Assigned through this property and invoked by OnHandlerLoadedEvent when the handler
        /// raises its loaded event.
        /// </summary>
        public OnLoadedEvent OnLoaded_Event
        {
            get
            {
                return onLoadedEvent;
            }
            set
            {
                onLoadedEvent = value;
            }
        }
    }
}
