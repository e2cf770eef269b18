/*
 * Runs the upload agent as a single background process that sits between a hub process on IPC and
 * an S3 transfer engine. Main claims a named mutex, has UploadAgentHost create a hidden
 * message-only window, and pumps Win32 messages until a quit message arrives. A shutdown request
 * from IPC, or a missing hub noticed in the engine's idle callback, ends that loop, posting a
 * private message to the window's thread when needed. IPC requests add, remove, pause, resume,
 * retitle or clear uploads, and engine callbacks post status snapshots back. ReleaseHost stops the
 * engine, destroys the window and tells the hub the agent has exited.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using BBLogLibraryCore;
using BBIPCManagerCore;
using FBUtils;
using System.Reflection;
using System.Diagnostics;
using Blueberry.S3FileTransfer;
using System.IO;
using System.Threading;
using FTS;
using System.Windows.Forms;
using System.Net;
using System.Net.Mime;

namespace FTSUploadAgent
{
    static class Program
    {
        /// <summary>
        /// The same name is used both to detect an existing instance and to mark this one as
        /// running.
        /// </summary>
        static string mutexSingleInstanceName = "FTSUploadAgent_ex7_Single_Instance_Mutex";
        /// <summary>
        /// Held by this instance from InitThisInstance until ReleaseThisInstance.
        /// </summary>
        static Mutex m = null;

        [STAThread]
        static void Main(string[] args)
        {
            // A later instance only logs and returns, without creating or taking the mutex.
            if (IsFirstInstance()){
                BBLog.Info(MethodBase.GetCurrentMethod(), "This is the first instance");
                try
                {
                    InitThisInstance();

                    // ORs in TLS 1.2 so it is added to the protocols already enabled rather than
                    // replacing them.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                    UploadAgentHost host = new UploadAgentHost(args);
                    // If initialization fails the pump is skipped, but ReleaseHost still runs
                    // through the finally.
                    bool initialized = host.InitializeHost();
                    try
                    {
                        if (initialized)
                        {
                            MSG msg;
                            int result;
                            // GetMessage returns 0 for WM_QUIT, posted by Exit or WndProc, which
                            // ends the loop. A return of -1 signals an error and also ends it.
                            while ((result = NativeMethods.GetMessage(out msg, IntPtr.Zero, 0, 0)) != 0)
                            {
                                if (result == -1)
                                {
                                    break;
                                }
                                else
                                {
                                    NativeMethods.TranslateMessage(ref msg);
                                    NativeMethods.DispatchMessage(ref msg);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Runs in the inner finally, so the host is shut down before the outer
                        // finally releases the mutex.
                        host.ReleaseHost();
                    }
                }
                finally
                {
                    ReleaseThisInstance();
                }
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            }else{
                BBLog.Info(MethodBase.GetCurrentMethod(), "This is NOT the first instance");
            }
        }

        /// <summary>
        /// Any exception from OpenExisting is taken to mean that no other instance holds the name.
        /// </summary>
        public static bool IsFirstInstance()
        {
            bool isFirstInstance = true;

            try
            {
                Mutex.OpenExisting(mutexSingleInstanceName);
                isFirstInstance = false;
            }
            catch
            {
                isFirstInstance = true;
            }

            return isFirstInstance;
        }

        public static void InitThisInstance()
        {
            // Creates or opens the mutex without initial ownership. WaitOne then takes ownership,
            // blocking while another holder has it.
            m = new Mutex(false, mutexSingleInstanceName);
            m.WaitOne();
        }

        public static void ReleaseThisInstance()
        {
            try
            {
                // ReleaseMutex must run on the thread that called WaitOne, which is the main
                // thread here. Any exception is logged and not rethrown.
                m.ReleaseMutex();
                m = null;
            }
            catch(Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }
        }
 
    }

    /// <summary>
    /// Owns the IPC client, the transfer engine and a hidden message-only window. The window lets
    /// exit requests raised on other threads reach Main's message loop.
    /// </summary>
    public class UploadAgentHost : NativeWindow
    {
        public BBIPCManager ipcManager { get; private set; }
        /// <summary>
        /// Private message id in the WM_APP range that WndProc turns into a quit message.
        /// </summary>
        const int WM_APP_EXIT_REQUEST = 0x8001;
        S3TransferEngine transferEngine;

        /// <summary>
        /// Holds only the most recently started notification thread. Each remove request starts a
        /// new one.
        /// </summary>
        Thread scheduleRemoveThread;

        public UploadAgentHost(string[] args)
        {
        }

        /// <summary>
        /// Returns false only when no hub client is connected. An exception during IPC setup is
        /// logged, and setup then continues to the transfer engine.
        /// </summary>
        public bool InitializeHost()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Must be called first because other parts depend on receiving window messages.
            this.CreateHandle(CreateMessageOnlyParams());
            try
            {
                ipcManager = new BBIPCManager(FBConst.IPCManagerServerId,
                    FBConst.IPCFTSUploadAgentName);
                
                StartLogServer();
                BBLog.Info(MethodBase.GetCurrentMethod(), "IPC client: {0}, id: {1}, processId: 0x{2:X8}",
                    FBConst.IPCFTSUploadAgentName, ipcManager.GetClientId(), Process.GetCurrentProcess().Id);

                ipcManager.Message += new BBIPCManagerMessageHandler(IpcManager_Message);

                // The agent only runs alongside the hub, so Main skips the message loop when this
                // check fails.
                if (!ipcManager.HasClientOfName(FBConst.IPCHubName))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with false, no HUB running");
                    return false;
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }

            // The four engine events drive all outgoing status notices, and the idle event also
            // re-checks the hub.
            transferEngine = new S3TransferEngine();
            transferEngine.ProgressPart_Event += new S3TransferEngine.ProgressPartEvent(this.ProgressEvent);
            transferEngine.StateChange_Event += new S3TransferEngine.StateChangeEvent(this.StateChangeEvent);
            transferEngine.OnIdle_Event += new S3TransferEngine.OnIdleEvent(this.OnIdleEvent);
            transferEngine.OnLoaded_Event += new S3TransferEngine.OnLoadedEvent(this.OnLoadedEvent);

            // after all subscriptions
            ipcManager.PostObject((uint)FBIPCMessageTypes.AppStarted, new FBIPCAppStarted(FBApplication.FTSUploadAgent,
                                        Process.GetCurrentProcess().Id), true);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with true");
            return true;
        }

        /// <summary>
        /// Runs on the thread that created the window, which is Main's thread, so PostQuitMessage
        /// here ends Main's GetMessage loop.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_APP_EXIT_REQUEST)
            {
                NativeMethods.PostQuitMessage(0);
            }
            else
            {
                base.WndProc(ref m);
            }
        }

        public void ReleaseHost()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The engine is stopped before the window is destroyed and before the IPC manager is
            // disposed below.
            StopTransferEngine();
            if (Handle != IntPtr.Zero)
            {
                this.DestroyHandle();
            }
            if (ipcManager != null)
            {
                // The exit notice is addressed to the hub by name and is posted before the IPC
                // client is disposed.
                ipcManager.PostObject((uint)FBIPCMessageTypes.AppExit, new FBIPCAppExit(Process.GetCurrentProcess().Id), FBConst.IPCHubName, true);
                ipcManager.Dispose();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        // Returns create params for a message-only window.
        private static CreateParams CreateMessageOnlyParams()
        {
            // An HWND_MESSAGE parent makes a message-only window: it is never shown and gets no
            // broadcast messages, only ones sent or posted to its handle.
            CreateParams cp = new CreateParams();
            cp.Caption = "FTSUploadAgent";
            cp.ClassStyle = 0;
            cp.ExStyle = 0;
            cp.Style = unchecked((int)0x80000000);  // WS_POPUP = 0x80000000
            cp.Parent = new IntPtr(-3);  // HWND_MESSAGE = -3
            cp.X = 0;
            cp.Y = 0;
            cp.Width = 0;
            cp.Height = 0;
            return cp;
        }


        /// <summary>
        /// Starts the external log server and then waits up to about 5 seconds, in 50 tries of 100
        /// ms, for its named mutex to appear. The opened handle only serves as a signal and is
        /// disposed. If the mutex never appears, startup continues anyway.
        /// </summary>
        private void StartLogServer()
        {
            BBLog.SetUnhandledExceptionHandling();
            BBLog.StartLogger("FBLogServer.exe");

            Mutex logServerRunning;
            for (int i = 50; !Mutex.TryOpenExisting(FBConst.LogServerRunningMutexName, out logServerRunning) && (i > 0); i--)
                Thread.Sleep(100); // 50 * 100 -> 5 sec
            if (logServerRunning != null)
                logServerRunning.Dispose();

            BBLog.SetThreadName("main");
        }

        public void StopTransferEngine()
        {
            if (transferEngine != null)
            {
                transferEngine.Stop();
            }
        }


        /// <summary>
        /// Exceptions from any request are logged and swallowed, so one bad request does not stop
        /// the agent. Message types not listed are ignored.
        /// </summary>
        private void IpcManager_Message(object sender, BBIPCManagerMessageEventArgs e)
        {
            FBIPCMessageTypes type = (FBIPCMessageTypes)e.Type;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Message type: {0}, from client: {1}, id: {2}",
                type, e.ClientName, e.ClientId);
            try
            {
                switch (type)
                {
                    case FBIPCMessageTypes.Shutdown:
                        Exit();
                        break;
                    case FBIPCMessageTypes.FTSAddFile:
                        string resParam;
                        FTSClientErrorCode res = AddFile(e.MessageAs<FTSIPCFile>(), out resParam);
                        // Only the add request gets a reply: a Complete message addressed to the
                        // sender's client id and tied to its message id.
                        ipcManager.PostObjectById((uint)FBIPCMessageTypes.Complete, new FTSIPCAddFile() {Result=res, Param=resParam}, e.ClientId, e.MessageId);
                        break;
                    case FBIPCMessageTypes.FTSRemoveFile:
                        RemoveFileBySource(e.MessageAs<string>());
                        break;
                    case FBIPCMessageTypes.FTSPauseFile:
                        PauseFile(e.MessageAs<string>());
                        break;
                    case FBIPCMessageTypes.FTSResumeFile:
                        ResumeFile(e.MessageAs<string>());
                        break;
                    case FBIPCMessageTypes.FTSUpdateFile:
                        UpdateFile(e.MessageAs<FTSIPCFile>());
                        break;
                    case FBIPCMessageTypes.FTSClearUploads:
                        RemoveAll();
                        break;
                }
            }
            catch (Exception exc)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
            }
        }

        /// <summary>
        /// When the engine already tracks the path, the file is renamed on disk with a numeric
        /// suffix until a name is found that is neither an existing file nor tracked. For example,
        /// C:\d\a.txt becomes C:\d\a_1.txt, or a_2.txt if a_1.txt exists. The move is undone when
        /// the engine rejects the add, and any exception yields code -1.
        /// </summary>
        FTSClientErrorCode AddFile(FTSIPCFile data, out string resultParam)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            {
                FTSClientErrorCode ret = FTSClientErrorCode.Ok;
                resultParam = null;
                try
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Before transferEngine.GetFileDescription");
                    TransferDescription td = transferEngine.GetFileDescription(data.FilePath);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "After transferEngine.GetFileDescription");

                    int renameDigit = 1;
                    string newFileName = data.FilePath;
                    // Each pass builds the next suffix from the original path. A name that exists
                    // on disk is skipped with continue, which leaves td unchanged, so the loop
                    // tries the following digit.
                    while (td != null)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "td != null");

                        var dir = Path.GetDirectoryName(data.FilePath);
                        var name = Path.GetFileNameWithoutExtension(data.FilePath) + "_" + renameDigit.ToString();
                        var ext = Path.GetExtension(data.FilePath);

                        newFileName = Path.Combine(dir, name + ext);
                        renameDigit++;

                        BBLog.Info(MethodBase.GetCurrentMethod(), "NewFileName: {0}", newFileName);

                        if (File.Exists(newFileName))
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "File exists, continue");
                            continue;
                        }
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Before GetFileDescription");
                        td = transferEngine.GetFileDescription(newFileName);
                    }

                    string orgFilePath = data.FilePath;
                    // The file is moved only when a new name was chosen, and the request then
                    // carries the new path.
                    if (data.FilePath != newFileName)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Move file: {0}", newFileName);
                        File.Move(data.FilePath, newFileName);
                        data.FilePath = newFileName;
                    }

                    BBLog.Info(MethodBase.GetCurrentMethod(), "Before transferEngine.AddFileToUpload");
                    ret = transferEngine.AddFileToUpload(data.FilePath, data.NodePath, data.FileTitle, data.UserName, data.UserPassword, data.FTSWebServiceURL, data.Metadata, data.DeleteOnComplete, data.DeleteTDFOnComplete,
                        data.Metadata.Shared, data.Metadata.Type, data.Metadata.SubType, data.Metadata.Guid, out resultParam);
                    // On a rejected add the file gets back its original name. On success it keeps
                    // the new one.
                    if (ret != FTSClientErrorCode.Ok && data.FilePath != orgFilePath)
                    {
                        File.Move(data.FilePath, orgFilePath);
                    }
                }
                catch (Exception e)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exception at GetFileDescription and below");
                    BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                    // -1 is returned to the caller as the failure code.
                    ret = (FTSClientErrorCode)(-1);
                }
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with res {0}", ret);
                return ret;
            }
        }

        /// <summary>
        /// Runs on its own thread and posts a removal notice built from the description the engine
        /// has already dropped.
        /// </summary>
        void ScheduleRemove(Object tdObject)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FTSIPCFileStatus status = FTSIPCFileStatus.CreateFromTransferDescription((TransferDescription)tdObject);
            ipcManager.PostObject((uint)FBIPCMessageTypes.FTSNotifyFileRemoved, status, true);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void RemoveFileBySource(string file)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // A null result posts no notice.
            TransferDescription td = transferEngine.DeleteFile(file);
            if (td != null)
            {
                scheduleRemoveThread = new System.Threading.Thread(ScheduleRemove);
                scheduleRemoveThread.Name = "Schedule Remove Thread";
                scheduleRemoveThread.Start(td);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void ScheduleRemoveList(Object list)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Receives the list captured in RemoveAll before its entries were deleted.
            var tdList = (list as List<TransferDescription>);
            foreach (TransferDescription td in tdList)
            {
                FTSIPCFileStatus status = FTSIPCFileStatus.CreateFromTransferDescription(td);
                ipcManager.PostObject((uint)FBIPCMessageTypes.FTSNotifyFileRemoved, status, true);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void RemoveAll()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The list is taken before deleting, so the notices can still describe each removed
            // entry.
            List<TransferDescription> tdList = transferEngine.GetAllFiles();
            if (tdList.Count > 0)
            {
                foreach (TransferDescription td in tdList)
                {
                    // DeleteFile's results are not checked, and every entry in the captured list
                    // gets a notice.
                    transferEngine.DeleteFile(td.Source);
                }
                scheduleRemoveThread = new Thread(ScheduleRemoveList);
                scheduleRemoveThread.Name = "Schedule Remove List Thread";
                scheduleRemoveThread.Start(tdList);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void PauseFile(string file)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            transferEngine.PauseFile(file);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void ResumeFile(string file)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            transferEngine.ResumeFile(file);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void UpdateFile(FTSIPCFile fileInfo)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Only the title changes. When the engine returns a description, StateChangeEvent
            // posts the new status and may also trim completed entries.
            TransferDescription td = transferEngine.SetFileTitle(fileInfo.FilePath, fileInfo.FileTitle);
            if (td != null)
            {
                StateChangeEvent(td);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void OnIdleEvent()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The engine's idle callback re-checks the hub, and the agent exits once no hub client
            // remains.
            if (!ipcManager.HasClientOfName(FBConst.IPCHubName))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "No HUB app is running, exit");
                Exit();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void Exit()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // With no window, the quit message goes to the calling thread's queue.
            if (Handle == IntPtr.Zero)
            {
                NativeMethods.PostQuitMessage(0);
                return;
            }
            else if (NativeMethods.GetWindowThreadProcessId(this.Handle, IntPtr.Zero) != NativeMethods.GetCurrentThreadId())
            {
                // When the call comes from a thread other than the window's, PostQuitMessage would
                // reach the wrong queue. A private message is posted instead, and WndProc turns it
                // into a quit on the window's thread.
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit marshalled to message thread");
                NativeMethods.PostMessage(this.Handle, WM_APP_EXIT_REQUEST, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            else
            {
                NativeMethods.PostQuitMessage(0);
            }
            // Reached only by the branch on the window's own thread.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void OnLoadedEvent()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Once the engine has loaded, one message sends a snapshot of every known transfer.
            var fileList = transferEngine.GetAllFiles();
            FTSIPCFileStatus[] fileListGUI =
                (from x in fileList
                 select FTSIPCFileStatus.CreateFromTransferDescription(x))
                 .ToArray();
            ipcManager.PostObject((uint)FBIPCMessageTypes.FTSNotifyFileStatusList, fileListGUI, true);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void ProgressEvent(Part part)
        {
            // Raised for each transferred part. It posts a snapshot of the part's whole transfer
            // each time and does not log.
            FTSIPCFileStatus status = FTSIPCFileStatus.CreateFromTransferDescription(part.td);
            ipcManager.PostObject((uint)FBIPCMessageTypes.FTSNotifyFileStatus, status, true);
        }


        void StateChangeEvent(TransferDescription td)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FTSIPCFileStatus status = FTSIPCFileStatus.CreateFromTransferDescription(td);
            ipcManager.PostObject((uint)FBIPCMessageTypes.FTSNotifyFileStatus, status, true);

            // Trimming runs only when a transfer has just finished, counted as either
            // PendingFileAdd or Completed.
            if(td.State == TransferDescription.TransferStates.PendingFileAdd ||
               td.State == TransferDescription.TransferStates.Completed)
            {
                // Entries whose description is deleted on success take no part in trimming.
                if(td.DeleteTDFOnSuccess == false)
                {
                    List<TransferDescription> completedList = transferEngine.GetAllFiles();
                    if(completedList != null)
                    {
                        // Completed entries only, oldest first, so trimming removes the earliest
                        // created finished entries.
                        completedList = completedList.Where(x => x.State == TransferDescription.TransferStates.Completed).OrderBy(x => x.Created).ToList();
                        int i = 0;
                        // Keeps at most 20 completed entries, removing the oldest until the count
                        // fits; the just-finished entry is never removed.
                        while(completedList.Count > 20 && i < completedList.Count)
                        {
                            if(completedList[i] != td)
                            {
                                // RemoveFileBySource drops the entry from the engine and posts its
                                // removal notice on a new thread. The local list shrinks, so i
                                // stays put. For example, with 23 completed entries and td not
                                // among the oldest three, the three oldest are removed.
                                RemoveFileBySource(completedList[i].Source);
                                completedList.RemoveAt(i);
                            }
                            else
                            {
                                i++;
                            }
                        }
                    }
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }

}
