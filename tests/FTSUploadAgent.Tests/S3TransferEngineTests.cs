/*
 * Drives S3TransferEngine end to end against two local HTTP fakes. One plays the file-transfer
 * SOAP service that hands out upload settings; the other plays S3 and answers multipart upload
 * calls. The settings carry the fake S3 URL as Region, so all part traffic reaches that listener.
 * A gate on the S3 fake can hold each PUT, which lets tests pause, resume or delete an upload
 * mid-part, or keep one upload busy while another is added. State changes and part progress are
 * collected from the engine's events and checked against the request logs.
 */
using Blueberry.S3FileTransfer;
using FTS;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using Xunit;

namespace FTSUploadAgent.Tests
{
    /// <summary>
    /// An HTTP listener on 127.0.0.1 answering each request with what Answer returns for it; Requests keeps
    /// "METHOD path?query" of each one, Authorizations its Authorization header.
    /// </summary>
    public sealed class FakeServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly List<string> Requests = new List<string>();
        public readonly List<string> Authorizations = new List<string>();
        /// <summary>
        /// Called on a worker thread with each request and its body; returning null makes the reply
        /// a 500 with an empty body.
        /// </summary>
        public Func<HttpListenerRequest, string, string> Answer;
        public string Url { get; }

        public FakeServer()
        {
            // Binding port 0 lets the OS pick a free port; the probe is stopped so HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            // HttpListener prefixes must end with a slash; Url has none, so callers append paths
            // that start with one.
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which ends this loop.
                try { context = listener.GetContext(); } catch (Exception) { return; }
                // Each request is answered on its own thread, so a PUT held by a test's gate does
                // not stop other requests from being served.
                new Thread(() => Reply(context)) { IsBackground = true }.Start();
            }
        }

        void Reply(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            lock (Requests)
            {
                // Logged before Answer runs, so a request blocked in Answer already shows in
                // RequestsSoFar.
                Requests.Add(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery);
                Authorizations.Add(context.Request.Headers["Authorization"]);
            }
            string answer = Answer(context.Request, body);
            byte[] data = Encoding.UTF8.GetBytes(answer ?? "");
            context.Response.StatusCode = answer == null ? 500 : 200;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.AddHeader("ETag", "\"e" + Requests.Count + "\"");
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        public string[] RequestsSoFar()
        {
            // Returns a copy taken under the lock, since server threads keep adding while tests
            // read.
            lock (Requests)
                return Requests.ToArray();
        }

        public void Dispose() => listener.Close();
    }

    public class S3TransferEngineTests : IDisposable
    {
        readonly FakeServer fts = new FakeServer();
        readonly FakeServer s3 = new FakeServer();
        readonly string folder = Path.Combine(Path.GetTempPath(), "FTSUploadAgentTests", Guid.NewGuid().ToString("N"));
        readonly Dictionary<string, string> ftsAnswers = new Dictionary<string, string>();
        /// <summary>
        /// State names in event order; locked because the handler writes while tests read.
        /// </summary>
        readonly List<string> states = new List<string>();
        /// <summary>
        /// Starts open; a test Resets it to hold every incoming PUT until Set.
        /// </summary>
        readonly ManualResetEvent partGate = new ManualResetEvent(true);
        int progressEvents;
        S3TransferEngine engine;

        public S3TransferEngineTests()
        {
            // The agent's queue and temp folders go under the test's folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(folder, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
            Environment.SetEnvironmentVariable("APPDATA", Path.Combine(folder, "config"));
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(folder, "data"));
            Directory.CreateDirectory(folder);
            fts.Answer = (request, body) =>
            {
                string operation = request.Headers["SOAPAction"].Trim('"').Replace("http://tempuri.org/", "");
                // Locked because tests change answers while server threads read them; an unknown
                // operation gets an empty Response element.
                lock (ftsAnswers)
                    return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                        + $"<{operation}Response xmlns=\"http://tempuri.org/\">{(ftsAnswers.TryGetValue(operation, out string a) ? a : "")}</{operation}Response></soap:Body></soap:Envelope>";
            };
            s3.Answer = (request, body) =>
            {
                // Every part upload (PUT) waits here while the gate is closed.
                if (request.HttpMethod == "PUT")
                    partGate.WaitOne();
                // A POST with ?uploads starts the multipart upload and returns upload id U1; any
                // other POST completes it. PUTs and DELETEs get an empty 200.
                if (request.HttpMethod == "POST" && request.Url.Query.Contains("uploads"))
                    return "<InitiateMultipartUploadResult><Bucket>b</Bucket><Key>k</Key><UploadId>U1</UploadId></InitiateMultipartUploadResult>";
                if (request.HttpMethod == "POST")
                    return "<CompleteMultipartUploadResult><Bucket>b</Bucket><Key>k</Key><ETag>\"all\"</ETag></CompleteMultipartUploadResult>";
                return "";
            };
            // Default credentials are valid for 12 hours; the renewal tests replace them with ones
            // expiring in 30 minutes.
            AnswerUpload("StartUploadFile", "KEY1", DateTime.UtcNow.AddHours(12));
            ftsAnswers["CompleteUploadFile"] = "<CompleteUploadFileResult>Ok</CompleteUploadFileResult>";
            ftsAnswers["CancelUploadFile"] = "<CancelUploadFileResult>Ok</CancelUploadFileResult>";
        }

        void AnswerUpload(string operation, string accessKey, DateTime expiration)
        {
            // Region carries the fake S3 URL, so S3 requests go there; Expiration uses the
            // universal sortable "u" format.
            string settings = $"<Settings><ResultCode>0</ResultCode><Agent>AmazonS3</Agent><Bucket>videos</Bucket><Region>{s3.Url}</Region><Key>u1/clip.mp4</Key>"
                + $"<AWSAccessKey>{accessKey}</AWSAccessKey><AWSSecretKey>secret</AWSSecretKey><AccessToken>token</AccessToken>"
                + $"<Expiration>{expiration.ToString("u", CultureInfo.InvariantCulture)}</Expiration><FileURL>https://example.com/v/1</FileURL></Settings>";
            // The settings go as escaped text inside the Result element; only StartUploadFile also
            // returns the node path.
            lock (ftsAnswers)
                ftsAnswers[operation] = $"<{operation}Result>{SecurityElement.Escape(settings)}</{operation}Result>" + (operation == "StartUploadFile" ? "<nodePath>Movies/clip.mp4</nodePath>" : "");
        }

        void StartEngine(int partSize)
        {
            engine = new S3TransferEngine();
            engine.StateChange_Event += td => { lock (states) states.Add(td.State.ToString()); };
            engine.ProgressPart_Event += part => Interlocked.Increment(ref progressEvents);
            // s3ft may still be null right after construction, and the part size can be set only
            // once it exists; the wait fails the test after 5 seconds.
            Assert.True(SpinWait.SpinUntil(() => engine.s3ft != null, 5000));
            // Part size in bytes: 2500 bytes at 1024 split into parts of 1024, 1024 and 452.
            engine.s3ft.ChunkSizeInParts = partSize;
        }

        FTSClientErrorCode Add(string file, out string resultParam)
        {
            return engine.AddFileToUpload(file, "Movies/clip.mp4", "My clip", "user@example.com", "token", fts.Url + "/FTS/FTSWebService.asmx",
                new FTSClientMetadata { Type = "Movie", Guid = "g1" }, false, false, FBCPublicity.Private, "Movie", "MP4", "g1", out resultParam);
        }

        string NewFile(int size)
        {
            // Every call writes the same path, so a later call overwrites an earlier file with
            // zeros of the new size.
            string file = Path.Combine(folder, "clip.mp4");
            File.WriteAllBytes(file, new byte[size]);
            return file;
        }

        bool WaitForState(string state) => SpinWait.SpinUntil(() => { lock (states) return states.Contains(state); }, 20000);

        public void Dispose()
        {
            // Opened first, so PUTs held by a test are released before the engine stops and the
            // servers close.
            partGate.Set();
            engine?.Stop();
            fts.Dispose();
            s3.Dispose();
            // Removal is best effort; an IOException from files still open is ignored.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        [Fact]
        public void AddedFile_IsQueued_UploadedToTheAnswersEndpoint_AndCompletedWithTheService()
        {
            StartEngine(1024);
            string file = NewFile(2500);

            Assert.Equal(FTSClientErrorCode.Ok, Add(file, out _));

            Assert.True(WaitForState("Completed"));
            TransferDescription td = engine.GetFileDescription(file);
            Assert.Equal("videos", td.Bucket);
            Assert.Equal(s3.Url, td.Region);
            Assert.Equal("Movies/clip.mp4", td.FTSNode);
            // Three parts give three progress events and three PUTs, between the initiating POST
            // and the completing POST, in path-style bucket/key form.
            Assert.Equal(2500, td.lastCalculatedUploadedSize);
            Assert.Equal(3, progressEvents);
            string[] requests = s3.RequestsSoFar();
            Assert.StartsWith("POST /videos/u1/clip.mp4?uploads", requests[0]);
            Assert.Equal(3, requests.Count(x => x.StartsWith("PUT /videos/u1/clip.mp4?") && x.Contains("uploadId=U1")));
            Assert.StartsWith("POST /videos/u1/clip.mp4?uploadId=U1", requests.Last());
            // PendingFileAdd falls between the part uploads and Completed; the last service
            // request is a SOAP POST.
            Assert.Equal(new[] { "Scheduled", "InProgress", "PendingFileAdd", "Completed" }, states.ToArray());
            Assert.Equal("POST /FTS/FTSWebService.asmx", fts.RequestsSoFar().Last());
            Assert.Equal(FTSFileUploadStatus.Completed, FTSIPCFileStatus.CreateFromTransferDescription(td).Status);
        }

        [Fact]
        public void ServiceRefusal_IsReturned_AndNothingIsQueued()
        {
            StartEngine(1024);
            // Result code 13 maps to VideosQuotaExceeded, and ResultParam comes back through the
            // out argument.
            ftsAnswers["StartUploadFile"] = "<StartUploadFileResult>" + SecurityElement.Escape("<Settings><ResultCode>13</ResultCode><ResultParam>25</ResultParam></Settings>") + "</StartUploadFileResult>";

            Assert.Equal(FTSClientErrorCode.VideosQuotaExceeded, Add(NewFile(10), out string resultParam));
            Assert.Equal("25", resultParam);
            Assert.Empty(engine.GetAllFiles());
        }

        [Fact]
        public void Upload_CanBePaused_Resumed_AndRemoved()
        {
            StartEngine(1024);
            string file = NewFile(5000);
            // Closing the gate holds the first PUT, so the pause below lands mid-part.
            partGate.Reset();
            Assert.Equal(FTSClientErrorCode.Ok, Add(file, out _));
            Assert.True(WaitForState("InProgress"));

            // Paused during the first part: the part ends, the next one waits.
            Assert.Equal(TransferDescription.TransferStates.Paused, engine.PauseFile(file).State);
            partGate.Set();
            // 5000 bytes make five parts; after half a second only the held part has reported
            // progress, so no further PUT began while paused.
            Thread.Sleep(500);
            Assert.Equal(1, progressEvents);

            // Closed again, so the second part is held when it is sent and the next pause also
            // lands mid-part.
            partGate.Reset();
            engine.ResumeFile(file);
            Assert.True(SpinWait.SpinUntil(() => s3.RequestsSoFar().Count(x => x.StartsWith("PUT")) == 2, 10000));
            engine.PauseFile(file);
            partGate.Set();
            Assert.True(SpinWait.SpinUntil(() => progressEvents == 2, 10000));

            // Deleting aborts the multipart upload with a DELETE carrying the upload id; no
            // completing POST was ever sent, and no state name is recorded for the delete.
            Assert.NotNull(engine.DeleteFile(file));
            Assert.Empty(engine.GetAllFiles());
            Assert.Contains(s3.RequestsSoFar(), x => x.StartsWith("DELETE /videos/u1/clip.mp4?uploadId=U1"));
            Assert.DoesNotContain(s3.RequestsSoFar(), x => x.StartsWith("POST /videos/u1/clip.mp4?uploadId="));
            Assert.Equal(new[] { "Scheduled", "InProgress", "Paused", "InProgress", "Paused" }, states.ToArray());
        }

        [Fact]
        public void FileAddedWhileAnotherUploads_IsReportedQueued()
        {
            StartEngine(1024);
            // The held PUT keeps the first file InProgress while the second is added.
            partGate.Reset();
            Assert.Equal(FTSClientErrorCode.Ok, Add(NewFile(2000), out _));
            Assert.True(WaitForState("InProgress"));
            string second = Path.Combine(folder, "second.mp4");
            File.WriteAllBytes(second, new byte[10]);
            var reported = new List<FTSFileUploadStatus>();
            // Subscribed before the second Add so its first state change is caught; only events
            // for the second file are kept.
            engine.StateChange_Event += td => { if (td.Source == second) lock (reported) reported.Add(FTSIPCFileStatus.CreateFromTransferDescription(td).Status); };

            Assert.Equal(FTSClientErrorCode.Ok, Add(second, out _));

            Assert.True(SpinWait.SpinUntil(() => { lock (reported) return reported.Count > 0; }, 20000));
            Assert.Equal(FTSFileUploadStatus.Queued, reported[0]);
        }

        [Fact]
        public void CredentialsCloseToExpiry_AreRenewedBeforeTheUploadStarts()
        {
            // Keys expiring in 30 minutes are treated as close to expiry; the renewal call returns
            // NEWKEY, valid for 12 hours.
            AnswerUpload("StartUploadFile", "OLDKEY", DateTime.UtcNow.AddMinutes(30));
            AnswerUpload("UpdateUploadFileSettings", "NEWKEY", DateTime.UtcNow.AddHours(12));
            StartEngine(1024);
            string file = NewFile(100);

            Assert.Equal(FTSClientErrorCode.Ok, Add(file, out _));

            Assert.True(WaitForState("Completed"));
            Assert.Equal("NEWKEY", engine.GetFileDescription(file).AWSAccessKey);
            // A SigV4 Authorization header names the access key after "Credential=", so each S3
            // request here was signed with the renewed key.
            Assert.All(s3.Authorizations, x => Assert.Contains("Credential=NEWKEY/", x));
        }

        [Fact]
        public void FailedRenewal_RemovesTheUploadUnstarted()
        {
            AnswerUpload("StartUploadFile", "OLDKEY", DateTime.UtcNow.AddMinutes(30));
            // The renewal is refused with result code 11.
            ftsAnswers["UpdateUploadFileSettings"] = "<UpdateUploadFileSettingsResult>" + SecurityElement.Escape("<Settings><ResultCode>11</ResultCode></Settings>") + "</UpdateUploadFileSettingsResult>";
            StartEngine(1024);
            string file = NewFile(100);

            Assert.Equal(FTSClientErrorCode.Ok, Add(file, out _));

            // Waits for at least four service requests and an emptied queue; with no S3 request
            // made, the upload never started.
            Assert.True(SpinWait.SpinUntil(() => fts.RequestsSoFar().Length >= 4 && engine.GetAllFiles().Count == 0, 20000));
            Assert.Empty(s3.RequestsSoFar());
        }
    }
}
