/*
 * Names the three cooperating applications and the message kinds passed between their processes,
 * covering activation, licensing, start and exit, video handoff and update steps.
 */
namespace FBUtils
{
    public enum FBApplication
    {
        Recorder,
        Editor,
        HUB,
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
        Update_Progress,
    }
}
