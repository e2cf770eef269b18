/*
 * Plain enumerations shared by the data layer: animation and command results, credit modes, custom
 * item and panel kinds, video fit levels, project-open results, and title and transition list
 * entries. Members without explicit values are numbered from 0 in declaration order, so inserting
 * a member shifts the value of every member after it.
 */
using System.ComponentModel;

namespace FBProEditorUI.Data
{
    public enum AnimationScriptKind 
    {
        In,
        Out
    }

    public enum AnimationScriptType : int
    {
        Script,
        None
    }

    public enum CommandResult
    {
        Success,
        Cancelled,
        Failed
    }

    public enum CreditsMode : int
    {
        Subtitles,
        AIVoiceover,
        Translation
    }

    /// <summary>
    /// CustomItemType gives each of its eight kinds a number from 0 to 7 in declaration order, so
    /// AIDirector is 6 and LayoutKeyframe is 7.
    /// </summary>
    public enum CustomItemType : int
    {
        CursorHighlight,
        ZoomAndFollow,
        CursorAutoSmooth,
        AIVoiceover,
        ZoomPan,
        AIFillerWordsRemoval,
        AIDirector,
        LayoutKeyframe
    }

    public enum FBPropsPanelItem
    {
        Style,
        Animation
    }

    public enum FBTextPanelItem
    {
        Text,
        Titles
    }

    public enum FBToolPanelItem
    {
        MyFiles,
        Stock,
        Text,
        Graphics,
        Transitions,
        Audio,
        Subtitles,
        Cursor,
        Effects
    }

    /// <summary>
    /// Each fit level carries fixed display text through Description, except Fit, whose text comes
    /// from the resource key "Fit" in the Resources class; the type converter is attached to the
    /// enum type itself.
    /// </summary>
    [TypeConverter(typeof(FBThirdPartyToolkit.EnumDescriptionTypeConverter))]
    public enum FBVideoFit
    {
        [Description("25%")]
        Fit25,
        [Description("50%")]
        Fit50,
        [Description("75%")]
        Fit75,
        [FBThirdPartyToolkit.LocalizedDescription("Fit", typeof(FBProEditorUI.Properties.Resources))]
        Fit,
        [Description("100%")]
        Full100,
        [Description("150%")]
        Full150,
        [Description("200%")]
        Full200
    }

    /// <summary>
    /// Error is -1, Success is the only zero, and the specific failures use 1 to 3, so a test for
    /// "not zero" alone cannot tell Error from the other failure codes.
    /// </summary>
    public enum OpenProjectResult : int
    {
        Error = -1,
        Success = 0,
        FailedLoadingProjectJson = 1,
        FailedCreatingNewProject = 2,
        FailedImportingFBv5Video = 3
    }

    public enum TitleItemType : int
    {
        CategoryHeader,
        Template
    }

    /// <summary>
    /// CategoryHeader is 0 here, as it is in TitleItemType.
    /// </summary>
    public enum TransitionType : int
    {
        CategoryHeader,
        FadeToBlack,
        FadeToWhite,
        CrossVideoFade,
        FadeWithMask,
        CrossVideoPush
    }
}
