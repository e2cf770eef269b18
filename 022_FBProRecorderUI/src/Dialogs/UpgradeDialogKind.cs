/*
 * Selects which header text UpgradeDialog shows; only Schedule changes it.
 */
namespace FBProRecorderUI.Dialogs
{
    public enum UpgradeDialogKind
    {
        Record,
        Schedule,
    }
}
