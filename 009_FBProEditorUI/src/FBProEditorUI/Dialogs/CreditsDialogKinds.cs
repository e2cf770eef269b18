/*
 * Kinds of credit-using feature and the credit situations a credits dialog can show.
 */
using System.Windows;

namespace FBProEditorUI.Dialogs
{
    public enum CreditsDialogKind : int
    {
        Subtitles,
        AIVoiceover,
        Translate,
        AIFillerWordsRemoval,
        AIDirector
    }

    public enum CreditsDialogMode : int
    {
        Info,
        LowCredits,
        NoCredits
    }
}
