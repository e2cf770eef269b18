/*
 * Keeps a process-wide stack of cleanup handlers and runs them when the app domain unloads or the
 * process exits, with one lock guarding both registration and execution; also declares an
 * exception type with a serialization constructor.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace RuntimeSupport
{
	internal class ModuleUninitializer : Stack
	{
		private static object @lock;
		internal static ModuleUninitializer _ModuleUninitializer;

		[SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(@lock, ref lockTaken);
				// Prepares the handler in advance so it can run inside the constrained region at
				// unload.
				RuntimeHelpers.PrepareDelegate(handler);
				Push(handler);
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(@lock);
			}
		}

		[SecurityCritical]
		static ModuleUninitializer()
		{
			// The lock is created before the singleton, because the instance's methods take it.
			@lock = new object();
			_ModuleUninitializer = new ModuleUninitializer();
		}

		[SecuritySafeCritical]
		private ModuleUninitializer()
		{
			EventHandler unloadHandler = SingletonDomainUnload;
			AppDomain.CurrentDomain.DomainUnload += unloadHandler;
			// The same handler is hooked to both events, so the stack may run once for each event
			// that fires.
			AppDomain.CurrentDomain.ProcessExit += unloadHandler;
		}

		[SecurityCritical]
		[PrePrepareMethod]
		private void SingletonDomainUnload(object source, EventArgs arguments)
		{
			bool lockTaken = false;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				RuntimeHelpers.PrepareConstrainedRegions();
				Monitor.Enter(@lock, ref lockTaken);
				// Stack enumeration yields the most recently added handler first, so cleanup runs
				// in reverse order of registration.
				foreach (EventHandler handler in this)
					handler(source, arguments);
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(@lock);
			}
		}
	}

	[Serializable]
	internal class OpenMPWithMultipleAppdomainsException : Exception
	{
		protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		public OpenMPWithMultipleAppdomainsException()
		{
		}
	}
}
