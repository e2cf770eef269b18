using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using BBLogLibraryCore;

namespace PrideVex
{
    /// <summary>
    /// Downloads one URL to a file on a background thread. Data goes to "path.download" first and
    /// is renamed to path once complete; a cancelled or failed download leaves no file.
    /// </summary>
    public class BBFileDownloader : IDisposable
    {
        /// <summary>
        /// total is the Content-Length, or -1 when the server sends none. Both events run on the
        /// download thread.
        /// </summary>
        public delegate void ProgressHandler(long current, long total, object customData);
        public delegate void CompleteHandler(bool success, object customData);

        public event ProgressHandler Progress;
        public event CompleteHandler Complete;

        /// <summary>
        /// Never reset, so an instance runs at most one download.
        /// </summary>
        private Thread downloadThread;
        private CancellationTokenSource cancelSource;

        /// <summary>
        /// False when a download is already running or the arguments are empty.
        /// </summary>
        public bool StartDownload(string url, string path, object customData = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, url: {0}, path: {1}", url, path);
            if (downloadThread != null || string.IsNullOrEmpty(url) || string.IsNullOrEmpty(path))
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, can't start");
                return false;
            }
            // The source is linked, so either the caller's token or Cancel stops the download.
            cancelSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = cancelSource.Token;
            // As a background thread it does not keep the process alive on exit.
            downloadThread = new Thread(() => Download(url, path, customData, token)) { IsBackground = true };
            downloadThread.Start();
            return true;
        }

        private void Download(string url, string path, object customData, CancellationToken token)
        {
            string tempPath = path + ".download";
            bool success = false;
            try
            {
                var request = WebRequest.Create(url);
                // On cancel, aborting the request unblocks GetResponse or Read. The exception that
                // follows counts as a failure.
                using (token.Register(request.Abort))
                using (var response = request.GetResponse())
                using (var input = response.GetResponseStream())
                using (var output = File.Create(tempPath))
                {
                    long total = response.ContentLength, current = 0;
                    var buffer = new byte[0x10000];
                    int count;
                    // Cancellation is checked once per 64 KB chunk.
                    while (!token.IsCancellationRequested && (count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, count);
                        current += count;
                        Progress?.Invoke(current, total, customData);
                    }
                    // Tells a loop left by cancellation from one that reached the end of the
                    // stream.
                    success = !token.IsCancellationRequested;
                }
                // This runs after the using block has closed the file, so it can be moved. An
                // existing file at path is deleted first because File.Move does not overwrite.
                if (success)
                {
                    BBUtils.TryDeleteFile(path);
                    File.Move(tempPath, path);
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                success = false;
            }
            if (!success)
                BBUtils.TryDeleteFile(tempPath);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Download finished with {0}", success);
            // Raised once per download, after the temporary file was removed or renamed.
            Complete?.Invoke(success, customData);
        }

        public void WaitDownloadFinish()
        {
            downloadThread?.Join();
        }

        public void Cancel()
        {
            cancelSource?.Cancel();
        }

        /// <summary>
        /// Blocks until the download thread has ended.
        /// </summary>
        public void Dispose()
        {
            Cancel();
            WaitDownloadFinish();
            cancelSource?.Dispose();
        }

        /// <summary>
        /// MD5 the server gives for a file (see BBUtils.GetMD5FromWebResponse), asked with HEAD.
        /// </summary>
        public static bool GetMD5(string url, out string md5, TimeSpan timeout)
        {
            md5 = null;
            try
            {
                var request = WebRequest.Create(url);
                request.Method = "HEAD";
                // Timeout is in milliseconds.
                request.Timeout = (int)timeout.TotalMilliseconds;
                using (var response = request.GetResponse())
                    md5 = BBUtils.GetMD5FromWebResponse(response);
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }
            // False on any error, or when the server sends neither header.
            return !string.IsNullOrEmpty(md5);
        }
    }
}
