using FTS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace FTSClient.Tests
{
    /// <summary>
    /// A file-transfer service on 127.0.0.1: answers each SOAP operation from a table, and only after
    /// SetLoginDetails with the right password has set the session cookie.
    /// </summary>
    public sealed class FakeFTSService : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, string> Answers = new Dictionary<string, string>();
        public readonly List<string> Requests = new List<string>();
        public string Url { get; }

        public FakeFTSService()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/FTS/FTSWebService.asmx";
            listener.Prefixes.Add($"http://127.0.0.1:{port}/FTS/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string operation = context.Request.Headers["SOAPAction"].Trim('"').Replace("http://tempuri.org/", "");
                lock (Requests) Requests.Add(body);
                string result = null;
                if (operation == "SetLoginDetails" && body.Contains("<Password>secret</Password>"))
                    context.Response.SetCookie(new Cookie("session", "s1"));
                else if (context.Request.Cookies["session"]?.Value != "s1" || !Answers.TryGetValue(operation, out result))
                {
                    Reply(context, 500, "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>Not signed in</faultstring></soap:Fault>");
                    continue;
                }
                Reply(context, 200, $"<{operation}Response xmlns=\"http://tempuri.org/\">{result}</{operation}Response>");
            }
        }

        static void Reply(HttpListenerContext context, int status, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + body + "</soap:Body></soap:Envelope>");
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        public void Dispose() => listener.Close();
    }

    public class FTSClientTests : IDisposable
    {
        readonly FakeFTSService service = new FakeFTSService();

        public void Dispose() => service.Dispose();

        [Fact]
        public void LogsIn_ListsNodes_AndStartsAnUpload()
        {
            service.Answers["EnumNodes"] = "<EnumNodesResult><Nodes><FTSNode><Id>4</Id><Name>clip.mp4</Name><Path>/Videos/clip.mp4</Path></FTSNode></Nodes><Marker>p2</Marker></EnumNodesResult>";
            service.Answers["StartUploadFile"] = "<StartUploadFileResult>" + SecurityElement.Escape("<Settings><ResultCode>0</ResultCode><Agent>AmazonS3</Agent></Settings>")
                + "</StartUploadFileResult><nodePath>/Videos/clip_1.mp4</nodePath>";
            var client = new FTS.FTSClient(service.Url);

            client.SetLoginDetails("user@example.com", "secret");
            var list = client.EnumNodes("/Videos", 10, "");
            string node = "/Videos/clip.mp4";
            string settings = client.StartUploadFile(ref node, "clip.mp4", new FTSClientMetadata { Title = "My clip", Shared = FBCPublicity.Private });

            Assert.Equal("/Videos/clip.mp4", Assert.Single(list.Nodes).Path);
            Assert.Equal("p2", list.Marker);
            Assert.Equal("<Settings><ResultCode>0</ResultCode><Agent>AmazonS3</Agent></Settings>", settings);
            Assert.Equal("/Videos/clip_1.mp4", node);
            var metadata = Regex.Match(service.Requests[2], "<metadata>(.*)</metadata>", RegexOptions.Singleline).Groups[1].Value;
            Assert.Contains("&lt;Title&gt;My clip&lt;/Title&gt;", metadata);
        }

        [Fact]
        public void WithoutLogin_CallsFailWithTheirEmptyResults()
        {
            service.Answers["EnumNodes"] = "<EnumNodesResult />";
            service.Answers["CompleteUploadFile"] = "<CompleteUploadFileResult>Ok</CompleteUploadFileResult>";
            var client = new FTS.FTSClient(service.Url);

            client.SetLoginDetails("user@example.com", "wrong");
            string node = "/Videos/clip.mp4";

            Assert.Null(client.EnumNodes("/Videos", 10, ""));
            Assert.Equal("", client.StartUploadFile(ref node, "clip.mp4", new FTSClientMetadata()));
            Assert.Equal(FTSClientErrorCode.Exception, client.CompleteUploadFile(node));
        }

        [Fact]
        public void CompleteUploadFile_ReturnsTheServiceCode()
        {
            service.Answers["CompleteUploadFile"] = "<CompleteUploadFileResult>DiskFull</CompleteUploadFileResult>";
            service.Answers["CancelUploadFile"] = "<CancelUploadFileResult>Ok</CancelUploadFileResult>";
            var client = new FTS.FTSClient(service.Url);
            client.SetLoginDetails("user@example.com", "secret");

            Assert.Equal(FTSClientErrorCode.DiskFull, client.CompleteUploadFile("/Videos/clip_1.mp4"));
            Assert.Equal(FTSClientErrorCode.Ok, client.CancelUploadFile("/Videos/clip_1.mp4"));
            Assert.Contains("<nodePath>/Videos/clip_1.mp4</nodePath>", service.Requests[1]);
        }
    }
}
