/*
 * Enumerates job stages: uploading, queueing, processing steps, and the end states completed,
 * error, cancelled or too few credits.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Newtonsoft.Json;
using BBLogLibraryCore;

namespace PrideVex.Social
{
    public enum FBConnectClientStatus
    {
        Uploading,
        Queued,
        Processing,
        Translate,
        Voiceover,
        Completed,
        Error,
        Cancelled,
        NotEnoughCredits,
    }
}
