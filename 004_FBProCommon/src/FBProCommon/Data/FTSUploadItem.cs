/*
 * Holds a bindable copy of one file in the upload queue. The constructor copies every field of an
 * FTSIPCFileStatus, fixing the file's identity and total size in get-only properties. The
 * progress-related properties raise change notifications through SetProperty when later updates
 * assign them. ProgressInfo is computed, so it is refreshed only through the UploadedSize setter.
 */
using PrideVex;
using System;
using FTSUploadAgent;

namespace FBProCommon.Data
{
    /// <summary>
    /// One entry of the upload agent's queue as the lists show it; FTSUploadManager creates it from the
    /// agent's status and copies the changing fields into it.
    /// </summary>
    public class FTSUploadItem : BBModelBase
    {
        private string fileTitle;
        private int progress;
        private long uploadedSize;
        private int uploadedSpeed;
        private TimeSpan timeRemain;
        private DateTime completeDate;
        private FTS.FBCPublicity shared;
        private FTSFileUploadStatus status;

        public string FilePath { get; }
        public DateTime FileDate { get; }
        public long Size { get; }
        public string Type { get; }
        public string Guid { get; }
        public string FileUrl { get; }

        public string FileTitle { get => fileTitle; set => SetProperty(ref fileTitle, value); }
        public int Progress { get => progress; set => SetProperty(ref progress, value); }
        public int UploadedSpeed { get => uploadedSpeed; set => SetProperty(ref uploadedSpeed, value); }
        public TimeSpan TimeRemain { get => timeRemain; set => SetProperty(ref timeRemain, value); }
        public DateTime CompleteDate { get => completeDate; set => SetProperty(ref completeDate, value); }
        public FTS.FBCPublicity Shared { get => shared; set => SetProperty(ref shared, value); }
        public FTSFileUploadStatus Status { get => status; set => SetProperty(ref status, value); }

        public long UploadedSize
        {
            get => uploadedSize;
            set
            {
                // SetProperty reports whether the value actually changed, and only then does the
                // computed ProgressInfo get a notification. UploadedSize is the one input of
                // ProgressInfo that can change, because Size is fixed at construction.
                if (SetProperty(ref uploadedSize, value))
                    OnPropertyChanged(nameof(ProgressInfo));
            }
        }

        /// <summary>
        /// Uploaded and total size, e.g. "5 MB / 100 MB".
        /// </summary>
        public string ProgressInfo => $"{BBUtils.GetSizeFormatted(UploadedSize, Size)} / {BBUtils.GetSizeFormatted(Size)}";

        /// <summary>
        /// Writes the backing fields directly, so building the item raises no change notifications.
        /// </summary>
        public FTSUploadItem(FTSIPCFileStatus status)
        {
            FilePath = status.FilePath;
            FileDate = status.FileDate;
            Size = status.Size;
            Type = status.Type;
            Guid = status.Guid;
            FileUrl = status.FileUrl;
            fileTitle = status.FileTitle;
            progress = status.Progress;
            uploadedSize = status.UploadedSize;
            uploadedSpeed = status.UploadSpeed;
            timeRemain = status.TimeRemain;
            completeDate = status.CompleteDate;
            shared = status.Shared;
            // The this qualifier is needed because the parameter named status hides the field of
            // the same name.
            this.status = status.Status;
        }
    }
}
