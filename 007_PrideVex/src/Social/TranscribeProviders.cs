/*
 * Names the two transcription services a caller can choose between.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using BBLogLibraryCore;

namespace PrideVex.Social
{
    public enum TranscribeProviders
    {
        AssemblyAI,
        OpenAI
    }

}
