/*
 * Uploads a local video file to the signed-in user's app folder through a Microsoft Graph
 * resumable upload session, then turns the stored item into a web URL or a view link, and also
 * handles OAuth2 token refresh, the user's profile and photo, and browser sign-in. A caller first
 * calls InitVideoUpload to get a session holding the upload URL and the first byte range. It then
 * passes each returned session back into VideoUpload, which sends one chunk and works out the next
 * range from the reply, until both offsets equal the file length. FinishVideoUpload then uses the
 * item id from the last chunk. The inherited httpClient's Authorization header is shared by every
 * call on an instance: SetAccessToken fills it, and VideoUpload and CancelVideoUpload clear it
 * before talking to the upload URL.
 */
using BBLogLibraryCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PrideVex.Social
{
    /// <summary>
    /// Relies on the base class for httpClient, the request helpers (GetAsync, Post, PutAsync,
    /// DeleteAsync, RefreshToken, ExchangeAuthCodeAsync) and RaiseAuthUpdateEvent, which supplies a
    /// fresh access token on demand.
    /// </summary>
    public class MicrosoftClient : SocialClient
    {
        /// <summary>
        /// Outcome of AuthenticateInBrowser. Cancelled comes only from cancelling the wait for the
        /// browser redirect. Unknown covers a reported authorization error, a reply without a code,
        /// and a failed code exchange.
        /// </summary>
        public enum ErrorCode
        {
            Unknown = -1,
            Success = 0,
            Cancelled = 1
        }

        /// <summary>
        /// Token is assigned only at the end of AuthenticateInBrowser and is null unless Result is
        /// Success.
        /// </summary>
        public class AuthResult
        {
            public ErrorCode Result { get; set; }
            public RefreshTokenResult Token { get; set; }

            public AuthResult(ErrorCode errorCode)
            {
                Result = errorCode;
            }
        }

        /// <summary>
        /// Serialized as the item part of the createUploadSession body, giving the target name and
        /// what Graph does on a name clash.
        /// </summary>
        [Serializable]
        private class UploadItem
        {
            /// <summary>
            /// The JsonProperty gives the annotation key that Graph reads; the C# property name
            /// itself never appears in the JSON.
            /// </summary>
            [JsonProperty("@microsoft.graph.conflictBehavior")]
            public string conflictBehavior { get; set; }
            public string name { get; set; }
        }

        [Serializable]
        private class UploadRequest
        {
            public UploadItem item { get; set; }
        }

        /// <summary>
        /// 320 * 1024 * 4 = 1,310,720 bytes per PUT. For a 3,000,000-byte file the ranges are
        /// 0–1,310,719, 1,310,720–2,621,439 and 2,621,440–2,999,999.
        /// </summary>
        private const int ChunkSize = 320 * 1024 * 4;
        /// <summary>
        /// Joined to OAuth2APIAddress plus "token" to form the token endpoint; the trailing slashes
        /// make plain concatenation yield valid URLs.
        /// </summary>
        private const string OAuth2Endpoint = "common/oauth2/v2.0/";
        private const string OAuth2APIAddress = "https://login.microsoftonline.com/";
        private const string GraphAPIAddress = "https://graph.microsoft.com/v1.0/";

        public MicrosoftClient() : base()
        {

        }

        /// <summary>
        /// clientId and userId are ignored. Replacing the Bearer header on the shared httpClient
        /// changes every later request made on this instance.
        /// </summary>
        public override void SetAccessToken(string clientId, string userId, string accessToken)
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        /// <summary>
        /// Makes at most two attempts. The first uses the current token; after any failure it asks
        /// RaiseAuthUpdateEvent for a new token and tries once more. It returns null when no new
        /// token comes or the second attempt fails. A 404 on the app folder returns a session
        /// flagged NoAppFolder at once, with no retry.
        /// </summary>
        public override VideoUploadSession InitVideoUpload(string filePath, string title,
            string description, VideoPrivacy privacy)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // True only during the first pass, so the token refresh and second attempt happen at
            // most once.
            bool repeat = true;
            while(true)
            {
                try
                {
                    var file = new System.IO.FileInfo(filePath);
                    if (file == null)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, file not found");
                        return null;
                    }

                    UploadRequest ur = new UploadRequest();
                    ur.item = new UploadItem();
                    // With "rename", an existing file of the same name leads Graph to store this
                    // upload under a new name instead of failing.
                    ur.item.conflictBehavior = "rename";
                    // The title doubles as the file name, both in the JSON body and, escaped, in
                    // the request path below.
                    ur.item.name = title;

                    // Probes the app folder before creating a session, so a missing folder can be
                    // reported as NoAppFolder rather than a generic failure.
                    var res = GetAsync(GraphAPIAddress + "me/drive/special/approot").Result;
                    if (res.StatusCode == HttpStatusCode.NotFound)
                    {
                        VideoUploadSession initResult = new VideoUploadSession();
                        initResult.Error = VideoSessionError.NoAppFolder;
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, failed getting app folder");
                        return initResult;
                    }

                    if (res != null && res.IsSuccessStatusCode)
                    {
                        // Graph path addressing: approot:/{name}:/createUploadSession. A title
                        // such as "My clip.mp4" is escaped to "My%20clip.mp4" so spaces or slashes
                        // cannot break the path.
                        var initUploadURL = GraphAPIAddress + "me/drive/special/approot:/" +
                            Uri.EscapeDataString(title) + ":/createUploadSession";
                        res = Post(initUploadURL, ur);
                        if (res != null && res.IsSuccessStatusCode)
                        {
                            // uploadUrl from the reply becomes SessionData, the address that
                            // VideoUpload PUTs chunks to and CancelVideoUpload DELETEs.
                            dynamic uploadSession = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(res.Content.ReadAsStringAsync().Result);
                            VideoUploadSession initResult = new VideoUploadSession();
                            initResult.SessionData = (string)uploadSession.uploadUrl;
                            // need not have a value unless final response is received
                            initResult.VideoId = "dummy";
                            initResult.StartOffset = 0;
                            // EndOffset is exclusive. A 500,000-byte file gets EndOffset 500,000,
                            // so one PUT carries the whole file.
                            initResult.EndOffset = Math.Min(ChunkSize, file.Length);
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
                            return initResult;
                        }
                        else
                        {
                            string response = res == null ? "res = null" : res.Content.ReadAsStringAsync().Result;
                            BBLog.Error(MethodBase.GetCurrentMethod(), "createUploadSession request returned " + response);
                        }
                    }
                    else
                    {
                        string response = res == null ? "res = null" : res.Content.ReadAsStringAsync().Result;
                        BBLog.Error(MethodBase.GetCurrentMethod(), "get special folder request returned " + response);
                    }
                }
                catch(Exception exc)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
                }

                // After the first failure repeat is still true, so control goes on to the token
                // refresh; after the second failure it breaks out and returns null.
                if (!repeat)
                    break;

                BBLog.Warning(MethodBase.GetCurrentMethod(), "Failed init upload");
                repeat = false;

                string at;
                // False means no new token could be obtained, so retrying would only repeat the
                // same failure.
                if (!RaiseAuthUpdateEvent(out at))
                    break;

                SetAccessToken(null, null, at);
            }

            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed");
            return null;
        }

        /// <summary>
        /// Sends the byte range [StartOffset, EndOffset) and returns a clone with the next range, a
        /// finished clone, or null on error. The clone leaves the caller's session unchanged.
        /// Cancellation returns the clone with its offsets untouched, so the same range can be sent
        /// again. connectionError is set only when the PUT or status GET itself throws.
        /// </summary>
        public override VideoUploadSession VideoUpload(VideoUploadSession session,
            string filePath, out bool connectionError, CancellationToken? cancelToken = null)
        {
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");
            // The chunk goes to the pre-issued upload URL without the bearer token. The header
            // stays cleared for this instance until SetAccessToken runs again.
            httpClient.DefaultRequestHeaders.Authorization = null;

            session = (VideoUploadSession)session.Clone();
            connectionError = false;
            // A finished session has StartOffset == EndOffset == file length, so passing it in
            // again returns at once without touching the file or network.
            if (session.StartOffset >= session.EndOffset)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit no more upload chunks");
                return session;
            }

            try
            {
                var file = new System.IO.FileInfo(filePath);
                if (file == null)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, file not found");
                    return null;
                }

                using(System.IO.FileStream fs = new System.IO.FileStream(filePath,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    // The range length is at most ChunkSize when the offsets were computed by this
                    // class, which keeps the cast to int and the single buffer small.
                    long chunk = session.EndOffset - session.StartOffset;
                    fs.Position = session.StartOffset;
                    byte[] chunkData = new byte[chunk];
                    var rr = fs.Read(chunkData, 0, (int)chunk);
                    using (var byteContent = new ByteArrayContent(chunkData))
                    {
                        byteContent.Headers.ContentType = new MediaTypeHeaderValue("video/*");
                        // Content-Range takes an inclusive last byte, hence EndOffset - 1. The
                        // first chunk of a 3,000,000-byte file is sent as bytes 0-1310719/3000000.
                        byteContent.Headers.ContentRange = new ContentRangeHeaderValue(
                            session.StartOffset, session.EndOffset - 1, file.Length);
                        HttpResponseMessage res = null;
                        bool statusQuery = false;
                        try
                        {
                            if (cancelToken == null)
                                res = PutAsync(session.SessionData, byteContent).Result;
                            else
                                res = PutAsync(session.SessionData, byteContent, null, cancelToken).Result;
                        }
                        catch (Exception exc)
                        {
                            // .Result wraps failures in an AggregateException, so the real cause
                            // is the inner exception. A TaskCanceledException, which HttpClient
                            // also uses for timeouts, returns the unchanged clone with
                            // connectionError false.
                            if (exc.InnerException is TaskCanceledException)
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "PutAsync cancelled");
                                return session;
                            }

                            BBLog.Error(MethodBase.GetCurrentMethod(), "PutAsync exception");
                            BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
                            connectionError = true;
                            return null;
                        }

                        if (res != null)
                        {
                            try
                            {
                                // 416 means the server's record of received bytes disagrees with
                                // the range just sent. A GET on the upload URL returns the session
                                // status with nextExpectedRanges, and the 2xx branch below parses
                                // it to realign.
                                if (res.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                                {
                                    // Disposed here because res is then reassigned, and the
                                    // finally block below disposes only the last response.
                                    res.Dispose();
                                    // Marks that res now holds a status reply, so its 200 is not
                                    // mistaken for the upload-complete reply.
                                    statusQuery = true;

                                    try
                                    {
                                        if (cancelToken == null)
                                            res = GetAsync(session.SessionData).Result;
                                        else
                                            res = GetAsync(session.SessionData, null, cancelToken).Result;
                                    }
                                    catch (Exception exc)
                                    {
                                        // Cancellation and other failures of the status GET are
                                        // handled the same way as for the PUT above.
                                        if (exc.InnerException is TaskCanceledException)
                                        {
                                            BBLog.Error(MethodBase.GetCurrentMethod(), "GetAsync cancelled");
                                            return session;
                                        }

                                        BBLog.Error(MethodBase.GetCurrentMethod(), "GetAsync exception");
                                        BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
                                        connectionError = true;
                                        return null;
                                    }
                                }

                                // 200 or 201 to a chunk PUT means the whole file is stored. Both
                                // offsets are set to the file length, so the next call returns at
                                // once as finished, and VideoId then holds the real item id.
                                if (!statusQuery && (res.StatusCode == HttpStatusCode.OK || res.StatusCode == HttpStatusCode.Created))
                                {
                                    dynamic fileInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(
                                        res.Content.ReadAsStringAsync().Result);
                                    session.StartOffset = session.EndOffset = file.Length;
                                    session.VideoId = fileInfo.id;
                                    BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
                                    return session;
                                }
                                else if (res.IsSuccessStatusCode)
                                {
                                    // A 202 to a chunk PUT, or the status GET after a 416, carries
                                    // nextExpectedRanges listing the bytes still missing.
                                    dynamic info = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(
                                        res.Content.ReadAsStringAsync().Result);
                                    IEnumerable<dynamic> nextExpectedRanges = info.nextExpectedRanges;
                                    // Without any expected range the next offset cannot be known,
                                    // so the session is dropped with null.
                                    if (nextExpectedRanges == null || nextExpectedRanges.Count() == 0)
                                    {
                                        BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, no nextExpectedRanges");
                                        return null;
                                    }

                                    // currently only first string in nextExpectedRanges is processed
                                    long nextOffset = -1;
                                    long lastOffsetInclusive = -1;
                                    try
                                    {
                                        // Takes "from-to" with an optional "to". "1310720-" gives
                                        // nextOffset 1,310,720 and leaves lastOffsetInclusive at
                                        // -1; "26-48" gives 26 and 48. A string in any other shape
                                        // yields no match and leaves nextOffset at -1.
                                        var regex = new Regex(@"^\s*(?<from>[^=\s]+)\s*-\s*(?<to>[^=\s]+)?\s*$", RegexOptions.Compiled);
                                        foreach (var match in regex.Matches((string)nextExpectedRanges.First()))
                                        {
                                            nextOffset = long.Parse(((Match)match).Groups["from"].Value);
                                            if (!string.IsNullOrEmpty(((Match)match).Groups["to"].Value))
                                                lastOffsetInclusive = long.Parse(((Match)match).Groups["to"].Value);
                                        }
                                    }
                                    catch (Exception exc)
                                    {
                                        BBLog.Error(MethodBase.GetCurrentMethod(),
                                                    String.Format("Failed parsing nextExpectedRanges: {0}",
                                                       nextExpectedRanges.First()));
                                        BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
                                        return null;
                                    }

                                    // The next range starts where the server asks, runs at most
                                    // ChunkSize bytes, and ends no later than the file end or the
                                    // requested "to" + 1. With a 3,000,000-byte file, "1310720-"
                                    // gives EndOffset min(2,621,440, 3,000,000) = 2,621,440, while
                                    // "26-48" gives min(1,310,746, 3,000,000, 49) = 49.
                                    if (nextOffset >= 0)
                                    {
                                        session.StartOffset = nextOffset;
                                        session.EndOffset = Math.Min(session.StartOffset + ChunkSize,
                                                                     file.Length);
                                        if (lastOffsetInclusive >= 0)
                                            session.EndOffset = Math.Min(session.EndOffset,
                                                                         lastOffsetInclusive + 1);
                                        BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
                                        return session;
                                    }
                                    else
                                    {
                                        BBLog.Error(MethodBase.GetCurrentMethod(),
                                                    String.Format("Failed parsing Range header: {0}",
                                                       nextExpectedRanges.First()));
                                        return null;
                                    }
                                }
                                else
                                {
                                    // Any other status, such as an auth error or an expired
                                    // session, is logged and leads to the null return with
                                    // connectionError left false.
                                    var error = res.Content.ReadAsStringAsync().Result;
                                    BBLog.Error(MethodBase.GetCurrentMethod(), "Request returned " + error);
                                }
                            }
                            finally
                            {
                                // Runs on every exit from the block above, including the early
                                // returns, disposing whichever response res holds at that point.
                                res.Dispose();
                            }
                        }
                        else
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "PutAsync returned null");
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
            }

            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed");
            return null;
        }

        /// <summary>
        /// Turns the uploaded item into a URL and stores it in session.VideoId, changing the
        /// caller's object, because the session is not cloned here. Public videos get a view link
        /// from createLink; other videos get the item's webUrl. Retries once after a token refresh,
        /// as InitVideoUpload does. Returns true only when a URL was read.
        /// </summary>
        public override bool FinishVideoUpload(VideoUploadSession session, string title,
            string description, VideoPrivacy privacy, out bool connectionError)
        {
            connectionError = false;
            bool success = false;
            bool repeat = true;
            while (true)
            {
                // Built from VideoId, the item id set by the final VideoUpload step. A retry
                // rebuilds it from the same id, since VideoId changes only on success.
                string itemUrl = GraphAPIAddress + "me/drive/items/" + session.VideoId;
                if (privacy == VideoPrivacy.Public)
                {
                    try
                    {
                        // Serializes to {"type":"view"}, asking for a read-only sharing link.
                        var data = new { type = "view" };
                        dynamic dres = Post<dynamic>(itemUrl + "/createLink", data);
                        if (dres != null)
                        {
                            session.VideoId = dres.link.webUrl;
                            success = true;
                        }
                    }
                    catch (Exception exc)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Post<dynamic> exception");
                        BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
                        connectionError = true;
                    }
                }
                else
                {
                    try
                    {
                        dynamic dres = Get<dynamic>(itemUrl);
                        if (dres != null)
                        {
                            session.VideoId = dres.webUrl;
                            success = true;
                        }
                    }
                    catch (Exception exc)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Get<dynamic> exception");
                        BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
                        connectionError = true;
                    }
                }

                // Stops after a success, or after the second attempt whatever its result.
                if (success || !repeat)
                    break;
                
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Failed getting file info");
                repeat = false;

                string at;
                if (!RaiseAuthUpdateEvent(out at))
                    break;

                BBLog.Info(MethodBase.GetCurrentMethod(), "Got new access token, retry");
                SetAccessToken(null, null, at);
            }

            return success;
        }

        /// <summary>
        /// Deletes the upload session at its upload URL, sending it without the bearer header, as
        /// VideoUpload does. Returns whatever DeleteAsync reports, or false when it throws.
        /// </summary>
        public override bool CancelVideoUpload(VideoUploadSession session)
        {
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");
            httpClient.DefaultRequestHeaders.Authorization = null;

            bool success = false;
            try
            {
                success = DeleteAsync(session.SessionData).Result;
            }
            catch (Exception exc)
            {
                if (exc.InnerException is TaskCanceledException)
                    BBLog.Error(MethodBase.GetCurrentMethod(), "GetAsync cancelled");
                else
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "GetAsync exception");
                    BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
                }
            }

            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit with {0}", success);
            return success;
        }

        /// <summary>
        /// When a refresh token is given, first recurses with a null refresh token. That inner call
        /// skips both the recursion and the refresh and just tests the stored access token against
        /// /me, so recursion is one level deep. If that fails, it refreshes at the token endpoint,
        /// updates the ref arguments, and tests /me again. Returns null only when the refresh fails
        /// with a connection error.
        /// </summary>
        public override GetAccessTokenStateResult GetAccessTokenState(string clientId,
            string clientSecret, ref string refreshToken, ref string accessToken, out bool connectionError)
        {
            connectionError = false;

            if (!String.IsNullOrEmpty(refreshToken))
            {
                //Try first with the access token to avoid development mode issue with token
                //changes. Stored access token may work even if refresh token is changed by
                //Microsoft server
                string tmp = null;
                // The inner attempt's connectionError is overwritten later by RefreshToken's out
                // value when the stored access token does not work.
                var accessAttempt = GetAccessTokenState(clientId, clientSecret, 
                    ref tmp, ref accessToken, out connectionError);
                if (accessAttempt.Result)
                    return accessAttempt;
            }

            GetAccessTokenStateResult res = new GetAccessTokenStateResult();
            res.Result = false;

            try
            {
                if (!String.IsNullOrEmpty(refreshToken))
                {
                    RefreshTokenResult tr = RefreshToken(OAuth2APIAddress + OAuth2Endpoint + "token",
                        clientId, clientSecret, refreshToken, out connectionError);
                    // A null result without a connection error falls through, and /me is still
                    // tried with the old access token.
                    if (tr != null)
                    {
                        // The ref refresh token is replaced only when the server issues a new one;
                        // otherwise the caller keeps the old one.
                        if (!String.IsNullOrEmpty(tr.RefreshToken))
                            refreshToken = tr.RefreshToken;
                        accessToken = tr.AccessToken;
                    }
                    else if (connectionError)
                        return null;
                }

                SetAccessToken(null, null, accessToken);
                dynamic user = GetAsync<dynamic>(GraphAPIAddress + "me").Result;
                if (user != null)
                {
                    res.Result = true;
                    // The /me id becomes UserId; Result stays false when /me yields nothing or any
                    // step throws.
                    res.UserId = user.id;
                }
            }
            catch (Exception exc)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
                connectionError = true;
            }

            return res;
        }

        /// <summary>
        /// Follows the same token strategy as GetAccessTokenState, but success is a non-null
        /// result. Any exception in the try block, including one from the photo download, discards
        /// the partly built result, returns null and sets connectionError.
        /// </summary>
        public UserInfoResult GetUserInfo(string clientId, string clientSecret, ref string refreshToken,
            ref string accessToken, out bool connectionError)
        {
            connectionError = false;

            if (!String.IsNullOrEmpty(refreshToken))
            {
                //Try first with the access token to avoid development mode issue with token
                //changes. Stored access token may work even if refresh token is changed by
                //Microsoft server
                string tmp = null;
                var accessAttempt = GetUserInfo(clientId, clientSecret, 
                    ref tmp, ref accessToken, out connectionError);
                if (accessAttempt != null)
                    return accessAttempt;
            }

            try
            {
                if (!String.IsNullOrEmpty(refreshToken))
                {
                    RefreshTokenResult tr = RefreshToken(OAuth2APIAddress + OAuth2Endpoint + "token",
                        clientId, clientSecret, refreshToken, out connectionError);
                    if (tr != null)
                    {
                        if (!String.IsNullOrEmpty(tr.RefreshToken))
                            refreshToken = tr.RefreshToken;
                        accessToken = tr.AccessToken;
                    }
                    else if (connectionError)
                        return null;
                }

                UserInfoResult res = null;
                SetAccessToken(null, null, accessToken);
                dynamic user = GetAsync<dynamic>(GraphAPIAddress + "me").Result;
                if (user != null)
                {
                    res = new UserInfoResult();
                    // Prefers mail and falls back to userPrincipalName when the account has no
                    // mail value.
                    res.Email = user.mail != null ? user.mail : user.userPrincipalName;
                    res.Name = user.displayName;
                }

                if (res != null)
                {
                    // The photo metadata call serves as a presence check; only when it yields
                    // something are the raw bytes fetched from $value and wrapped in a
                    // MemoryStream.
                    dynamic hasPicture = GetAsync<dynamic>(GraphAPIAddress + "me/photo").Result;
                    if (hasPicture != null)
                    {
                        var mediaContentType = hasPicture["@odata.mediaContentType"];
                        byte[] picture = GetAsByteArrayAsync(GraphAPIAddress + "me/photo/$value").Result;
                        res.PictureStream = new System.IO.MemoryStream(picture);
                    }
                }

                return res;
            }
            catch(Exception exc)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
                connectionError = true;
            }

            return null;
        }

        /// <summary>
        /// Starts an HttpListener on data.redirectURI, opens the browser at data.url, and waits for
        /// one request at that address. It sends the browser on to redirectUrl, reads the error or
        /// code query parameter, and exchanges the code for tokens with a temporary
        /// MicrosoftClient. The same redirectURI is passed to the exchange, so it must match the
        /// one the sign-in started with.
        /// </summary>
        public static async Task<AuthResult> AuthenticateInBrowser(string clientId,
            string clientSecret, string redirectUrl, AuthInBrowserData data, CancellationToken? cancelToken = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            HttpListener httpListener = new HttpListener();
            httpListener.Prefixes.Add(data.redirectURI);
            httpListener.Start();

            // A browser launch failure is only logged; the listener keeps waiting for the redirect
            // anyway.
            if(!BBUtils.NavigateWeb(data.url))
                BBLog.Error(MethodBase.GetCurrentMethod(),
                    "Failed opening web browser, but we proceed");

            HttpListenerContext context = null;
            // Without a token the wait has no limit and ends only when a request reaches the
            // listener.
            if(cancelToken == null)
                context = await httpListener.GetContextAsync();
            else
            {
                try
                {
                    var t = httpListener.GetContextAsync();
                    // Waiting with the token lets the sign-in be cancelled. The listener is
                    // stopped and closed on this path.
                    t.Wait(cancelToken.Value);
                    context = t.Result;
                }
                catch(OperationCanceledException exc)
                {
                    httpListener.Stop();
                    httpListener.Close();
                    BBLog.Warning(MethodBase.GetCurrentMethod(),
                        "Exit, cancelled, error: {0}", exc.Message);
                    return new AuthResult(ErrorCode.Cancelled);
                }
            }

            // The browser gets a redirect to redirectUrl with an empty HTML body; ContentLength64
            // is set before the body is written.
            HttpListenerResponse response = context.Response;
            response.Redirect(redirectUrl);

            var html = String.Format("<html><head></head><body></body></html>");
            var buffer = System.Text.Encoding.UTF8.GetBytes(html);
            response.ContentLength64 = buffer.Length;
            System.IO.Stream responseOutput = response.OutputStream;
            // Not awaited: the write, the pause and the listener shutdown run in the background
            // while the query string below is read, so this method can return before the listener
            // is closed.
            responseOutput.WriteAsync(buffer, 0, buffer.Length).ContinueWith((task) =>
            {
                //Microsoft needs small delay for the browser to close properly
                Thread.Sleep(500);
                responseOutput.Close();
                httpListener.Stop();
                httpListener.Close();
            });

            // The authorization server reports failure through the error and error_description
            // parameters, which map to Unknown.
            var error = context.Request.QueryString.Get("error");
            if (error != null)
            {
                var description = context.Request.QueryString.Get("error_description");
                BBLog.Error(MethodBase.GetCurrentMethod(), 
                    "Exit, authorization error: {0}, description: {1}", error, description);
                return new AuthResult(ErrorCode.Unknown);
            }

            // A reply carrying neither error nor code is treated as malformed and also maps to
            // Unknown.
            if (context.Request.QueryString.Get("code") == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(),
                    "Exit, malformed authorization response: {0}",
                    context.Request.QueryString);
                return new AuthResult(ErrorCode.Unknown);
            }

            var authCode = context.Request.QueryString.Get("code");

            RefreshTokenResult token = null;
            try
            {
                using (MicrosoftClient client = new MicrosoftClient())
                {
                    // An exception here is only logged, leaving token null, so the result becomes
                    // Unknown.
                    token = await client.ExchangeAuthCodeAsync(
                        OAuth2APIAddress + OAuth2Endpoint + "token",
                        clientId, clientSecret, null, data.redirectURI,
                        authCode);
                }
            }
            catch (Exception exc)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
            }

            // Success depends only on whether the exchange produced a token.
            AuthResult ret = new AuthResult(token != null ? ErrorCode.Success : ErrorCode.Unknown);
            ret.Token = token;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result {0}", ret.Result);
            return ret;
        }
    }
}
