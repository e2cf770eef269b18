/*
 * Declares the applications that take part in inter-process messaging and the message kinds they
 * exchange. It also declares small payload classes that carry an application and its process ID.
 * Start and started payloads hold both values. The exit payload holds only the process ID.
 */
namespace FBUtils
{
    public enum FBApplication
    {
        Recorder,
        Editor,
        HUB
    }

    public enum FBIPCMessageTypes
    {
        Activate,
        Close,
        GetLicense,
        License,
        AppStart,
        AppExit,
        AppStarted,
        EnterLicense,
        EditVideo,
        GetEditVideo,
        NewRecording,
        OpenForPreview,
        Complete,
        Shutdown,
        ForceProcessStat,
        Update_StartDownload,
        Update_Restart,
        Update_GetStatus,
        Update_Status,
        Update_Progress
    }

    /// <summary>
    /// The constructor fills both properties. The setters stay public, so the values can be changed
    /// afterwards.
    /// </summary>
    public class FBIPCAppStart
    {
        public FBApplication App { get; set; }

        public int ProcessId { get; set; }

        public FBIPCAppStart(FBApplication app, int processId) 
        {
            App = app;
            ProcessId = processId;
        }
    }

    public class FBIPCAppExit
    {
        public int ProcessId { get; set; }

        public FBIPCAppExit(int processId)
        {
            ProcessId = processId;
        }
    }

    public class FBIPCAppStarted
    {
        public FBApplication App { get; set; }

        public int ProcessId { get; set; }

        public FBIPCAppStarted(FBApplication app, int processId)
        {
            App = app;
            ProcessId = processId;
        }
    }
}
