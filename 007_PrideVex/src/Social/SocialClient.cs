using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrideVex.Social
{
    /// <summary>
    /// Upload and live-stream account of one network. Each step that fails for a stale token asks
    /// for a new one once, through RaiseAuthUpdateEvent.
    /// </summary>
    public abstract class SocialClient : RESTClient
    {
        public delegate void AuthUpdateEventHandler(RefreshTokenResult auth);
        /// <summary>
        /// Raised with the new token pair after the client refreshed it, so the host can store it.
        /// </summary>
        public event AuthUpdateEventHandler AuthUpdateEvent;

        public abstract void SetAccessToken(string clientId, string userId, string accessToken);
        public abstract VideoUploadSession InitVideoUpload(string filePath, string title, string description, VideoPrivacy privacy);
        public abstract VideoUploadSession VideoUpload(VideoUploadSession session, string filePath, out bool connectionError, CancellationToken? cancelToken = null);
        public abstract bool FinishVideoUpload(VideoUploadSession session, string title, string description, VideoPrivacy privacy, out bool connectionError);
        public abstract bool CancelVideoUpload(VideoUploadSession session);
        public virtual VideoStreamResult GetStreamingParams(out VideoStreamParams streamParams)
        {
            throw new NotSupportedException();
        }

        public virtual GetAccessTokenStateResult GetAccessTokenState(string clientId, string clientSecret, ref string refreshToken, ref string accessToken, out bool connectionError)
        {
            throw new NotSupportedException();
        }

        public virtual void RevokePermissions(string clientId, string clientSecret, string refreshToken, string accessToken, string userId = null, string permissions = null)
        {
        }

        /// <summary>
        /// Refreshes the token with what this client last refreshed with and hands the new pair to
        /// the host. False when there is no new access token.
        /// </summary>
        protected bool RaiseAuthUpdateEvent(out string newAccessToken)
        {
            RefreshTokenResult auth = RefreshTokenAgain();
            newAccessToken = auth?.AccessToken;
            if (string.IsNullOrEmpty(newAccessToken))
                return false;
            AuthUpdateEvent?.Invoke(auth);
            return true;
        }
    }

    /// <summary>
    /// What a browser sign-in (OAuth2 code flow with PKCE) needs: the state echoed back, the code
    /// verifier and its S256 challenge, the redirect address and the sign-in link.
    /// </summary>
    public abstract class AuthInBrowserData
    {
        public string clientId;
        public string[] scopes;
        public string state;
        public string code_verifier;
        public string code_challenge;
        public string redirectURI;
        public string url;

        public AuthInBrowserData(string clientId, string[] scopes)
        {
            this.clientId = clientId;
            this.scopes = scopes;
            state = RESTClient.randomDataBase64url(32);
            code_verifier = RESTClient.randomDataBase64url(32);
            using (var sha = SHA256.Create())
                code_challenge = RESTClient.base64urlencodeNoPadding(sha.ComputeHash(Encoding.ASCII.GetBytes(code_verifier)));
            redirectURI = GetRedirectURI();
            url = GetUrl();
        }

        protected abstract string GetUrl();

        /// <summary>
        /// A loopback address on a free port, where the caller listens for the browser's reply.
        /// </summary>
        protected virtual string GetRedirectURI()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://{System.Net.IPAddress.Loopback}:{port}/";
        }
    }

    public class TranscribeWord
    {
        public uint start;
        public uint end;
        public string text;
        public double confidence;
    }

    public class TranscribeSentence
    {
        public uint start;
        public uint end;
        public string text;
        public double confidence;
        public TranscribeWord[] words;
    }

    /// <summary>
    /// Speech-to-text service; the subtitles of the last run are in TranscribeSRT.
    /// </summary>
    public abstract class TranscribeClient : RESTClient
    {
        public string TranscribeSRT { get; protected set; }

        public abstract void Cancel();
        public abstract Task<TranscribeStatus> TranscribeAudio(string filePath, TranscribeMode mode, string existingId, string preferredLang, int duration);
    }

    public class ImageGenerationInitImageResult
    {
        /// <summary>JSON object of the form fields to post with the image.</summary>
        public string Fields { get; set; }
        public string Url { get; set; }
    }

    public class ImageGenerationGenerateResult
    {
        public string[] Images { get; set; }
    }
}
