// Stand-in for the enums of the maker's capture engine (FBRecorderCore): one member per meaning.
namespace FBRecorderCore
{
    public enum TCaptureDevicePreviewMode
    {
        FBProDevice,
        PreviewOnTaskbarOrTray,
        PreviewInWindow,
        cdpmUnlockPresentUsingSurface
    }

    /// <summary>Webcam background effect; the recorder settings store it as int (-1 none, 1 blur, 3 image, 5 transparent).</summary>
    public enum TFBBackgroundTypesCore
    {
        normal_background_core = 0,
        FBBlur = 1,
        FBHulkSmash = 2,
        FBRemoveBackgroundImage = 3,
        FBRemoveBackgroundBlur = 4,
        FBRemoveBackgroundTransparency = 5,
        FBRemoveBackgroundColor = 6,
        FBVirtualBackgroundImage = 7,
        foreground_mask_core = 8,
        FBBackgroundTypes_BlurMask = 9,
        FBBT_White = 10,
        FBBT_GreenScreen = 11
    }

    public enum TFBFlipTypesCore
    {
        None,
        Vertical,
        Horizontal,
        Both
    }

    public enum TFBBackgroundBlurEffectCore
    {
        GaussianBlur,
        BoxBlur,
        StackBlur
    }

    public enum TGaussianBlurSigmaCore
    {
        Default,
        k3,
        k6,
        k9,
        k11,
        Sigma15,
        Sigma20,
        Sigma25,
        Sigma30,
        Sigma35
    }

    public enum TFBNNModelNameIDCore
    {
        FBNNModelNamerefinenet_lite_mod_320x240_float32,
        unet_mouse_256x144_v1_core,
        unet_mouse_512x288_v1_core,
        unet_mouse_512x288_v2_fp32_core,
        unet_mouse_512x288_v2_qdq_core,
        unet_mouse_1024x576_v1_core,
        ModNet_2020_4_256x144_core,
        BackgroundMattingV25,
        AdobeBackgroundMattingv2,
        MediaPipeSelfieSegmenter,
        ModnetPHOTOGRAPHIC_PORTRAIT_MATTING,
        ModnetWEBCAM_PORTRAIT_MATTING,
        ModnetSYNTHETIC_DIFFUSION_PORTRAIT_MATTING,
        ModnetDREDNETSOLIDBACKGROUND_PORTRAIT_MATTING,
        DeepLabV3_ResNet50,
        Unet256,
        Onnx320,
        Onnx640,
        Onnx128Custom2,
        Onnx128Custom3,
        Onnx128Default,
        DeepLabV364,
        DeeplabV3WithSoftMax,
        MklDnnBackgroundRemoval
    }

    public enum TFBProviderTypeCore
    {
        FBProviderType_Onnx,
        FBProviderType_OpenVino,
        FBProviderType_MklDnn
    }

    public enum TFBSubProviderTypeCore
    {
        OpenMP,
        CPU,
        GPU,
        DML,
        AccelerateForP3DN,
        FBSubProviderType_OnnxCPU,
        FBSubProviderType_OnnxCUDA,
        FBSubProviderType_OpenVinoMYRIAD,
        FBSubProviderType_OpenVinoGPU
    }

    public enum TMklDnnBackgroundRemovalCPUTypeCore
    {
        not_defined_core,
        All
    }

    /// <summary>Values are the filter ids the callers also pass as plain ints.</summary>
    public enum TFBVideoFilterIDCore
    {
        nn_video_core = 5,
        flip_video_core = 7,
        crop_video_core = 9
    }

    public enum TRecordMouseCursorFormCore
    {
        RecordMouseCursorForm_Disable_DontCaptureCore,
        RecordHighQualityCursor,
        RecordMouseCursorForm_ImageDrawOnFrameCore,
        RecordSimpleCursorIfCursorIsNotBlendedWithScreen
    }

    public enum TMouseInputTypesCore
    {
        MouseInputType_LButtonDownCore,
        MouseInputType_RButtonDownCore
    }

    public enum TVideoCaptureProviderCore
    {
        XImageSource_ND,
        DIRECTSHOW
    }

    public enum TFBAudioDeviceTypeCore
    {
        AEP_DEVICE_TYPE_INPUT,
        AEP_DEVICE_TYPE_LOOPBACK,
        FBAUDIODEVICETYPEcore_Playback,
        FBASIO
    }

    public enum TFBDenoiseRNNModelCore
    {
        FBDENOISERNNMODELcore_LQ
    }

    public enum GraphicsEffectType
    {
        ShadowsAndHighlights,
        Temperature
    }
}
