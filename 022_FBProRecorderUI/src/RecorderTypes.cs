namespace FBProRecorderUI
{
    /// <summary>
    /// Silent closes without asking (end of session, restart, exit from the hub).
    /// </summary>
    public enum FBCloseMode
    {
        Normal,
        Silent
    }

    /// <summary>
    /// RestartApp asks for the application to restart after the settings dialog closes.
    /// </summary>
    public enum OnSettingCloseMode
    {
        NoChanges,
        RestartApp
    }

    public enum SettingsDialogTabOption
    {
        None,
        SendReport,
    }

    public static class MainWindowViewModel
    {
        /// <summary>
        /// Settings dialog tab indexes that the help menu opens.
        /// </summary>
        public static class AboutAndHelpActiveTab
        {
            public const int LicenseKey = 4;
            public const int Help = 5;
            public const int About = 6;
        }
    }

    /// <summary>
    /// Target states of the webcam preview's worker thread.
    /// </summary>
    public enum WebcamPreviewState
    {
        Unknown,
        Init,
        Reset,
        Release,
        Dispose,
        InitFromCoreWebcam,
        DetachPlayer
    }

    public enum UndoItemKind
    {
        Insert,
        Remove,
        Change,
        Update
    }

    public enum FBWSDataType
    {
        Status,
        Close,
        StopRecording,
        StartRecording,
        BlurElement
    }
}

namespace FBProRecorderUI
{
    internal static class CultureInfoExtensions
    {
        /// <summary>
        /// True when the culture's short time pattern has no AM/PM designator.
        /// </summary>
        public static bool Is24HourTime(this System.Globalization.CultureInfo culture)
        {
            return !culture.DateTimeFormat.ShortTimePattern.Contains("t");
        }
    }
}
