/*
 * Provides the HTTP and OAuth2 plumbing that service clients inherit, around one shared HttpClient
 * per instance. Request helpers join a path and an optional query with Url, and serialise bodies
 * with ToContent. Most typed helpers, both blocking and Task-returning, pass the response through
 * ReadAsync, which turns an error status into a default value and records it in lastErrorCode; the
 * raw-response and byte helpers skip that step. The token helpers post form-encoded bodies.
 * RefreshToken stores its inputs so that RefreshTokenAgain can replay them later, which means
 * RefreshTokenAgain returns null until RefreshToken has been called once.
 */
using BBLogLibraryCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using PrideVex.Social;

namespace PrideVex.Social
{
    public class RefreshTokenResult
    {
        /// <summary>
        /// Binds the token endpoint's snake_case JSON keys to these properties when ReadAsync
        /// deserialises the reply.
        /// </summary>
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }
    }

    public class GetAccessTokenStateResult
    {
        public bool Result { get; set; }
        public string[] Scopes { get; set; }
        public string UserId { get; set; }
    }

    public class UserInfoResult
    {
        public string Email { get; set; }
        public string Name { get; set; }
        public string PictureUrl { get; set; }
        public System.IO.Stream PictureStream { get; set; }
    }

}

namespace PrideVex
{
    /// <summary>
    /// JSON over HTTP. A reply with an error status gives null (its status is kept in
    /// lastErrorCode); a transport failure throws, so callers tell the two apart. Awaits don't
    /// come back to the caller's context, as callers block on .Result from the UI thread.
    /// </summary>
    public class RESTClient : IDisposable
    {
        /// <summary>
        /// Subclasses set BaseAddress in their constructors, as GiphyClient does, so that the
        /// relative paths passed to these helpers resolve against it.
        /// </summary>
        protected HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Written only when a reply has an error status and never cleared on success, so it holds
        /// the status of the most recent failure, which may not come from the latest call.
        /// </summary>
        protected HttpStatusCode lastErrorCode;

        // What the last token refresh used, so a failed call can ask for a new token again.
        private string refreshPath, refreshClientId, refreshSecret, refreshTokenValue;

        public virtual void Dispose()
        {
            httpClient.Dispose();
        }

        static string Url(string path, string query)
        {
            // For example, ("search", "q=x") gives "search?q=x", while a null or empty query
            // leaves the path alone.
            return string.IsNullOrEmpty(query) ? path : path + "?" + query;
        }

        HttpContent ToContent(object data)
        {
            // Content that is already an HttpContent passes through unchanged; anything else is
            // sent as a UTF-8 JSON body.
            return data as HttpContent ?? new StringContent(JsonConvert.SerializeObject(data), System.Text.Encoding.UTF8, "application/json");
        }

        async Task<T> ReadAsync<T>(HttpResponseMessage response)
        {
            // The response is disposed here, so callers must not touch it afterwards.
            using (response)
            {
                // The body is read before the status check so that error replies can be logged
                // with their text.
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    lastErrorCode = response.StatusCode;
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Request {0} returned {1}: {2}", response.RequestMessage?.RequestUri, response.StatusCode, text);
                    return default(T);
                }
                // When T is string, the raw body is returned as-is, without JSON parsing.
                if (typeof(T) == typeof(string))
                    return (T)(object)text;
                return JsonConvert.DeserializeObject<T>(text);
            }
        }

        protected T Get<T>(string path, string query = null)
        {
            return Get<T>(httpClient, path, query);
        }

        /// <summary>
        /// This overload lets a subclass send through a different HttpClient, whose own BaseAddress
        /// then applies.
        /// </summary>
        protected T Get<T>(HttpClient client, string path, string query)
        {
            return ReadAsync<T>(client.GetAsync(Url(path, query)).Result).Result;
        }

        /// <summary>
        /// Returns the raw response, which the caller must dispose; lastErrorCode is not touched.
        /// </summary>
        protected Task<HttpResponseMessage> GetAsync(string path, string query = null, CancellationToken? cancelToken = null)
        {
            return httpClient.GetAsync(Url(path, query), cancelToken ?? CancellationToken.None);
        }

        protected async Task<T> GetAsync<T>(string path, string query = null, CancellationToken? cancelToken = null)
        {
            return await ReadAsync<T>(await GetAsync(path, query, cancelToken).ConfigureAwait(false)).ConfigureAwait(false);
        }

        protected Task<byte[]> GetAsByteArrayAsync(string path)
        {
            // No query joining or ReadAsync here: HttpClient.GetByteArrayAsync throws on an error
            // status instead of returning null.
            return httpClient.GetByteArrayAsync(path);
        }

        protected HttpResponseMessage Post(string path, HttpContent content = null, string query = null)
        {
            // Blocks until the reply arrives and returns it raw; the caller owns and disposes it,
            // and error statuses are not recorded.
            return httpClient.PostAsync(Url(path, query), content).Result;
        }

        protected HttpResponseMessage Post(string path, object data, string query = null)
        {
            return Post(path, ToContent(data), query);
        }

        protected T Post<T>(string path, HttpContent content = null, string query = null, CancellationToken? cancelToken = null)
        {
            return PostAsync<T>(path, content, query, cancelToken).Result;
        }

        protected T Post<T>(string path, object data, string query = null)
        {
            // ToContent decides whether the body is JSON, and the typed overload then routes the
            // reply through ReadAsync.
            return Post<T>(path, ToContent(data), query);
        }

        protected async Task<T> PostAsync<T>(string path, HttpContent content, string query = null, CancellationToken? cancelToken = null)
        {
            return await ReadAsync<T>(await httpClient.PostAsync(Url(path, query), content, cancelToken ?? CancellationToken.None).ConfigureAwait(false)).ConfigureAwait(false);
        }

        protected Task<T> PostAsync<T>(string path, object data, string query = null, CancellationToken? cancelToken = null)
        {
            return PostAsync<T>(path, ToContent(data), query, cancelToken);
        }

        protected T Put<T>(string path, object data, string query = null)
        {
            return ReadAsync<T>(httpClient.PutAsync(Url(path, query), ToContent(data)).Result).Result;
        }

        protected Task<HttpResponseMessage> PutAsync(string path, HttpContent content, string query = null, CancellationToken? cancelToken = null)
        {
            return httpClient.PutAsync(Url(path, query), content, cancelToken ?? CancellationToken.None);
        }

        protected async Task<bool> DeleteAsync(string path)
        {
            // True only for a 2xx status; the response is disposed right away and lastErrorCode
            // stays unchanged.
            using (var response = await httpClient.DeleteAsync(path).ConfigureAwait(false))
                return response.IsSuccessStatusCode;
        }

        protected HttpContent GetPayoad(Dictionary<string, string> data)
        {
            // OAuth2 token endpoints take form-url-encoded fields rather than JSON, so the token
            // helpers build their bodies here.
            return new FormUrlEncodedContent(data);
        }

        /// <summary>
        /// Trades a refresh token for a new access token at the OAuth2 token endpoint. Null when
        /// refused; connectionError is set when the endpoint could not be reached.
        /// </summary>
        protected RefreshTokenResult RefreshToken(string path, string clientId, string clientSecret, string refreshToken, out bool connectionError)
        {
            connectionError = false;
            // The inputs are stored before the request, so a refresh that fails can still be
            // retried with RefreshTokenAgain.
            refreshPath = path; refreshClientId = clientId; refreshSecret = clientSecret; refreshTokenValue = refreshToken;
            var data = new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", refreshToken },
                { "client_id", clientId }
            };
            // Clients without a secret leave out the field altogether rather than sending it
            // empty.
            if (!string.IsNullOrEmpty(clientSecret))
                data.Add("client_secret", clientSecret);
            try
            {
                var res = PostAsync<RefreshTokenResult>(path, GetPayoad(data)).Result;
                // When the endpoint rotates the refresh token, the new one replaces the stored
                // value for the next retry.
                if (!string.IsNullOrEmpty(res?.RefreshToken))
                    refreshTokenValue = res.RefreshToken;
                return res;
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                connectionError = true;
                return null;
            }
        }

        /// <summary>
        /// Asks again for a token with what the last refresh used (and the refresh token it got
        /// back); null when there was none.
        /// </summary>
        protected RefreshTokenResult RefreshTokenAgain()
        {
            if (refreshPath == null)
                return null;
            // A local copy is needed because RefreshToken may overwrite refreshTokenValue with a
            // rotated token.
            string refreshToken = refreshTokenValue;
            var res = RefreshToken(refreshPath, refreshClientId, refreshSecret, refreshToken, out bool _);
            // When the reply carries no refresh token, the one just used is copied in, so callers
            // can keep storing a usable token.
            if (res != null && string.IsNullOrEmpty(res.RefreshToken))
                res.RefreshToken = refreshToken;
            return res;
        }

        /// <summary>
        /// Exchanges the code the browser sign-in returned (PKCE) for tokens.
        /// </summary>
        protected Task<RefreshTokenResult> ExchangeAuthCodeAsync(string path, string clientId, string clientSecret, string codeVerifier, string redirectUri, string code)
        {
            var data = new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", code },
                { "client_id", clientId }
            };
            if (!string.IsNullOrEmpty(clientSecret))
                data.Add("client_secret", clientSecret);
            // Optional fields are added only when they are non-null, and the secret only when it
            // is non-empty; failures reach the caller when the task is awaited.
            if (codeVerifier != null)
                data.Add("code_verifier", codeVerifier);
            if (redirectUri != null)
                data.Add("redirect_uri", redirectUri);
            return PostAsync<RefreshTokenResult>(path, GetPayoad(data));
        }

        public static string randomDataBase64url(int length)
        {
            // Fills length random bytes from a cryptographic generator; for example, 32 bytes give
            // 44 base64 characters with one '=', which leaves 43 characters after encoding.
            byte[] bytes = new byte[length];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(bytes);
            return base64urlencodeNoPadding(bytes);
        }

        internal static string base64urlencodeNoPadding(byte[] buffer)
        {
            // Maps '+' to '-' and '/' to '_' and drops the '=' padding; for example, bytes FB FF
            // become "+/8=" and then "-_8".
            return Convert.ToBase64String(buffer).Replace("+", "-").Replace("/", "_").Replace("=", "");
        }
    }
}
