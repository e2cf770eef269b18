/*
 * Lists upload states, numbered implicitly from Queued as 0 to Paused as 4.
 */
namespace FTSUploadAgent
{
    public enum FTSFileUploadStatus
    {
        Queued,
        InProgress,
        Completed,
        Failed,
        Paused
    }
}
