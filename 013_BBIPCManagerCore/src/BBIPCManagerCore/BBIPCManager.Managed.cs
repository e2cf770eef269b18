/*
 * Public front of the IPC manager over TIPCManager. The constructor builds the TIPCManager and
 * passes every incoming message to raise_Message. Post overloads return how many clients the
 * serving manager wrote the message to, and 0 when no answer came. Send overloads post, wait for a
 * reply with the same message id and then take that stored reply through GetSendResult. The Object
 * variants serialize with Json.NET before delegating to the string versions.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BBIPCManagerCore
{
    /// <summary>
    /// Signature for handlers of incoming messages, whose sender is the BBIPCManager.
    /// </summary>
    public delegate void BBIPCManagerMessageHandler(object sender, BBIPCManagerMessageEventArgs e);

    /// <summary>
    /// The half of BBIPCManager that was native, over the managed TIPCManager. A MessageId other than 0
    /// posts a reply to that message; ExcludeSelf leaves out the posting client.
    /// </summary>
    public partial class BBIPCManager
    {
        /// <summary>
        /// Registers clientName under serverId: serves the id when no other manager does, else joins it.
        /// </summary>
        public BBIPCManager(string serverId, string clientName)
        {
            // TIPCManager throws IOException when it can neither serve nor join within its retry
            // period. Handlers run on its background event thread, not on the caller's thread.
            ipcManagerBase = new TIPCManager(serverId, clientName, e => raise_Message(this, e));
        }

        /// <summary>
        /// Close leaves the server id; a serving manager also stops its listener and closes every
        /// client link.
        /// </summary>
        static void ThreadSafeRemoveIPCManager(TIPCManager ipcManager) => ipcManager.Close();

        /// <summary>
        /// Targets one client by id with ExcludeSelf off; true when the serving manager wrote it to
        /// at least one client.
        /// </summary>
        public bool PostById(int Type, string Message, string ClientId, ulong MessageId)
            => ipcManagerBase.Post(Type, Message, ClientId, null, false, MessageId) > 0;

        /// <summary>
        /// A null ClientName targets every client; ExcludeSelf leaves out this manager itself.
        /// </summary>
        public int Post(int Type, string Message, string ClientName, bool ExcludeSelf = true, ulong MessageId = 0)
            => ipcManagerBase.Post(Type, Message, null, ClientName, ExcludeSelf, MessageId);

        /// <summary>
        /// Broadcasts to all clients, with no name filter.
        /// </summary>
        public int Post(int Type, string Message, bool ExcludeSelf, ulong MessageId)
            => ipcManagerBase.Post(Type, Message, null, null, ExcludeSelf, MessageId);

        /// <summary>
        /// The object travels as its JSON text in the message body.
        /// </summary>
        public bool PostObjectById(int Type, object Object, string ClientId, ulong MessageId)
            => PostById(Type, JsonConvert.SerializeObject(Object), ClientId, MessageId);

        public int PostObject(int Type, object Object, string ClientName, bool ExcludeSelf = true, ulong MessageId = 0)
            => Post(Type, JsonConvert.SerializeObject(Object), ClientName, ExcludeSelf, MessageId);

        public int PostObject(int Type, object Object, bool ExcludeSelf, ulong MessageId)
            => Post(Type, JsonConvert.SerializeObject(Object), ExcludeSelf, MessageId);

        /// <summary>
        /// Send waits for the reply; TimeSpan.Zero waits as long as a target client lives. Null when none answers.
        /// </summary>
        public BBIPCManagerMessageEventArgs SendById(int Type, string Message, string ClientId, TimeSpan Timeout)
            => GetSendResult(ipcManagerBase.Send(Type, Message, ClientId, null, false, Timeout));

        /// <summary>
        /// Null when no reply arrived before the time-out, or when no client was reached.
        /// </summary>
        public BBIPCManagerMessageEventArgs Send(int Type, string Message, string ClientName, bool ExcludeSelf, TimeSpan Timeout)
            => GetSendResult(ipcManagerBase.Send(Type, Message, null, ClientName, ExcludeSelf, Timeout));

        public BBIPCManagerMessageEventArgs Send(int Type, string Message, bool ExcludeSelf, TimeSpan Timeout)
            => GetSendResult(ipcManagerBase.Send(Type, Message, null, null, ExcludeSelf, Timeout));

        /// <summary>
        /// Serializes Object to JSON, then behaves like SendById.
        /// </summary>
        public BBIPCManagerMessageEventArgs SendObjectById(int Type, object Object, string ClientId, TimeSpan Timeout)
            => SendById(Type, JsonConvert.SerializeObject(Object), ClientId, Timeout);

        public BBIPCManagerMessageEventArgs SendObject(int Type, object Object, string ClientName, bool ExcludeSelf, TimeSpan Timeout)
            => Send(Type, JsonConvert.SerializeObject(Object), ClientName, ExcludeSelf, Timeout);

        public BBIPCManagerMessageEventArgs SendObject(int Type, object Object, bool ExcludeSelf, TimeSpan Timeout)
            => Send(Type, JsonConvert.SerializeObject(Object), ExcludeSelf, Timeout);

        /// <summary>
        /// Returns at once; the callback gets the reply, or null, on a worker thread.
        /// </summary>
        public void SendObjectAsync(int Type, object Object, string ClientName, bool ExcludeSelf, TimeSpan Timeout, Func<BBIPCManagerMessageEventArgs, bool> callback)
            => Task.Run(() => SendAsynCallback(ipcManagerBase.Send(Type, JsonConvert.SerializeObject(Object), null, ClientName, ExcludeSelf, Timeout), callback));

        /// <summary>
        /// TakeResult removes the stored reply, so a second call with the same id returns null.
        /// </summary>
        internal BBIPCManagerMessageEventArgs GetSendResult(ulong MessageId) => ipcManagerBase.TakeResult(MessageId);

        // Callers also pass the message type as a uint or as their message-type enum.
        public int Post<T>(T Type, string Message, string ClientName, bool ExcludeSelf) where T : IConvertible
            => Post(Convert.ToInt32(Type), Message, ClientName, ExcludeSelf);

        public int Post<T>(T Type, string Message, bool ExcludeSelf) where T : IConvertible
            => Post(Convert.ToInt32(Type), Message, ExcludeSelf);

        /// <summary>
        /// Convert.ToInt32 turns an enum into its underlying value; a uint above int.MaxValue
        /// throws OverflowException.
        /// </summary>
        public bool PostById<T>(T Type, string Message, string ClientId, ulong MessageId) where T : IConvertible
            => PostById(Convert.ToInt32(Type), Message, ClientId, MessageId);

        public int PostObject<T>(T Type, object Object, string ClientName, bool ExcludeSelf) where T : IConvertible
            => PostObject(Convert.ToInt32(Type), Object, ClientName, ExcludeSelf);

        public int PostObject<T>(T Type, object Object, bool ExcludeSelf) where T : IConvertible
            => PostObject(Convert.ToInt32(Type), Object, ExcludeSelf);

        public bool PostObjectById<T>(T Type, object Object, string ClientId, ulong MessageId) where T : IConvertible
            => PostObjectById(Convert.ToInt32(Type), Object, ClientId, MessageId);

        /// <summary>
        /// Resolves to the non-generic Send with an explicit time-out.
        /// </summary>
        public BBIPCManagerMessageEventArgs Send<T>(T Type, string Message, string ClientName, bool ExcludeSelf, TimeSpan Timeout) where T : IConvertible
            => Send(Convert.ToInt32(Type), Message, ClientName, ExcludeSelf, Timeout);

        public BBIPCManagerMessageEventArgs SendObject<T>(T Type, object Object, string ClientName, bool ExcludeSelf) where T : IConvertible
            => SendObject(Convert.ToInt32(Type), Object, ClientName, ExcludeSelf);

        /// <summary>
        /// The list comes from the serving manager and includes this manager; it is empty when no
        /// answer arrives.
        /// </summary>
        public BBIPCClient[] EnumClients() => ipcManagerBase.List();

        /// <summary>
        /// A hyphen-free GUID created once for each manager instance.
        /// </summary>
        public string GetClientId() => ipcManagerBase.Id;

        /// <summary>
        /// Names are compared exactly; the own name also matches, since the list includes this
        /// manager.
        /// </summary>
        public bool HasClientOfName(string name) => EnumClients().Any(x => x.Name == name);
    }
}
