/*
 * Uploads a ZIP file and three text fields to a fixed URL as a multipart form POST, run through
 * Task.Run so the caller's thread is not held. Send builds the form, and the nested FileContent
 * streams the file into the request, raising the outer sender's Progress event after each block it
 * writes. The result comes back through events rather than the task: Complete(false) after a
 * success status, Complete(true) when the token is set at the time of a failure, otherwise Error
 * after logging. Events are raised on the worker thread, so UI handlers must marshal themselves.
 */
using BBLogLibraryCore;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace FBProLogServer
{
    /// <summary>
    /// Posts a report ZIP with its e-mail, subject and text as a multipart form on a worker thread.
    /// Raises Progress (percent of the ZIP sent), then Complete (true when cancelled) or Error.
    /// </summary>
    public class ReportSender
    {
        public event Action<int> Progress;
        public event Action<bool> Complete;
        public event Action Error;

        private readonly string url;

        public ReportSender(string url)
        {
            this.url = url;
        }

        /// <summary>
        /// Send failures are caught inside and turned into events rather than faulting the returned
        /// task, so awaiting it mainly tells when the work ended.
        /// </summary>
        public Task Send(string zipFile, BBSendLogParams sendLogParams, CancellationToken token)
        {
            return Task.Run(async () =>
            {
                try
                {
                    using (HttpClient client = new HttpClient())
                    using (FileStream file = File.OpenRead(zipFile))
                    using (MultipartFormDataContent content = new MultipartFormDataContent())
                    {
                        // Null fields are sent as empty strings, so all three text parts are
                        // always in the form.
                        content.Add(new StringContent(sendLogParams.Email ?? ""), "email");
                        content.Add(new StringContent(sendLogParams.Subject ?? ""), "subject");
                        content.Add(new StringContent(sendLogParams.Text ?? ""), "text");
                        // Giving a file name makes this part a file upload field; the token is
                        // handed on so the block copy stops on cancellation.
                        content.Add(new FileContent(file, this, token), "file", Path.GetFileName(zipFile));

                        // A non-success status throws here and reaches the generic catch below,
                        // unless cancellation was requested meanwhile.
                        using (HttpResponseMessage response = await client.PostAsync(url, content, token).ConfigureAwait(false))
                            response.EnsureSuccessStatusCode();
                    }
                    Complete?.Invoke(false);
                }
                catch (Exception ex) when (token.IsCancellationRequested)
                {
                    // Because of the filter, any exception, an HTTP or IO failure included, is
                    // treated as a cancel whenever the token is set.
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Report cancelled: {0}", ex.Message);
                    Complete?.Invoke(true);
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                    Error?.Invoke();
                }
            });
        }

        /// <summary>The ZIP as the form's file part, copied in 64 KB blocks with a progress report after each.</summary>
        private class FileContent : HttpContent
        {
            private readonly FileStream file;
            private readonly ReportSender sender;
            private readonly CancellationToken token;

            public FileContent(FileStream file, ReportSender sender, CancellationToken token)
            {
                this.file = file;
                this.sender = sender;
                this.token = token;
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                byte[] buf = new byte[64 * 1024];
                long sent = 0;
                int read;
                while ((read = await file.ReadAsync(buf, 0, buf.Length, token).ConfigureAwait(false)) > 0)
                {
                    await stream.WriteAsync(buf, 0, read, token).ConfigureAwait(false);
                    sent += read;
                    // Multiplying before dividing keeps the integer percent from rounding to zero;
                    // a 204800-byte file gives 32, 64, 96, then 100 after its fourth block. An
                    // empty file never enters the loop, so no division by zero occurs.
                    sender.Progress?.Invoke((int)(sent * 100 / file.Length));
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                // Reporting the length up front lets the request carry a Content-Length instead of
                // chunked encoding.
                length = file.Length;
                return true;
            }
        }
    }
}
