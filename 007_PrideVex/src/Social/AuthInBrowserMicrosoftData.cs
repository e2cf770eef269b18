/*
 * Builds the Microsoft sign-in authorization URL for a browser login, using the client id, scopes
 * and redirect URI inherited from the base class.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;

namespace PrideVex.Social {
    public class AuthInBrowserMicrosoftData : AuthInBrowserData {
        public AuthInBrowserMicrosoftData(string clientId, string[] scopes) : base(clientId, scopes) {
        }

        protected override string GetUrl() {
            // Scopes are joined with spaces and escaped as one query value, response_type=code
            // asks for an authorization code, and prompt=select_account makes the user pick an
            // account.
            return "https://login.microsoftonline.com/common/oauth2/v2.0/authorize?scope=" + Uri.EscapeDataString(string.Join(" ", scopes)) + "&redirect_uri=" + Uri.EscapeDataString(redirectURI) + "&response_type=code&prompt=select_account&client_id=" + clientId;
        }
    }
}
