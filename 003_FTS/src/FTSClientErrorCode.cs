namespace FTS
{
    /// <summary>
    /// Result codes of the file-transfer service (also the ResultCode of the upload settings it returns) and
    /// of the client; the service's CompleteUploadFile/CancelUploadFile answer in this enum by name.
    /// </summary>
    public enum FTSClientErrorCode
    {
        Ok,
        Error,
        Exception,
        ServerError,
        ServerNotReady,
        NotSupported,
        BadXml,
        IsOutsideOfend,
        InvalidUser,
        AccountLocked,
        DiskFull,
        LicenseExpired,
        Forbidden,
        VideosQuotaExceeded,
        VideoTooLong
    }

    /// <summary>
    /// Who may see an uploaded video.
    /// </summary>
    public enum FBCPublicity
    {
        Private
    }
}
