// Stand-in for the recording settings of the maker's capture engine (FBRecorderCore): plain holders of what
// the callers set, read back by the stand-in recorder.
using System.Collections.Generic;
using FBMediaInfoCore;
using FBTypesCore;

namespace FBRecorderCore
{
    public class TMouseCursorCaptureParametersCore
    {
        public TRecordMouseCursorFormCore RecordForm;
        public bool bSaveTheAreaUnderMousePointer;
        public int i32AreaUnderMousePointerWidth;
        public int i32AreaUnderMousePointerHeight;
        public bool bEditorHighlightMouseCursor;
        public uint ui32EditorHighlightMouseCursorColor;
        public bool bEditorShowMouseCursorClicks;
        public uint ui32EditorShowMouseCursorClicksColor;
        public int i32MouseCursorHighlightImageId = -1;
        public Dictionary<TMouseInputTypesCore, List<int>> dictMouseClickHighlightImagesIds = new Dictionary<TMouseInputTypesCore, List<int>>();
        public int i32MouseClickHighlightImageDelayMs;
        public bool bDrawMouseCursorHighlightWhenMouseClickHighlightIsActive;
        public bool bUseDuplicationAPISynchronization;
        public bool bUseDuplicationAPIFallbackSynchronization;
    }

    public class TFBWatermarkSettingsCore
    {
        public bool Draw;
        public int Left;
        public int Top;
        public int Width;
        public int Height;
        public int ImageId = -1;
    }

    public class TFBRecorderAudioSettingsCore
    {
        public TFBAudioEncoderParametersCore FBAudioEncoderParametersCore = new TFBAudioEncoderParametersCore();
        public List<TFBAudioDeviceDescriptionCore> vecFBRecorderAudioDevices = new List<TFBAudioDeviceDescriptionCore>();
        public List<TWaveFormCore> vecWaveForms = new List<TWaveFormCore>();
    }

    public class TFBRecorderSettingsCore
    {
        public TFBVideoAudioExportTypeCore OutputFormat;
        public string sRecordingFilename;

        public int i32RegionLeft;
        public int i32RegionTop;
        public int i32RegionRight;
        public int i32RegionBottom;
        public int i32ResizedRegionWidth;
        public int i32ResizedRegionHeight;

        public TFBCaptureModeCore FBCaptureModeCore;
        public TFBGraphicsManagerTypeCore PreferableGraphicsEngineType;
        public bool bRecordScreen;
        public bool bCreateUnplayable;
        public bool bGMUseSurfacePool;
        public bool bWriteRecoveryInfo;
        public bool bPrecheckMousePositionForDuplicationAPI;
        /// <summary>Custom movie data written into the recording, by id.</summary>
        public Dictionary<int, object> dictCustomMovieData = new Dictionary<int, object>();

        public bool bCreateTrackPerVideoOutput;
        public bool bCreateTrackPerAudioOutput;
        public bool bCreateTrackPerVideoCaptureDevice;
        public bool bCreateTrackPerVideoCaptureDeviceMask;
        public bool bDrawVideoCaptureDeviceOnScreen;
        public bool bCreateTrackForScreenImageUnderVideoCaptureDevice;
        public List<TFBRecorderVideoCaptureDevice> listVideoCaptureDevices = new List<TFBRecorderVideoCaptureDevice>();
        public TVideoCaptureTrackMetadataCore pInitialDrawVideoCaptureDeviceOnScreenMetadata;

        public TFBVideoEncoderParametersCore FBVideoEncoderParametersCore = new TFBVideoEncoderParametersCore();
        public TFBRecorderAudioSettingsCore FBRecorderAudioSettingsCore = new TFBRecorderAudioSettingsCore();
        public TMouseCursorCaptureParametersCore pMouseCursorCaptureParametersCore = new TMouseCursorCaptureParametersCore();
        public TFBWatermarkSettingsCore pWatermarkSettingsCore = new TFBWatermarkSettingsCore();
    }
}
