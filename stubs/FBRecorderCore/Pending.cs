// TEMPORARY, until the FBTypesCore and FBEditorCore stand-ins land on main: the few of their types this
// stand-in names. Deleted then, and replaced by project references.
namespace FBTypesCore
{
    public enum TFBGraphicsManagerTypeCore { None }
    public enum TFBCaptureModeCore { Disabled }
    public enum TFBVideoAudioExportTypeCore { expfile_MP4 }
    public class TFBVideoEncoderParametersCore { }
    public class TFBAudioEncoderParametersCore { }
    public class TFBGlobalDataCore { }
}

namespace FBMediaInfoCore
{
    public class TVideoCaptureTrackMetadataCore { }
}
