/*
 * Uploads recorded videos and starts or ends live streams on Facebook's Graph video host, by
 * sending requests through the inherited Post helper with the stored access token in every
 * parameter string. A file upload runs as a three-phase session. InitVideoUpload sends the start
 * phase with the file size and returns the session id and the first byte range. VideoUpload sends
 * one byte range per call and returns the next range the server asks for. FinishVideoUpload then
 * publishes the video with its title, description and privacy. SetAccessToken must come before any
 * request, and most failures are logged and reported as null, false or a VideoStreamResult value
 * rather than thrown.
 */
using BBLogLibraryCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.ServiceModel.Security;
using System.Threading;
using System.Threading.Tasks;

namespace PrideVex.Social
{
    public class FacebookClient : SocialClient
    {
        /// <summary>
        /// Set only by SetAccessToken and appended to every request's parameters; it stays null
        /// until then.
        /// </summary>
        string accessToken;

        public FacebookClient()
        {
            // Relative paths such as me/videos or a bare video id resolve against this base
            // address of the inherited client.
            httpClient.BaseAddress = new Uri($"https://graph-video.facebook.com/");
        }

        public override void SetAccessToken(string clientId, string userId, string accessToken)
        {
            // The client and user ids are not used here; only the token is kept.
            this.accessToken = accessToken;
        }

        public override VideoUploadSession InitVideoUpload(string filePath, string title,
                                                            string description, VideoPrivacy privacy)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            try
            {
                // Reading Length below throws when the file does not exist, and the catch turns
                // that into a null result.
                FileInfo fileInfo = new FileInfo(filePath);

                if (fileInfo == null)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, file not found");
                    return null;
                }

                // In the start phase the reply carries the video id, the upload session id and the
                // first byte range the server wants.
                var result = Post<dynamic>("me/videos", null,
                                    $"access_token={accessToken}&upload_phase=start&file_size={fileInfo.Length}");

                if (result == null)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, start failed");
                    return null;
                }

                // StartOffset and EndOffset bound the first chunk to send; VideoUpload reads them
                // on its first call.
                return new VideoUploadSession
                {
                    VideoId = result.video_id,
                    SessionData = result.upload_session_id,
                    StartOffset = result.start_offset,
                    EndOffset = result.end_offset
                };
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }

            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed");
            return null;
        }

        public override bool CancelVideoUpload(VideoUploadSession session)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            try
            {
                // The cancel phase asks the server to drop the session; any exception gives false,
                // and any reply gives true.
                Post("me/videos", null,
                                   $"access_token={accessToken}" +
                                   $"&upload_phase=cancel" +
                                   $"&upload_session_id={session.SessionData}");

                BBLog.Error(MethodBase.GetCurrentMethod(), "Success");
                return true;
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }

            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed");
            return false;
        }

        public override bool FinishVideoUpload(VideoUploadSession session, string title,
            string description, VideoPrivacy privacy, out bool connectionError)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            connectionError = false;

            try
            {
                // Escaping keeps spaces, ampersands and equals signs in user text from splitting
                // the parameter string; for example "a&b c" becomes "a%26b%20c".
                title = Uri.EscapeDataString(title);
                description = Uri.EscapeDataString(description);

                // privacy is written as its enum name inside a small JSON object with a single
                // value field.
                dynamic result = Post<dynamic>("me/videos", null,
                                                $"access_token={accessToken}" +
                                                $"&upload_phase=finish" +
                                                $"&upload_session_id={session.SessionData}" +
                                                $"&title={title}" +
                                                $"&description={description}" +
                                                $"&privacy={{\"value\":\"{privacy}\"}}" +
                                                $"&content_category=VIDEO_GAMING");


                BBLog.Info(MethodBase.GetCurrentMethod(), "Success");
                // A null reply, or one without a success field, makes this cast throw, so it lands
                // in the catch and is reported as a connection error.
                return (bool)result.success;
            }
            catch (Exception e)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Post<dynamic> exception");
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);

                connectionError = true;
                return false;
            }
        }

        public override VideoUploadSession VideoUpload(VideoUploadSession session, string filePath,
                                                       out bool connectionError, CancellationToken? cancelToken = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Offsets are changed on the object Clone returns, so the caller should use the
            // returned session for the next call.
            session = (VideoUploadSession)session.Clone();
            connectionError = false;

            // A start at or past the end means the server has every byte; the session comes back
            // unchanged and the caller can move on to FinishVideoUpload.
            if (session.StartOffset >= session.EndOffset)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit no more upload chunks");
                return session;
            }

            try
            {
                if (new FileInfo(filePath) == null)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, file not found");
                    return null;
                }

                using (MultipartFormDataContent form = new MultipartFormDataContent())
                {
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // For example, offsets 0 and 1048576 give a 1048576-byte chunk read from
                        // the start of the file; later calls read from wherever the server's last
                        // reply points.
                        long chunkSize = session.EndOffset - session.StartOffset;

                        fs.Position = session.StartOffset;
                        Byte[] chunkData = new byte[chunkSize];
                        fs.Read(chunkData, 0, (int)chunkSize);

                        using (ByteArrayContent fileContent = new ByteArrayContent(chunkData))
                        {
                            // The part name is the one the transfer phase reads; the file name
                            // only carries the source extension.
                            form.Add(fileContent, "video_file_chunk", "chunk" + Path.GetExtension(filePath));
                            dynamic result = null;

                            try
                            {
                                // cancelToken is passed through so the caller can abort a long
                                // chunk transfer.
                                result = Post<dynamic>("me/videos", form, $"access_token={accessToken}" +
                                                                                $"&upload_phase=transfer" +
                                                                                $"&start_offset={session.StartOffset}" +
                                                                                $"&upload_session_id={session.SessionData}", cancelToken);
                            }
                            catch (Exception e)
                            {
                                // A cancelled request returns the session with its old offsets and
                                // connectionError false, so the same chunk can be sent again
                                // later.
                                if (e.InnerException is TaskCanceledException)
                                {
                                    BBLog.Error(MethodBase.GetCurrentMethod(), "Post<dynamic> cancelled");
                                    return session;
                                }

                                BBLog.Error(MethodBase.GetCurrentMethod(), "Post<dynamic> exception");
                                BBLog.Exception(MethodBase.GetCurrentMethod(), e);

                                // Other transfer failures leave the server session open and report
                                // a connection error, so the caller can retry or cancel it.
                                connectionError = true;

                                return null;
                            }

                            if (result != null)
                            {
                                // The server's reply picks the next range; once it returns equal
                                // offsets, the next call exits early.
                                session.StartOffset = result.start_offset;
                                session.EndOffset = result.end_offset;

                                return session;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }

            // Reached only when the reply was null or when reading or building the chunk threw;
            // the server session is cancelled before null is returned.
            CancelVideoUpload(session);

            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed");
            return null;
        }

        public override VideoStreamResult GetStreamingParams(out VideoStreamParams streamParams)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            streamParams = null;

            try
            {
                // Creates a live video that starts at once; the reply gives its id and a secure
                // stream URL that holds the stream key.
                dynamic result = Post<dynamic>("me/live_videos", null,
                    $"status=LIVE_NOW&access_token={accessToken}");

                if (result != null)
                {
                    streamParams = new VideoStreamParams();

                    streamParams.VideoId = result.id;
                    streamParams.URL = result.secure_stream_url;
                    streamParams.Key = "";

                    // Splits the URL at its last slash, so a URL ending in /rtmp/abc becomes one
                    // ending in /rtmp/ with Key abc; with no slash the whole URL stays and Key
                    // stays empty.
                    int i = streamParams.URL.LastIndexOf('/');
                    if (i != -1)
                    {
                        streamParams.Key = streamParams.URL.Substring(i + 1);
                        streamParams.URL = streamParams.URL.Remove(i + 1);
                    }

                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with success");
                    return VideoStreamResult.Success;
                }
            }
            catch (Exception e)
            {
                // Exceptions, including a reply that lacks an expected field, are reported as
                // connection problems; only a null reply gives Error.
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with connection problem");
                return VideoStreamResult.ConnectionProblem;
            }

            BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with error");
            return VideoStreamResult.Error;
        }

        public VideoStreamResult StopStream(string videoId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            try
            {
                // Posting to the live video's own id path with end_live_video=true ends the
                // broadcast; videoId is an id such as the VideoId from GetStreamingParams.
                dynamic result = Post<dynamic>($"{videoId}", null,
                                                $"end_live_video=true&access_token={accessToken}");

                if (result != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with success");
                    return VideoStreamResult.Success;
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with connection problem");
                return VideoStreamResult.ConnectionProblem;
            }

            BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with error");
            return VideoStreamResult.Error;
        }
    }
}
