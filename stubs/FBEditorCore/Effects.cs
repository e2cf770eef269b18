// Stand-in for the effect, subtitle and mouse-pointer parameter types of the maker's native video
// engine (FBEditorCore). Plain data kept by the movie objects; nothing is rendered.
using System;
using System.Reflection;

namespace FBEditorCore
{
    public enum TVideoEffectTypeCore { Blur, veZoomPan, vetMousePointerZoom, Transition }
    public enum TAudioEffectTypeCore { atNone, atFade }
    public enum TAudioEffectDirectionCore { aedIn, aedFadeOut, aedBothisCore }
    public enum TFadeAudioEffectKindCore { TFadeInAudio, TFadeOutAudio }
    public enum TFadeEffectKindCore { feFadeFromColor, feFadeToColor }
    public enum TBlurAlgorithmCore { Box, Gaussian, Mozaic, Pixelate }
    public enum TEasyCurveTypeCore { linear, curve, FBEaCitEaseIn, FBEaCitEaseOut, FBEaCitEaseInEaseOut, FBEaCitCustomBezier }
    public enum TFBTransitionVideoEffectKindCore
    {
        CrossFade, FBTransitionVideoEffectKindFadeColorSysColorCore, FBTransitionVideoEffectKindFadeSceneAudioSamplesCore,
        tveCrossFadeWithVideoType1, tveCrossFadeWithVideoType2, tvePushWithVideo, tveTransitionWithVideo
    }
    public enum TPushTransitionDirectionCore { tpdLeftToRightCore, tpdRightToLeftCore, tpdUpDownCore, tpdDownUpCore }
    public enum TFBAnimationScriptMode { eAnimationScript_SceneEvent, eAnimationScript_SceneEvent1, eAnimationScript_Free }
    public enum TMousePointerSmoothVersionCore { VERSION_ONE, VERSION_TWO }
    public enum TLocationCore { _0_0, _0_1, _0_2, _1_0, _1_1, _1_2, _2_0, _2_1, _2_2, Bottom }
    public enum TTextAlignmentCore { Left, Center, Right }
    public enum TTextSizeCore { _16, _24, _36, _48, _64, _128, AbsoluteSize_In_Pixels1080p }

    /// <summary>Position and length on the scene, shared by every effect's parameters.</summary>
    public class TEffectParametersCore
    {
        public long PositionSceneAudioSampleIndex;
        public long SceneAudioSamplesLength;

        internal TEffectParametersCore Copy() { return (TEffectParametersCore)MemberwiseClone(); }

        internal void CopyTo(TEffectParametersCore pTo)
        {
            foreach (FieldInfo f in pTo.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                f.SetValue(pTo, f.GetValue(this));
        }
    }

    public class TVideoEffectParametersCore : TEffectParametersCore
    {
        internal virtual TVideoEffectTypeCore EffectType { get { return TVideoEffectTypeCore.Transition; } }
    }

    public class TAudioEffectParametersCore : TEffectParametersCore
    {
        public TAudioEffectTypeCore AudioEffectType;
        public TAudioEffectDirectionCore AudioEffectDirection;
    }

    public class TBlurEffectParametersCore : TVideoEffectParametersCore
    {
        internal override TVideoEffectTypeCore EffectType { get { return TVideoEffectTypeCore.Blur; } }
        public TBlurAlgorithmCore BlurAlgorithm;
        public int BoxStrength_1_16;
        public bool EllipseMask;
        public int GaussianBlurKernelSize;
        public float GaussianBlurSigma;
        public bool GaussianBlurTwoPasses;
        public string ImageFilenameForSmartBlur;
        public bool IsSmartBlur;
        public int NumberOfTimes;
        public float PixelatePixelWidth;
        public float PixelatePixelHeight;
    }

    public class TZoomPanEffectParametersCore : TVideoEffectParametersCore
    {
        internal override TVideoEffectTypeCore EffectType { get { return TVideoEffectTypeCore.veZoomPan; } }
        public double Left;
        public double Top;
        public double Width;
        public double Height;
        public double ZoomInDurationSecs;
        public double ZoomOutDurationSecs;
        public TEasyCurveTypeCore CurveType;
        public double BlurIntensityMultiplier;
        public int BlurSampleCount_8_16;
    }

    public class TMousePointerZoomEffectParametersCore : TVideoEffectParametersCore
    {
        internal override TVideoEffectTypeCore EffectType { get { return TVideoEffectTypeCore.vetMousePointerZoom; } }
        public double EnlargeBy_1_4;
        public double ZoomInDurationSecs;
        public double ZoomOutDurationSecs;
    }

    public class TTransitionVideoEffectParametersCore : TVideoEffectParametersCore
    {
        public TFBTransitionVideoEffectKindCore TransitionVideoEffectKind;
        public Tuple<double, double>[] TransitionCurve;
        public uint ThroughColorBGRA;
        public long FadeInAudioSamplesLength;
        public long FadeOutAudioSamplesLength;
        public int FadeInTransitionVideoStart_0_100;
        public int FadeInTransitionVideoEnd_0_100;
        public int FadeOutTransitionVideoStart_0_100;
        public int FadeOutTransitionVideoEnd_0_100;
        public bool InvertFadeInTransitionVideo;
        public bool InvertFadeOutTransitionVideo;
        public TPushTransitionDirectionCore PushTransitionDirection;
        public string TransitionVideo;
        public bool UseDestinationAspectRatioForVideoTransition;
    }

    public class TAudioFadeEffectParametersCore : TAudioEffectParametersCore
    {
        public TAudioFadeEffectParametersCore() { AudioEffectType = TAudioEffectTypeCore.atFade; }
        public double FadeInSecs;
        public double FadeOutSecs;
        public bool InverseFade;
    }

    public class TSubtitlesTextFormatCore
    {
        public string FontName;
        public TTextSizeCore TextSize;
        public uint TextColorBGRA;
        public uint BoxColorBGRA;
        public int Padding;
        public int BoxWidthPercents_1_100;
        public int BoxHeightPercents_1_100;
        public int FontSizeInPixels;
        public int CornersRadius;
        public int ProjectPaddingPercentsX_1_100;
        public int ProjectPaddingPercentsY_1_100;
        public bool Bold;
        public TTextAlignmentCore TextAlignment;
        public TLocationCore Location;
    }

    public class TSubtitlesParametersCore
    {
        public string FilenameRelative;
        public long PositionSceneAudioSampleIndex;
        public long SceneAudioSamplesLength;
        public TSubtitlesTextFormatCore TextFormat = new TSubtitlesTextFormatCore();
    }

    public class TSubtitleCore
    {
        public int UniqueId;
        public long StartMs;
        public long EndMs;
        public string Text;
    }

    public class TMousePointerParametersCore
    {
        public bool DrawPointer = true;
        public int FrameDurationMs;
        public int HighlightSize;
        public uint HighlightColorBGRA;
        public uint ClicksColorBGRA;
        public int MouseClickHighlightDurationMs;
        public int MouseClickHighlightGap;
        public int MouseClickHighlightThickness;
        public string[] ClickImagesRelativeFilenames;
    }

    public class TMousePointerSmoothOptionsCore
    {
        public int SegmentId;
        public TMousePointerSmoothVersionCore MousePointerSmoothVersion;
        public string MousePointerFileRelative;
        public double TauIdleSecs;
        public double TauDragSecs;
        public double DragTimeoutSecs;
        public bool LimitTrajectory;
        public bool EstimateTauIdleFromMousePointerFPS;
        public double TauNumerator;
    }
}
