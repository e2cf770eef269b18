using BBLogLibraryCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;

namespace PrideVex.Social
{
    /// <summary>
    /// Kind of image searched for; Sticker is the default value.
    /// </summary>
    public enum ImageSearchKind
    {
        Sticker,
        GIF,
    }

    /// <summary>
    /// SRT gives timed subtitle blocks; Sentences gives plain sentence text.
    /// </summary>
    public enum TranscribeMode
    {
        SRT,
        Sentences
    }

    /// <summary>
    /// Ends at Completed, Error or Cancelled; the first three are in-flight states.
    /// </summary>
    public enum TranscribeStatus
    {
        Uploading,
        Queued,
        Processing,
        Completed,
        Error,
        Cancelled
    }

    /// <summary>
    /// NotEnoughCredits is a separate end state so the user can be told to top up instead of seeing
    /// a generic error.
    /// </summary>
    public enum VoiceoverStatus
    {
        Processing,
        Completed,
        Error,
        Cancelled,
        NotEnoughCredits,
    }

    public enum ImageGenerationState
    {
        /// <summary>
        /// Negative values are failure ends, so a check for less than zero catches both Cancelled
        /// and Error.
        /// </summary>
        Cancelled = -2,
        Error = -1, // Failed to submit to the server
        Upload = 0, // We are uploading the image to our server
        Process = 1, // We are processing the results on the server
        Completed = 2, // Image generation completed
        /// <summary>
        /// Set after the session is deleted, so it is no longer polled.
        /// </summary>
        Removed = 3, // This session is already removed
    }

    public enum ImageGenerationStatus
    {
        Uploading,
        Processing,
        Completed,
        Error,
        NotEnoughCredits,
        Cancelled
    }

    /// <summary>
    /// Numbers come back from the service, so the order must not change.
    /// </summary>
    public enum FBV6VoiceoverErrorCodes
    {
        Success = 0,
        BadParameters,
        BadLicense,
        AzureError,
        NotEnoughCredits,
    };

    /// <summary>
    /// Matches the voice-over codes one for one, apart from the provider error.
    /// </summary>
    public enum ImageGenerationErrorCodes
    {
        Success = 0,
        BadParameters,
        BadLicense,
        LeonardoAIError,
        NotEnoughCredits,
    };

}
