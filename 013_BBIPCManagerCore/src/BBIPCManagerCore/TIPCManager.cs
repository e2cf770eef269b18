using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BBIPCManagerCore
{
    /// <summary>
    /// One frame between a manager and the manager that serves its server id.
    /// </summary>
    internal class TIPCPacket
    {
        public const int OpMessage = 0, OpRegister = 1, OpList = 2, OpLeave = 3, OpAnswer = 4;

        public int Op;
        public ulong Req;
        public int Type;
        public string Body;
        public ulong Id;
        public bool Reply;
        public string From;
        public string FromName;
        public string To;
        public string ToName;
        public bool ExcludeSelf;
        public int Count;
        public BBIPCClient Client;
        public BBIPCClient[] Clients;
    }

    /// <summary>
    /// Length-prefixed JSON frames over one loopback connection; writes from several threads are serialized.
    /// </summary>
    internal class TIPCLink
    {
        readonly TcpClient tcp;
        readonly NetworkStream stream;

        public volatile bool Closed;

        public TIPCLink(TcpClient tcp)
        {
            this.tcp = tcp;
            tcp.NoDelay = true;
            stream = tcp.GetStream();
        }

        public bool Write(TIPCPacket packet)
        {
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(packet));
            byte[] frame = new byte[body.Length + 4];
            BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
            body.CopyTo(frame, 4);
            try
            {
                lock (stream)
                    stream.Write(frame, 0, frame.Length);
                return true;
            }
            catch (Exception)
            {
                Close();
                return false;
            }
        }

        /// <summary>
        /// Returns null once the connection is closed or carries something that is not a frame.
        /// </summary>
        public TIPCPacket Read()
        {
            try
            {
                byte[] size = ReadBytes(4);
                int length = size == null ? -1 : BitConverter.ToInt32(size, 0);
                byte[] body = length < 0 || length > 64 << 20 ? null : ReadBytes(length);
                return body == null ? null : JsonConvert.DeserializeObject<TIPCPacket>(Encoding.UTF8.GetString(body));
            }
            catch (Exception)
            {
                return null;
            }
        }

        byte[] ReadBytes(int count)
        {
            byte[] data = new byte[count];
            for (int done = 0, read; done < count; done += read)
                if ((read = stream.Read(data, done, count - done)) <= 0)
                    return null;
            return data;
        }

        public void Close()
        {
            Closed = true;
            try
            {
                tcp.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            tcp.Close();
        }
    }

    /// <summary>
    /// Managed working half of BBIPCManager (stands where the native TIPCManager block was). The first manager
    /// for a server id listens on a loopback port derived from the id and routes messages between the managers
    /// that join it; when it ends, one of the others takes the port over and the rest join that one.
    /// </summary>
    internal class TIPCManager
    {
        const int AnswerWait = 5000;

        static readonly ulong processBits = (ulong)(uint)Process.GetCurrentProcess().Id << 32;
        static long lastId;

        readonly int port;
        readonly BBIPCClient self;
        readonly object sync = new object();
        readonly ManualResetEvent joined = new ManualResetEvent(false);
        readonly ConcurrentDictionary<ulong, TaskCompletionSource<TIPCPacket>> waits = new ConcurrentDictionary<ulong, TaskCompletionSource<TIPCPacket>>();
        readonly ConcurrentDictionary<ulong, BBIPCManagerMessageEventArgs> results = new ConcurrentDictionary<ulong, BBIPCManagerMessageEventArgs>();
        readonly BlockingCollection<BBIPCManagerMessageEventArgs> events = new BlockingCollection<BBIPCManagerMessageEventArgs>();
        // Served clients by id with their connection; null is the serving manager itself.
        readonly Dictionary<string, KeyValuePair<BBIPCClient, TIPCLink>> clients = new Dictionary<string, KeyValuePair<BBIPCClient, TIPCLink>>();
        TcpListener listener;
        TIPCLink hubLink;
        bool disposed;

        public TIPCManager(string serverId, string clientName, Action<BBIPCManagerMessageEventArgs> onMessage)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(serverId))
                hash = (hash ^ b) * 16777619;
            port = 20000 + (int)(hash % 12000);
            self = new BBIPCClient { Id = Guid.NewGuid().ToString("N"), Name = clientName, ProcessId = Process.GetCurrentProcess().Id };
            new Thread(() =>
            {
                foreach (var e in events.GetConsumingEnumerable())
                    onMessage(e);
            }) { IsBackground = true, Name = "BBIPCManager events" }.Start();
            if (!Join())
            {
                events.CompleteAdding();
                throw new IOException("Cannot serve or join IPC server id " + serverId + " on port " + port);
            }
        }

        public string Id => self.Id;

        static ulong NextId() => processBits | (uint)Interlocked.Increment(ref lastId);

        /// <summary>
        /// Serves the port if it is free, else joins the manager that serves it; retries for a while since
        /// after the serving manager ends the others race for its port.
        /// </summary>
        bool Join()
        {
            var random = new Random();
            for (DateTime end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end && !disposed; Thread.Sleep(random.Next(20, 100)))
                if (TryServe() || TryConnect())
                    return true;
            return false;
        }

        bool TryServe()
        {
            // No address reuse: a second listener on the port must fail (under Mono reuse also lets it share the port).
            var l = new TcpListener(IPAddress.Loopback, port);
            try
            {
                l.Start();
            }
            catch (SocketException)
            {
                return false;
            }
            lock (sync)
            {
                if (disposed)
                {
                    l.Stop();
                    return false;
                }
                listener = l;
                clients[self.Id] = new KeyValuePair<BBIPCClient, TIPCLink>(self, null);
            }
            new Thread(() => Accept(l)) { IsBackground = true, Name = "BBIPCManager server" }.Start();
            joined.Set();
            return true;
        }

        void Accept(TcpListener l)
        {
            while (true)
            {
                TIPCLink link;
                try
                {
                    link = new TIPCLink(l.AcceptTcpClient());
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(link)) { IsBackground = true, Name = "BBIPCManager client" }.Start();
            }
        }

        void Serve(TIPCLink link)
        {
            string id = null;
            TIPCPacket packet;
            while ((packet = link.Read()) != null)
            {
                if (packet.Op == TIPCPacket.OpRegister)
                    id = packet.Client.Id;
                link.Write(Route(packet, link));
                if (packet.Op == TIPCPacket.OpLeave)
                    break;
            }
            link.Close();
            lock (sync)
            {
                if (id != null && clients.TryGetValue(id, out var client) && client.Value == link)
                    clients.Remove(id);
            }
        }

        static bool IsTarget(TIPCPacket packet, BBIPCClient client)
        {
            if (packet.To != null)
                return client.Id == packet.To;
            return (packet.ToName == null || client.Name == packet.ToName) && !(packet.ExcludeSelf && client.Id == packet.From);
        }

        /// <summary>
        /// The serving manager's handling of a packet from a client (link) or from itself (null).
        /// </summary>
        TIPCPacket Route(TIPCPacket packet, TIPCLink link)
        {
            var answer = new TIPCPacket { Op = TIPCPacket.OpAnswer, Req = packet.Req };
            List<KeyValuePair<BBIPCClient, TIPCLink>> targets;
            lock (sync)
            {
                switch (packet.Op)
                {
                    case TIPCPacket.OpRegister:
                        clients[packet.Client.Id] = new KeyValuePair<BBIPCClient, TIPCLink>(packet.Client, link);
                        return answer;
                    case TIPCPacket.OpList:
                        answer.Clients = clients.Values.Select(x => x.Key).ToArray();
                        return answer;
                    case TIPCPacket.OpLeave:
                        clients.Remove(packet.From);
                        return answer;
                }
                targets = clients.Values.Where(x => IsTarget(packet, x.Key)).ToList();
            }
            foreach (var target in targets)
            {
                if (target.Value == null)
                    Deliver(packet);
                else if (!target.Value.Write(packet))
                    continue;
                answer.Count++;
            }
            return answer;
        }

        bool TryConnect()
        {
            var tcp = new TcpClient();
            try
            {
                tcp.Connect(IPAddress.Loopback, port);
            }
            catch (SocketException)
            {
                tcp.Close();
                return false;
            }
            var link = new TIPCLink(tcp);
            lock (sync)
            {
                if (disposed)
                {
                    link.Close();
                    return false;
                }
                hubLink = link;
            }
            new Thread(() => Listen(link)) { IsBackground = true, Name = "BBIPCManager connection" }.Start();
            if (Ask(link, new TIPCPacket { Op = TIPCPacket.OpRegister, Client = self }, out _) != null)
            {
                joined.Set();
                return true;
            }
            lock (sync)
                hubLink = null;
            link.Close();
            return false;
        }

        /// <summary>
        /// Reads what the serving manager sends; when it goes away, serves or joins again.
        /// </summary>
        void Listen(TIPCLink link)
        {
            TIPCPacket packet;
            while ((packet = link.Read()) != null)
            {
                if (packet.Op != TIPCPacket.OpAnswer)
                    Deliver(packet);
                else if (waits.TryGetValue(packet.Req, out var wait))
                    wait.TrySetResult(packet);
            }
            link.Close();
            lock (sync)
            {
                if (hubLink != link || disposed)
                    return;
                hubLink = null;
                joined.Reset();
            }
            Join();
        }

        void Deliver(TIPCPacket packet)
        {
            if (packet.Reply && waits.TryGetValue(packet.Id, out var wait))
                wait.TrySetResult(packet);
            else
            {
                try
                {
                    events.Add(ToArgs(packet));
                }
                catch (InvalidOperationException)
                {
                    // Closed meanwhile.
                }
            }
        }

        static BBIPCManagerMessageEventArgs ToArgs(TIPCPacket packet)
            => new BBIPCManagerMessageEventArgs { Type = packet.Type, ClientId = packet.From, ClientName = packet.FromName, MessageId = packet.Id, Message = packet.Body };

        TIPCPacket Ask(TIPCLink link, TIPCPacket packet, out bool sent)
        {
            packet.Req = NextId();
            var wait = new TaskCompletionSource<TIPCPacket>();
            waits[packet.Req] = wait;
            sent = link.Write(packet);
            // A link that drops before the answer counts as not sent, so the packet goes again after rejoining.
            int waited = 0;
            while (sent && !wait.Task.Wait(20) && (waited += 20) < AnswerWait)
                sent = !link.Closed;
            waits.TryRemove(packet.Req, out wait);
            return wait.Task.IsCompleted ? wait.Task.Result : null;
        }

        /// <summary>
        /// Hands a packet to the serving manager and returns its answer, or null when there is none.
        /// </summary>
        TIPCPacket Request(TIPCPacket packet)
        {
            packet.From = self.Id;
            packet.FromName = self.Name;
            bool sent = false;
            while (joined.WaitOne(AnswerWait * 2))
            {
                TIPCLink link;
                lock (sync)
                {
                    if (disposed)
                        return null;
                    if (listener != null)
                        return Route(packet, null);
                    link = hubLink;
                }
                // A packet that could not be written goes again once Listen has replaced the dropped link.
                var answer = link == null ? null : Ask(link, packet, out sent);
                if (sent)
                    return answer;
                Thread.Sleep(50);
            }
            return null;
        }

        public int Post(int type, string message, string clientId, string clientName, bool excludeSelf, ulong messageId)
        {
            var packet = new TIPCPacket { Type = type, Body = message, To = clientId, ToName = clientName, ExcludeSelf = excludeSelf, Id = messageId != 0 ? messageId : NextId(), Reply = messageId != 0 };
            return Request(packet)?.Count ?? 0;
        }

        /// <summary>
        /// Posts a message and waits for the reply to its id; a zero time-out waits while a target client lives.
        /// The reply is kept for TakeResult under the returned id.
        /// </summary>
        public ulong Send(int type, string message, string clientId, string clientName, bool excludeSelf, TimeSpan timeout)
        {
            var packet = new TIPCPacket { Type = type, Body = message, To = clientId, ToName = clientName, ExcludeSelf = excludeSelf, Id = NextId() };
            var wait = new TaskCompletionSource<TIPCPacket>();
            waits[packet.Id] = wait;
            if (Request(packet)?.Count > 0)
            {
                if (timeout != TimeSpan.Zero)
                    wait.Task.Wait(timeout);
                else
                    while (!wait.Task.Wait(500) && List().Any(x => IsTarget(packet, x)))
                    {
                    }
            }
            waits.TryRemove(packet.Id, out wait);
            if (wait.Task.IsCompleted)
                results[packet.Id] = ToArgs(wait.Task.Result);
            return packet.Id;
        }

        public BBIPCManagerMessageEventArgs TakeResult(ulong messageId) => results.TryRemove(messageId, out var result) ? result : null;

        public BBIPCClient[] List() => Request(new TIPCPacket { Op = TIPCPacket.OpList })?.Clients ?? new BBIPCClient[0];

        /// <summary>
        /// Ready means a Message handler is installed; others wait for it before they talk to this client.
        /// </summary>
        public void SetReady(bool ready)
        {
            self.IsReady = ready;
            Request(new TIPCPacket { Op = TIPCPacket.OpRegister, Client = self });
        }

        /// <summary>
        /// Leaves the server id; the serving manager also drops its clients, which then serve or join anew.
        /// </summary>
        public void Close()
        {
            TIPCLink link;
            TcpListener l;
            List<TIPCLink> links;
            lock (sync)
            {
                if (disposed)
                    return;
                disposed = true;
                link = hubLink;
                l = listener;
                links = clients.Values.Select(x => x.Value).Where(x => x != null).ToList();
                clients.Clear();
            }
            if (link != null)
            {
                Ask(link, new TIPCPacket { Op = TIPCPacket.OpLeave, From = self.Id }, out _);
                link.Close();
            }
            l?.Stop();
            links.ForEach(x => x.Close());
            events.CompleteAdding();
            joined.Set();
        }
    }
}
