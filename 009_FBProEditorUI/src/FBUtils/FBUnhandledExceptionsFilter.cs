// ReSharper disable CheckNamespace

namespace FBUtils {
  /// <summary>
  /// None comes first, so it takes the value 0 and is what a field or default of this type holds
  /// until it is set.
  /// </summary>
  public enum FBIPCEditVideoFeature { None, Subtitles, Audio, Cursor, Titles }
  /// <summary>
  /// Error is declared first and so has the value 0. A default FBIPCEditVideoResultKind therefore
  /// reads as Error, not Success.
  /// </summary>
  public enum FBIPCEditVideoResultKind { Error, Success, CannotClose, AlreadyOpened, Loading }

  /// <summary>
  /// Close, Hide and Show are given negative values, which sets them apart from the steps that
  /// start at Init = 0. The members after Init number themselves: CheckUpdates is 1, CheckLicense
  /// 2, Load 3 and Done 4. So any value of zero or more is one of these steps, and any negative
  /// value is one of the first three. Adding a step before Done moves Done's number up.
  /// </summary>
  public enum SplashState {
    Close = -3, Hide = -2, Show = -1, Init = 0,
    CheckUpdates, CheckLicense, Load, Done
  }

  /// <summary>
  /// Success, InvalidData and LicenceNotFound have the numbers 0 to 2 in this enum and in the two
  /// below it. Only this enum adds Error, as 3.
  /// </summary>
  public enum AddProjectStatResults { Success, InvalidData, LicenceNotFound, Error, }
  public enum AddUsageStatResults { Success, InvalidData, LicenceNotFound, }
  public enum AddMovieStatResults { Success, InvalidData, LicenceNotFound, }

  /// <summary>
  /// Each member sets its number explicitly, from 0 to 52 with no gaps. Reordering the lines
  /// therefore leaves every number the same. A new member needs a number that no other member uses.
  /// The quoted text in each trailing comment is the member's own name, which is also what
  /// ToString() returns for that member.
  /// </summary>
  public enum UsageStatAction {
    RecorderRun = 0, //'RecorderRun'
    Record = 1 , // 'Record'
    StopViaTray = 2 , // 'StopViaTray'
    StopViaToolbar = 3 , // 'StopViaToolbar'
    RecordWebcamFullscreen = 4 , // 'RecordWebcamFullscreen'

    EditorRun = 5 , // 'EditorRun'
    MP4Export = 6 , // 'MP4Export'
    EditorRecordClicked = 7 , // 'EditorRecordClicked'
    EditorFilesImported = 8 , // 'EditorFilesImported'
    EditorStockVideosAdded = 9 , // 'EditorStockVideosAdded'
    EditorStockImagesAdded = 10 , // 'EditorStockImagesAdded'
    EditorTextBoxesAdded = 11 , // 'EditorTextBoxesAdded'
    EditorArrowsAdded = 12 , // 'EditorArrowsAdded'
    EditorShapesAdded = 13 , // 'EditorShapesAdded'
    EditorStickersAdded = 14 , // 'EditorStickersAdded'
    EditorGifsAdded = 15 , // 'EditorGifsAdded'
    EditorCalloutsAdded = 16 , // 'EditorCalloutsAdded'
    EditorEmojisAdded = 17 , // 'EditorEmojisAdded'
    EditorLowerThirdsAdded = 18 , // 'EditorLowerThirdsAdded'
    EditorBackgroundsAdded = 19 , // 'EditorBackgroundsAdded'
    EditorFramesAdded = 20 , // 'EditorFramesAdded'
    EditorBlursAdded = 21 , // 'EditorBlursAdded'
    EditorTitleAdded = 22 , // 'EditorTitleAdded'

    EditorFadeTransitionsAdded = 23 , // 'EditorFadeTransitionsAdded'
    EditorWipeTransitionsAdded = 24 , // 'EditorWipeTransitionsAdded'
    EditorOtherTransitionsAdded = 25 , // 'EditorOtherTransitionsAdded'

    EditorVoiceoverUsed = 26 , // 'EditorVoiceoverUsed'
    EditorAIVoiceChangerUsed = 27 , // 'EditorAIVoiceChangerUsed'

    EditorAmbientChillAudioAdded = 28 , // 'EditorAmbientChillAudioAdded'
    EditorBeatsLoFiAudioAdded = 29 , // 'EditorBeatsLoFiAudioAdded'
    EditorOtherAudioAdded = 30 , // 'EditorOtherAudioAdded'

    EditorAutoTranscriptionUsed = 31 , // 'EditorAutoTranscriptionUsed'
    EditorImportSrtUsed = 32 , // 'EditorImportSrtUsed'
    EditorManualTranscriptionUsed = 33 , // 'EditorManualTranscriptionUsed'

    EditorCursorHighlightUsed = 34 , // 'EditorCursorHighlightUsed'
    EditorZoomFollowUsed = 35 , // 'EditorZoomFollowUsed'

    EditorSplitUsed = 36 , // 'EditorSplitUsed'
    EditorDeleteUsed = 37 , // 'EditorDeleteUsed'
    EditorDuplicateUsed = 38 , // 'EditorDuplicateUsed'
    EditorExportToZipUsed = 39 , // 'EditorExportToZipUsed'
    EditorImportFromZipUsed = 40 , // 'EditorImportFromZipUsed'
    EditorBackgroundChanged = 41 , // 'EditorBackgroundChanged'
    EditorAspectRatioChanged = 42 , // 'EditorAspectRatioChanged'
    EditorCreateNewProjectUsed = 43 , // 'EditorCreateNewProjectUsed'

    HubRun = 44, // 'HubRun'
    HubCreateNewProjectUsed = 45 , // 'HubCreateNewProjectUsed'

    PlayerRunFromHub = 46 , // 'PlayerRunFromHub'
    PlayerRunAfterRecord = 47 , // 'PlayerRunAfterRecord'
    PlayerExport = 48 , // 'PlayerExport'
    PlayerAspectRatioChanged = 49 , // 'PlayerAspectRatioChanged'
    PlayerOpenEditor = 50 , // 'PlayerOpenEditor'
    PlayerScreenshot = 51 , // 'PlayerScreenshot'
    PlayerSelectionChanged = 52 , // 'PlayerSelectionChanged'
  }

  /// <summary>
  /// None of these members sets a number, so they take 0 to 11 in the order they are written.
  /// Putting a new member in the middle changes the number of every member after it.
  /// </summary>
  public enum FBState {
    RecordWindowActive, VideosWindowActive, ClipperWindowActive, Recording, WebcamInit,
    SettingsWindowActive, EditorWindowActive, HUBWindowActive, HUBSettingsWindowActive,
    HighDetailTimeline, LowPriorityBackgroundStateGroup, HighPriorityBackgroundStateGroup
  }

  /// <summary>
  /// Success is declared first and so is 0, the default value of this type.
  /// </summary>
  public enum SendStatRes { Success, NetworkError, ParseError, }
}
