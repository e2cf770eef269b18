/*
 * Binds an HttpListener to a free loopback port and answers its requests on a background thread
 * until Dispose closes the listener. The test thread and the server thread share Log. Entries are
 * added under a lock, so a reader should lock Log as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PrideVex.Tests
{
    /// <summary>
    /// HTTP server on 127.0.0.1 for one test: each request (method, path and query, body) is
    /// logged and answered by the handler with status, body and extra headers. FTSClient.Tests and
    /// FBShared.Tests link this file too.
    /// </summary>
    public sealed class FakeServer : IDisposable
    {
        /// <summary>
        /// The handler adds any response headers to the dictionary it is given. A null reply is
        /// sent as an empty body.
        /// </summary>
        public delegate (int status, string reply) Handler(HttpListenerRequest request, string body, Dictionary<string, string> headers);

        private readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public readonly List<string> Log = new List<string>();

        public FakeServer(Handler handler)
        {
            // Binding to port 0 lets the OS pick a free port. The probe is stopped so that the
            // HttpListener can register the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext blocks until a request arrives. When Dispose closes the listener
                    // it throws, and the catch ends the thread.
                    try { ctx = listener.GetContext(); } catch { return; }
                    // The whole body is read as UTF-8 before the handler runs, so it can go into
                    // the log and reach the handler as a string.
                    string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    lock (Log) Log.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " " + body);
                    var headers = new Dictionary<string, string>();
                    var (status, reply) = handler(ctx.Request, body, headers);
                    ctx.Response.StatusCode = status;
                    foreach (var h in headers)
                        ctx.Response.AddHeader(h.Key, h.Value);
                    // ContentLength64 must be set before the body is written to the output stream,
                    // and Close then sends the response.
                    byte[] data = Encoding.UTF8.GetBytes(reply ?? "");
                    ctx.Response.ContentLength64 = data.Length;
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
