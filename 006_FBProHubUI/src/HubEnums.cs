namespace FBProHubUI
{
    /// <summary>What the hub does after the settings dialog closes (App.ProcessOnSettingsClose).</summary>
    public enum OnSettingCloseMode
    {
        None,
        RestartApp,
        UpdateApp
    }

    /// <summary>Silent: the main window closes without hiding itself or asking the other programs to close.</summary>
    public enum FBCloseMode
    {
        Normal,
        Silent
    }
}

namespace FBProHubUI.Data
{
    public enum FBToolPanelItem
    {
        Home
    }

    public enum CommandResult
    {
        Success,
        Cancelled,
        Failed
    }
}

namespace FBProHubUI.Dialogs
{
    public enum LicenseErrorDialogMode
    {
        SubscriptionExpired,
        SubscriptionPastDue
    }

    public enum LicenseErrorDialogKind
    {
        Error,
        Notification,
        Startup
    }
}
