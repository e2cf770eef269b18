/*
 * Runs a WebSocket server on one fixed local HTTP prefix. Start opens an HttpListener and a
 * background accept thread; that thread answers plain HTTP requests with 400 and gives each
 * accepted socket its own receive thread. Each complete incoming message is turned into an object
 * by the injected data factory and raised through DataReceived, and a client close frame raises
 * Closed. SendDataAsync serializes one object and sends it to every open socket at once. All
 * threads share one cancellation token; Stop cancels it, waits for the threads, closes the
 * listener and resets the fields so Start can run again.
 */
using BBLogLibraryCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrideVex
{
    public class WebSocketServer
    {
        #region Fields

        /// <summary>
        /// Pairs each socket's receive thread with its socket; entries are added when a client is
        /// accepted and are removed only when the whole list is cleared by Stop or a failed Start.
        /// </summary>
        private List<Tuple<Thread, WebSocket>> workingItems = new List<Tuple<Thread, WebSocket>>();
        private HttpListener httpListener;
        private CancellationTokenSource cancellationTokenSource;
        private Thread mainThread;
        private WebSocketDataFactory DataFactory;

        #endregion

        #region properties

        /// <summary>
        /// The started state rests only on the listener field, which Start and Stop set back to
        /// null on failure and shutdown.
        /// </summary>
        public bool IsStarted => httpListener != null;

        #endregion

        #region events

        public event EventHandler<object> DataReceived;
        public event EventHandler Closed;
        #endregion

        #region constructor and destructor

        public WebSocketServer(WebSocketDataFactory DataFactory)
        {
            this.DataFactory = DataFactory;
        }

        #endregion

        /// <summary>
        /// Returns true once the listener is listening and the accept thread is running. On any
        /// exception it resets every field and returns false. The cancellation source is created
        /// before the thread starts because Execute reads its token right away.
        /// </summary>
        public bool Start()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            try
            {
                this.cancellationTokenSource = new CancellationTokenSource();

                this.httpListener = new HttpListener();
                this.httpListener.Prefixes.Add("http://localhost:80/flashback/");
                this.httpListener.Start();

                this.mainThread = new Thread(new ThreadStart(this.Execute));
                this.mainThread.Start();
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                this.httpListener = null;
                this.cancellationTokenSource = null;
                this.mainThread = null;
                this.workingItems.Clear();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", this.IsStarted);
            return this.IsStarted;
        }

        /// <summary>
        /// When closeObj is given, it is sent to every open client and awaited before the token is
        /// cancelled, so that the send is not aborted. Calling Stop when the server is not started
        /// does nothing.
        /// </summary>
        public void Stop(object closeObj = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (this.IsStarted == false)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, not started");
                return;
            }

            if (closeObj != null)
            {
                this.SendDataAsync(closeObj).Wait();
            }

            // The order matters: cancelling ends the accept loop and each socket loop, Join waits
            // for Execute (which itself joins the socket threads), and only then is the listener
            // closed.
            this.cancellationTokenSource.Cancel();
            this.mainThread.Join();
            this.httpListener.Close();

            this.httpListener = null;
            this.cancellationTokenSource = null;
            this.mainThread = null;
            this.workingItems.Clear();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Returns false when the serializer yields null or an empty string, or when no socket is
        /// open. Otherwise it returns true after every send has finished; a failed send makes the
        /// await throw.
        /// </summary>
        public async Task<bool> SendDataAsync(object obj)
        {
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");
            var message = this.DataFactory.Serialize(obj);
            if (string.IsNullOrEmpty(message))
            {
                BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit with false, empty data");
                return false;
            }

            List<Task> tasks = new List<Task>();

            // Open sockets are collected under the same lock that the accept thread takes when
            // adding, and the sends are only awaited after the lock is released.
            lock (this.workingItems)
            {
                foreach (var item in this.workingItems)
                {
                    if (item.Item2.State == WebSocketState.Open)
                    {
                        tasks.Add(SendAsync(item.Item2, message, this.cancellationTokenSource.Token));
                    }
                }
            }

            if (tasks.Count > 0)
            {
                await Task.WhenAll(tasks.ToArray());
                BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit with true, task count {0}", tasks.Count);
                return true;
            }
            else
            {
                BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit with false");
                return false;
            }
        }

        private void Execute()
        {
            BBLog.SetThreadName("WebSocketServerThread");
            var cancelToken = this.cancellationTokenSource.Token;
            try
            {
                while (!cancelToken.IsCancellationRequested)
                {
                    // The filter lets an exception thrown after cancellation skip this handler, so
                    // it leaves the loop through the outer handlers instead of being logged and
                    // retried.
                    try
                    {
                        var context = this.httpListener.GetContextAsync().AsCancellable(cancelToken).Result;

                        if (context.Request.IsWebSocketRequest)
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Request from client, accept");
                            var socketContext = context.AcceptWebSocketAsync(null).AsCancellable(cancelToken).Result;
                            // Each socket thread gets the shared token and is listed before it
                            // starts, so Execute can join it at shutdown.
                            Thread thread = new Thread(() => { ProcessSocket(this, socketContext.WebSocket, cancelToken); });
                            lock (this.workingItems)
                            {
                                this.workingItems.Add(new Tuple<Thread, WebSocket>(thread, socketContext.WebSocket));
                            }
                            thread.Start();
                        }
                        else
                        {
                            context.Response.StatusCode = 400;
                            context.Response.Close();
                        }
                    }
                    catch (Exception ex) when (!cancelToken.IsCancellationRequested)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Exception in loop");
                        BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "OperationCanceledException {0}", ex.ToString());
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Before wait for working items");
            // Execute waits for every socket thread to exit before it returns, so Stop's Join on
            // this thread also covers them.
            foreach (var item in this.workingItems)
            {
                item.Item1.Join();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #region static

        private static void ProcessSocket(WebSocketServer self, WebSocket socket, CancellationToken ct)
        {
            BBLog.SetThreadName(string.Format("WebSocketThread_0x{0:X8}", socket.GetHashCode()));
            // The 4 KB buffer is reused on every receive. For example, a 10,000-byte message needs
            // at least three receives (4096 + 4096 + 1808 bytes), and each is appended to the
            // stream below.
            var inputBuffer = new ArraySegment<byte>(new byte[4 * 1024]);
            // A message can take several receives (split into frames, or longer than the buffer):
            // its bytes are gathered until its end.
            var message = new System.IO.MemoryStream();
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                try
                {
                    var receiveResult = socket.ReceiveAsync(inputBuffer, ct).AsCancellable(ct).Result;
                    // After the client's close frame the loop stops, and the close handshake is
                    // answered by CloseOutputAsync further down.
                    if (receiveResult.MessageType == WebSocketMessageType.Close)
                    {
                        self.Closed(self, new EventArgs());
                        break;
                    }

                    message.Write(inputBuffer.Array, inputBuffer.Offset, receiveResult.Count);
                    if (!receiveResult.EndOfMessage)
                    {
                        continue;
                    }
                    // GetBuffer returns the stream's whole backing array, which may be longer than
                    // the data, so Length bounds the decode. SetLength(0) then empties the stream
                    // for the next message and keeps its capacity.
                    var text = GetMessage(new ArraySegment<byte>(message.GetBuffer()), (int)message.Length);
                    message.SetLength(0);

                    // A null result from the factory is dropped, and no event is raised for it.
                    var obj = self.DataFactory.Deserialize(text);
                    if (obj != null)
                    {
                        self.DataReceived(self, obj);
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exception in loop");
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                    // Receive errors are logged and the loop goes on. It ends only when the socket
                    // leaves the Open state or cancellation is requested.
                    continue;
                }
            }

            try
            {
                // No token is passed, so this close frame is still sent after the shared token has
                // been cancelled. Failures here are only logged.
                socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait();
                socket.Dispose();
            }
            catch (Exception ex)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exception on close and dispose");
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private static async Task SendAsync(WebSocket socket, string message, CancellationToken ct)
        {
            // The whole message is UTF-8 encoded and sent as one final text frame.
            var buffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(message));
            await socket.SendAsync(buffer, WebSocketMessageType.Text, true, ct);
        }

        private static String GetMessage(ArraySegment<byte> buffer, int count)
        {
            // Decodes count bytes starting at the segment's offset and ignores the rest of the
            // array.
            return Encoding.UTF8.GetString(buffer.Array, buffer.Offset, count);
        }

        #endregion
    }
}
