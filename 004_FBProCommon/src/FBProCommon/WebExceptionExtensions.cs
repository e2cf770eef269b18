using System.Net;

namespace FBProCommon
{
    internal static class WebExceptionExtensions
    {
        /// <summary>
        /// The request never reached the server: no name resolution or no connection.
        /// </summary>
        public static bool IsNoInternetError(this WebException e)
        {
            return e.Status == WebExceptionStatus.NameResolutionFailure || e.Status == WebExceptionStatus.ProxyNameResolutionFailure || e.Status == WebExceptionStatus.ConnectFailure;
        }
    }
}
