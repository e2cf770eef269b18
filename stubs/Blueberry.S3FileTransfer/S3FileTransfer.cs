// Stands in for the maker's S3 upload engine (Blueberry.S3FileTransfer): transfer descriptions kept in
// description files, multipart uploads to S3 through AWSSDK.S3 with the bucket, key, endpoint and
// credentials the file-transfer service gave, pause, resume and abort, and progress and state events.
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using FTS;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Blueberry.S3FileTransfer
{
    /// <summary>
    /// One uploaded part of a transfer.
    /// </summary>
    public class Part
    {
        public TransferDescription td;
    }

    /// <summary>
    /// One upload; its public fields are what the description file keeps.
    /// </summary>
    public class TransferDescription
    {
        /// <summary>
        /// Ready: described, not queued yet; Scheduled: queued; PendingFileAdd: transferred, not yet added by
        /// the service; Completed: added; FinalError: given up.
        /// </summary>
        public enum TransferStates { Ready, Scheduled, InProgress, Paused, PendingFileAdd, Completed, FinalError }

        public enum TransferError { None, Upload, Complete }

        public string Source, FileTitle, FileURL, Bucket, Key, FTSNode, AppUserName, AppUserPassword, FTSWebServiceURL, Region;
        public string AWSAccessKey, AWSSecretKey, AWSAccessToken, Type, SubType, Guid, UploadId;
        public DateTime AWSExpiration, FileDate, CompleteDate, Created;
        public bool IsMultiClient, DeleteTransferredFileOnSuccess, DeleteTDFOnSuccess;
        public int ChunkSizeInParts;
        public long FileSize, SourceFileSize, lastCalculatedUploadedSize;
        public FBCPublicity Shared;
        public TransferStates State;
        public TransferError Error;
        public List<string> PartETags = new List<string>();

        [JsonIgnore] public string DescriptionFile;
        [JsonIgnore] public int CurrentUploadSpeed;
        [JsonIgnore] public double CurrentSecondsRemain;
        [JsonIgnore] public Thread uploadThread;
        [JsonIgnore] internal AmazonS3Client s3Client;
        [JsonIgnore] internal readonly ManualResetEvent running = new ManualResetEvent(true);
        [JsonIgnore] internal volatile bool aborted;
        [JsonIgnore] internal DateTime speedFrom;
        [JsonIgnore] internal long speedFromSize;

        public static void CreateTDF(string descriptionFile, string source, string fileTitle, string fileURL, string bucket, string key,
            bool isMultiClient, int chunkSizeInParts, string ftsNode, string appUserName, string appUserPassword, string ftsWebServiceURL,
            string region, string awsAccessKey, string awsSecretKey, string awsAccessToken, DateTime awsExpiration,
            bool deleteTransferredFileOnSuccess, bool deleteTDFOnSuccess, FBCPublicity shared, string type, string subType, string guid)
        {
            var file = new FileInfo(source);
            new TransferDescription
            {
                DescriptionFile = descriptionFile, Source = source, FileTitle = fileTitle, FileURL = fileURL, Bucket = bucket, Key = key,
                IsMultiClient = isMultiClient, ChunkSizeInParts = chunkSizeInParts, FTSNode = ftsNode, AppUserName = appUserName,
                AppUserPassword = appUserPassword, FTSWebServiceURL = ftsWebServiceURL, Region = region, AWSAccessKey = awsAccessKey,
                AWSSecretKey = awsSecretKey, AWSAccessToken = awsAccessToken, AWSExpiration = awsExpiration,
                DeleteTransferredFileOnSuccess = deleteTransferredFileOnSuccess, DeleteTDFOnSuccess = deleteTDFOnSuccess, Shared = shared,
                Type = type, SubType = subType, Guid = guid, FileDate = file.LastWriteTime, FileSize = file.Length, SourceFileSize = file.Length,
                Created = DateTime.Now, State = TransferStates.Ready
            }.Save();
        }

        public static TransferDescription Load(string descriptionFile)
        {
            var td = JsonConvert.DeserializeObject<TransferDescription>(File.ReadAllText(descriptionFile));
            td.DescriptionFile = descriptionFile;
            return td;
        }

        internal void Save() => File.WriteAllText(DescriptionFile, JsonConvert.SerializeObject(this, Formatting.Indented));

        public void UpdateTitleInFile() => Save();

        public void UpdateAWSDataInFile() => Save();

        /// <summary>
        /// Builds the S3 client from the current keys; Region holds the endpoint URL, empty for the default one.
        /// </summary>
        public void UpdateS3Client()
        {
            AWSCredentials credentials = string.IsNullOrEmpty(AWSAccessToken)
                ? new BasicAWSCredentials(AWSAccessKey, AWSSecretKey)
                : (AWSCredentials)new SessionAWSCredentials(AWSAccessKey, AWSSecretKey, AWSAccessToken);
            var config = new AmazonS3Config { ForcePathStyle = true };
            if (string.IsNullOrEmpty(Region))
                config.RegionEndpoint = RegionEndpoint.USEast1;
            else
                config.ServiceURL = Region;
            s3Client = new AmazonS3Client(credentials, config);
        }

        /// <summary>
        /// Average speed since the upload (re)started and the seconds the rest takes at that speed.
        /// </summary>
        public void UpdateSpeedAndSecondsRemain()
        {
            double seconds = (DateTime.Now - speedFrom).TotalSeconds;
            CurrentUploadSpeed = seconds > 0 ? (int)((lastCalculatedUploadedSize - speedFromSize) / seconds) : 0;
            CurrentSecondsRemain = CurrentUploadSpeed > 0 ? (double)(SourceFileSize - lastCalculatedUploadedSize) / CurrentUploadSpeed : 0;
        }

        internal bool Finished => State == TransferStates.Completed || State == TransferStates.FinalError;
    }

    /// <summary>
    /// The descriptions the engine knows, running and finished; enumerating gives a copy.
    /// </summary>
    public class TransferDescriptionList : IEnumerable<TransferDescription>
    {
        readonly List<TransferDescription> items = new List<TransferDescription>();

        public void Add(TransferDescription td)
        {
            lock (items)
                items.Add(td);
        }

        public void Remove(TransferDescription td)
        {
            lock (items)
                items.Remove(td);
        }

        TransferDescription Find(string source, bool finished)
        {
            lock (items)
                return items.FirstOrDefault(x => x.Finished == finished && string.Equals(x.Source, source, StringComparison.OrdinalIgnoreCase));
        }

        public TransferDescription FindSource(string source) => Find(source, false);

        public TransferDescription FindSourceFinished(string source) => Find(source, true);

        public IEnumerator<TransferDescription> GetEnumerator()
        {
            lock (items)
                return items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class S3FileTransfer : IDisposable
    {
        public delegate void UploadPartProgressEvent(Part part);
        public delegate void UploadStateChangeEvent(TransferDescription td, out FTSClientErrorCode FTSResult);

        public event UploadPartProgressEvent UploadPartProgress_Event;
        /// <summary>
        /// Raised on each state change; for Completed the handler's result says whether the service added the file.
        /// </summary>
        public event UploadStateChangeEvent UploadStateChange_Event;

        public string MachineId;
        public bool IsMultiClient;
        /// <summary>
        /// Bytes per part (S3 takes at least 5 MB for every part but the last).
        /// </summary>
        public int ChunkSizeInParts = 5 << 20;
        public readonly TransferDescriptionList TransferDescriptions = new TransferDescriptionList();
        volatile bool disposed;

        internal FTSClientErrorCode SetState(TransferDescription td, TransferDescription.TransferStates state)
        {
            td.State = state;
            td.Save();
            FTSClientErrorCode result = FTSClientErrorCode.Ok;
            UploadStateChange_Event?.Invoke(td, out result);
            return result;
        }

        /// <summary>
        /// Starts the upload on its own thread, continuing a multipart upload the description already began.
        /// </summary>
        public void StartUpload(TransferDescription td)
        {
            td.aborted = false;
            td.running.Set();
            td.uploadThread = new Thread(() => Upload(td)) { IsBackground = true, Name = "Upload " + Path.GetFileName(td.Source) };
            td.uploadThread.Start();
        }

        void Upload(TransferDescription td)
        {
            try
            {
                if (td.s3Client == null)
                    td.UpdateS3Client();
                long size = new FileInfo(td.Source).Length;
                long chunk = td.ChunkSizeInParts > 0 ? td.ChunkSizeInParts : ChunkSizeInParts;
                td.SourceFileSize = size;
                td.speedFrom = DateTime.Now;
                td.speedFromSize = td.lastCalculatedUploadedSize;
                if (td.UploadId == null)
                {
                    td.UploadId = td.s3Client.InitiateMultipartUpload(new InitiateMultipartUploadRequest { BucketName = td.Bucket, Key = td.Key }).UploadId;
                    td.PartETags.Clear();
                }
                SetState(td, TransferDescription.TransferStates.InProgress);
                for (long offset = td.PartETags.Count * chunk; offset < size || td.PartETags.Count == 0; offset += chunk)
                {
                    td.running.WaitOne();
                    if (td.aborted || disposed)
                        return;
                    var part = td.s3Client.UploadPart(new UploadPartRequest
                    {
                        BucketName = td.Bucket, Key = td.Key, UploadId = td.UploadId, PartNumber = td.PartETags.Count + 1,
                        FilePath = td.Source, FilePosition = offset, PartSize = Math.Min(chunk, size - offset)
                    });
                    td.PartETags.Add(part.ETag);
                    td.lastCalculatedUploadedSize = Math.Min(size, offset + chunk);
                    td.Save();
                    UploadPartProgress_Event?.Invoke(new Part { td = td });
                }
                td.running.WaitOne();
                if (td.aborted || disposed)
                    return;
                td.s3Client.CompleteMultipartUpload(new CompleteMultipartUploadRequest
                {
                    BucketName = td.Bucket, Key = td.Key, UploadId = td.UploadId,
                    PartETags = td.PartETags.Select((etag, i) => new PartETag(i + 1, etag)).ToList()
                });
                td.CompleteDate = DateTime.Now;
                SetState(td, TransferDescription.TransferStates.PendingFileAdd);
                if (SetState(td, TransferDescription.TransferStates.Completed) != FTSClientErrorCode.Ok)
                {
                    td.Error = TransferDescription.TransferError.Complete;
                    SetState(td, TransferDescription.TransferStates.FinalError);
                    return;
                }
                if (td.DeleteTransferredFileOnSuccess)
                    File.Delete(td.Source);
                if (td.DeleteTDFOnSuccess)
                {
                    TransferDescriptions.Remove(td);
                    File.Delete(td.DescriptionFile);
                }
            }
            catch (Exception)
            {
                if (td.aborted || disposed)
                    return;
                td.Error = TransferDescription.TransferError.Upload;
                SetState(td, TransferDescription.TransferStates.FinalError);
            }
            finally
            {
                td.uploadThread = null;
            }
        }

        /// <summary>
        /// Waits between parts until resumed.
        /// </summary>
        public void PauseUpload(TransferDescription td)
        {
            td.running.Reset();
            SetState(td, TransferDescription.TransferStates.Paused);
        }

        public void ResumeUpload(TransferDescription td)
        {
            SetState(td, TransferDescription.TransferStates.InProgress);
            td.running.Set();
        }

        /// <summary>
        /// Stops the upload after its current part and drops what S3 holds of it; false when the upload does not stop.
        /// </summary>
        public bool AbortUpload(TransferDescription td)
        {
            td.aborted = true;
            td.running.Set();
            Thread thread = td.uploadThread;
            if (thread != null && !thread.Join(TimeSpan.FromSeconds(30)))
                return false;
            if (td.UploadId != null)
            {
                try
                {
                    if (td.s3Client == null)
                        td.UpdateS3Client();
                    td.s3Client.AbortMultipartUpload(new AbortMultipartUploadRequest { BucketName = td.Bucket, Key = td.Key, UploadId = td.UploadId });
                }
                catch (Exception)
                {
                    // S3 drops unfinished uploads itself in time.
                }
            }
            return true;
        }

        /// <summary>
        /// Stops the running uploads after their current part; their descriptions continue them next time.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            foreach (var td in TransferDescriptions)
            {
                Thread thread = td.uploadThread;
                td.running.Set();
                thread?.Join();
            }
        }
    }
}
