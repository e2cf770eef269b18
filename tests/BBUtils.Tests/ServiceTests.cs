/*
 * Runs the update check and several service clients against a local FakeServer whose handler
 * lambda receives each request, its body and a writable response-header dictionary, and returns a
 * status code with a response body. Each test points its client at server.Url, either by passing a
 * full endpoint or by subclassing the client to set httpClient.BaseAddress. It then checks both
 * the parsed result and what the server saw or logged. Handlers choose their reply only from path,
 * method, query string, headers and body, so the assertions pin down the sequence of requests each
 * client makes. Temporary files serve as upload and transcription payloads.
 */
using System.Collections.Generic;
using System.IO;
using PrideVex;
using PrideVex.Social;
using Xunit;

namespace PrideVex.Tests
{
    public class UpdateCheckTests
    {
        /// <summary>
        /// A canned SOAP envelope whose GetProductLastBuildResult, version and updateUrl elements
        /// are what GetLastUpdate is expected to read back into its return value and out
        /// parameters.
        /// </summary>
        const string Reply = @"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/""><s:Body>
<GetProductLastBuildResponse xmlns=""http://tempuri.org/""><GetProductLastBuildResult>true</GetProductLastBuildResult>
<version>10.1.2.3</version><updateUrl>http://127.0.0.1/Update_v10.1.2.3.exe</updateUrl></GetProductLastBuildResponse></s:Body></s:Envelope>";

        [Fact]
        public void GetLastUpdateAsksTheServiceForTheProductAndReadsVersionAndUrl()
        {
            // The handler ignores the request, marks the response as XML and always answers 200
            // with Reply.
            using (var server = new FakeServer((request, body, headers) =>
            {
                headers["Content-Type"] = "text/xml; charset=utf-8";
                return (200, Reply);
            }))
            {
                // The last argument is the full endpoint address; the other arguments are checked
                // only through the request body that the server logs.
                bool found = BBUpdate.GetLastUpdate("Recorder", true, false, out string version, out string url, server.Url + "updates.asmx");

                Assert.True(found);
                Assert.Equal("10.1.2.3", version);
                Assert.Equal("http://127.0.0.1/Update_v10.1.2.3.exe", url);
                // Log[0] is the first request the server received, so these checks confirm what
                // GetLastUpdate sent and not only what it parsed.
                Assert.Contains("<productName>Recorder</productName>", server.Log[0]);
                Assert.Contains("<releaseOnly>true</releaseOnly>", server.Log[0]);
            }
        }

        [Fact]
        public void GetLastUpdateIsFalseWhenTheServiceFails()
        {
            // A 500 status with a non-XML body makes the service fail; GetLastUpdate must return
            // false rather than throw, and leave version null.
            using (var server = new FakeServer((request, body, headers) => (500, "down")))
            {
                Assert.False(BBUpdate.GetLastUpdate("Recorder", true, false, out string version, out string url, server.Url + "updates.asmx"));
                Assert.Null(version);
            }
        }
    }

    public class GoogleClientTests
    {
        /// <summary>The client with its API base (httpClient.BaseAddress) on the fake server.</summary>
        class LocalGoogleClient : GoogleClient
        {
            /// <summary>
            /// httpClient is reachable from the subclass, so rebasing it sends every relative
            /// request path to the fake server.
            /// </summary>
            public LocalGoogleClient(string url) { httpClient.BaseAddress = new System.Uri(url); }
        }

        /// <summary>
        /// Serves the token, token-info, upload-init and session endpoints by request path. Refresh
        /// token r1 yields access token new plus a rotated refresh token r2, r2 yields only an
        /// access token, and anything else gets 400. initCalls is passed by ref so the count of
        /// init requests survives across requests, which lets the first init be refused.
        /// </summary>
        static (int, string) Google(System.Net.HttpListenerRequest request, string body, Dictionary<string, string> headers, string url, ref int initCalls)
        {
            string path = request.Url.AbsolutePath, auth = request.Headers["Authorization"];
            if (path == "/oauth2/v3/token")
                return body.Contains("refresh_token=r1") ? (200, "{\"access_token\":\"new\",\"refresh_token\":\"r2\"}")
                    : body.Contains("refresh_token=r2") ? (200, "{\"access_token\":\"new\"}") : (400, "{}");
            // Token info succeeds only for access token new; its scope list includes an upload
            // scope, and sub is the value the test later reads back as UserId.
            if (path == "/oauth2/v3/tokeninfo")
                return (request.QueryString["access_token"] == "new" ? 200 : 400, "{\"scope\":\"openid https://www.googleapis.com/auth/youtube.upload\",\"sub\":\"u1\"}");
            if (path == "/upload/youtube/v3/videos")
            {
                // The first init is refused, so the client must refresh its token and retry.
                if (auth != "Bearer new" || initCalls++ == 0)
                    return (401, "{}");
                // Location carries the session address that InitVideoUpload returns as
                // SessionData; url is read when the request arrives, which is why the test can set
                // serverUrl after the server is built.
                headers["Location"] = url + "session1";
                return (200, "{}");
            }
            // The PUT succeeds only when a single request body holds all ten bytes of the file,
            // and it returns the video id.
            if (path == "/session1" && request.HttpMethod == "PUT")
                return (body == "0123456789" ? 200 : 400, "{\"id\":\"video1\"}");
            return (404, "{}");
        }

        [Fact]
        public void TokenIsRefreshedThenAnUploadRetriedWithANewTokenCompletes()
        {
            int initCalls = 0;
            // serverUrl starts null and the lambda captures the variable, so Google sees the real
            // address once it is assigned below, before any request is sent.
            string serverUrl = null;
            using (var server = new FakeServer((request, body, headers) => Google(request, body, headers, serverUrl, ref initCalls)))
            using (var client = new LocalGoogleClient(server.Url))
            {
                serverUrl = server.Url;
                string file = Path.GetTempFileName();
                File.WriteAllText(file, "0123456789");
                var updates = new List<string>();
                // Records each AuthUpdateEvent as access/refresh so that the count and values of
                // token updates over the whole test can be checked.
                client.AuthUpdateEvent += auth => updates.Add(auth.AccessToken + "/" + auth.RefreshToken);

                string refresh = "r1", access = "old";
                // With refresh r1 and access old, the token call returns new and r2, written back
                // through the ref parameters, and token info for new then grants upload and names
                // user u1.
                var state = (GetAccessTokenStateGoogleResult)client.GetAccessTokenState("id", "secret", ref refresh, ref access, out bool connErr);
                Assert.True(state.Result);
                Assert.True(state.IsVideoUploadAllowed);
                Assert.Equal("u1", state.UserId);
                Assert.Equal("new", access);
                Assert.Equal("r2", refresh);
                Assert.False(connErr);

                client.SetAccessToken(null, null, access);
                // The token is already new, but initCalls is zero, so the first init gets 401;
                // init succeeds only after the client refreshes with r2 and retries. Across both
                // token exchanges exactly one update, new/r2, is expected.
                var session = client.InitVideoUpload(file, "title", "desc", VideoPrivacy.Public);
                Assert.NotNull(session);
                Assert.Equal(new[] { "new/r2" }, updates);
                Assert.Equal(server.Url + "session1", session.SessionData);
                // EndOffset 10 is the length of the ten-character file written above.
                Assert.Equal(10, session.EndOffset);

                // The fake returns video1 only for a request carrying the whole file, so Complete
                // here means all ten bytes went in one PUT.
                session = client.VideoUpload(session, file, out connErr);
                Assert.Equal("video1", session.VideoId);
                Assert.Equal(VideoSessionState.Complete, session.State);
                File.Delete(file);
            }
        }
    }

    public class DropboxClientTests
    {
        class LocalDropboxClient : DropboxClient
        {
            public LocalDropboxClient(string url) { httpClient.BaseAddress = new System.Uri(url); }
        }

        [Fact]
        public void UserInfoIsReadWithTheRefreshedToken()
        {
            // Only the token call and a user-info call bearing new succeed, and everything else
            // gets 401, so info is non-null only if the client refreshed before asking.
            using (var server = new FakeServer((request, body, headers) =>
            {
                if (request.Url.AbsolutePath == "/oauth2/token")
                    return (200, "{\"access_token\":\"new\"}");
                if (request.Url.AbsolutePath == "/2/users/get_current_account" && request.Headers["Authorization"] == "Bearer new")
                    return (200, "{\"email\":\"a@b.c\",\"name\":{\"display_name\":\"A\"}}");
                return (401, "{}");
            }))
            using (var client = new LocalDropboxClient(server.Url))
            {
                string refresh = "r1", access = "old";
                var info = client.GetUserInfo("id", "secret", ref refresh, ref access, out bool connErr);

                Assert.NotNull(info);
                Assert.Equal("a@b.c", info.Email);
                Assert.Equal("new", access);
            }
        }
    }

    public class MicrosoftClientTests
    {
        [Fact]
        public void ARefusedChunkResumesFromTheRangeTheSessionStatusNames()
        {
            // Every PUT is refused with 416 and any other request gets a status naming 4 as the
            // next expected range. The client must ask for that status after the refusal and
            // resume from byte 4.
            using (var server = new FakeServer((request, body, headers) =>
                request.HttpMethod == "PUT" ? (416, "{}") : (200, "{\"nextExpectedRanges\":[\"4-\"]}")))
            using (var client = new MicrosoftClient())
            {
                string file = Path.GetTempFileName();
                File.WriteAllText(file, "0123456789");
                // SessionData holds an absolute address, so this client needs no base-address
                // change.
                var session = new VideoUploadSession { SessionData = server.Url + "session1", StartOffset = 0, EndOffset = 10 };

                session = client.VideoUpload(session, file, out bool connErr);
                Assert.NotNull(session);
                Assert.Equal(4, session.StartOffset);
                Assert.Equal(10, session.EndOffset);
                // VideoId stays null and EndOffset stays 10 because the upload did not finish;
                // only StartOffset moved.
                Assert.Null(session.VideoId);
                File.Delete(file);
            }
        }
    }

    public class OpenAIClientTests
    {
        class LocalOpenAIClient : OpenAIClient
        {
            public LocalOpenAIClient(string url) : base("key") { httpClient.BaseAddress = new System.Uri(url); }
        }

        [Fact]
        public void AnUploadedFileIsTranscribedTwiceWithTheSameClient()
        {
            // Every request gets the same SRT body, so both calls must complete; the second call
            // checks that the client still works after a finished transcription.
            using (var server = new FakeServer((request, body, headers) => (200, "1\n00:00:00,000 --> 00:00:01,000\nhello\n")))
            using (var client = new LocalOpenAIClient(server.Url))
            {
                string file = Path.GetTempFileName();
                File.WriteAllText(file, "0123456789");

                Assert.Equal(TranscribeStatus.Completed, client.TranscribeAudio(file, TranscribeMode.SRT, null, null, 1).Result);
                Assert.Equal(TranscribeStatus.Completed, client.TranscribeAudio(file, TranscribeMode.SRT, null, null, 1).Result);
                Assert.Contains("hello", client.TranscribeSRT);
                File.Delete(file);
            }
        }
    }

    public class FBConnectClientTests
    {
        [Fact]
        public void ImageGenerationRunsWithNoProgressHandler()
        {
            // Requests with mode=generate get State 2 with an empty image list; any other request
            // gets Result 0 and job id j1.
            using (var server = new FakeServer((request, body, headers) =>
                request.QueryString["mode"] == "generate" ? (200, "{\"Result\":0,\"State\":2,\"Id\":\"j1\",\"GenerateResult\":{\"Images\":[]}}")
                    : (200, "{\"Result\":0,\"Id\":\"j1\"}")))
            using (var client = new FBConnectClient(server.Url.TrimEnd('/'), "user", "key", "1"))
            {
                // No progress handler is passed; the run must still complete and then send a GET
                // with mode=complete for job j1.
                var res = client.GenerateImage("a cat", "").Result;

                Assert.Equal(ImageGenerationStatus.Completed, res.Item1);
                Assert.Contains(server.Log, l => l.StartsWith("GET /imagegeneration.ashx?mode=complete&id=j1"));
            }
        }
    }
}
