/*
 * Sends an audio file to OpenAI's audio transcription endpoint with the whisper-1 model and keeps
 * the returned SRT subtitle text in TranscribeSRT. The constructor sets the base address, bearer
 * key and an unlimited timeout on the inherited httpClient. TranscribeAudio builds a multipart
 * upload and posts it through the base PostAsync, while Cancel trips the token source that the
 * latest upload was given. Outcomes are reported as a TranscribeStatus value; any exception from
 * the upload is caught, not passed to the caller.
 */
using System;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.IO;
using BBLogLibraryCore;
using System.Reflection;

namespace PrideVex.Social
{
    public class OpenAIClient : TranscribeClient
    {
        /// <summary>
        /// This is replaced on each TranscribeAudio call, so Cancel reaches only the most recent
        /// upload. It is null before the first call, and Cancel then does nothing.
        /// </summary>
        CancellationTokenSource cancellationToken;

        public OpenAIClient(string apiKey)
        {
            httpClient.BaseAddress = new System.Uri("https://api.openai.com/v1/");
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            // Uploading and transcribing can run past the default client timeout, so the limit is
            // lifted here: a client's timeout can't be changed once it has sent a request.
            httpClient.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        }

        public override void Cancel()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (cancellationToken != null)
            {
                cancellationToken.Cancel();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override async Task<TranscribeStatus> TranscribeAudio(string filePath, TranscribeMode mode, string existingId, string preferredLang, int duration)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // This is cleared first so that a failed or cancelled call never leaves an earlier
            // transcript looking like this call's result.
            TranscribeSRT = null;

            cancellationToken = new CancellationTokenSource();

            try
            {
                FileInfo fi = new FileInfo(filePath);
                if (fi == null)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, file not found");
                    return TranscribeStatus.Error;
                }
                // 26214400 bytes is 25 × 1024 × 1024, that is 25 MiB, so larger files are rejected
                // before any upload starts. Reading Length of a missing file throws
                // FileNotFoundException, which the catch below turns into Error.
                if (fi.Length > 26214400)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, file size too big: {0}", fi.Length);
                    return TranscribeStatus.Error;
                }

                using (var fileReader = File.OpenRead(filePath))
                {
                    using (var content = new MultipartFormDataContent())
                    {
                        // The file is streamed in 4096-byte chunks instead of being read into
                        // memory.
                        using (var sc = new ProgressStreamContent(fileReader, 4096))
                        {
                            sc.ProgressChanged += delegate { };
                            // The part names file, model and response_format are the form fields
                            // the transcription endpoint reads.
                            content.Add(sc, "file", Path.GetFileName(filePath));
                            content.Add(new StringContent("whisper-1"), "model");
                            // "srt" asks for subtitle text, which is why the response is requested
                            // as a string and not as a JSON type.
                            content.Add(new StringContent("srt"), "response_format");

                            // The nested using blocks dispose the stream content, the form and the
                            // file reader only after this await completes.
                            TranscribeSRT = await PostAsync<string>("audio/transcriptions", content, null, cancellationToken.Token);
                        }
                    }
                }
                if (TranscribeSRT == null)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, transcript failed");
                    return TranscribeStatus.Error;
                }

                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with Completed");
                return TranscribeStatus.Completed;
            }
            catch (Exception ex)
            {
                // Only an exception wrapping a TaskCanceledException counts as Cancelled. A
                // TaskCanceledException caught directly, or any other error, is logged and ends as
                // Error.
                if (ex.InnerException is TaskCanceledException)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, file upload cancelled");
                    return TranscribeStatus.Cancelled;
                }
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed");

            return TranscribeStatus.Error;
        }
    }
}
