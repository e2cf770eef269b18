/*
 * Supplies the Google side of an OAuth sign-in: a holder for Drive file links, a token result
 * whose flags report which Google scopes were granted, and browser-auth data that builds the
 * Google consent URL with a PKCE S256 challenge from inherited fields.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace PrideVex.Social
{
	public class GoogleDriveFile
	{
		public string webContentLink;
		public string webViewLink;
	}

	public class GetAccessTokenStateGoogleResult : GetAccessTokenStateResult
	{
		/// <summary>
		/// The broad youtube scope also satisfies the partner and streaming flags, and a null
		/// Scopes gives false rather than throwing.
		/// </summary>
		public bool IsVideoUploadAllowed { get { return Scopes != null && (Scopes.Contains("https://www.googleapis.com/auth/youtube") || Scopes.Contains("https://www.googleapis.com/auth/youtube.upload")); } }
		public bool IsYoutubePartner { get { return Scopes != null && (Scopes.Contains("https://www.googleapis.com/auth/youtube") || Scopes.Contains("https://www.googleapis.com/auth/youtubepartner")); } }
		public bool IsStreamingAllowed { get { return Scopes != null && (Scopes.Contains("https://www.googleapis.com/auth/youtube")); } }
		public bool IsVideoUploadDriveAllowed { get { return Scopes != null && (Scopes.Contains("https://www.googleapis.com/auth/drive") || Scopes.Contains("https://www.googleapis.com/auth/drive.file")); } }
	}

	public class AuthInBrowserGoogleData : AuthInBrowserData
	{
		public AuthInBrowserGoogleData (string clientId, string[] scopes) : base(clientId, scopes) {}

		protected override String GetUrl()
		{
			// Scopes are joined with "+", which query decoding reads as spaces, and only the
			// redirect URI is percent-escaped.
			return "https://accounts.google.com/o/oauth2/auth?scope=" + String.Join("+", scopes) + "&redirect_uri=" + Uri.EscapeDataString(redirectURI) + "&response_type=code&client_id=" + clientId + "&state=" + state + "&code_challenge=" + code_challenge + "&code_challenge_method=S256";
		}
	}
}
