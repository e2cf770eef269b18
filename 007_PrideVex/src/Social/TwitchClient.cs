/*
 * Connects to Twitch through its Helix API to get live streaming settings; video upload is not
 * supported. SetAccessToken must run first, because it stores the user id and sets the auth and
 * Client-Id headers on the shared httpClient. GetStreamingParams then makes two calls. It reads
 * the stream key through the inherited Get helper, then fetches the ingest server list from a
 * second host and picks the server to use. The upload methods do no network work.
 */
using BBLogLibraryCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;

namespace PrideVex.Social
{
    /// <summary>
    /// The base class supplies httpClient, the Get helper and lastErrorCode, which this class
    /// relies on.
    /// </summary>
    public class TwitchClient : SocialClient
    {
        public TwitchClient()
        {
            // The trailing slash makes relative paths such as streams/key append to helix/ rather
            // than replace it.
            httpClient.BaseAddress = new Uri("https://api.twitch.tv/helix/");
        }

        /// <summary>
        /// Helix responses wrap their results in a data array, so each result type derives from
        /// this.
        /// </summary>
        public class TwitchApiResult<T>
        {
            public T[] data;
        }

        public class ChannelInfo
        {
            public string stream_key;
        }

        public class ChannelInfoResult : TwitchApiResult<ChannelInfo>
        {
        }

        public class IngestsResult
        {
            public Ingest[] ingests;
        }

        public class Ingest
        {
            public ulong _id;
            public double availability;
            /// <summary>
            /// default is a C# keyword, so the JSON key is mapped onto _default.
            /// </summary>
            [JsonProperty("default")]
            public bool _default;
            public string name;
            public string url_template;
            public ulong priority;
        }

        const int ChunkSize = 5 * 1024 * 1024;
        /// <summary>
        /// Null until SetAccessToken runs, and sent as broadcaster_id by GetStreamingParams.
        /// </summary>
        string UserId = null; // Twitch-specific

        public override void SetAccessToken(string clientId, string userId, string accessToken)
        {
            UserId = userId;
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            // The old value is removed first because Add appends a second value to an existing
            // header instead of replacing it.
            httpClient.DefaultRequestHeaders.Remove("Client-Id");
            httpClient.DefaultRequestHeaders.Add("Client-Id", clientId);
        }

        /// <summary>
        /// Logs entry and then failure, and returns null, so no upload session is ever created.
        /// </summary>
        public override VideoUploadSession InitVideoUpload(string filePath, string title, string description, VideoPrivacy privacy)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed");
            return null;
        }

        /// <summary>
        /// Never reads the file; connectionError is false, so callers see a plain failure rather
        /// than a network fault.
        /// </summary>
        public override VideoUploadSession VideoUpload(VideoUploadSession session, string filePath, out bool connectionError, CancellationToken? cancelToken = null)
        {
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");
            connectionError = false;
            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed");
            return null;
        }

        /// <summary>
        /// Reports success without contacting the service.
        /// </summary>
        public override bool FinishVideoUpload(VideoUploadSession session, string title, string description, VideoPrivacy privacy, out bool connectionError)
        {
            connectionError = false;
            return true;
        }

        public override bool CancelVideoUpload(VideoUploadSession session)
        {
            return true;
        }

        public override VideoStreamResult GetStreamingParams(out VideoStreamParams streamParams)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            streamParams = null;

            try
            {
                // For example, UserId 123 passes broadcaster_id=123 with the streams/key request.
                var channelInfo = Get<ChannelInfoResult>("streams/key", $"broadcaster_id={UserId}");
                if (channelInfo != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Got channel info");
                    streamParams = new VideoStreamParams();
                    // Only the first entry is read; an empty data array throws, which the catch
                    // below reports as ConnectionProblem.
                    streamParams.Key = channelInfo.data[0].stream_key;

                    // Ingests live on another host, so a fresh client is used, without the Helix
                    // auth headers.
                    using (var http = new HttpClient())
                    {
                        // With no trailing slash, a relative "ingests" resolves back to this same
                        // URL, not ingests/ingests.
                        http.BaseAddress = new Uri("https://ingest.twitch.tv/ingests");
                        var ingests = Get<IngestsResult>(http, "ingests", null);
                        if (ingests != null && ingests.ingests != null && ingests.ingests.Count() > 0)
                        {
                            // The lowest priority value wins; for priorities 3, 1 and 2 the one
                            // with 1 is picked.
                            var orderedIngests = ingests.ingests.OrderBy(x => x.priority).ToArray();
                            // A template ending in {stream_key} becomes its bare prefix, because
                            // the key is passed separately in Key.
                            streamParams.URL = orderedIngests[0].url_template.Replace("{stream_key}", "");
                        }
                        else
                        {
                            // URL stays unset, yet the method still returns Success with only the
                            // key filled in.
                            BBLog.Error(MethodBase.GetCurrentMethod(), "Can't get ingest");
                        }
                    }

                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with success");
                    return VideoStreamResult.Success;
                }
                else
                {
                    // A 403 from the key request maps to TwoFARequired; any other null result
                    // falls through to Error.
                    if (lastErrorCode == HttpStatusCode.Forbidden)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with forbidden error");
                        return VideoStreamResult.TwoFARequired;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from the ingest lookup, is reported as
                // ConnectionProblem.
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with connection problem");
                return VideoStreamResult.ConnectionProblem;
            }

            BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with error");
            return VideoStreamResult.Error;
        }
    }
}
