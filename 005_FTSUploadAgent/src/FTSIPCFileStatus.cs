/*
 * Builds the status snapshot that the agent posts to other processes about one upload.
 * CreateFromTransferDescription copies the fields of an engine TransferDescription and maps the
 * engine's transfer state onto the upload statuses. Where a state fixes the percentage, it
 * overrides the one computed from bytes. The snapshot is posted for progress ticks, state changes,
 * removals and the full list sent once the engine has loaded.
 */
using System;
using FBUtils;
using FTS;
using Blueberry.S3FileTransfer;

namespace FTSUploadAgent
{
    public class FTSIPCFileStatus
    {
        public string FilePath { get; set; }            // client file path
        public string FileTitle { get; set; }           // client title
        public DateTime FileDate { get; set; }          // file timestamp
        public DateTime CompleteDate { get; set; }      // file complete timestamp
        public FTSFileUploadStatus Status { get; set; }     // Queued, InProgress, Completed, Failed, Paused
        public TransferDescription.TransferError Error { get; set; }

        public int Progress { get; set; }               // 0-100
        public long Size { get; set; }                  // in bytes
        public long UploadedSize { get; set; }          // in bytes
        public int UploadSpeed { get; set; }            // in bytes/sec
        public TimeSpan TimeRemain { get; set; }        // time remains to upload

        public string FileUrl { get; set; }             // HTML link to the file

        public FBCPublicity Shared { get; set; }        // if private or public

        public string Type { get; set; }
        public string SubType { get; set; }
        public string Guid { get; set; }

        public static FTSIPCFileStatus CreateFromTransferDescription(TransferDescription td)
        {
            FTSIPCFileStatus res = new FTSIPCFileStatus();

            // Percentage from uploaded bytes over SourceFileSize, e.g. 250 uploaded of 1000 gives
            // 25000 / 1000 = 25. A zero source size gives 0 instead of a division by zero. The
            // value may still be replaced by the switch below.
            res.Progress = td.SourceFileSize != 0 ? (int)(td.lastCalculatedUploadedSize * 100 / td.SourceFileSize) : 0;
            switch (td.State)
            {
                // Queued, failed and finished states force the percentage. InProgress and Paused
                // keep the computed value.
                case TransferDescription.TransferStates.Scheduled:
                    res.Status = FTSFileUploadStatus.Queued;
                    res.Progress = 0;
                    break;
                case TransferDescription.TransferStates.InProgress:
                    res.Status = FTSFileUploadStatus.InProgress;
                    break;
                // PendingFileAdd is already shown as Completed at 100 percent, even though the
                // engine has not yet reached its Completed state.
                case TransferDescription.TransferStates.PendingFileAdd:
                case TransferDescription.TransferStates.Completed:
                    res.Status = FTSFileUploadStatus.Completed;
                    res.Progress = 100;
                    break;
                case TransferDescription.TransferStates.FinalError:
                    res.Status = FTSFileUploadStatus.Failed;
                    res.Progress = 0;
                    break;
                case TransferDescription.TransferStates.Paused:
                    res.Status = FTSFileUploadStatus.Paused;
                    break;
                // Any other state leaves Status at its default value and keeps the computed
                // percentage.
                default:
                    break;
            }

            res.FilePath = td.Source;
            res.FileTitle = td.FileTitle;
            res.FileDate = td.FileDate;
            res.CompleteDate = td.CompleteDate;
            res.Error = td.Error;
            // Size comes from FileSize, while the percentage above divides by SourceFileSize.
            res.Size = td.FileSize;
            res.UploadedSize = td.lastCalculatedUploadedSize;
            res.UploadSpeed = td.CurrentUploadSpeed;
            // CurrentSecondsRemain is read as a count of seconds.
            res.TimeRemain = TimeSpan.FromSeconds(td.CurrentSecondsRemain);

            res.FileUrl = td.FileURL;
            res.Shared = td.Shared;
            res.Type = td.Type;
            res.SubType = td.SubType;
            res.Guid = td.Guid;

            return res;
        }
    }
}
