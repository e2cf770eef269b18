/*
 * Defines the payloads exchanged with the upload agent. FTSIPCFile asks for one file to be queued,
 * FTSIPCAddFile is the agent's answer with an error code and an optional parameter, and
 * FTSIPCFileStatus is a snapshot of one transfer. FTSUploadManager sends FTSIPCFile, reads
 * FTSIPCAddFile, and keys its UI list on FTSIPCFileStatus.FilePath while filtering it on Type.
 */
using Taltebex.S3FileTransfer;
using System;

namespace FTSUploadAgent
{
    public class FTSIPCFile
    {
        public string UserName { get; set; }

        public string UserPassword { get; set; }

        public string FilePath { get; set; } // Local path to the file

        public string FileTitle { get; set; } // A title for the file

        public string NodePath { get; set; } //S3 path: Thumbnails/fileName.ext or Movies/fileName.ext

        public string FTSWebServiceURL { get; set; }

        public bool DeleteOnComplete { get; set; }

        public bool DeleteTDFOnComplete { get; set; }

        public FTS.FTSClientMetadata Metadata { get; set; }

    }

    public class FTSIPCAddFile
    {
        public FTS.FTSClientErrorCode Result { get; set; }
        /// <summary>
        /// An extra value for some codes, read as an integer by ShowUploadErrorMessage: a video
        /// count for VideosQuotaExceeded and minutes for VideoTooLong.
        /// </summary>
        public string Param { get; set; }

    }

    public class FTSIPCFileStatus
    {
        public string FilePath { get; set; }

        public string FileTitle { get; set; }

        public DateTime FileDate { get; set; }

        public DateTime CompleteDate { get; set; }

        public FTSFileUploadStatus Status { get; set; }
        public TransferDescription.TransferError Error { get; set; }

        public int Progress { get; set; }
        public long Size { get; set; }
        public long UploadedSize { get; set; }
        public int UploadSpeed { get; set; }
        public TimeSpan TimeRemain { get; set; }
        public string FileUrl { get; set; }

        public FTS.FBCPublicity Shared { get; set; }

        /// <summary>
        /// FTSUploadManager compares this value in lower case against its allowed types.
        /// </summary>
        public string Type { get; set; } // Movie, Thumbnail
        public string SubType { get; set; } // Usually empty, "MP4" if movie

        public string Guid { get; set; }


        /// <summary>
        /// Copies one TransferDescription into a status snapshot; progress is computed first and
        /// may then be overridden by the state.
        /// </summary>
        public static FTSIPCFileStatus CreateFromTransferDescription(TransferDescription td)
        {

            FTSIPCFileStatus retVal = new FTSIPCFileStatus();
            // Integer percent from uploaded bytes over source size, so 250 of 1000 gives 25; a
            // zero source size gives 0 instead of a division by zero.
            retVal.Progress = (td.SourceFileSize != 0) ? (int)(td.lastCalculatedUploadedSize * 100 / td.SourceFileSize) : 0 ;

            // Setup the status of the file
            switch (td.State)
            {
                // Queued and Failed force progress to 0, and both complete states force 100.
                // InProgress and Paused keep the computed value, and a state not listed leaves
                // Status at its default.
                case TransferDescription.TransferStates.Queued: retVal.Status = FTSFileUploadStatus.Queued; retVal.Progress = 0; break;
                case TransferDescription.TransferStates.InProgress: retVal.Status = FTSFileUploadStatus.InProgress; break;
                case TransferDescription.TransferStates.Complete: case TransferDescription.TransferStates.CompleteAndChecked: retVal.Status = FTSFileUploadStatus.Completed; retVal.Progress = 100; break;
                case TransferDescription.TransferStates.Failed: retVal.Status = FTSFileUploadStatus.Failed; retVal.Progress = 0; break;
                case TransferDescription.TransferStates.Paused: retVal.Status = FTSFileUploadStatus.Paused; break;
            }

            // Setup all the other stats
            retVal.FilePath = td.Source;
            retVal.FileTitle = td.FileTitle;
            retVal.FileDate = td.FileDate;
            retVal.CompleteDate = td.CompleteDate;
            retVal.Error = td.Error;
            // Size is taken from FileSize, not from the SourceFileSize used for Progress above.
            retVal.Size = td.FileSize;
            retVal.UploadedSize = td.lastCalculatedUploadedSize;
            retVal.UploadSpeed = td.CurrentUploadSpeed;
            // Seconds become a TimeSpan, so 90 becomes 1:30.
            retVal.TimeRemain = TimeSpan.FromSeconds(td.CurrentSecondsRemain);
            retVal.FileUrl = td.FileURL;
            retVal.Shared = td.Shared;
            retVal.Type = td.Type;
            retVal.SubType = td.SubType;
            retVal.Guid = td.Guid;
            return retVal;
        }
    }


}
