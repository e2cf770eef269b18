/*
 * Builds the Dropbox OAuth2 authorize address for an in-browser sign-in using the
 * authorization-code flow with an S256 PKCE challenge. The client id, scopes, state and
 * code_challenge it uses are held by the AuthInBrowserData base.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Web;

namespace PrideVex.Social
{
    public class AuthInBrowserDropboxData : AuthInBrowserData
    {
        public AuthInBrowserDropboxData(string clientId, string[] scopes): base(clientId, scopes)
        {
        }

        protected override string GetUrl()
        {
            // The scopes are joined with single spaces into one scope parameter. For example, two
            // scopes become "files.read files.write".
            return
                $"https://www.dropbox.com/oauth2/authorize" +
                $"?scope=" + String.Join(" ", scopes) +
                $"&response_type=code" +
                $"&token_access_type=offline" + // also for refresh_token
                $"&force_reapprove=true" +
                $"&client_id=" + clientId +
                $"&state=" + state +
                $"&code_challenge=" + code_challenge +
                $"&code_challenge_method=S256";
        }

        protected override string GetRedirectURI()
        {
            // The authorize address above also carries no redirect_uri parameter.
            return null;
        }
    }
}
