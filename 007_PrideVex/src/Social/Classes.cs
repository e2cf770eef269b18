/*
 * Plain data holders for image generation requests and results, a voiceover result, an Azure
 * summary of per-item results, and two progress event types. They only store values:
 * ImageGenerationResult nests the init-image and generate results next to its status, error and
 * id, and AzureSummary holds AzureResult items that each carry properties and an error.
 */
using System.Net.Http;

namespace PrideVex.Social
{
    public class ImageGenerationResult
    {
        public ImageGenerationErrorCodes Result { get; set; }
        public string ErrorMessage { get; set; }
        public ImageGenerationState State { get; set; }
        public string Id { get; set; }
        public ImageGenerationInitImageResult InitImage { get; set; }
        public ImageGenerationGenerateResult GenerateResult { get; set; }
    }

    public class ImageGenerationInit
    {
        // For registered users
        public string User { get; set; }
        public string UserLicenseKey { get; set; }
        public string UserHardwareId { get; set; }

        /// <summary>
        /// The default is read from FBConnectClient.ImagesPerRequest each time an instance is
        /// constructed, so a new request asks for that many images unless the caller overrides it.
        /// </summary>
        public uint ImagesCount { get; set; } = FBConnectClient.ImagesPerRequest;
        /// <summary>
        /// By default a new request asks for no init image and carries no extension.
        /// </summary>
        public bool InitImage { get; set; } = false;
        public string InitImageExtension { get; set; } = null;
    }

    public class ImageGenerationGenerate
    {
        public string Prompt { get; set; }
        public string NegativePrompt { get; set; }
        public double InitStrength { get; set; }
    }

    public class ImageGenerationProgressEventArgs
    {
        public ImageGenerationStatus State { get; set;}
        public int Progress { get; set; }

        /// <summary>
        /// The parameters share the property names, so this. is needed; without it each parameter
        /// would be assigned to itself and both properties would keep their defaults.
        /// </summary>
        public ImageGenerationProgressEventArgs(ImageGenerationStatus State, int Progress) 
        {
            this.State = State;
            this.Progress = Progress;
        }
    }

    public class FBV6VoiceoverResult
    {
        public FBV6VoiceoverErrorCodes Result { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public FBOVoiceoverState State { get; set; }
        public string Id { get; set; }
        public string Url { get; set; }
    }

    public class AzureError
    {
        public string code { get; set; }
        public string message { get; set; }
    }

    public class AzureProperties
    {
        public long sizeInBytes { get; set; }
        public long durationInMilliseconds { get; set; }
    }

    public class AzureResult
    {
        public string status { get; set; }
        public string audioFileName { get; set; }
        public AzureProperties properties { get; set; }
        public AzureError error { get; set; }
        public string[] contents { get; set; }
    }

    public class AzureSummary
    {
        public string status { get; set; }
        public AzureResult[] results { get; set; }
    }

    
    public class FBConnectClientProgressEventArgs
    {
        public FBConnectClientStatus State { get; set;}
        public int Progress { get; set; }

        /// <summary>
        /// Same pattern as the image progress args: both values are set only through the
        /// constructor.
        /// </summary>
        public FBConnectClientProgressEventArgs(FBConnectClientStatus State, int Progress) 
        {
            this.State = State;
            this.Progress = Progress;
        }
    }    
}
