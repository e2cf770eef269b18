/*
 * Two small enumerations: a settings-close mode and a settings tab option.
 */
using System.Windows;

namespace FBProEditorUI
{
    public enum OnSettingCloseMode
    {
        Normal,
        RestartApp
    }

    public enum SettingsDialogTabOption
    {
        None,
        SendReport,
    }
}
