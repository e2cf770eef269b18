/*
 * Wraps a native IPC manager held in ipcManagerBase and gives managed callers a message event plus
 * short overloads for posting and sending. Incoming messages arrive as
 * BBIPCManagerMessageEventArgs, whose text payload can be read as it is or deserialized from JSON.
 * The Message event ties subscription to the client's ready flag, and raise_Message passes each
 * message on to the subscribers. The short Post, PostObject, Send and SendObject forms fill in a
 * message id of 0 or a zero timeout and forward to fuller overloads. Disposing removes the manager
 * through ThreadSafeRemoveIPCManager.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace BBIPCManagerCore
{
    unsafe public class BBIPCManagerMessageEventArgs : EventArgs
    {
        public int Type { get; set; }
        public string ClientId { get; set; }
        public string ClientName { get; set; }
        public ulong MessageId { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Returns the raw text when T is string, so plain text is not run through the JSON parser;
        /// any other T is parsed from Message, e.g. T int with Message "42" yields 42.
        /// </summary>
        public T MessageAs<T>()
        {
            if (typeof(T) == typeof(string))
                return (T)(object)Message;
            else
                return JsonConvert.DeserializeObject<T>(Message);
        }
    }
    public class BBIPCClient
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int ProcessId { get; set; }
        /// <summary>
        /// MarshalAs U1 on both accessors makes the bool cross into native code as a single byte.
        /// </summary>
        public bool IsReady { [return: MarshalAs(UnmanagedType.U1)] get; [param: MarshalAs(UnmanagedType.U1)] set; }
    }

    unsafe public partial class BBIPCManager : IDisposable
    {
        TIPCManager ipcManagerBase;

        protected BBIPCManagerMessageHandler OnMessage;

        /// <summary>
        /// Allocates a GCHandle so obj stays reachable while native code holds the returned
        /// pointer; the pointer is the handle value, not the object's address, and PointerToObject
        /// turns it back into the target.
        /// </summary>
        internal static void* ObjectToPointer(object obj)
        {
            var handle = GCHandle.Alloc(obj);
            IntPtr handlePtr = GCHandle.ToIntPtr(handle);
            return handlePtr.ToPointer();
        }
        internal static object PointerToObject(void* ptr)
        {
            var handlePtr = new IntPtr(ptr);
            var handle = GCHandle.FromIntPtr(handlePtr);
            return handle.Target;
        }

        /// <summary>
        /// Fetches the response recorded for messageIdResult and hands it to callback; the
        /// callback's bool result is discarded.
        /// </summary>
        internal void SendAsynCallback(ulong messageIdResult, Func<BBIPCManagerMessageEventArgs,bool> callback)
        {
            var response = GetSendResult(messageIdResult);
            callback(response);
        }

        delegate void EvMessage(IntPtr sender, IntPtr e);

        void _dispose()
        {
            // Reads the field into a local once so the check and the removal act on the same
            // value.
            TIPCManager ipcManager = ipcManagerBase;
            if (ipcManager != null)
            {
                ThreadSafeRemoveIPCManager(ipcManager);
            }
        }

        /// <summary>
        /// Forwards with MessageId 0; the other Post and PostObject short forms below follow the
        /// same pattern.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool PostById(int Type, string Message, string ClientId)
             => PostById(Type, Message, ClientId, MessageId: 0);

        public int Post(int Type, string Message, string ClientName, [MarshalAs(UnmanagedType.U1)] bool ExcludeSelf)
             => Post(Type, Message, ClientName, ExcludeSelf, MessageId: 0);

        public int Post(int Type, string Message, [MarshalAs(UnmanagedType.U1)] bool ExcludeSelf)
             => Post(Type, Message, ExcludeSelf, MessageId: 0);
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool PostObjectById(int Type, object Object, string ClientId)
             => PostObjectById(Type, Object, ClientId, MessageId: 0);

        public int PostObject(int Type, object Object, string ClientName, [MarshalAs(UnmanagedType.U1)] bool ExcludeSelf)
             => PostObject(Type, Object, ClientName, ExcludeSelf, MessageId: 0);

        public int PostObject(int Type, object Object, [MarshalAs(UnmanagedType.U1)] bool ExcludeSelf)
             => PostObject(Type, Object, ExcludeSelf, MessageId: 0);
        
        /// <summary>
        /// Forwards with TimeSpan.Zero as the timeout; the Send and SendObject short forms below do
        /// the same.
        /// </summary>
        public BBIPCManagerMessageEventArgs SendById(int Type, string Message, string ClientId)
            => SendById(Type, Message, ClientId, TimeSpan.Zero);
        
        public BBIPCManagerMessageEventArgs Send(int Type, string Message, string ClientName, [MarshalAs(UnmanagedType.U1)] bool ExcludeSelf)
            => Send(Type, Message, ClientName, ExcludeSelf, TimeSpan.Zero);
        
        public BBIPCManagerMessageEventArgs Send(int Type, string Message, [MarshalAs(UnmanagedType.U1)] bool ExcludeSelf)
            => Send(Type, Message, ExcludeSelf, TimeSpan.Zero);

        public BBIPCManagerMessageEventArgs SendObjectById(int Type, object Object, string ClientId)
            => SendObjectById(Type, Object, ClientId, TimeSpan.Zero);

        public BBIPCManagerMessageEventArgs SendObject(int Type, object Object, string ClientName, [MarshalAs(UnmanagedType.U1)] bool ExcludeSelf)
            => SendObject(Type, Object, ClientName, ExcludeSelf, TimeSpan.Zero);

        public BBIPCManagerMessageEventArgs SendObject(int Type, object Object, [MarshalAs(UnmanagedType.U1)] bool ExcludeSelf)
            => SendObject(Type, Object, ExcludeSelf, TimeSpan.Zero);

        public event BBIPCManagerMessageHandler Message
        {
            add
            {
                if (OnMessage == null)
                {
                    // Only the first subscriber marks the client ready; later ones just join
                    // the delegate chain.
                    ipcManagerBase.SetReady(true);
                }
                OnMessage = (BBIPCManagerMessageHandler)Delegate.Combine(OnMessage, value);
            }
            remove
            {
                // Removing the last handler marks the client not ready, so adding again marks it
                // ready again.
                OnMessage = (BBIPCManagerMessageHandler)Delegate.Remove(OnMessage, value);
                if (OnMessage == null)
                    ipcManagerBase.SetReady(false);
            }
        }

        [SpecialName]
        protected void raise_Message(object sender, BBIPCManagerMessageEventArgs e)
        {
            // Copying the delegate to a local means a concurrent remove that empties OnMessage
            // cannot null it between the check and the call.
            BBIPCManagerMessageHandler MessageHandler = this.OnMessage;
            if (null != MessageHandler)
                MessageHandler(sender, e);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing)
        {
            // Only an explicit Dispose call releases the manager; Dispose(false) does nothing.
            if (bDisposing)
                _dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already done the cleanup, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }
    }
}
