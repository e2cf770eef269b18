/*
 * Wraps Google's REST services (YouTube Data, Drive and OAuth2) over the base client's shared
 * HttpClient. It covers resumable video uploads to YouTube or Drive, caption upload, RTMP
 * live-stream setup, token checking, refreshing and revocation, and a loopback browser sign-in. An
 * upload runs in steps: an Init call posts the metadata and takes a session URI from the Location
 * header. Repeated VideoUpload calls then each PUT one chunk of at most 1 MiB and return an
 * advanced copy of the session, until its offsets meet and the final response has supplied the
 * created id. Most network steps retry once after a failure: they raise the auth-update event,
 * install the returned bearer token with SetAccessToken and try again. The nested classes are JSON
 * shapes for Newtonsoft, with field names matching the API's property names.
 */
using BBLogLibraryCore;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PrideVex.Social
{
    /// <summary>
    /// One instance carries one account's bearer token in the shared client's default headers, so
    /// every call made through it acts for that account. The static helpers create and dispose
    /// their own instances.
    /// </summary>
    public class GoogleClient : SocialClient
    {
        /// <summary>
        /// Paging counts that Google includes in list responses.
        /// </summary>
        public class PageInfo
        {
            public int totalResults;
            public int resultsPerPage;
        }

        /// <summary>
        /// Fields common to every list response. Only the first page is ever read here, because no
        /// request passes a page token.
        /// </summary>
        public class BaseResult
        {
            public string kind;
            public string etag;
            public string nextPageToken;
            public string prevPageToken;
            public PageInfo pageInfo;
        }

        public class LiveStreamSnippet
        {
            public DateTime publishedAt;
            public string   channelId;
            public string   title;
            public string   description;
            public bool     isDefaultStream;
        }

        /// <summary>
        /// GetStreamingParams and CreateNewStream copy ingestionAddress into VideoStreamParams.URL
        /// and streamName into VideoStreamParams.Key.
        /// </summary>
        public class LiveStreamIngestionInfo
        {
            public string streamName;
            public string ingestionAddress;
            public string backupIngestionAddress;
        }

        /// <summary>
        /// GetLiveStream accepts only streams whose ingestionType is "rtmp" and whose ingestionInfo
        /// is present. CreateLiveBroadcast sends "rtmp" with "variable" resolution and frame rate.
        /// </summary>
        public class LiveStreamCDN
        {
            public string                 ingestionType;
            public LiveStreamIngestionInfo ingestionInfo;
            public string                 resolution;
            public string                 frameRate;
        }

        public class LiveStreamContentDetails
        {
            public string closedCaptionsIngestionUrl;
            /// <summary>
            /// Set to false on streams that CreateLiveBroadcast creates, so each created stream key
            /// serves a single broadcast.
            /// </summary>
            public bool   isReusable;
        }

        /// <summary>
        /// The same shape is read from the liveStreams list and posted as the body that creates a
        /// new stream.
        /// </summary>
        public class LiveStream
        {
            public string                    kind;
            public string                    etag;
            public string                    id;
            public LiveStreamSnippet        snippet;
            public LiveStreamCDN            cdn;
            public LiveStreamContentDetails contentDetails;
        }

        public class LiveStreamResult : BaseResult
        {
            public LiveStream[] items;
        }

        /// <summary>
        /// tags is the only field this code changes; the rest of the snippet is fetched first so
        /// that it goes back unchanged in the PUT.
        /// </summary>
        public class VideoSnippet
        {
            public DateTime publishedAt;
            public string   channelId;
            public string   title;
            public string   description;
            public string[] tags;
            public string   categoryId;
        }

        public class Video
        {
            public string       kind;
            public string       etag;
            public string       id;
            public VideoSnippet snippet;
        }

        public class VideoResult : BaseResult
        {
            public Video[] items;
        }

        //----------------------------------------------------------------------

        public class LiveBroadcastSnippet
        {
            /// <summary>
            /// CreateLiveBroadcast fills this with a UTC time ten seconds ahead, in the round-trip
            /// "o" format that ends in Z.
            /// </summary>
            public string title;
            public string description;
            public string scheduledStartTime;
        }

        public class LiveBroadcastStatus
        {
            /// <summary>
            /// "ready" is the only lifeCycleStatus that GetAvailableLiveBroadcast treats as a
            /// broadcast it can stream to.
            /// </summary>
            public string lifeCycleStatus;
            public string privacyStatus;
            public string recordingStatus;
            public bool   selfDeclaredMadeForKids;
        }

        public class LiveBroadcastContentDetails
        {
            /// <summary>
            /// boundStreamId links a broadcast to the live stream whose RTMP address and key are
            /// handed out. CreateLiveBroadcast sets both auto flags to true.
            /// </summary>
            public string boundStreamId;
            public string latencyPreference;
            public bool   enableAutoStart;
            public bool   enableAutoStop;
        }

        public class LiveBroadcast
        {
            public string                    kind;
            public string                    etag;
            public string                    id;
            public LiveBroadcastSnippet     snippet;
            public LiveBroadcastStatus      status;
            public LiveBroadcastContentDetails contentDetails;
        }

        public class LiveBroadcastResult : BaseResult
        {
            public LiveBroadcast[] items;
        }

        /// <summary>
        /// The lowercased member name is sent as privacyStatus, giving "private", "unlisted" or
        /// "public".
        /// </summary>
        public enum LiveStreamPrivacy
        {
            Private,
            Unlisted,
            Public
        }

        /// <summary>
        /// Upper bound of one PUT: 1,048,576 bytes. A 2,621,440-byte file goes in three chunks:
        /// 0-1048575, 1048576-2097151 and 2097152-2621439.
        /// </summary>
        private const int ChunkSize = 1 * 1024 * 1024;

        /// <summary>
        /// Paths relative to the base address set in the constructor; upload paths take the file
        /// bytes, the data paths below take JSON.
        /// </summary>
        private const string UploadVideoEndpoint    = "upload/youtube/v3/videos";
        private const string UploadCaptionsEndpoint = "upload/youtube/v3/captions";
        private const string UploadDriveEndpoint    = "upload/drive/v3/files";

        private const string YoutubeDataEndpoint    = "youtube/v3/";
        /// <summary>
        /// Ends with a slash so that a file id can be appended directly, as in DriveDataEndpoint +
        /// session.VideoId.
        /// </summary>
        private const string DriveDataEndpoint      = "drive/v3/files/";
        private const string OAuth2Endpoint         = "oauth2/v3/";

        public GoogleClient() : base()
        {
            // Every relative endpoint in this class resolves against this address. The session
            // URIs used for chunk PUTs are absolute and bypass it.
            httpClient.BaseAddress = new Uri("https://www.googleapis.com/");
        }

        /// <summary>
        /// clientId and userId are ignored. Replacing the Authorization header affects every later
        /// request on this instance, which is why the retry loops can pass nulls and only the new
        /// token.
        /// </summary>
        public override void SetAccessToken(string clientId, string userId, string accessToken)
        {
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        }

        /// <summary>
        /// Starts a resumable session by POSTing the JSON metadata (an empty body when data is
        /// null) while announcing the file size and type in X-Upload-* headers. The returned
        /// session covers the first chunk, StartOffset 0 to EndOffset min(ChunkSize, length); a
        /// 300,000-byte file gets EndOffset 300000 and finishes in one PUT. The result is null when
        /// the Location header is absent, or when both attempts fail.
        /// </summary>
        protected virtual VideoUploadSession InitVideoUploadInternal(string filePath, string url, string args,
            object data)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Allows at most two attempts. The first failure triggers a token refresh and a retry;
            // the second failure leaves the loop.
            bool notAlreadyTried = true;

            while (true)
            {
                try
                {
                    // Constructing a FileInfo does not touch the disk. A missing file makes
                    // fileInfo.Length throw below, and the catch counts that as a failed attempt.
                    FileInfo fileInfo = new FileInfo(filePath);
                    if (fileInfo == null)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, file not found");
                        return null;
                    }

                    using (StringContent strContent = new StringContent(
                            data != null ? JsonConvert.SerializeObject(data) : "",
                            Encoding.UTF8, "application/json"))
                    {
                        // The declared length is in bytes and must match the total that the later
                        // Content-Range headers report.
                        strContent.Headers.Add("X-Upload-Content-Length", fileInfo.Length.ToString());
                        strContent.Headers.Add("X-Upload-Content-Type", "video/*");

                        HttpResponseMessage response = Post(url, strContent, args);
                        if (response != null && response.IsSuccessStatusCode)
                        {
                            IEnumerable<string> locationValues;
                            // A success without a Location header returns null at once; no token
                            // refresh is attempted, since the request itself was accepted.
                            if (!response.Headers.TryGetValues("Location", out locationValues) || locationValues.Count() == 0)
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, no Location header");
                                return null;
                            }
                            // SessionData keeps the absolute session URI that every chunk PUT
                            // targets. VideoId is overwritten with the real id when the last chunk
                            // completes.
                            VideoUploadSession uploadSession = new VideoUploadSession
                            {
                                SessionData = locationValues.First(),
                                VideoId     = "dummy",
                                StartOffset = 0,
                                EndOffset   = Math.Min(ChunkSize, fileInfo.Length)
                            };
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
                            return uploadSession;
                        }
                        else
                        {
                            // Logs the error body for diagnosis, or a marker when Post gave no
                            // response at all.
                            string resContent = response == null ? "res = null" : response.Content.ReadAsStringAsync().Result;
                            BBLog.Error(MethodBase.GetCurrentMethod(), "Request returned " + resContent);
                        }
                    }
                }
                catch (Exception e)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                }
                
                if (!notAlreadyTried)
                    break;

                BBLog.Warning(MethodBase.GetCurrentMethod(), "Failed init upload");
                notAlreadyTried = false;

                string newAccessToken;
                // When no handler supplies a new token, the method gives up after the first
                // failure.
                if (!RaiseAuthUpdateEvent(out newAccessToken))
                    break;

                SetAccessToken(null, null, newAccessToken);
            }
            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed");
            return null;
        }

        /// <summary>
        /// Uploads one chunk, bytes StartOffset to EndOffset-1, by PUT to the session URI. A 308
        /// reply means the server wants more, and its Range header sets the next chunk. A 2xx reply
        /// means the upload is complete, and the body's id becomes VideoId. Returns the advanced
        /// copy, the unadvanced copy on cancellation, or null on failure. connectionError is set
        /// only when the PUT itself throws for a reason other than cancellation.
        /// </summary>
        protected virtual VideoUploadSession VideoUploadInternal(VideoUploadSession session, string filePath,
            out bool connectionError, CancellationToken? cancelToken)
        {
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");

            // Works on a clone so that a failed or cancelled call leaves the caller's session
            // pointing at the same chunk for another try.
            session = (VideoUploadSession) session.Clone();
            connectionError = false;

            // After completion both offsets equal the file length, so a caller looping until the
            // offsets meet gets the session back here without any request.
            if (session.StartOffset >= session.EndOffset)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit no more upload chunks");
                return session;
            }

            bool notAlreadyTried = true;

            while (true)
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    if (fileInfo == null)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, file not found");
                        return null;
                    }

                    // FileShare.Read lets other readers keep the file open while chunks are read.
                    using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // At most ChunkSize, so the int cast and the per-chunk buffer stay within
                        // 1 MiB.
                        long lengthToRead = session.EndOffset - session.StartOffset;

                        fileStream.Position = session.StartOffset;
                        byte[] data = new byte[lengthToRead];
                        fileStream.Read(data, 0, (int) lengthToRead);

                        using (ByteArrayContent byteArrayContent = new ByteArrayContent(data))
                        {
                            byteArrayContent.Headers.ContentType = new MediaTypeHeaderValue("video/*");
                            // The end offset is inclusive, hence the -1. The second chunk of a
                            // 2,621,440-byte file is sent as bytes 1048576-2097151/2621440.
                            byteArrayContent.Headers.ContentRange =
                                new ContentRangeHeaderValue(session.StartOffset, session.EndOffset - 1, fileInfo.Length);

                            HttpResponseMessage response = null;
                            try
                            {
                                // .Result blocks and wraps failures in an AggregateException,
                                // which is why the handler below inspects InnerException.
                                if (cancelToken != null)
                                    response = httpClient.PutAsync(session.SessionData, byteArrayContent, cancelToken.Value).Result;
                                else
                                    response = httpClient.PutAsync(session.SessionData, byteArrayContent).Result;
                            }
                            catch (Exception e)
                            {
                                // Cancellation, whether from the token or an HttpClient timeout,
                                // returns the unadvanced copy with connectionError still false, so
                                // the same chunk can be resent later.
                                if (e.InnerException is TaskCanceledException)
                                {
                                    BBLog.Error(MethodBase.GetCurrentMethod(), "PutAsync cancelled");
                                    return session;
                                }
                                else
                                {
                                    // Transport failures return null right away with
                                    // connectionError set, without going through the token-refresh
                                    // retry.
                                    BBLog.Error(MethodBase.GetCurrentMethod(), "PutAsync exception");
                                    BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                                    connectionError = true;
                                    return null;
                                }
                            }

                            if (response != null)
                            {
                                try
                                {
                                    // 308 (Resume Incomplete) in Google's resumable protocol means
                                    // the server has stored part of the file; its Range header
                                    // reports the bytes received so far.
                                    if (response.StatusCode == (System.Net.HttpStatusCode)308)
                                    {
                                        IEnumerable<string> rangeValues;
                                        if (!response.Headers.TryGetValues("Range", out rangeValues) || rangeValues.Count() == 0)
                                        {
                                            BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, no Range header");
                                            return null;
                                        }

                                        long fromOffset = -1;
                                        long toOffset   = -1;
                                        try
                                        {
                                            // Matches values such as "bytes=0-1048575", allowing
                                            // spaces around "=" and "-". Because the pattern is
                                            // anchored at both ends there is at most one match,
                                            // and a value that does not fit leaves both offsets at
                                            // -1.
                                            Regex regex = new Regex(@"^bytes\s*=\s*(?<from>[^=\s]+)\s*-\s*(?<to>[^=\s]+)\s*$", RegexOptions.Compiled);
                                            foreach (Match idMatch in regex.Matches(rangeValues.First()))
                                            {
                                                fromOffset = long.Parse(idMatch.Groups["from"].Value);
                                                toOffset = long.Parse(idMatch.Groups["to"].Value);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed parsing Range header: " + rangeValues.First());
                                            BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                                            return null;
                                        }

                                        if (fromOffset >= 0 && toOffset >= 0)
                                        {
                                            // Resumes after the last byte the server confirmed.
                                            // "bytes=0-1048575" gives StartOffset 1048576 and
                                            // EndOffset min(2097152, length). "bytes=0-999999"
                                            // restarts at 1000000, so the unconfirmed part of the
                                            // last chunk is sent again.
                                            session.StartOffset = toOffset + 1;
                                            session.EndOffset   = Math.Min(session.StartOffset + ChunkSize, fileInfo.Length);
                                            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
                                            return session;
                                        }
                                        else
                                        {
                                            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed parsing Range header: " + rangeValues.First());
                                            return null;
                                        }
                                    }
                                    else if (response.IsSuccessStatusCode)
                                    {
                                        // A final 200 or 201 carries the created resource. Setting
                                        // both offsets to the length marks the session as
                                        // finished. The id is a YouTube video id or a Drive file
                                        // id, depending on which endpoint started the session.
                                        dynamic jsonBody = JsonConvert.DeserializeObject<dynamic>(response.Content.ReadAsStringAsync().Result);
                                        session.StartOffset = session.EndOffset = fileInfo.Length;
                                        session.VideoId = (string)jsonBody.id;

                                        BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
                                        return session;
                                    }
                                    else
                                    {
                                        // Any other status is logged and falls through to the
                                        // single token-refresh retry.
                                        string resContent = response.Content.ReadAsStringAsync().Result;
                                        BBLog.Error(MethodBase.GetCurrentMethod(), "Request returned " + resContent);
                                    }
                                }
                                finally
                                {
                                    // Runs on every path out of the try, including the early
                                    // returns, so each response is disposed.
                                    response.Dispose();
                                }
                            }
                            else
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "PutAsync returned null");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                }

                if (!notAlreadyTried)
                    break;

                BBLog.Warning(MethodBase.GetCurrentMethod(), "Failed upload");
                notAlreadyTried = false;

                string newAccessToken;
                if (!RaiseAuthUpdateEvent(out newAccessToken))
                    break;

                SetAccessToken(null, null, newAccessToken);
            }
            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed");
            return null;
        }

        /// <summary>
        /// Posts a multipart body with JSON metadata and the SRT text to the captions upload
        /// endpoint. The language code serves as both the language and the track name.
        /// session.VideoId must already hold the id from a completed upload. Returns true when
        /// PostAsync yields a non-null result. Any exception sets connectionError; there is no
        /// token-refresh retry.
        /// </summary>
        public bool VideoUploadSubtitles(VideoUploadSession session, string srt, string langCode,
            out bool connectionError)
        {
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");

            connectionError = false;

            try
            {
                var meta = new
                {
                    snippet = new
                    {
                        videoId  = session.VideoId,
                        language = langCode,
                        name     = langCode
                    }
                };

                using (MultipartFormDataContent multiPartContent = new MultipartFormDataContent())
                {
                    using (StringContent strContent = new StringContent(
                            JsonConvert.SerializeObject(meta),
                            Encoding.UTF8, "application/json"))
                    {
                        multiPartContent.Add(strContent, "metadata");
                        // The SRT text is sent as UTF-8 bytes under the part name "srt".
                        using (ByteArrayContent bigByteArrayContent = new ByteArrayContent(Encoding.UTF8.GetBytes(srt)))
                        {
                            multiPartContent.Add(bigByteArrayContent, "srt");

                            dynamic res = PostAsync<dynamic>(UploadCaptionsEndpoint, multiPartContent, "part=snippet").Result;
                            if (res != null)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                connectionError = true;
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }
            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed");
            return false;
        }

        public override VideoUploadSession InitVideoUpload(string filePath, string title, string description,
            VideoPrivacy privacy)
        {
            // categoryId 20 and the lowercased privacy name go in the snippet and status parts.
            // The query's part list names exactly those two parts, and uploadType=resumable makes
            // the reply carry a session URI.
            var data = new
            {
                snippet = new
                {
                    title       = title,
                    description = description,
                    categoryId  = 20
                },
                status = new
                {
                    privacyStatus = privacy.ToString().ToLower()
                }
            };
            return InitVideoUploadInternal(filePath, UploadVideoEndpoint,
                "uploadType=resumable&part=snippet,status", data);
        }

        public override VideoUploadSession VideoUpload(VideoUploadSession session, string filePath,
            out bool connectionError, CancellationToken? cancelToken = null)
        {
            // Shares the chunk loop with Drive; only the session URI decides where the bytes go.
            return VideoUploadInternal(session, filePath, out connectionError, cancelToken);
        }

        /// <summary>
        /// Sends no request; the upload is already complete once the last chunk's response has
        /// supplied the id.
        /// </summary>
        public override bool FinishVideoUpload(VideoUploadSession session, string title, string description, VideoPrivacy privacy, out bool connectionError)
        {
            connectionError = false;
            return true;
        }

        /// <summary>
        /// Sends no request, so the session URI on the server is left as it is.
        /// </summary>
        public override bool CancelVideoUpload(VideoUploadSession session)
        {
            return true;
        }

        //----------------------------------------------------------------------

        public VideoUploadSession InitVideoUploadDrive(string filePath, string fileName)
        {
            // The parent "root" places the file at the top level of the user's Drive.
            var data = new
            {
                name    = fileName,
                parents = new[] { "root" }
            };

            return InitVideoUploadInternal(filePath, UploadDriveEndpoint, "uploadType=resumable", data);
        }

        /// <summary>
        /// Same chunk loop as VideoUpload; when it completes, VideoId holds the Drive file id that
        /// FinishVideoUploadDrive needs.
        /// </summary>
        public VideoUploadSession VideoUploadDrive(VideoUploadSession session, string filePath,
            out bool connectionError, CancellationToken? cancelToken = null)
        {
            return VideoUploadInternal(session, filePath, out connectionError, cancelToken);
        }

        /// <summary>
        /// Fetches webContentLink and webViewLink for the uploaded file. For Public or Unlisted it
        /// then adds an "anyone" reader permission, with allowFileDiscovery true only for Public;
        /// Private adds none. Each of the two steps gets one token-refresh retry. The file info is
        /// returned even if the permission step fails; connectionError records any exception along
        /// the way.
        /// </summary>
        public GoogleDriveFile FinishVideoUploadDrive(VideoUploadSession session, VideoPrivacy privacy,
            out bool connectionError)
        {
            connectionError = false;

            GoogleDriveFile fileInfo = null;

            bool notAlreadyTried = true;
            while (true)
            {
                try
                {
                    // The fields parameter limits the reply to the two links; any other
                    // GoogleDriveFile members stay unset.
                    fileInfo = Get<GoogleDriveFile>(DriveDataEndpoint + session.VideoId,
                        "fields=webContentLink,webViewLink");
                }
                catch (Exception e)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Get<GoogleDriveFile> exception");
                    BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                    connectionError = true;
                }

                // Leaves the loop once the links arrived or the second attempt is used up;
                // fileInfo stays null in the latter case.
                if (fileInfo != null || !notAlreadyTried)
                    break;

                BBLog.Warning(MethodBase.GetCurrentMethod(), "Failed getting file info");
                notAlreadyTried = false;

                string newAccessToken;
                if (!RaiseAuthUpdateEvent(out newAccessToken))
                    break;

                BBLog.Info(MethodBase.GetCurrentMethod(), "Got new access token, retry");
                SetAccessToken(null, null, newAccessToken);
            }

            if (fileInfo != null)
            {
                if (privacy == VideoPrivacy.Public || privacy == VideoPrivacy.Unlisted)
                {
                    bool permissionSuccess = false;

                    // The retry flag is reset so that the permission step gets its own single
                    // retry, independent of the lookup above.
                    notAlreadyTried = true;
                    while (true)
                    {
                        try
                        {
                            var body = new
                            {
                                role = "reader",
                                type = "anyone",
                                allowFileDiscovery = privacy == VideoPrivacy.Public
                            };
                            // Creates the permission under files/{id}/permissions. Success is
                            // judged only by the status code, and the body is not read.
                            HttpResponseMessage response = Post(DriveDataEndpoint + session.VideoId + "/permissions", body);
                            permissionSuccess = response.IsSuccessStatusCode;
                            if (!permissionSuccess)
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "Post for permissions returned {0}", response.StatusCode);
                            }
                        }
                        catch (Exception e)
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "Get exception");
                            BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                            connectionError = true;
                        }

                        if (permissionSuccess || !notAlreadyTried)
                            break;

                        BBLog.Warning(MethodBase.GetCurrentMethod(), "Failed creating permissions");
                        notAlreadyTried = false;

                        string newAccessToken;
                        if (!RaiseAuthUpdateEvent(out newAccessToken))
                            break;

                        BBLog.Info(MethodBase.GetCurrentMethod(), "Got new access token, retry");
                        SetAccessToken(null, null, newAccessToken);
                    }
                }
            }

            return fileInfo;
        }

        /// <summary>
        /// Sends no request and always reports success.
        /// </summary>
        public bool CancelVideoUploadDrive(VideoUploadSession session)
        {
            return true;
        }

        //----------------------------------------------------------------------

        LiveStream GetLiveStream(string streamId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Asks for one stream by id, with only its id and cdn parts. Returns the first item
            // that uses RTMP ingestion and has ingestion info, otherwise null. Exceptions from Get
            // are not caught here but propagate to the caller.
            LiveStreamResult updateStreamItem = Get<LiveStreamResult>(YoutubeDataEndpoint + "liveStreams", "part=id,cdn&maxResults=20&id=" + streamId);
            if (updateStreamItem?.items != null && updateStreamItem.items.Count() > 0)
            {
                LiveStream[] cdnStreams = updateStreamItem.items.Where(x => x.cdn != null && x.cdn.ingestionType == "rtmp" && x.cdn.ingestionInfo != null).ToArray();
                if (cdnStreams.Count() > 0)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with success");
                    return cdnStreams[0];
                }
                else BBLog.Warning(MethodBase.GetCurrentMethod(), "Not a RTMP stream");
            }
            else BBLog.Warning(MethodBase.GetCurrentMethod(), "No bound streams");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with null");
            return null;
        }

        /// <summary>
        /// Lists up to 20 of the user's broadcasts. The first loop only logs them. The second loop
        /// returns Success with the RTMP stream bound to the first "ready" broadcast that has one.
        /// NoStreams means nothing usable was found, and liveStream stays null. Any exception,
        /// including one thrown inside GetLiveStream, maps to ConnectionProblem.
        /// </summary>
        VideoStreamResult GetAvailableLiveBroadcast(out LiveStream liveStream)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            liveStream = null;
            try
            {
                LiveBroadcastResult liveBroadcast = Get<LiveBroadcastResult>(YoutubeDataEndpoint + "liveBroadcasts",
                    "part=id,snippet,contentDetails,status&maxResults=20&broadcastType=all&mine=true");
                if (liveBroadcast != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Found {0} broadcasts, enum", liveBroadcast.items.Count());
                    foreach (LiveBroadcast bcast in liveBroadcast.items)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Broadcast {0}, status {1}", bcast.id, bcast.status?.lifeCycleStatus);
                    }
                    BBLog.Info(MethodBase.GetCurrentMethod(), "End broadcasts enum");

                    foreach (LiveBroadcast bcast in liveBroadcast.items)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Check broadcast: {0}", bcast.id);
                        if (bcast.status?.lifeCycleStatus == "ready")
                        {
                            liveStream = GetLiveStream(bcast.contentDetails.boundStreamId);
                        }

                        // liveStream can only become non-null for a ready broadcast, and the
                        // method returns as soon as it does.
                        if (liveStream != null)
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with success");
                            return VideoStreamResult.Success;
                        }
                    }
                }
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with no default streams");
                return VideoStreamResult.NoStreams;
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with connection problem");
                return VideoStreamResult.ConnectionProblem;
            }
        }

        /// <summary>
        /// Creates a broadcast, optionally sets its tags, creates a fresh RTMP stream and binds the
        /// two. Success comes only if creation, stream creation and binding all succeed; a failed
        /// tag update is logged but does not stop the sequence. Any other failed step yields
        /// NoStreams with liveStream null, and an exception yields ConnectionProblem.
        /// </summary>
        VideoStreamResult CreateLiveBroadcast(string title, string description, string tags, LiveStreamPrivacy privacy, out LiveStream liveStream)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            liveStream = null;
            try
            {
                if (string.IsNullOrEmpty(title))
                    title = "Untitled";

                LiveBroadcast createBroadcast = new LiveBroadcast();
                createBroadcast.snippet = new LiveBroadcastSnippet();
                createBroadcast.snippet.title = title;
                createBroadcast.snippet.description = description;
                // The start time must be supplied when creating a broadcast; ten seconds from now
                // lets auto-start take over as soon as video arrives.
                createBroadcast.snippet.scheduledStartTime = DateTime.UtcNow.AddSeconds(10).ToString("o");
                createBroadcast.status = new LiveBroadcastStatus();
                createBroadcast.status.privacyStatus = privacy.ToString().ToLower();
                createBroadcast.status.selfDeclaredMadeForKids = false;
                createBroadcast.contentDetails = new LiveBroadcastContentDetails();
                // With auto start and auto stop, the broadcast goes live when the stream starts
                // sending and ends when it stops, without separate transition calls.
                createBroadcast.contentDetails.latencyPreference = "low";
                createBroadcast.contentDetails.enableAutoStart    = true;
                createBroadcast.contentDetails.enableAutoStop     = true;

                // The local object is replaced by the server's copy, which carries the new
                // broadcast id used by every later step.
                createBroadcast = Post<LiveBroadcast>(YoutubeDataEndpoint + "liveBroadcasts", createBroadcast, "part=id,snippet,contentDetails,status");
                if (createBroadcast != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Created broadcast {0}, status {1}", createBroadcast.id, createBroadcast.status?.lifeCycleStatus);

                    if (!string.IsNullOrWhiteSpace(tags))
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Set broadcast tags");
                        // A broadcast is also a video with the same id. Its snippet is fetched
                        // first because a PUT with part=snippet replaces the whole snippet, so
                        // title and category must go back with the tags.
                        VideoResult updateBroadcastItem = Get<VideoResult>(YoutubeDataEndpoint + "videos", "part=id,snippet&id=" + createBroadcast.id);
                        if (updateBroadcastItem?.items != null && updateBroadcastItem.items.Count() > 0)
                        {
                            Video updateBroadcast = updateBroadcastItem.items[0];
                            // "music, live ,dj" becomes ["music","live","dj"]. Empty entries stay,
                            // so "a,,b" gives ["a","","b"].
                            var tagsSplitted = tags.Split(',');
                            for (int i = 0; i < tagsSplitted.Count(); i++)
                                tagsSplitted[i] = tagsSplitted[i].Trim();
                            updateBroadcast.snippet.tags = tagsSplitted;
                            updateBroadcast = Put<Video>(YoutubeDataEndpoint + "videos", updateBroadcast, "part=id,snippet&id=" + createBroadcast.id);
                            if (updateBroadcast == null)
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed updating broadcast tags");
                            }
                        }
                    }

                    BBLog.Info(MethodBase.GetCurrentMethod(), "Creating temporary live stream");
                    // A new, non-reusable stream is created on every call, so each broadcast gets
                    // its own stream key.
                    liveStream = new LiveStream();
                    liveStream.snippet = new LiveStreamSnippet();
                    liveStream.snippet.title = "Temporary stream key";
                    liveStream.cdn = new LiveStreamCDN();
                    liveStream.cdn.frameRate     = "variable";
                    liveStream.cdn.ingestionType = "rtmp";
                    liveStream.cdn.resolution    = "variable";
                    liveStream.contentDetails = new LiveStreamContentDetails();
                    liveStream.contentDetails.isReusable = false;
                    liveStream = Post<LiveStream>(YoutubeDataEndpoint + "liveStreams", liveStream, "part=id,cdn,snippet,contentDetails");
                    if (liveStream != null)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Created new live stream, bind it to broadcast");
                        // The bind call has no body; both ids travel in the query string, and
                        // success is judged by a non-null reply.
                        if (Post<LiveBroadcast>(YoutubeDataEndpoint + "liveBroadcasts/bind", (HttpContent)null, "part=id&id=" + createBroadcast.id + "&streamId=" + liveStream.id) != null)
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with success");
                            return VideoStreamResult.Success;
                        }
                        else
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed binding created live stream");
                            // Cleared so that the caller never receives a stream that is not bound
                            // to the broadcast.
                            liveStream = null;
                        }
                    }
                    else
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Failed creating live stream");
                    }
                }
                else
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed creating live broadcast");
                }
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with no streams");
                return VideoStreamResult.NoStreams;
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with connection problem");
                return VideoStreamResult.ConnectionProblem;
            }
        }

        /// <summary>
        /// Reuses an existing ready broadcast rather than creating one. On Success it maps the
        /// stream's RTMP address and stream name to URL and Key; on any other result streamParams
        /// stays null.
        /// </summary>
        public override VideoStreamResult GetStreamingParams(out VideoStreamParams streamParams)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            streamParams = null;
            LiveStream stream;
            VideoStreamResult res = GetAvailableLiveBroadcast(out stream);
            if (res == VideoStreamResult.Success)
            {
                streamParams = new VideoStreamParams { URL = stream.cdn.ingestionInfo.ingestionAddress, Key = stream.cdn.ingestionInfo.streamName };
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result {0}", res);
            return res;
        }

        /// <summary>
        /// Always creates a new broadcast and stream through CreateLiveBroadcast, then maps the
        /// same two ingestion fields as GetStreamingParams.
        /// </summary>
        public VideoStreamResult CreateNewStream(string title, string description, string tags, LiveStreamPrivacy privacy, out VideoStreamParams streamParams)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            streamParams = null;
            LiveStream liveStream;
            VideoStreamResult res = CreateLiveBroadcast(title, description, tags, privacy, out liveStream);
            if (res == VideoStreamResult.Success)
            {
                streamParams = new VideoStreamParams { URL = liveStream.cdn.ingestionInfo.ingestionAddress, Key = liveStream.cdn.ingestionInfo.streamName };
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result {0}", res);
            return res;
        }

        /// <summary>
        /// When a refresh token exists, the current access token is tried first by a nested call
        /// with no refresh token. If that fails, the method refreshes, updates the ref tokens and
        /// asks tokeninfo. Result is true with Scopes and UserId once tokeninfo answers. It returns
        /// null only when the refresh fails with a connection error; other failures give Result
        /// false.
        /// </summary>
        public override GetAccessTokenStateResult GetAccessTokenState(string clientId, string clientSecret,
            ref string refreshToken, ref string accessToken, out bool connectionError)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            connectionError = false;

            if (!string.IsNullOrEmpty(refreshToken))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "There's a refresh token, first try using existing accessToken");
                string dummyRefreshToken = null;
                // With a null refresh token the nested call skips both refresh branches and goes
                // straight to tokeninfo, so recursion stops at one level.
                GetAccessTokenStateResult res = GetAccessTokenState(clientId, clientSecret, ref dummyRefreshToken, ref accessToken, out connectionError);
                if (res.Result)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with true");
                    return res;
                }
            }

            GetAccessTokenStateGoogleResult hasPermissions = new GetAccessTokenStateGoogleResult { Result = false };
            try
            {
                if (!string.IsNullOrEmpty(refreshToken))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Get access token from refresh token");
                    RefreshTokenResult refreshRes = RefreshToken(OAuth2Endpoint + "token", clientId, clientSecret, refreshToken, out connectionError);
                    if (refreshRes != null)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Got access token successfully");
                        // When the refresh response carries no new refresh token, the stored one
                        // is kept and handed back unchanged.
                        if (!string.IsNullOrEmpty(refreshRes.RefreshToken))
                        {
                            refreshToken = refreshRes.RefreshToken;
                        }
                        accessToken = refreshRes.AccessToken;
                    }
                    else if (connectionError)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with null, connection error");
                        return null;
                    }
                }

                BBLog.Info(MethodBase.GetCurrentMethod(), "Get token info");

                // The access token travels in the query string. A null reply leaves Result false.
                dynamic dynRes = GetAsync<dynamic>(OAuth2Endpoint + "tokeninfo", "access_token=" + accessToken).Result;
                if (dynRes != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Got token info successfully");
                    hasPermissions.Result = true;
                    // tokeninfo returns scopes as one space-separated string: "openid email"
                    // becomes ["openid","email"]. sub is the account's stable user id.
                    hasPermissions.Scopes = ((string)dynRes.scope).Split(' ');
                    hasPermissions.UserId = (string)dynRes.sub;
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                connectionError = true;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}, scopes: {1}", hasPermissions.Result, hasPermissions.Scopes);
            return hasPermissions;
        }

        /// <summary>
        /// Posts one token to Google's revoke endpoint, preferring the refresh token and falling
        /// back to the access token. It uses a separate HttpClient, so the shared bearer header is
        /// not sent. The response is not examined, any exception is ignored, and the method has no
        /// result.
        /// </summary>
        public override void RevokePermissions(string clientId, string clientSecret,
            string refreshToken, string accessToken, string userId = null, string permissions = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            try
            {
                var postData = new Dictionary<string, string>
                {
                    { "token", !string.IsNullOrEmpty(refreshToken) ? refreshToken : accessToken }
                };

                using (HttpClient hc = new HttpClient())
                {
                    using (HttpResponseMessage response = hc.PostAsync("https://accounts.google.com/o/oauth2/revoke",
                        GetPayoad(postData)).Result)
                    {
                    }
                }
            }
            catch { }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Follows the same two-stage scheme as GetAccessTokenState: try the current access token,
        /// otherwise refresh and try again. It reads email, picture and name from the userinfo
        /// endpoint. Returns null when the tokens are refused or a call fails; connectionError
        /// separates the failed calls.
        /// </summary>
        public UserInfoResult GetUserInfo(string clientId, string clientSecret,
            ref string refreshToken, ref string accessToken, out bool connectionError)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            connectionError = false;

            if (!string.IsNullOrEmpty(refreshToken))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "There's a refresh token, first try using existing accessToken");
                string dummyRefreshToken = null;
                // The nested call, with no refresh token, performs only the userinfo request,
                // which tests whether the current access token still works.
                var somewhatRes = GetUserInfo(clientId, clientSecret, ref dummyRefreshToken, ref accessToken, out connectionError);
                if (somewhatRes != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with user info");
                    return somewhatRes;
                }
            }

            try
            {
                if (!string.IsNullOrEmpty(refreshToken))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Get access token from refresh token");
                    RefreshTokenResult res = RefreshToken(OAuth2Endpoint + "token", clientId, clientSecret, refreshToken, out connectionError);
                    if (res != null)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Got access token successfully");
                        if (!string.IsNullOrEmpty(res.RefreshToken))
                        {
                            refreshToken = res.RefreshToken;
                        }
                        // The new access token is written back through ref before userinfo is
                        // queried, so the caller keeps it even if that query fails.
                        accessToken = res.AccessToken;
                    }
                    else if (connectionError)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with null, connection error");
                        return null;
                    }
                }

                BBLog.Info(MethodBase.GetCurrentMethod(), "Get user info");

                dynamic dynRes = GetAsync<dynamic>(OAuth2Endpoint + "userinfo", "access_token=" + accessToken).Result;
                if (dynRes != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with user info");
                    return new UserInfoResult
                    {
                        Email      = (string) dynRes.email,
                        PictureUrl = (string) dynRes.picture,
                        Name       = (string) dynRes.name
                    };
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                connectionError = true;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with null");
            return null;
        }

        /// <summary>
        /// Checks stored tokens through GetUserInfo (refreshing the access token when it has
        /// expired, and handing the refreshed pair back): the account, or null when the tokens are
        /// refused or, with connectionError, the service could not be reached.
        /// </summary>
        public static Task<UserInfoResult> CheckValidity(ref string accessToken, ref string refreshToken,
            string clientId, string clientSecret, out bool connectionError)
        {
            // C# forbids ref and out parameters on async methods, so the work runs synchronously
            // and Task.FromResult wraps an already finished result.
            using (GoogleClient client = new GoogleClient())
            {
                return Task.FromResult(client.GetUserInfo(clientId, clientSecret, ref refreshToken, ref accessToken, out connectionError));
            }
        }

        /// <summary>
        /// Runs an authorization-code sign-in with a local HttpListener catching the browser's
        /// redirect, then exchanges the code with data.code_verifier. If scopes beyond openid,
        /// profile and email are requested, a nested call first runs the basic-scope flow and sends
        /// the browser on to data.url instead of redirectUrl. This call then skips opening the
        /// browser and waits for the second callback. Only the second exchange's tokens are
        /// returned. The nested result decides only whether to continue.
        /// </summary>
        public static async Task<RefreshTokenResult> AuthenticateInBrowser(string clientId, string clientSecret,
            string redirectUrl, AuthInBrowserData data, CancellationToken? cancelToken = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool dryRun = true;
            string[] extraScopes = data.scopes.Except(new[] {
                "openid",
                "https://www.googleapis.com/auth/userinfo.profile",
                "https://www.googleapis.com/auth/userinfo.email"
            }).ToArray();
            if (extraScopes.Length > 0)
            {
                AuthInBrowserGoogleData dryData = new AuthInBrowserGoogleData(clientId, data.scopes.Except(extraScopes).ToArray());
                var somewhatRes = await AuthenticateInBrowser(clientId, clientSecret, data.url, dryData, cancelToken);
                if (somewhatRes == null)
                    return null;
                // This overwrites the caller's data.scopes with only the extra scopes.
                data.scopes = extraScopes;
                dryRun = false;
            }

            HttpListener httpListener = new HttpListener();
            // HttpListener requires each prefix to end with "/", so data.redirectURI must have
            // that form.
            httpListener.Prefixes.Add(data.redirectURI);
            httpListener.Start();

            // Only the outermost pass, or a single pass, opens the browser. A failure to open it
            // is logged, and the listener still waits for a callback.
            if (dryRun && !BBUtils.NavigateWeb(data.url))
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed opening web browser, but we proceed");
            }

            HttpListenerContext context = null;
            // With a token, Wait throws OperationCanceledException on cancellation, and the
            // listener is shut down before null is returned. Without a token the wait has no
            // limit.
            if (cancelToken != null)
            {
                try
                {
                    Task<HttpListenerContext> task = httpListener.GetContextAsync();
                    task.Wait(cancelToken.Value);
                    context = task.Result;
                }
                catch (OperationCanceledException e)
                {
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, cancelled, error: {0}", e.Message);
                    httpListener.Stop();
                    httpListener.Close();
                    return null;
                }
            }
            else context = await httpListener.GetContextAsync();

            var response = context.Response;
            // The browser that delivered the code is sent on to redirectUrl, which in the nested
            // pass is the next consent page.
            response.Redirect(redirectUrl);

            string responseString = string.Format("<html><head></head><body></body></html>");
            byte[] buffer = Encoding.UTF8.GetBytes(responseString);
            response.ContentLength64 = buffer.Length;
            var responseOutput = response.OutputStream;
            // The write finishes in the background while the query string below is read from the
            // request already received; the continuation closes the stream and the listener
            // afterwards.
            responseOutput.WriteAsync(buffer, 0, buffer.Length).ContinueWith((task) =>
            {
                // Closing the stream straight away can make the browser get 404,
                // so delay server shutdown for a bit
                Thread.Sleep(500);

                responseOutput.Close();
                httpListener.Stop();
                httpListener.Close();
            });

            // Google has returned an authorization code.
            // Use that code to request an access token.
            // Correlate the request and this response by
            // checking that the state parameter matches.
            string error = context.Request.QueryString.Get("error");
            // Google reports a refused consent with an error parameter such as access_denied
            // instead of a code.
            if (error != null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, authorization error: {0}", error);
                return null;
            }
            if (context.Request.QueryString.Get("code") == null || context.Request.QueryString.Get("state") == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, malformed authorization response: {0}", context.Request.QueryString);
                return null;
            }

            // Extract the returned authorization code from the URL
            string authCode = context.Request.QueryString.Get("code");


            // state should be the same as state we sent
            string input_state = context.Request.QueryString.Get("state");
            // The returned state must equal the one in data; a mismatch means the callback does
            // not belong to this request and it is rejected.
            if (input_state != data.state)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, received request with invalid state: {0}", input_state);
                return null;
            }

            RefreshTokenResult res = null;

            try
            {
                using (GoogleClient client = new GoogleClient())
                {
                    // The token exchange must repeat the redirect URI used in the authorization
                    // request and supply the PKCE verifier matching the challenge sent earlier.
                    res = await client.ExchangeAuthCodeAsync(OAuth2Endpoint + "token",
                        clientId, clientSecret, data.code_verifier, data.redirectURI, authCode);
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }

            // Exceptions during the exchange are logged and leave res null, so null covers every
            // failure path of this method.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res != null);
            return res;
        }
    }
}
