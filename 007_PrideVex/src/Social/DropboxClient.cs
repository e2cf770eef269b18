/*
 * Uploads a local video file to Dropbox in fixed-size chunks through an upload session, then
 * creates a shared link whose URL becomes the video id. It also validates and refreshes OAuth
 * tokens, reads the current account's profile and exchanges a browser authorization code for
 * tokens. Uploads must go in order: InitVideoUpload opens the session, VideoUpload is called
 * repeatedly with the returned session until StartOffset reaches EndOffset, and FinishVideoUpload
 * commits and shares the file. All requests share the inherited httpClient, whose Authorization
 * header SetAccessToken replaces. Each network step retries at most once, after
 * RaiseAuthUpdateEvent supplies a new token.
 */
using BBLogLibraryCore;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace PrideVex.Social
{
    /// <summary>
    /// Relative endpoints such as "2/check/user" resolve against the API base address set in the
    /// constructor. The absolute upload-session URLs bypass that base address and go to the content
    /// host.
    /// </summary>
    public class DropboxClient : SocialClient
    {
        /// <summary>
        /// Bytes sent per append request, 1,048,576. Because a chunk never exceeds this, the (int)
        /// cast of a chunk length in VideoUpload cannot overflow.
        /// </summary>
        const int ChunkSize = 1024 * 1024;

        /// <summary>
        /// The suffixes "start", "append_v2" and "finish" are appended to this prefix to form the
        /// three steps of a Dropbox upload session.
        /// </summary>
        const string UploadVideoEndpoint = "https://content.dropboxapi.com/2/files/upload_session/";

        const string OAuth2Endpoint = "oauth2/";

        /// <summary>
        /// Only relative request paths use this base address. Absolute URIs passed to the client
        /// ignore it.
        /// </summary>
        public DropboxClient()
        {
            httpClient.BaseAddress = new Uri("https://api.dropboxapi.com/");
        }

        /// <summary>
        /// Only accessToken is read. The header sits on the shared httpClient, so the new token
        /// also applies to every later request from this instance. That is why the retry paths call
        /// this before looping again.
        /// </summary>
        public override void SetAccessToken(string clietnId, string userId, string accessToken)
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        /// <summary>
        /// Live streaming is not offered for Dropbox and always throws.
        /// </summary>
        public override VideoStreamResult GetStreamingParams(out VideoStreamParams streamParams)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Opens an upload session and plans the first chunk. The session_id from the response goes
        /// into SessionData, and EndOffset is capped at the file length. For example, a
        /// 2,621,440-byte file gets StartOffset 0 and EndOffset 1,048,576. A 0-byte file gets
        /// EndOffset 0, so VideoUpload has nothing to send. Returns null if the file is missing or
        /// both attempts fail.
        /// </summary>
        public override VideoUploadSession InitVideoUpload(string filePath, string title, string description, VideoPrivacy privacy)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Allows one extra pass, taken only when RaiseAuthUpdateEvent yields a new token. A
            // second failure falls through to break.
            bool tryAgain = true;
            while (true)
            {
                try
                {
                    // A missing file returns from inside the loop, so no token refresh or retry is
                    // attempted.
                    var file = new System.IO.FileInfo(filePath);
                    if (!file.Exists)
                    {
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, file not found");
                        return null;
                    }

                    // The start call carries an empty octet-stream body. The data itself is sent
                    // only by VideoUpload.
                    using (var content = new ByteArrayContent(new byte[0]))
                    {
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                        var res = Post(UploadVideoEndpoint + "start", content);
                        if (res != null && res.IsSuccessStatusCode)
                        {
                            var resContent = JsonConvert.DeserializeObject<dynamic>(res.Content.ReadAsStringAsync().Result);
                            // VideoId is given a fixed string here. FinishVideoUpload commits to
                            // "/" plus this value, then replaces it with the shared link URL.
                            var upload = new VideoUploadSession
                            {
                                SessionData = (string)resContent.session_id,
                                VideoId = "dummy",
                                StartOffset = 0,
                                EndOffset = Math.Min(ChunkSize, file.Length)
                            };
                            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
                            return upload;
                        }
                        // The error body is read only to log it; res may be null when Post itself
                        // failed.
                        var bv = res == null ? "res = null" : res.Content.ReadAsStringAsync().Result;
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Request returned " + bv);
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                }

                if (tryAgain == true)
                {
                    BBLog.Warning(MethodInfo.GetCurrentMethod(), "Failed init upload");
                    tryAgain = false;

                    string newAccessToken;
                    if (RaiseAuthUpdateEvent(out newAccessToken))
                    {
                        SetAccessToken(null, null, newAccessToken);
                        continue;
                    }
                }
                break;
            }

            BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed");
            return null;
        }

        /// <summary>
        /// Sends the byte range [StartOffset, EndOffset) and returns a new session advanced by one
        /// chunk. Returns the unchanged session on cancellation, and null on failure;
        /// connectionError is set only when PostAsync throws for a reason other than cancellation.
        /// </summary>
        public override VideoUploadSession VideoUpload(VideoUploadSession session, string filePath, out bool connectionError, CancellationToken? cancelToken)
        {
            BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Enter");
            // Works on a clone, so the caller's session keeps its old offsets. A failed or
            // cancelled call can then be resumed from the same range.
            session = (VideoUploadSession)session.Clone();
            connectionError = false;

            // Completion test. After the last chunk StartOffset equals the file length and so does
            // EndOffset, so the caller stops looping and calls FinishVideoUpload.
            if (session.StartOffset >= session.EndOffset)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit no more upload chunks");
                return session;
            }

            bool tryAgain = true;
            while (true)
            {
                try
                {
                    var file = new System.IO.FileInfo(filePath);
                    if (!file.Exists)
                    {
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, file not found");
                        return null;
                    }

                    // FileShare.Read lets other readers keep the file open while it is uploaded.
                    using (var fStream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        var bytes = (int)(session.EndOffset - session.StartOffset);
                        fStream.Position = session.StartOffset;
                        var buffer = new byte[bytes];
                        fStream.Read(buffer, 0, bytes);

                        using (var content = new ByteArrayContent(buffer))
                        {
                            // The cursor pairs the session id with StartOffset. Dropbox expects
                            // this offset to equal the number of bytes already appended, which is
                            // why chunks must go in order.
                            var dropboxApiArg = new DropboxApiArg<UploadSessionCursor<string, long>>(new UploadSessionCursor<string, long>(session.SessionData, session.StartOffset));
                            content.Headers.Add("Dropbox-API-Arg", JsonConvert.SerializeObject(dropboxApiArg));
                            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                            HttpResponseMessage res = null;
                            try
                            {
                                // With a token the request can be aborted. .Result then throws an
                                // AggregateException whose inner exception is
                                // TaskCanceledException, which the catch below tests for.
                                if (cancelToken != null)
                                {
                                    res = httpClient.PostAsync(UploadVideoEndpoint + "append_v2", content, cancelToken.Value).Result;
                                }
                                else
                                {
                                    res = httpClient.PostAsync(UploadVideoEndpoint + "append_v2", content).Result;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Cancellation returns the cloned session with its offsets
                                // untouched and connectionError false. The same chunk can
                                // therefore be sent again later.
                                if (ex.InnerException is TaskCanceledException)
                                {
                                    BBLog.Error(MethodInfo.GetCurrentMethod(), "PutAsync cancelled");
                                    return session;
                                }
                                BBLog.Error(MethodInfo.GetCurrentMethod(), "PutAsync exception");
                                BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                                connectionError = true;
                                return null;
                            }

                            if (res != null)
                            {
                                try
                                {
                                    if (res.IsSuccessStatusCode)
                                    {
                                        // Worked example for a 2,621,440-byte file: 0–1,048,576
                                        // becomes 1,048,576–2,097,152, then 2,097,152–2,621,440.
                                        // The next step is 2,621,440–2,621,440, which ends the
                                        // upload at the check above.
                                        session.StartOffset = session.EndOffset;
                                        session.EndOffset = Math.Min(session.StartOffset + ChunkSize, file.Length);

                                        BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Exit");
                                        return session;
                                    }
                                    var ds = res.Content.ReadAsStringAsync().Result;
                                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Request returned " + ds);
                                }
                                finally
                                {
                                    res.Dispose();
                                }
                            }
                            else
                            {
                                BBLog.Error(MethodInfo.GetCurrentMethod(), "PostAsync returned null");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                }

                // The token refresh is reached when the request returned a non-success status,
                // when PostAsync returned null, or when an exception came from file access or
                // request setup. It is not reached when PostAsync itself threw, since those cases
                // return above.
                if (tryAgain == true)
                {
                    BBLog.Warning(MethodInfo.GetCurrentMethod(), "Failed upload");
                    tryAgain = false;

                    string newAccessToken;
                    if (RaiseAuthUpdateEvent(out newAccessToken))
                    {
                        SetAccessToken(null, null, newAccessToken);
                        continue;
                    }
                }
                break;
            }

            BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed");
            return null;
        }

        /// <summary>
        /// Runs two phases. First it commits the session to a Dropbox path. Only if that succeeds
        /// does it create a shared link and store its URL in session.VideoId, mutating the caller's
        /// session. Returns true only when both phases succeed.
        /// </summary>
        public override bool FinishVideoUpload(VideoUploadSession session, string title, string description, VideoPrivacy privacy, out bool connectionError)
        {           
            connectionError = false;
            bool success = false;
            string path = null;
            bool tryAgain = true;
            while (true)
            {
                try
                {
                    using (var content = new ByteArrayContent(new byte[0]))
                    {
                        // The cursor offset is StartOffset, which after the last append equals the
                        // total bytes sent. The commit target is "/" plus VideoId with mode "add",
                        // followed by three flags.
                        var dropboxApiArg = new DropboxApiArg<
                            UploadSessionCursor<string, long>,
                            CommitInfo<string, string, bool, bool, bool>>(
                            new UploadSessionCursor<string, long>(session.SessionData, session.StartOffset),
                            new CommitInfo<string, string, bool, bool, bool>("/" + session.VideoId, "add", true, false, true));
                        content.Headers.Add("Dropbox-API-Arg", JsonConvert.SerializeObject(dropboxApiArg));
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                        // Post<dynamic> yields a parsed response body; null is treated as failure.
                        // path_lower is kept because the shared-link call needs it.
                        var res = Post<dynamic>(UploadVideoEndpoint + "finish", content);
                        if (res != null)
                        {
                            path = (string)res.path_lower;
                            success = true;
                        }
                    }

                    // In this first phase an exception skips the token retry. The catch sets
                    // connectionError and the loop breaks.
                    if (success == false && tryAgain == true)
                    {
                        BBLog.Warning(MethodInfo.GetCurrentMethod(), "Failed finishing upload");
                        tryAgain = false;

                        string newAccessToken;
                        if (RaiseAuthUpdateEvent(out newAccessToken))
                        {
                            BBLog.Info(MethodInfo.GetCurrentMethod(), "Got new access token, retry");
                            SetAccessToken(null, null, newAccessToken);
                            continue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Get<GoogleDriveFile> exception");
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                    connectionError = true;
                }
                break;
            }

            // success is reset so that it reports only the outcome of the shared-link phase.
            if (success == true)
            {
                success = false;
                tryAgain = true;

                while (true)
                {
                    try
                    {
                        // Any privacy other than Public is sent as "no_one". Viewer access with
                        // downloads allowed is requested in both cases.
                        var jsonContent = new
                        {
                            path = path,
                            settings = new
                            {
                                requested_visibility = privacy == VideoPrivacy.Public ? "public" : "no_one",
                                access = "viewer",
                                allow_download = true
                            }
                        };

                        var res = Post<dynamic>("2/sharing/create_shared_link_with_settings", jsonContent);
                        if (res != null)
                        {
                            session.VideoId = (string)res.url;
                            success = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Get exception");
                        BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                        connectionError = true;
                    }

                    // Unlike the commit phase, an exception here still allows the single token
                    // retry. connectionError stays true even if that retry then succeeds.
                    if (!(success == false && tryAgain == true))
                    {
                        break;
                    }

                    BBLog.Warning(MethodInfo.GetCurrentMethod(), "Failed creating shared link");
                    tryAgain = false;
                    string newAccessToken;
                    if (RaiseAuthUpdateEvent(out newAccessToken))
                    {
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Got new access token, retry");
                        SetAccessToken(null, null, newAccessToken);
                    }
                    else
                    {
                        break;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// No request is sent; an unfinished Dropbox upload session is simply left unused.
        /// </summary>
        public override bool CancelVideoUpload(VideoUploadSession session)
        {
            return true;
        }

        /// <summary>
        /// First validates the current access token, by recursing with a null refresh token so the
        /// refresh branch is skipped. Only if that fails does it refresh and validate again. The
        /// ref parameters receive any new tokens. Returns null only when the refresh fails with a
        /// connection error; otherwise it returns a result whose Result flag tells whether the
        /// token works.
        /// </summary>
        public override GetAccessTokenStateResult GetAccessTokenState(string clientId, string clientSecret, ref string refreshToken, ref string accessToken, out bool connectionError)
        {
            connectionError = false;

            if (!string.IsNullOrEmpty(refreshToken))
            {
                string unused = null;
                // This call overwrites connectionError. A connection error in this first check is
                // not returned, because the refresh path below runs next.
                GetAccessTokenStateResult unusedRes = GetAccessTokenState(clientId, clientSecret, ref unused, ref accessToken, out connectionError);
                if (unusedRes.Result == true)
                {
                    return unusedRes;
                }
            }
            var result = new GetAccessTokenStateResult() { Result = false };

            try
            {
                if (!string.IsNullOrEmpty(refreshToken))
                {
                    var refreshTokenRes = RefreshToken("oauth2/token", clientId, clientSecret, refreshToken, out connectionError);
                    if (refreshTokenRes != null)
                    {
                        // A refresh response without a new refresh token keeps the caller's
                        // existing one. The access token is always replaced.
                        if (!string.IsNullOrEmpty(refreshTokenRes.RefreshToken))
                        {
                            refreshToken = refreshTokenRes.RefreshToken;
                        }
                        accessToken = refreshTokenRes.AccessToken;
                    }
                    else if (connectionError == true)
                    {
                        return null;
                    }
                }

                SetAccessToken(null, null, accessToken);

                // Echo test: check/user returns the query string unchanged when the token is
                // accepted. A match with the random string sent proves the response came from an
                // authorized call.
                var checkStruct = new CheckUserArg<string>(RESTClient.randomDataBase64url(32));
                var checkResp = Post<dynamic>("2/check/user", checkStruct);
                if (checkResp != null)
                {
                    dynamic checkResult = checkResp.result;
                    if (checkResult == checkStruct.query)
                    {
                        result.Result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                connectionError = true;
            }

            return result;
        }

        /// <summary>
        /// Revokes the given access token via the API host; userId lands in the ignored first
        /// parameter of SetAccessToken. Any exception is swallowed, so callers get no signal of
        /// failure.
        /// </summary>
        public override void RevokePermissions(string clientId, string clientSecret, string refreshToken, string accessToken, string userId = null, string permissions = null)
        {
            try
            {
                SetAccessToken(userId, null, accessToken);
                Post("oauth2/token/revoke");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same order as GetAccessTokenState: try the current token, then refresh and try again.
        /// Returns null on any failure. The access token in use is applied to the request headers
        /// before each request.
        /// </summary>
        public UserInfoResult GetUserInfo(string clientId, string clientSecret, ref string refreshToken, ref string accessToken, out bool connectionError)
        {
            connectionError = false;

            if (!string.IsNullOrEmpty(refreshToken))
            {
                string unused = null;
                // With a null refresh token the recursive call skips refreshing and only tries the
                // current access token.
                var unusedRes = GetUserInfo(clientId, clientSecret, ref unused, ref accessToken, out connectionError);
                if (unusedRes != null)
                {
                    return unusedRes;
                }
            }

            try
            {
                if (!string.IsNullOrEmpty(refreshToken))
                {
                    var refreshTokenRes = RefreshToken("oauth2/token", clientId, clientSecret, refreshToken, out connectionError);
                    if (refreshTokenRes != null)
                    {
                        if (!string.IsNullOrEmpty(refreshTokenRes.RefreshToken))
                        {
                            refreshToken = refreshTokenRes.RefreshToken;
                        }
                        accessToken = refreshTokenRes.AccessToken;
                    }
                    else if (connectionError == true)
                    {
                        return null;
                    }
                }

                SetAccessToken(null, null, accessToken);

                var res = Post<dynamic>("2/users/get_current_account");
                if (res != null)
                {
                    UserInfoResult result = new UserInfoResult();
                    result.Email = (string)res.email;
                    result.PictureUrl = (string)res.profile_photo_url;
                    // display_name is nested under the name object of the account response. A
                    // missing field throws here, and the catch then reports a connection error.
                    result.Name = (string)res.name.display_name;
                    return result;
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                connectionError = true;
            }

            return null;
        }

        /// <summary>
        /// Only opens data.url in the default browser. The authorization code must come back
        /// separately and be passed to ExchangeAuthCode.
        /// </summary>
        public static bool AuthenticateInBrowser(string clientId, string clientSecret, AuthInBrowserData data)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (!BBUtils.NavigateWeb(data.url))
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed opening web browser, but we proceed");
                return false;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with true");
            return true;
        }

        /// <summary>
        /// Exchanges the authorization code for tokens. It passes the PKCE code_verifier and
        /// redirect URI held in data, which must match those used to build data.url. Returns null
        /// on any exception.
        /// </summary>
        public static RefreshTokenResult ExchangeAuthCode(string clientId, string clientSecret, AuthInBrowserData data, string code)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            RefreshTokenResult result = null;
            try
            {
                // A temporary client is created just for this exchange and disposed when the block
                // ends. No existing instance or its token header is touched.
                using (var client = new DropboxClient())
                {
                    result = client.ExchangeAuthCodeAsync("oauth2/token", clientId, clientSecret, data.code_verifier, data.redirectURI, code).Result;
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", result != null);
            return result;
        }
    }
}
