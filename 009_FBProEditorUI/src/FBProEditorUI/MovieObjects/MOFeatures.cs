/*
 * Enumerations for movie objects: depth changes, subtitle placement, audio and visual transitions,
 * blur shapes, keyframe and zoom-pan motion, WPF shape kinds, fixed-length alignment and UI
 * subtypes. Every member takes the default numbering from 0, and the explicit ": int" bases are
 * the same as the default underlying type. Inserting a member therefore shifts the value of each
 * member after it.
 */
using System.ComponentModel;

namespace FBProEditorUI.MovieObjects
{
    /// <summary>
    /// The four depth moves are numbered 0 to 3: SendToBack is 0 and BringToFront is 3.
    /// </summary>
    public enum ChangeDepthMode
    {
        SendToBack,
        SendBackward,
        BringForward,
        BringToFront
    }

    /// <summary>
    /// The nine positions go row by row through a 3×3 grid, so value = row*3 + column; for example,
    /// CenterBottom is 2*3 + 1 = 7. All nine display texts come from localized resource keys.
    /// </summary>
    [TypeConverter(typeof(FBThirdPartyToolkit.EnumDescriptionTypeConverter))]
    public enum FBSubtitlesPosition
    {
        [FBThirdPartyToolkit.LocalizedDescription("Left_top", typeof(Properties.Resources))]
        LeftTop,
        [FBThirdPartyToolkit.LocalizedDescription("Center_top", typeof(Properties.Resources))]
        CenterTop,
        [FBThirdPartyToolkit.LocalizedDescription("Right_top", typeof(Properties.Resources))]
        RightTop,
        [FBThirdPartyToolkit.LocalizedDescription("Left", typeof(Properties.Resources))]
        Left,
        [FBThirdPartyToolkit.LocalizedDescription("Center", typeof(Properties.Resources))]
        Center,
        [FBThirdPartyToolkit.LocalizedDescription("Right", typeof(Properties.Resources))]
        Right,
        [FBThirdPartyToolkit.LocalizedDescription("Left_bottom", typeof(Properties.Resources))]
        LeftBottom,
        [FBThirdPartyToolkit.LocalizedDescription("Center_bottom", typeof(Properties.Resources))]
        CenterBottom,
        [FBThirdPartyToolkit.LocalizedDescription("Right_bottom", typeof(Properties.Resources))]
        RightBottom
    }

    /// <summary>
    /// Undefined is 0 and ObjectPropFadeInOut is 1 both here and in MOTransitionType, so those two
    /// names share a number across the two enums.
    /// </summary>
    public enum MOAudioEffectType : int
    {
        Undefined,
        ObjectPropFadeInOut
    }

    public enum MOBaseControlActionKind
    {
        Changed,
        ChangedSaveNeeded,
        Moved
    }

    public enum MOBlurKind : int
    {
        Rect,
        Ellipse,
        RectPixelate,
        EllipsePixelate
    }

    public enum MOLayoutKeyframeMotionKind : int
    {
        Easing,
        Linear
    }

    /// <summary>
    /// FadeIn, FadeOut and CrossFade are 0, 1 and 2 here, the same names and numbers as
    /// TransitionKind.
    /// </summary>
    public enum MOTimelineTransitionType : int
    {
        FadeIn,
        FadeOut,
        CrossFade
    }

    public enum MOTransitionCurve
    {
        Linear,
        EaseCubic
    }

    /// <summary>
    /// Undefined is 0, which is the value a default-initialized field of this type holds.
    /// </summary>
    public enum MOTransitionType : int
    {
        Undefined,
        ObjectPropFadeInOut,
        FadeOpacity,
        FadeColor,
        FadeMP4,
        CrossColor,
        CrossVideo,
        CrossMP4,
        CrossPush
    }

    public enum MOWpfShapeType : int
    {
        Frame,
        Oval,
        Line
    }

    public enum MOZoomPanMotionKind : int
    {
        Easing,
        Linear
    }

    /// <summary>
    /// Undefined is 0, so an unset field reads as Undefined rather than Left.
    /// </summary>
    public enum MovieObjectFixedLengthAlignment
    {
        Undefined,
        Left,
        Right,
        Free,
        Flex
    }

    /// <summary>
    /// None is 0 and is the default of an unset field; the 17 subtypes run from 0 to 16 in
    /// declaration order.
    /// </summary>
    public enum MovieObjectUISubType
    {
        None,
        Text,
        Svg,
        FadeIn,
        FadeOut,
        CrossFadeIn,
        CrossFadeOut,
        Emoji,
        Background,
        Sticker,
        Gif,
        VideoWebcam,
        VideoScreenUnderWebcam,
        VideoAreaUnderMouseCursor,
        Title,
        WPFShape,
        LayoutKeyframe
    }
}
