/*
 * Runs FTS.FTSClient against a fake SOAP service that answers each operation from a table and
 * records every request body. Sign-in is a cookie, set only when SetLoginDetails sends the right
 * password, and every other call needs that cookie. The tests check the parsed results of a
 * signed-in session. They also check the empty or error values the client returns when the service
 * faults.
 */
using FTS;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Text.RegularExpressions;
using PrideVex.Tests;
using Xunit;

namespace FTSClient.Tests
{
    /// <summary>
    /// A file-transfer service on 127.0.0.1: answers each SOAP operation from a table, and only after
    /// SetLoginDetails with the right password has set the session cookie.
    /// </summary>
    public sealed class FakeFTSService : IDisposable
    {
        readonly FakeServer server;
        /// <summary>
        /// Result XML per operation name, placed inside that operation's Response element.
        /// </summary>
        public readonly Dictionary<string, string> Answers = new Dictionary<string, string>();
        /// <summary>
        /// Bodies in arrival order, so index 0 is the sign-in call in each test.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        public string Url => server.Url + "FTS/FTSWebService.asmx";

        public FakeFTSService()
        {
            server = new FakeServer(Answer);
        }

        (int, string) Answer(HttpListenerRequest request, string body, Dictionary<string, string> headers)
        {
            // The SOAPAction header names the operation, quoted and prefixed with the tempuri
            // namespace; both are stripped, leaving for example "EnumNodes".
            string operation = request.Headers["SOAPAction"].Trim('"').Replace("http://tempuri.org/", "");
            lock (Requests) Requests.Add(body);
            headers["Content-Type"] = "text/xml; charset=utf-8";
            string result = null;
            // A right-password sign-in gets 200, the cookie and an empty result, since result is
            // still null. Any other call, including a wrong-password sign-in, faults with 500
            // unless the cookie is present and the table has an answer.
            if (operation == "SetLoginDetails" && body.Contains("<Password>secret</Password>"))
                headers["Set-Cookie"] = "session=s1";
            else if (request.Cookies["session"]?.Value != "s1" || !Answers.TryGetValue(operation, out result))
                return (500, Envelope("<soap:Fault><faultcode>soap:Client</faultcode><faultstring>Not signed in</faultstring></soap:Fault>"));
            return (200, Envelope($"<{operation}Response xmlns=\"http://tempuri.org/\">{result}</{operation}Response>"));
        }

        static string Envelope(string body) => "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
            + body + "</soap:Body></soap:Envelope>";

        public void Dispose() => server.Dispose();
    }

    public class FTSClientTests : IDisposable
    {
        readonly FakeFTSService service = new FakeFTSService();

        public void Dispose() => service.Dispose();

        [Fact]
        public void LogsIn_ListsNodes_AndStartsAnUpload()
        {
            service.Answers["EnumNodes"] = "<EnumNodesResult><Nodes><FTSNode><Id>4</Id><Name>clip.mp4</Name><Path>/Videos/clip.mp4</Path></FTSNode></Nodes><Marker>p2</Marker></EnumNodesResult>";
            // The upload settings travel as escaped XML text inside the result, and nodePath is a
            // second response element that the client reads back into its ref argument.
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
            // Requests[2] is the StartUploadFile call; its metadata goes as escaped XML text
            // inside the metadata element.
            var metadata = Regex.Match(service.Requests[2], "<metadata>(.*)</metadata>", RegexOptions.Singleline).Groups[1].Value;
            Assert.Contains("&lt;Title&gt;My clip&lt;/Title&gt;", metadata);
        }

        [Fact]
        public void WithoutLogin_CallsFailWithTheirEmptyResults()
        {
            // Answers exist, so the faults below come only from the missing cookie.
            service.Answers["EnumNodes"] = "<EnumNodesResult />";
            service.Answers["CompleteUploadFile"] = "<CompleteUploadFileResult>Ok</CompleteUploadFileResult>";
            var client = new FTS.FTSClient(service.Url);

            client.SetLoginDetails("user@example.com", "wrong");
            string node = "/Videos/clip.mp4";

            // Each faulted call yields its empty value: null for EnumNodes, "" for StartUploadFile
            // and the Exception code for CompleteUploadFile.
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

            // The text "DiskFull" maps to the enum member of that name; Requests[1] is this call,
            // and it carries the node path.
            Assert.Equal(FTSClientErrorCode.DiskFull, client.CompleteUploadFile("/Videos/clip_1.mp4"));
            Assert.Equal(FTSClientErrorCode.Ok, client.CancelUploadFile("/Videos/clip_1.mp4"));
            Assert.Contains("<nodePath>/Videos/clip_1.mp4</nodePath>", service.Requests[1]);
        }
    }
}
