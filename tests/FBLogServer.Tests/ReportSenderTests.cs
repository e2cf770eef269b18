/*
 * Runs the report sender against a loopback server that records each request body and answers with
 * a status the test can set. xUnit makes a new test-class instance per test, so each test gets its
 * own server and a 200 KB file to upload. Send wires up the Progress, Complete and Error events
 * and waits at most 20 s for the upload. The tests show that success raises Complete(false),
 * cancelling raises Complete(true), and a server error raises only Error.
 */
using BBLogLibraryCore;
using FBProLogServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace FBLogServer.Tests
{
    /// <summary>The report server on 127.0.0.1: keeps each request body and answers with the set status.</summary>
    public sealed class FakeReportServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly List<string> Bodies = new List<string>();
        public int Status = 200;
        public string Url { get; }

        public FakeReportServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Requests go to /api/log/create, which falls under the registered /api/log/ prefix,
            // so the listener accepts them.
            Url = $"http://127.0.0.1:{port}/api/log/create";
            listener.Prefixes.Add($"http://127.0.0.1:{port}/api/log/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // Closing the listener makes GetContext throw, which ends the loop.
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    lock (Bodies) Bodies.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
                    // Status is read on every request, so a test that sets it before sending
                    // changes the reply.
                    context.Response.StatusCode = Status;
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); }
    }

    public class ReportSenderTests : IDisposable
    {
        readonly FakeReportServer server = new FakeReportServer();
        readonly string zip = Path.GetTempFileName();
        readonly BBSendLogParams prm = new BBSendLogParams { Email = "user@example.com", Subject = "FBEx7 report - user@example.com", Text = "It froze" };
        readonly List<int> progress = new List<int>();
        /// <summary>
        /// The nullable type separates "Complete never raised" (null) from Complete(false).
        /// </summary>
        bool? completed;
        bool failed;

        public ReportSenderTests()
        {
            // 200 KB of zero bytes is written to the temp file that is sent as the zip.
            File.WriteAllBytes(zip, new byte[200 * 1024]);
        }

        public void Dispose() { server.Dispose(); File.Delete(zip); }

        void Send(string url, CancellationToken token)
        {
            var sender = new ReportSender(url);
            sender.Progress += p => progress.Add(p);
            sender.Complete += c => completed = c;
            sender.Error += () => failed = true;
            // Wait returns false if the task has not finished within 20 s, so a hang fails the
            // test instead of blocking it.
            Assert.True(sender.Send(zip, prm, token).Wait(20000));
        }

        [Fact]
        public void PostsTheZipWithTheReportFieldsAndCompletes()
        {
            Send(server.Url, CancellationToken.None);

            // A successful upload raises Complete with false and ends with progress at 100.
            // Exactly one body is posted, and it contains the form fields and the file name.
            Assert.False(completed);
            Assert.False(failed);
            Assert.Equal(100, progress[progress.Count - 1]);
            string body = Assert.Single(server.Bodies);
            Assert.Contains("user@example.com", body);
            Assert.Contains("It froze", body);
            Assert.Contains("filename=" + Path.GetFileName(zip), body);
        }

        [Fact]
        public void ServerErrorRaisesError()
        {
            // With a 500 reply the test expects Error and no Complete.
            server.Status = 500;

            Send(server.Url, CancellationToken.None);

            Assert.True(failed);
            Assert.Null(completed);
        }

        [Fact]
        public void CancelledSendCompletesAsCancelled()
        {
            // An already-cancelled token must give Complete(true) and no Error.
            Send(server.Url, new CancellationToken(true));

            Assert.True(completed);
            Assert.False(failed);
        }
    }
}
