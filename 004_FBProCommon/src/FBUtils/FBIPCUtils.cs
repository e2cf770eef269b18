/*
 * Declares numbered message types and the application roles Recorder, Editor, HUB and
 * FTSUploadAgent.
 */
namespace FBUtils {
	public enum FBIPCMessageTypes
	{
        Activate,
        Close,
        GetLicense = 2,
        License,
        GetFBCLicense,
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
        /// <summary>
        /// Anchors at 2, 16 and 1000 pin the numbers. A member inserted just above this line would
        /// also get 16 and collide with Update_StartDownload.
        /// </summary>
        Update_StartDownload = 16,
        Update_Restart,
        Update_GetStatus,
        Update_Status,
        Update_Progress,
        ShowWhatsNew,
        SetRecordingsFileWatcher,
        SetDevMode,
        GetFBProductInfo,
        FTSAddFile = 1000,
        FTSRemoveFile,
        FTSPauseFile,
        FTSResumeFile,
        FTSUpdateFile,
        FTSClearUploads,
        FTSNotifyFileRemoved,
        FTSNotifyFileStatus,
        FTSNotifyFileStatusList,
    }

    public enum FBApplication
    {
        Recorder,
        Editor,
        HUB,
        FTSUploadAgent,
    }
}
