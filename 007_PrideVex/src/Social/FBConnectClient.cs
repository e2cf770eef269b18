/*
 * Drives long-running server jobs over HTTP: audio transcription with optional translation and
 * voiceover, image generation, SSML voiceover and text translation. Each job starts with an init
 * request carrying the credentials stored by the constructor. Some jobs then upload a file to a
 * URL that init returns. Every job then polls mode=state once a second while it is in a working
 * state, and finally fetches or downloads the result; mode=cancel goes to the server on most
 * cancel and failure paths. Each job method replaces the shared cancellationToken source, so
 * Cancel reaches only the most recently started job. Progress goes out through ProgressEvent or
 * ImageGenerationProgressEvent, where -1 means no percentage is known.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.IO;
using BBLogLibraryCore;
using System.Reflection;
using System.Threading;
using System.Windows.Input;
using System.Linq;
using System.IO.Compression;
using Newtonsoft.Json.Linq;

namespace PrideVex.Social
{
    /// <summary>
    /// GetAsync, PostAsync and the base-addressed httpClient come from RESTClient. Every relative
    /// handler name used below, such as fbv6subtitle.ashx, resolves against the URL given to the
    /// constructor.
    /// </summary>
    public class FBConnectClient : RESTClient
    {
        #region Enums

        /// <summary>
        /// Job states returned by the subtitle handler; the negative values are failures.
        /// TranscribeAudio keeps polling only while the state is Process. TranscribeAudioEx also
        /// keeps polling through Translate and Voiceover.
        /// </summary>
        public enum FBOFBV6SubtitleState
        {
            Cancelled = -2,
            Error = -1,
            Upload = 0,
            Process,
            Completed,
            Translate,
            Voiceover
        }

        /// <summary>
        /// TranslateText keeps polling only while the state is Process; Completed means
        /// TranslatedText holds the result.
        /// </summary>
        public enum FBOTranslationState
        {
            Cancelled = -2,
            Error = -1,
            Process = 0,
            Completed
        }

        /// <summary>
        /// Any value other than Success fails the request that returned it. Of these codes, only
        /// NotEnoughCredits is turned into its own client status.
        /// </summary>
        public enum FBV6SubtitleErrorCodes
        {
            Success = 0,
            BadParameters,
            BadLicense,
            LargeFileSize,
            AssemblyAIError,
            NotEnoughCredits,
            GoogleCloudError,
            AzureError
        }

        /// <summary>
        /// Any non-zero value fails the translation. NotEnoughCredits becomes
        /// FBConnectClientStatus.NotEnoughCredits, and every other code becomes Error.
        /// </summary>
        public enum FBV6TranslationErrorCodes
        {
            Success = 0,
            BadParameters,
            BadLicense,
            GoogleCloudError,
            NotEnoughCredits
        }

        /// <summary>
        /// Selects the result kind that TranscribeAudioEx requests: SRT asks for srt, Words for
        /// words and Sentences for sentences. A non-empty voice argument overrides all three with
        /// voiceover.
        /// </summary>
        public enum TranscribeAudioMode
        {
            SRT = 0,
            Words,
            Sentences
        }

        #endregion Enums

        #region Events

        public delegate void FBConnectClientProgressEventHandler(object sender, FBConnectClientProgressEventArgs e);
        public event FBConnectClientProgressEventHandler ProgressEvent;
        /// <summary>
        /// Progress is 0 to 100 while a file uploads, or -1 while the server works and no
        /// percentage is known. Handlers run synchronously on the thread that raises the event,
        /// which during an upload is the thread that raises ProgressChanged.
        /// </summary>
        protected virtual void RaiseProgressEvent(FBConnectClientStatus State, int Progress)
        {
            var e = new FBConnectClientProgressEventArgs(State, Progress);
            ProgressEvent?.Invoke(this, e);
        }

        public delegate void ImageGenerationProgressEventHandler(object sender, ImageGenerationProgressEventArgs e);
        public event ImageGenerationProgressEventHandler ImageGenerationProgressEvent;
        /// <summary>
        /// Same convention as RaiseProgressEvent: 0 at the start and -1 while generation runs on
        /// the server.
        /// </summary>
        protected virtual void RaiseImageGenerationProgressEvent(ImageGenerationStatus State, int Progress)
        {
            var e = new ImageGenerationProgressEventArgs(State, Progress);
            ImageGenerationProgressEvent?.Invoke(this, e);
        }

        #endregion Events

        #region Constants

        /// <summary>
        /// Parallel arrays: the extension at each index pairs with the MIME type at the same index
        /// in AudioFormatsMime, so the two must change together and keep the same length.
        /// </summary>
        private static readonly string[] AudioFormats = { "mp4", "aac", "mp3" };
        private static readonly string[] AudioFormatsMime = { "video/mp4", "audio/aac", "audio/mpeg" };
        /// <summary>
        /// Shared by every job method. Each job start replaces it, and Cancel signals whichever
        /// source is current at that moment.
        /// </summary>
        private CancellationTokenSource cancellationToken;

        #endregion Constants

        #region Public members

        public static readonly uint ImagesPerRequest = 1;
        public static readonly uint CreditsPerImage = 1;

        #endregion

        #region Private members

        /// <summary>
        /// These three hold URI-escaped text, so they go straight into query strings and must not
        /// be escaped again.
        /// </summary>
        private string user;
        private string license;
        private string hid;

        #endregion Private members

        #region Class methods

        public FBConnectClient(string url, string user, string license, string hid)
        {
            // The trailing slash keeps the last path segment of url when a handler name is
            // resolved against it. For example, with a base ending in /api, fbv6subtitle.ashx
            // lands under /api/; without the slash it would replace api.
            httpClient.BaseAddress = new Uri(url + "/");

            // Null becomes an empty string. Characters such as & or = are percent-encoded so they
            // cannot split the query strings built later.
            this.user = Uri.EscapeDataString(user ?? "");
            this.license = Uri.EscapeDataString(license ?? "");
            this.hid = Uri.EscapeDataString(hid ?? "");
        }

        /// <summary>
        /// Written only by UpdateSRT after a successful download. TranscribeAudio clears it first
        /// in SRT mode, so null after that call means no result.
        /// </summary>
        public string TranscribeSRT { get; protected set; }
        public TranscribeSentence[] TranscribeSentences { get; protected set; }
        public string TranscribeId { get; protected set; }

        /// <summary>
        /// Only signals the current source. The running job sees it at its next delay, upload or
        /// loop check and returns Cancelled. Calling this before any job has started does nothing.
        /// </summary>
        public void Cancel()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (cancellationToken != null)
            {
                cancellationToken.Cancel();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        #endregion Class methods

        #region Private methods

        /// <summary>
        /// Shape of the subtitle handler's responses. After init, Url is the upload target; after a
        /// result request, it is where the result can be downloaded.
        /// </summary>
        private class FBV6SubtitleResult
        {
            public FBV6SubtitleErrorCodes Result { get; set; }
            public string ErrorMessage { get; set; }
            public FBOFBV6SubtitleState State { get; set; }
            public string Id { get; set; }
            public string Url { get; set; }
            public string LangCode { get; set; }
        }

        /// <summary>
        /// Asks for the result of a finished job in the given mode, such as srt, words, sentences
        /// or voiceover. The response is returned only when its code is Success and its state is
        /// Completed; otherwise the caller gets null.
        /// </summary>
        private async Task<FBV6SubtitleResult> GetTranscribeResult(string id, string mode)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            var data = await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=" + mode + "&id=" + id);
            if (data.Result != FBV6SubtitleErrorCodes.Success || data.State != FBOFBV6SubtitleState.Completed)
            {
                data = null;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result: {0}", data != null);
            return data;
        }

        /// <summary>
        /// Uses a new HttpClient without the base address, so url must be absolute. Returns null
        /// for a non-success status; network errors propagate to the caller as exceptions.
        /// </summary>
        public static async Task<Stream> GetStreamFromUrl(string url)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            Stream stream = null;
            using (var httpClient = new HttpClient())
            {
                var response = await httpClient.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    stream = await response.Content.ReadAsStreamAsync();
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result: {0}", stream != null);
            return stream;
        }

        /// <summary>
        /// Two-step fetch: the handler supplies a download URL for the srt result, which a separate
        /// client then fetches as an absolute URL. TranscribeId and TranscribeSRT change together,
        /// and only when both steps succeed; otherwise both keep their earlier values.
        /// </summary>
        private async Task<bool> UpdateSRT(string id)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool result = false;
            var srtResult = await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=srt&id=" + id);
            if (srtResult.Result == FBV6SubtitleErrorCodes.Success && srtResult.State == FBOFBV6SubtitleState.Completed)
            {
                using (var httpClient = new HttpClient())
                {
                    var response = await httpClient.GetAsync(srtResult.Url);
                    if (response.IsSuccessStatusCode)
                    {
                        TranscribeId = id;
                        TranscribeSRT = await response.Content.ReadAsStringAsync();
                        result = true;
                    }
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result: {0}", result);
            return result;
        }

        /// <summary>
        /// Same two-step fetch as UpdateSRT, but the body is a JSON array parsed into
        /// TranscribeSentence items. A malformed body throws, and the calling job's catch handles
        /// it.
        /// </summary>
        private async Task<bool> UpdateSentences(string id)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool result = false;
            var srtResult = await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=sentences&id=" + id);
            if (srtResult.Result == FBV6SubtitleErrorCodes.Success && srtResult.State == FBOFBV6SubtitleState.Completed)
            {
                using (var httpClient = new HttpClient())
                {
                    var response = await httpClient.GetAsync(srtResult.Url);
                    if (response.IsSuccessStatusCode)
                    {
                        TranscribeId = id;
                        TranscribeSentences = JsonConvert.DeserializeObject<TranscribeSentence[]>(await response.Content.ReadAsStringAsync());
                        result = true;
                    }
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result: {0}", result);
            return result;
        }

        /// <summary>
        /// Returns the lower-cased extension without its dot when it appears in AudioFormats, else
        /// null. For example, track.MP3 gives .MP3, then mp3, which is found. A name with no
        /// extension gives an empty string, which is not in the list, so the result is null.
        /// </summary>
        private string GetAudioType(string fileName)
        {
            var ext = Path.GetExtension(fileName);
            if (ext.Length > 0)
            {
                ext = ext.Remove(0, 1).ToLower();
            }
            return Array.IndexOf(AudioFormats, ext) != -1 ? ext : null;
        }

        /// <summary>
        /// pos is -1 for any format not in AudioFormats, giving null. Otherwise the MIME type at
        /// the same index is returned.
        /// </summary>
        private string GetAudioMimeType(string format)
        {
            var pos = Array.IndexOf(AudioFormats, format);
            return pos < 0 ? null : AudioFormatsMime[pos];
        }

        /// <summary>
        /// Runs one transcription job and stores its result on this instance: SRT text in
        /// TranscribeSRT or sentences in TranscribeSentences, chosen by mode. The steps are init, a
        /// PUT of the file to the returned URL, uploaded, polling every second while the state is
        /// Process, then downloading the result. A mode other than SRT or Sentences runs neither
        /// download and ends with Error.
        /// </summary>
        public async Task<FBConnectClientStatus> TranscribeAudio(string filePath, TranscribeMode mode, string existingId, string preferredLang, int duration)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Cleared first so that a failed or cancelled run cannot leave output from an earlier
            // job looking current for this mode.
            TranscribeId = null;
            switch (mode)
            {
                case TranscribeMode.SRT:
                    TranscribeSRT = null; break;
                case TranscribeMode.Sentences:
                    TranscribeSentences = null; break;
            }

            // A new source for this job; from here on, Cancel targets this job.
            cancellationToken = new CancellationTokenSource();
            FBV6SubtitleResult res = null;
            try
            {
                FileInfo fi = new FileInfo(filePath);
                if (fi == null)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, file not found");
                    return FBConnectClientStatus.Error;
                }

                // Reports 0% before any network call, so listeners see the job start at once.
                RaiseProgressEvent(FBConnectClientStatus.Uploading, 0);

                var format = GetAudioType(filePath);
                if (string.IsNullOrEmpty(format))
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, incorrect file format: {0}", Path.GetExtension(filePath));
                    return FBConnectClientStatus.Error;
                }

                var mimeType = GetAudioMimeType(format);

                // The credentials are already escaped, and format is always one of the fixed audio
                // extensions at this point.
                var getStr = string.Format("mode=init&user={0}&license={1}&hid={2}&format={3}&lang={4}&duration={5}",
                    user, license, hid, format, preferredLang, duration);

                // When an earlier job id is given, it is sent with init so the server receives it.
                if (!string.IsNullOrEmpty(existingId))
                {
                    getStr += "&id=" + existingId;
                }

                res = await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", getStr);
                // Result != 0 means anything but Success. NotEnoughCredits gets its own status and
                // every other code becomes Error.
                if (res == null || res.Result != 0)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), $"Exit, 'init' returned {res?.Result}, msg: {res?.ErrorMessage}");
                    return res?.Result == FBV6SubtitleErrorCodes.NotEnoughCredits ? FBConnectClientStatus.NotEnoughCredits : FBConnectClientStatus.Error;
                }

                // If init already reports Completed, the upload and polling are skipped and the
                // result is downloaded at once.
                if (res.State == FBOFBV6SubtitleState.Completed)
                {
                    bool result = false;
                    switch (mode)
                    {
                        case TranscribeMode.SRT:
                            result = await UpdateSRT(res.Id);
                            break;
                        case TranscribeMode.Sentences:
                            result = await UpdateSentences(res.Id);
                            break;
                    }

                    if (result)
                    {
                        return FBConnectClientStatus.Completed;
                    }
                    else
                    {
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, failed downloading SRT");
                        return FBConnectClientStatus.Error;
                    }
                }

                // A dedicated client with no timeout, so a large upload is not cut off by the
                // default HttpClient timeout; only the cancellation token can stop it.
                using (var httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
                using (var fileReader = File.OpenRead(filePath))
                using (var sc = new ProgressStreamContent(fileReader, 4096))
                {
                    sc.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
                    // Turns bytes sent into a percentage. For example, 3,000,000 of 12,000,000
                    // gives 300,000,000 / 12,000,000 = 25. The multiplication happens in long, so
                    // big files do not overflow, and a total of 0 is skipped to avoid dividing by
                    // zero.
                    sc.ProgressChanged += delegate (long current, long total)
                    {
                        if (total > 0)
                        {
                            RaiseProgressEvent(FBConnectClientStatus.Uploading, (int)((current * 100) / total));
                        }
                    };
                    try
                    {
                        // The PUT goes to the absolute URL from init, not through the base
                        // address, and it observes the cancellation token.
                        var response = await httpClient.PutAsync(res.Url, sc, cancellationToken.Token);
                        if (!response.IsSuccessStatusCode)
                        {
                            BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, failed uploading file");
                            // Tells the server to drop the job, so it does not wait for a file
                            // that never arrived.
                            await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=cancel&id=" + res.Id);
                            return FBConnectClientStatus.Error;
                        }
                    }
                    catch
                    {
                        // Any upload exception, including the one thrown when Cancel fires, first
                        // cancels the server job. The token then decides whether this was a user
                        // cancel or a failure.
                        await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=cancel&id=" + res.Id);
                        if (cancellationToken.IsCancellationRequested)
                        {
                            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, cancelled");
                            return FBConnectClientStatus.Cancelled;
                        }
                        else
                        {
                            BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, failed uploading file");
                            return FBConnectClientStatus.Error;
                        }
                    }
                }

                // Switches to -1 because the server-side work has no measurable percentage.
                RaiseProgressEvent(FBConnectClientStatus.Processing, -1);

                // Tells the server that the file is in place and processing can start.
                res = await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=uploaded&id=" + res.Id);
                if (res == null || res.Result != 0)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), $"Exit, 'uploaded' returned {res?.Result}, msg: {res?.ErrorMessage}");
                    return res?.Result == FBV6SubtitleErrorCodes.NotEnoughCredits ? FBConnectClientStatus.NotEnoughCredits : FBConnectClientStatus.Error;
                }

                // Polls once a second while the job is in Process. The loop exits on cancel, a
                // null response, a non-Success code or any other state.
                while (!cancellationToken.IsCancellationRequested && res != null && res.Result == 0 && res.State == FBOFBV6SubtitleState.Process)
                {
                    try
                    {
                        // Task.Delay throws when Cancel fires, and the empty catch swallows it.
                        // One more state request then runs before the loop condition sees the
                        // cancellation and handles it in one place.
                        await Task.Delay(1000, cancellationToken.Token);

                        RaiseProgressEvent(FBConnectClientStatus.Processing, -1);
                    }
                    catch
                    {
                    }

                    res = await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=state&id=" + res.Id);
                }

                // Cancellation takes precedence over whatever state the last poll returned,
                // Completed included.
                if (cancellationToken.IsCancellationRequested)
                {
                    await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=cancel&id=" + res.Id);
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, cancelled");
                    return FBConnectClientStatus.Cancelled;
                }

                // Past the loop the state is anything but Process. Only Completed produces a
                // result; Error, Cancelled or any other state ends at the error return below.
                if (res.State == FBOFBV6SubtitleState.Completed)
                {
                    bool result = false;
                    switch (mode)
                    {
                        case TranscribeMode.SRT:
                            result = await UpdateSRT(res.Id);
                            break;
                        case TranscribeMode.Sentences:
                            result = await UpdateSentences(res.Id);
                            break;
                    }

                    if (result)
                    {
                        return FBConnectClientStatus.Completed;
                    }
                    else
                    {
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, failed downloading SRT");
                        return FBConnectClientStatus.Error;
                    }
                }

                BBLog.Error(MethodInfo.GetCurrentMethod(), string.Format("Exit, 'state' returned {0}, msg: {1}", res.Result, res.ErrorMessage));
                return FBConnectClientStatus.Error;
            }
            catch (Exception e)
            {
                // An exception whose inner exception is a TaskCanceledException counts as
                // Cancelled. It returns at once and skips the server cancel below.
                if (e.InnerException is TaskCanceledException)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, file upload cancelled");
                    return FBConnectClientStatus.Cancelled;
                }
                else
                {
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
                }
            }
            // Reached only after an unexpected exception, since every path inside the try returns.
            // It makes a best-effort cancel of the server job if init got that far, and ignores
            // failures so the method still returns Error.
            try
            {
                if (res != null)
                {
                    await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=cancel&id=" + res.Id);
                }
            }
            catch
            {
            }
            BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed");
            return FBConnectClientStatus.Error;
        }

        #region V-03-04-2024

        /// <summary>
        /// Outcome of TranscribeAudioEx. Url and LangCode come from the final result request. Error
        /// carries the server code only when init or uploaded fails.
        /// </summary>
        public class TranscribeAudioExResult
        {
            public FBConnectClientStatus Status { get; set; }
            public FBV6SubtitleErrorCodes? Error { get; set; }
            public string Url { get; set; }
            public string LangCode { get; set; }
        }

        /// <summary>
        /// Like TranscribeAudio, but it neither reuses an existing id nor shortcuts a Completed
        /// init, and it adds optional translation (targetLang) and voiceover (voice, voiceLang). It
        /// returns the result's download URL and language code instead of downloading anything, so
        /// the caller fetches the content. Polling continues through the Process, Translate and
        /// Voiceover states.
        /// </summary>
        public async Task<TranscribeAudioExResult> TranscribeAudioEx(string filePath, string preferredLang, int duration, string targetLang = null, string voice = null, string voiceLang = null, TranscribeAudioMode resultMode = TranscribeAudioMode.SRT)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            cancellationToken = new CancellationTokenSource();
            FBV6SubtitleResult res = null;
            var result = new TranscribeAudioExResult();
            try
            {
                FileInfo fi = new FileInfo(filePath);
                if (fi == null)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, file not found");
                    result.Status = FBConnectClientStatus.Error;
                    return result;
                }

                RaiseProgressEvent(FBConnectClientStatus.Uploading, 0);

                var format = GetAudioType(filePath);
                if (string.IsNullOrEmpty(format))
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, incorrect file format: {0}", Path.GetExtension(filePath));
                    result.Status = FBConnectClientStatus.Error;
                    return result;
                }

                var mimeType = GetAudioMimeType(format);

                preferredLang = preferredLang ?? "";
                var getStr = string.Format("mode=init&user={0}&license={1}&hid={2}&format={3}&lang={4}&duration={5}",
                    user, license, hid, format, preferredLang, duration);
                // Each optional parameter is appended only when it is non-empty, so the server
                // sees no key at all for a step that is not wanted.
                if (!string.IsNullOrEmpty(targetLang))
                {
                    getStr += "&translateLang=" + targetLang;
                }
                if (!string.IsNullOrEmpty(voice))
                {
                    getStr += "&voice=" + voice;
                }
                if (!string.IsNullOrEmpty(voiceLang))
                {
                    getStr += "&voiceLang=" + voiceLang;
                }

                res = await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", getStr);
                if (res == null || res.Result != 0)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), $"Exit, 'init' returned {res?.Result}, msg: {res?.ErrorMessage}");
                    result.Status = res?.Result == FBV6SubtitleErrorCodes.NotEnoughCredits ? FBConnectClientStatus.NotEnoughCredits : FBConnectClientStatus.Error;
                    // The raw code is kept alongside Status, so callers can tell the specific
                    // reason, not just Error or NotEnoughCredits.
                    result.Error = res?.Result;
                    return result;
                }

                using (var httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
                using (var fileReader = File.OpenRead(filePath))
                using (var sc = new ProgressStreamContent(fileReader, 4096))
                {
                    sc.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
                    sc.ProgressChanged += delegate (long current, long total)
                    {
                        if (total > 0)
                        {
                            RaiseProgressEvent(FBConnectClientStatus.Uploading, (int)((current * 100) / total));
                        }
                    };
                    try
                    {
                        var response = await httpClient.PutAsync(res.Url, sc, cancellationToken.Token);
                        if (!response.IsSuccessStatusCode)
                        {
                            BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, failed uploading file");
                            await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=cancel&id=" + res.Id);
                            result.Status = FBConnectClientStatus.Error;
                            return result;
                        }
                    }
                    catch (Exception e)
                    {
                        await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=cancel&id=" + res.Id);
                        if (cancellationToken.IsCancellationRequested)
                        {
                            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, cancelled");
                            result.Status = FBConnectClientStatus.Cancelled;
                            return result;
                        }
                        else
                        {
                            BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
                            BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, failed uploading file");
                            result.Status = FBConnectClientStatus.Error;
                            return result;
                        }
                    }
                }

                RaiseProgressEvent(FBConnectClientStatus.Processing, -1);

                res = await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=uploaded&id=" + res.Id);
                if (res == null || res.Result != 0)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), $"Exit, 'uploaded' returned {res?.Result}, msg: {res?.ErrorMessage}");
                    // Unlike init, a failed uploaded step reports Status Error even for
                    // NotEnoughCredits; the code itself is still in Error.
                    result.Status = FBConnectClientStatus.Error;
                    result.Error = res?.Result;
                    return result;
                }

                // Translate and Voiceover follow transcription, so the job is still in progress in
                // any of these three states.
                while (!cancellationToken.IsCancellationRequested && res != null && res.Result == 0 &&
                    (res.State == FBOFBV6SubtitleState.Process || res.State == FBOFBV6SubtitleState.Translate || res.State == FBOFBV6SubtitleState.Voiceover))
                {
                    try
                    {
                        await Task.Delay(1000, cancellationToken.Token);

                        RaiseProgressEvent(FBConnectClientStatus.Processing, -1);
                    }
                    catch
                    {
                    }

                    res = await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=state&id=" + res.Id);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=cancel&id=" + res.Id);
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, cancelled");
                    result.Status = FBConnectClientStatus.Cancelled;
                    return result;
                }

                if (res?.State == FBOFBV6SubtitleState.Completed)
                {
                    // Starts from srt and switches to words or sentences only when resultMode asks
                    // for them.
                    string resType = "srt";
                    switch (resultMode)
                    {
                        case TranscribeAudioMode.Words: resType = "words"; break;
                        case TranscribeAudioMode.Sentences: resType = "sentences"; break;
                    }
                    // This should override resultMode content
                    if (!string.IsNullOrEmpty(voice))
                    {
                        resType = "voiceover";
                    }
                    // GetTranscribeResult returns null unless the job is Success and Completed, so
                    // a missing URL becomes Error. For example, with resultMode Words and no
                    // voice, this requests mode=words.
                    var trres = await GetTranscribeResult(res.Id, resType);
                    result.Url = trres?.Url;
                    result.LangCode = trres?.LangCode;
                    result.Status = string.IsNullOrEmpty(result.Url) ? FBConnectClientStatus.Error : FBConnectClientStatus.Completed;
                    if (result.Status != FBConnectClientStatus.Completed)
                    {
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, failed getting result url");
                    }
                }
                else
                {
                    // Here the loop stopped on a null response, a non-Success code or a final
                    // state other than Completed.
                    BBLog.Error(MethodInfo.GetCurrentMethod(), $"'state' returned {res?.Result}, state: {res?.State}, msg: {res?.ErrorMessage}");

                    // Additionally log the azure error if any
                    if (res != null && !string.IsNullOrEmpty(voice))
                    {
                        // For voiceover jobs, the voiceover result is requested. If a URL comes
                        // back, the archive's summary entries are written to the log to show the
                        // service's own errors.
                        var trres = await GetTranscribeResult(res.Id, "voiceover");
                        if (!string.IsNullOrEmpty(trres?.Url))
                        {
                            AzureSummary azSummary = await GetAzureSummaryFromUrl(trres.Url);
                            if (azSummary != null)
                            {
                                foreach (var azresult in azSummary.results)
                                {
                                    BBLog.Error(MethodInfo.GetCurrentMethod(), $"Azure error: error: {azresult.status}, msg: {azresult.error}");
                                }
                            }
                        }
                    }
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit");
                    result.Status = FBConnectClientStatus.Error;
                }
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with success");
                return result;
            }
            catch (Exception e)
            {
                // As in TranscribeAudio, an inner TaskCanceledException returns Cancelled at once,
                // without the server cancel.
                if (e.InnerException is TaskCanceledException)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, file upload cancelled");
                    result.Status = FBConnectClientStatus.Cancelled;
                    return result;
                }
                else
                {
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
                }
            }
            // Reached only after an unexpected exception. It makes a best-effort cancel of the
            // server job, ignores any failure, and returns Error.
            try
            {
                if (res != null)
                {
                    await GetAsync<FBV6SubtitleResult>("fbv6subtitle.ashx", "mode=cancel&id=" + res.Id);
                }
            }
            catch
            {
            }
            BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed");
            result.Status = FBConnectClientStatus.Error;
            return result;
        }

        /// <summary>
        /// Posts the optional starting image as multipart form data to the URL from init. Fields,
        /// when present, is a JSON object of string pairs, each sent as its own form field ahead of
        /// the file part named file. The stream is read from its current position into a buffer
        /// sized by Length, so the stream must support Length. Any exception is logged and reported
        /// as false.
        /// </summary>
        private async Task<bool> UploadInitImage(ImageGenerationInitImageResult initImage, Stream stream)
        {
            try
            {
                using (var content = new MultipartFormDataContent())
                {
                    if (initImage.Fields != null)
                    {
                        var fields = JsonConvert.DeserializeObject<IDictionary<string, string>>(initImage.Fields);
                        foreach (var kvp in fields)
                        {
                            content.Add(new StringContent(kvp.Value), kvp.Key);
                        }
                    }

                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, (int)stream.Length);
                    content.Add(new ByteArrayContent(data), "file");

                    // initImage.Url is absolute, so a plain client without the base address is
                    // used.
                    HttpClient httpClient = new HttpClient();
                    var response = await httpClient.PostAsync(initImage.Url, content);
                    if (!response.IsSuccessStatusCode)
                    {
                        // The error body is logged to show why the server refused the upload.
                        var error = await response.Content.ReadAsStringAsync();
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Request returned " + error);
                    }
                    
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
            }
            return false;
        }

        /// <summary>
        /// Downloads each image URL synchronously into a MemoryStream rewound to position 0, so
        /// callers read every image from its start and own the streams. An exception stops the loop
        /// and returns only the images fetched before it, possibly an empty array.
        /// </summary>
        private static Stream[] CreateImagesFromResult(ImageGenerationGenerateResult generateResult)
        {
            List<Stream> images = new List<Stream>();
            try
            {
                using (var httpClient = new HttpClient())
                {
                    foreach (var image in generateResult.Images)
                    {
                        var response = httpClient.GetAsync(image).Result;
                        var stream = new MemoryStream();
                        response.Content.CopyToAsync(stream).Wait();
                        stream.Position = 0;
                        images.Add(stream);
                    }
                }
            }
            catch (Exception e)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exception {0}", e.ToString());
            }
            return images.ToArray();
        }

        /// <summary>
        /// Pairs a status with images; images stays null except on the Completed path.
        /// </summary>
        private static Tuple<ImageGenerationStatus, Stream[]> MakeResult(ImageGenerationStatus status, Stream[] images = null)
        {
            return new Tuple<ImageGenerationStatus, Stream[]>(status, images);
        }

        /// <summary>
        /// Image job: init with the credentials and whether a starting image follows, an optional
        /// upload of that image, then generate with the prompts and strength. It then polls once a
        /// second while the state is Process. On Completed the images are downloaded first and
        /// mode=complete is sent afterwards.
        /// </summary>
        public async Task<Tuple<ImageGenerationStatus, Stream[]>> GenerateImage(string prompt, string negativePrompt, Stream initImageStream = null, string initImageExtension = "png", double initImageStrength = 0.3)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            cancellationToken = new CancellationTokenSource();
            ImageGenerationResult res = null;
            try
            {
                RaiseImageGenerationProgressEvent(ImageGenerationStatus.Uploading, 0);
                // The credentials are the escaped forms stored by the constructor, sent here in
                // the request body rather than the query.
                ImageGenerationInit init = new ImageGenerationInit()
                {
                    User = user,
                    UserHardwareId = hid,
                    UserLicenseKey = license,
                    InitImage = initImageStream != null,
                    InitImageExtension = initImageExtension
                };
                res = await PostAsync<ImageGenerationResult>("imagegeneration.ashx", init, "mode=init");
                if (res == null || res.Result != ImageGenerationErrorCodes.Success)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), $"Exit, 'init' returned {res?.Result}, msg: {res?.ErrorMessage}");
                    return MakeResult(res.Result == ImageGenerationErrorCodes.NotEnoughCredits ? ImageGenerationStatus.NotEnoughCredits : ImageGenerationStatus.Error);
                }

                // Optional step - upload init image
                if (initImageStream != null)
                {
                    // res.InitImage holds the upload target returned by init; this step runs only
                    // when the caller supplied a stream.
                    if (!await UploadInitImage(res.InitImage, initImageStream))
                    {
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, upload init image failed");
                        return MakeResult(ImageGenerationStatus.Error);
                    }
                }

                ImageGenerationGenerate generate = new ImageGenerationGenerate()
                {
                    Prompt = prompt,
                    NegativePrompt = negativePrompt,
                    InitStrength = initImageStrength
                };
                // The id from init identifies the job for generate and for every later state,
                // cancel and complete call.
                res = await PostAsync<ImageGenerationResult>("imagegeneration.ashx", generate, "mode=generate&id=" + res.Id);
                
                RaiseImageGenerationProgressEvent(ImageGenerationStatus.Processing, -1);

                // The loop runs only while generate and each later poll return Success with state
                // Process; any other response ends it at once.
                while (!cancellationToken.IsCancellationRequested && res != null && res.Result == ImageGenerationErrorCodes.Success && res.State == ImageGenerationState.Process)
                {
                    try
                    {
                        await Task.Delay(1000, cancellationToken.Token);

                        RaiseImageGenerationProgressEvent(ImageGenerationStatus.Processing, -1);
                    }
                    catch
                    {
                    }

                    res = await GetAsync<ImageGenerationResult>("imagegeneration.ashx", "mode=state&id=" + res.Id);
                }

                // A server-side Error state is treated like a user cancel: the server job is
                // cancelled and Cancelled is returned.
                if (cancellationToken.IsCancellationRequested || res?.State == ImageGenerationState.Error)
                {
                    await GetAsync<ImageGenerationResult>("imagegeneration.ashx", "mode=cancel&id=" + res.Id);
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, cancelled");
                    return MakeResult(ImageGenerationStatus.Cancelled);
                }

                if (res.State == ImageGenerationState.Completed)
                {
                    // Downloads happen first; complete is sent afterwards however many images were
                    // fetched.
                    var images = CreateImagesFromResult(res.GenerateResult);

                    await GetAsync<ImageGenerationResult>("imagegeneration.ashx", "mode=complete&id=" + res.Id);

                    return MakeResult(ImageGenerationStatus.Completed, images);
                }

                BBLog.Error(MethodInfo.GetCurrentMethod(), string.Format("Exit, 'state' returned {0}, msg: {1}", res.Result, res.ErrorMessage));
                // Any other final state maps to NotEnoughCredits or Error according to the result
                // code.
                return MakeResult(res.Result == ImageGenerationErrorCodes.NotEnoughCredits ? ImageGenerationStatus.NotEnoughCredits : ImageGenerationStatus.Error);
            }
            catch (Exception e)
            {
                // An inner TaskCanceledException returns Cancelled at once, skipping the server
                // cancel below.
                if (e.InnerException is TaskCanceledException)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, file upload cancelled");
                    return MakeResult(ImageGenerationStatus.Cancelled);
                }
                else
                {
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
                }
            }
            // Reached only after an unexpected exception. It makes a best-effort server cancel,
            // ignores errors, and returns Error.
            try
            {
                if (res != null)
                {
                    await GetAsync<ImageGenerationResult>("imagegeneration.ashx", "mode=cancel&id=" + res.Id);
                }
            }
            catch
            {
            }
            BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed");
            return MakeResult(ImageGenerationStatus.Error);
        }

        #endregion V-03-04-2024

        #region V-04-03-2024 Voiceover & Translate

        /// <summary>
        /// Voiceover job: the SSML goes in the body of the init POST, with credentials, language,
        /// duration and voice in the query. Polling runs while the state is Process. On Completed,
        /// CopyAzureAudioFromUrl unpacks the result archive at res.Url and places its audio at
        /// audioPath.
        /// </summary>
        public async Task<VoiceoverStatus> GenerateVoiceover(string ssml, string voice, string preferredLang, int duration, string audioPath)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            cancellationToken = new CancellationTokenSource();
            FBV6VoiceoverResult res = null;
            try
            {
                // Starts at -1 because there is no upload phase with a percentage to report.
                RaiseProgressEvent(FBConnectClientStatus.Processing, -1);

                var getStr = string.Format("mode=init&user={0}&license={1}&hid={2}&lang={3}&duration={4}&voice={5}",
                    user, license, hid, preferredLang, duration, voice);

                using (var content = new StringContent(ssml))
                {
                    res = await PostAsync<FBV6VoiceoverResult>("fbv6voiceover.ashx", content, getStr);
                }

                if (res == null || res.Result != 0)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), $"Exit, 'init' returned {res?.Result}, state: {res?.State}, error: {res?.ErrorCode}, msg: {res?.ErrorMessage}");
                    // Only NotEnoughCredits gets its own status; any other non-zero code becomes
                    // Error.
                    return res?.Result == FBV6VoiceoverErrorCodes.NotEnoughCredits ? VoiceoverStatus.NotEnoughCredits : VoiceoverStatus.Error;
                }

                while (!cancellationToken.IsCancellationRequested && res != null && res.Result == 0 && res.State == FBOVoiceoverState.Process)
                {
                    try
                    {
                        await Task.Delay(1000, cancellationToken.Token);

                        RaiseProgressEvent(FBConnectClientStatus.Processing, -1);
                    }
                    catch
                    {
                    }

                    res = await GetAsync<FBV6VoiceoverResult>("fbv6voiceover.ashx", "mode=state&id=" + res.Id);
                }

                // Cancellation takes precedence over the last polled state and also cancels the
                // job on the server.
                if (cancellationToken.IsCancellationRequested)
                {
                    await GetAsync<FBV6VoiceoverResult>("fbv6voiceover.ashx", "mode=cancel&id=" + res.Id);
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, cancelled");
                    return VoiceoverStatus.Cancelled;
                }

                // Completed counts as success only if the audio file is actually delivered to
                // audioPath.
                if (res.State == FBOVoiceoverState.Completed)
                {
                    var result = await CopyAzureAudioFromUrl(res.Url, audioPath);
                    if (result)
                    {
                        return VoiceoverStatus.Completed;
                    }
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, failed downloading azure result archive");
                    return VoiceoverStatus.Error;
                }
                else
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), $"'state' returned {res?.Result}, state: {res?.State}, error: {res?.ErrorCode}, msg: {res?.ErrorMessage}");

                    // Additionally log the azure error if any
                    if (!string.IsNullOrEmpty(res?.Url))
                    {
                        // On failure, the archive at res.Url, if one exists, holds summary.json;
                        // each entry's status and error are logged.
                        AzureSummary azSummary = await GetAzureSummaryFromUrl(res.Url);
                        if (azSummary != null)
                        {
                            foreach (var azresult in azSummary.results)
                            {
                                BBLog.Error(MethodInfo.GetCurrentMethod(), $"Azure error: error: {azresult.status}, msg: {azresult.error}");
                            }
                        }
                    }
                }
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit");
                return VoiceoverStatus.Error;
            }
            catch (Exception e)
            {
                // An inner TaskCanceledException returns Cancelled at once, without the server
                // cancel below.
                if (e.InnerException is TaskCanceledException)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, cancelled");
                    return VoiceoverStatus.Cancelled;
                }
                else
                {
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
                }
            }
            // Reached only after an unexpected exception. It makes a best-effort cancel of the
            // server job, with failures ignored.
            try
            {
                if (res != null)
                {
                    await GetAsync<FBV6VoiceoverResult>("fbv6voiceover.ashx", "mode=cancel&id=" + res.Id);
                }
            }
            catch
            {
            }
            BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, failed");
            return VoiceoverStatus.Error;
        }

        /// <summary>
        /// Downloads a zip archive to a temp file, extracts it into a new randomly named temp
        /// folder, deletes the zip, parses summary.json from the folder root, then deletes the
        /// folder. Any failure, including a missing summary.json, is logged and returns null.
        /// </summary>
        public static async Task<AzureSummary> GetAzureSummaryFromUrl(string url)
        {
            try
            {
                var file = Path.GetTempFileName();
                using (var httpClient = new HttpClient())
                {
                    using (var responseStream = await httpClient.GetStreamAsync(url))
                    {
                        using (var fileStream = new FileStream(file, FileMode.Create))
                        {
                            await responseStream.CopyToAsync(fileStream);
                        }
                    }
                }

                // GetRandomFileName produces a new name on each call, so separate extractions get
                // separate folders.
                var extractFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                ZipFile.ExtractToDirectory(file, extractFolder);
                BBUtils.TryDeleteFile(file);
                AzureSummary summary = JsonConvert.DeserializeObject<AzureSummary>(File.ReadAllText(Path.Combine(extractFolder, "summary.json")));
                BBUtils.TryDeleteDirectory(extractFolder);
                return summary;
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
            }
            return null;
        }

        /// <summary>
        /// Same download and extraction as GetAzureSummaryFromUrl; then the audioFileName of the
        /// first summary result names the file to deliver to path. Returns true only when that file
        /// exists and was linked or copied. An empty results list, a missing name or any exception
        /// gives false.
        /// </summary>
        public static async Task<bool> CopyAzureAudioFromUrl(string url, string path)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            bool res = false;
            try
            {
                var file = Path.GetTempFileName();
                using (var httpClient = new HttpClient())
                {
                    using (var responseStream = await httpClient.GetStreamAsync(url))
                    {
                        using (var fileStream = new FileStream(file, FileMode.Create))
                        {
                            await responseStream.CopyToAsync(fileStream);
                        }
                    }
                }

                var extractFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                ZipFile.ExtractToDirectory(file, extractFolder);
                BBUtils.TryDeleteFile(file);
                AzureSummary summary = JsonConvert.DeserializeObject<AzureSummary>(File.ReadAllText(Path.Combine(extractFolder, "summary.json")));
                if (summary != null)
                {
                    var extractFile = summary.results.FirstOrDefault()?.audioFileName;
                    if (!string.IsNullOrEmpty(extractFile))
                    {
                        var extractPath = Path.Combine(extractFolder, extractFile);
                        if (File.Exists(extractPath))
                        {
                            // The audio must be linked or copied out before the extract folder is
                            // deleted below.
                            bool hardLink = false; res = BBUtils.CreateHardLinkOrCopyFile(extractPath, path, ref hardLink);
                            if (!res)
                            {
                                BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed copy file to: {0}", path);
                            }
                        }
                        else
                        {
                            BBLog.Error(MethodInfo.GetCurrentMethod(), "File doesn't exist: {0}", extractPath);
                        }
                    }
                }
                else
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed parsing azure summary");
                }
                // Cleanup runs on every path that did not throw, after the audio has been taken
                // out.
                BBUtils.TryDeleteDirectory(extractFolder);
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// TranslateText starts Status as Error, so only an explicit Completed or Cancelled changes
        /// it.
        /// </summary>
        public class TranslateTextResult
        {
            public FBConnectClientStatus Status { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// Shape of the translation handler's responses; TranslatedText is read only once State is
        /// Completed.
        /// </summary>
        public class FBV6TranslationResult
        {
            public FBV6TranslationErrorCodes Result { get; set; }
            public string ErrorCode { get; set; }
            public string ErrorMessage { get; set; }
            public FBOTranslationState State { get; set; }
            public string Id { get; set; }
            public string TranslatedText { get; set; }
        }

        /// <summary>
        /// Translation job: the text goes in the init POST body, with the languages and duration in
        /// the query. It then polls the state once a second while the state is Process. The
        /// translated text arrives in the state response itself, so there is no download step.
        /// </summary>
        public async Task<TranslateTextResult> TranslateText(string text, string sourceLang, string targetLang, int duration)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            cancellationToken = new CancellationTokenSource();
            var result = new TranslateTextResult { Status = FBConnectClientStatus.Error };
            FBV6TranslationResult res = null;
            try
            {
                // Reports Queued at 0 before the request; later polls report Processing with -1.
                RaiseProgressEvent(FBConnectClientStatus.Queued, 0);

                var getStr = string.Format("mode=init&user={0}&license={1}&hid={2}&sourceLang={3}&targetLang={4}&duration={5}",
                    user, license, hid, sourceLang, targetLang, duration);

                using (var content = new StringContent(text))
                {
                    res = await PostAsync<FBV6TranslationResult>("fbv6translation.ashx", content, getStr);
                }

                if (res == null || res.Result != 0)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), $"Exit, 'init' returned {res?.Result}, error code: {res?.ErrorCode}, msg: {res?.ErrorMessage}");
                    result.Status = res?.Result == FBV6TranslationErrorCodes.NotEnoughCredits ? FBConnectClientStatus.NotEnoughCredits : FBConnectClientStatus.Error;
                    return result;
                }

                while (!cancellationToken.IsCancellationRequested && res != null && res.Result == 0 && res.State == FBOTranslationState.Process)
                {
                    try
                    {
                        await Task.Delay(1000, cancellationToken.Token);

                        RaiseProgressEvent(FBConnectClientStatus.Processing, -1);
                    }
                    catch
                    {
                    }

                    res = await GetAsync<FBV6TranslationResult>("fbv6translation.ashx", "mode=state&id=" + res.Id);
                }

                // Cancellation takes precedence over the last polled state and also cancels the
                // job on the server.
                if (cancellationToken.IsCancellationRequested)
                {
                    await GetAsync<FBV6TranslationResult>("fbv6translation.ashx", "mode=cancel&id=" + res.Id);
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, cancelled");
                    result.Status = FBConnectClientStatus.Cancelled;
                    return result;
                }

                // Completed returns the text directly, without any server cancel.
                if (res.State == FBOTranslationState.Completed)
                {
                    result.Status = FBConnectClientStatus.Completed;
                    result.Text = res.TranslatedText;
                    return result;
                }

                // After this log, the method falls through to the server cancel below, leaving
                // Status as Error.
                BBLog.Error(MethodInfo.GetCurrentMethod(), $"Exit, 'state' returned {res.Result}, error code: {res.ErrorCode}, msg: {res.ErrorMessage}");
            }
            catch (Exception e)
            {
                // Unlike the other jobs, a cancellation here does not return at once. Status
                // becomes Cancelled, the server cancel below still runs, and that result is
                // returned.
                if (e.InnerException is TaskCanceledException)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, file upload cancelled");
                    result.Status = FBConnectClientStatus.Cancelled;
                }
                else
                {
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
                }
            }
            // Reached after a non-Completed final state or any exception. It makes a best-effort
            // cancel of the server job and ignores errors.
            try
            {
                if (res != null)
                {
                    await GetAsync<FBV6TranslationResult>("fbv6translation.ashx", "mode=cancel&id=" + res.Id);
                }
            }
            catch
            {
            }
            BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed");
            return result;
        }

        #endregion V-04-03-2024 Voiceover & Translate

        #endregion Private methods
    }
}
