namespace BBCustomControlsNew
{
    /// <summary>
    /// Button layouts of BBDialog; the names and results of each are set in Y_BBDialog.cs. OK is 0,
    /// the layout of options that set none.
    /// </summary>
    public enum BBMessageBoxButtons
    {
        OK,
        OKCancel,
        AbortRetryIgnore,
        YesNoCancel,
        YesNo,
        RetryCancel,
        Close
    }

    /// <summary>
    /// BBDialog shows an icon for Information, Error, Warning and Success; None and Question show
    /// none.
    /// </summary>
    public enum BBMessageBoxIcon
    {
        None,
        Information,
        Question,
        Warning,
        Error,
        Success
    }

    /// <summary>
    /// Cancel is 2: BBDialog.Show returns (BBDialogResult)2 when the dialog closed with no result.
    /// Continue is returned by callers that showed no dialog at all.
    /// </summary>
    public enum BBDialogResult
    {
        OK = 1,
        Cancel,
        Abort,
        Retry,
        Ignore,
        Yes,
        No,
        Close,
        XClose,
        Continue
    }

    /// <summary>
    /// Looked up as the application resources BBDialogBtnNormal, BBDialogBtnGray and
    /// BBDialogBtnWarning.
    /// </summary>
    public enum BBMessageBoxButtonStyle
    {
        Normal,
        Gray,
        Warning
    }

    public enum BBMessageBoxButton
    {
        Button1,
        Button2,
        Button3
    }
}
