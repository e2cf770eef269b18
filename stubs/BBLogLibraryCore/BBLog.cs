// Stands in for the maker's BBLogLibraryCore logging library (no registry serves it). Written from
// its callers: an in-process logger writing one file per program into a session folder, the
// listing of those session folders for reports, and a small client <-> log server link
// (FBLogServer.exe) over a loopback TCP port that the server writes into a file in %TEMP%.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BBLogLibraryCore
{
    /// <summary>Log levels; a line is written when its level is at or below the set one.</summary>
    public enum BBLogLevel { None, Error, Warning, Info, Debug, DebugParams }

    /// <summary>Which log sessions a report takes; the values are the report combo box indexes.</summary>
    public enum BBLogCollect { LastTwoSessions, LastDay, TwoDays, FiveDays, SelAll }

    public enum BBLogNotify { HostReady, ServerStop, SendLog, SendCrashReports, ShowErrorMessage }

    public enum BBLogMode { OnHostReady }

    public enum BBLogLibState { HostReady, ThreadExit }

    public class BBLogLibStateEventArgs : EventArgs
    {
        public BBLogLibState State { get; set; }
        public string Msg { get; set; }
    }

    public class BBLogFolderItem
    {
        public string path;
    }

    /// <summary>Report request sent as JSON with Notify(SendLog, ...).</summary>
    public class BBSendLogParams
    {
        public bool Silent;
        public bool NoDialog;
        public bool NoProgress;
        public bool ErrorsOnly;
        public string Email;
        public string Subject;
        public string Text;
        public string TextBottom;
        public BBLogCollect? LogCollect;
        public string[] AttachedFiles;
    }

    public class BBLog
    {
        const string SessionNameFormat = "yyyy-MM-dd_HH-mm-ss-fff";
        static readonly object sync = new object();
        static BBLogLevel level = BBLogLevel.Info;
        static StreamWriter writer;
        static string sessionPath;
        static bool isServer;
        static bool registered;
        static bool followServer;
        static TcpListener listener;
        static Thread readThread;
        static EventHandler<BBLogLibStateEventArgs> stateChanged;
        [ThreadStatic] static string threadName;

        /// <summary>Raised on the server's reading thread for each notification a program sends.</summary>
        public event EventHandler<BBLogLibStateEventArgs> StateChanged
        {
            add { lock (sync) stateChanged += value; }
            remove { lock (sync) stateChanged -= value; }
        }

        static string LibFolder
        {
            get { string p = Path.Combine(Path.GetTempPath(), "BBLogLibraryCore"); Directory.CreateDirectory(p); return p; }
        }
        static string ServerFile => Path.Combine(LibFolder, "server.txt");
        static string FolderFile => Path.Combine(LibFolder, "folder.txt");
        static string ClientsFolder
        {
            get { string p = Path.Combine(LibFolder, "clients"); Directory.CreateDirectory(p); return p; }
        }

        #region Logging
        public static void SetLevel(BBLogLevel newLevel) { level = newLevel; }

        public static void SetThreadName(string name)
        {
            threadName = name;
            try { if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = name; } catch { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public static void Info() { Write(BBLogLevel.Info, Caller(), "", null); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Info(MethodBase m) { Write(BBLogLevel.Info, m, "", null); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Info(string fmt, params object[] a) { Write(BBLogLevel.Info, Caller(), fmt, a); }
        public static void Info(MethodBase m, string fmt, params object[] a) { Write(BBLogLevel.Info, m, fmt, a); }
        public static void InfoD(MethodBase m, string fmt, params object[] a) { Write(BBLogLevel.Debug, m, fmt, a); }
        public static void InfoV(MethodBase m, string fmt, params object[] a) { Write(BBLogLevel.DebugParams, m, fmt, a); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Warning(string fmt, params object[] a) { Write(BBLogLevel.Warning, Caller(), fmt, a); }
        public static void Warning(MethodBase m, string fmt, params object[] a) { Write(BBLogLevel.Warning, m, fmt, a); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Error() { Write(BBLogLevel.Error, Caller(), "", null); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Error(string fmt, params object[] a) { Write(BBLogLevel.Error, Caller(), fmt, a); }
        public static void Error(MethodBase m, string fmt, params object[] a) { Write(BBLogLevel.Error, m, fmt, a); }
        public static void ErrorD(MethodBase m, string fmt, params object[] a) { Write(BBLogLevel.Debug, m, "Error: " + fmt, a); }
        public static void ErrorV(MethodBase m, string fmt, params object[] a) { Write(BBLogLevel.DebugParams, m, "Error: " + fmt, a); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Exception(Exception ex) { Write(BBLogLevel.Error, Caller(), ExceptionText(ex), null); }
        public static void Exception(MethodBase m, Exception ex) { Write(BBLogLevel.Error, m, ExceptionText(ex), null); }
        public static void ExceptionD(MethodBase m, Exception ex) { Write(BBLogLevel.Debug, m, ExceptionText(ex), null); }

        /// <summary>"Type.Method(name=value, ...)" for a method and the values of its parameters.</summary>
        public static string CreateMethodInfo(MethodBase m, params object[] args)
        {
            ParameterInfo[] pars = m?.GetParameters() ?? new ParameterInfo[0];
            args = args ?? new object[0];
            var items = new List<string>();
            for (int i = 0; i < Math.Max(pars.Length, args.Length); i++)
                items.Add((i < pars.Length ? pars[i].Name + "=" : "") + (i < args.Length ? args[i] ?? "null" : "?"));
            return MethodName(m) + "(" + string.Join(", ", items) + ")";
        }

        public static string ExitWith(object result) { return "Exit with " + (result ?? "null"); }

        public static void SetUnhandledExceptionHandling()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                Write(BBLogLevel.Error, null, "Unhandled exception: " + (e.ExceptionObject is Exception ex ? ExceptionText(ex) : e.ExceptionObject), null);
            TaskScheduler.UnobservedTaskException += (s, e) =>
                Write(BBLogLevel.Error, null, "Unobserved task exception: " + ExceptionText(e.Exception), null);
        }

        static string ExceptionText(Exception ex)
        {
            return ex == null ? "Exception: null" : "Exception: " + ex.GetType().FullName + ": " + ex.Message + (ex.StackTrace != null ? Environment.NewLine + ex.StackTrace : "")
                + (ex.InnerException != null ? Environment.NewLine + "Inner " + ExceptionText(ex.InnerException) : "");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static MethodBase Caller() { return new StackFrame(2, false).GetMethod(); }

        static string MethodName(MethodBase m) { return m == null ? "" : (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name; }

        static void Write(BBLogLevel msgLevel, MethodBase m, string fmt, object[] args)
        {
            if (level == BBLogLevel.None || msgLevel > level)
                return;
            string text = fmt ?? "";
            if (args != null && args.Length > 0)
            {
                try { text = string.Format(text, args); }
                catch (FormatException) { text += " " + string.Join(", ", args); }
            }
            Thread t = Thread.CurrentThread;
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-7} [{2}] {3}: {4}", DateTime.Now, msgLevel.ToString().ToUpper(),
                threadName ?? t.Name ?? t.ManagedThreadId.ToString(), MethodName(m), text);
            lock (sync)
            {
                try
                {
                    if (followServer)
                        FollowServer();
                    if (writer == null)
                        OpenWriter();
                    writer.WriteLine(line);
                }
                catch { }
            }
        }

        /// <summary>Opens this program's file in the running server's session, else in a new session.</summary>
        static void OpenWriter()
        {
            if (sessionPath == null)
            {
                string[] server = ReadServerFile();
                if (server != null && server.Length > 2 && Directory.Exists(server[2]))
                    sessionPath = server[2];
                else
                {
                    string folder = File.Exists(FolderFile) ? File.ReadAllText(FolderFile).Trim() : "";
                    if (folder == "")
                        folder = Path.Combine(LibFolder, "Logs");
                    sessionPath = NewSession(folder);
                }
            }
            if (!isServer)
                Register();
            Process p = Process.GetCurrentProcess();
            string file = Path.Combine(sessionPath, p.ProcessName + ".log");
            if (File.Exists(file))
                file = Path.Combine(sessionPath, p.ProcessName + "_" + p.Id + ".log");
            writer = new StreamWriter(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8) { AutoFlush = true };
        }

        /// <summary>Once the server StartLogger awaits has its session, moves this program's file into it.</summary>
        static void FollowServer()
        {
            string[] server = ReadServerFile();
            if (server == null || server.Length < 3 || !Directory.Exists(server[2]))
                return;
            followServer = false;
            if (server[2] == sessionPath)
                return;
            writer?.Dispose();
            writer = null;
            sessionPath = server[2];
        }

        static string NewSession(string logPath)
        {
            string path = Path.Combine(logPath, DateTime.Now.ToString(SessionNameFormat));
            Directory.CreateDirectory(path);
            return path;
        }
        #endregion

        #region Log sessions
        /// <summary>The log folder of an application, created when missing; programs log under it from then on.</summary>
        public static string GetLogFolderPath(string company, string app, string folder)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), company, app, folder);
            Directory.CreateDirectory(path);
            try { File.WriteAllText(FolderFile, path); } catch { }
            return path;
        }

        static DateTime SessionTime(string dir)
        {
            DateTime time;
            return DateTime.TryParseExact(Path.GetFileName(dir), SessionNameFormat, null, System.Globalization.DateTimeStyles.None, out time)
                ? time : Directory.GetCreationTime(dir);
        }

        public static BBLogFolderItem[] GetLogSessions(string logPath, BBLogCollect collect)
        {
            if (!Directory.Exists(logPath))
                return new BBLogFolderItem[0];
            IEnumerable<string> dirs = Directory.GetDirectories(logPath).OrderBy(SessionTime).ToArray();
            switch (collect)
            {
                case BBLogCollect.LastTwoSessions: dirs = dirs.Skip(Math.Max(0, dirs.Count() - 2)); break;
                case BBLogCollect.LastDay: dirs = dirs.Where(d => SessionTime(d) >= DateTime.Now.AddDays(-1)); break;
                case BBLogCollect.TwoDays: dirs = dirs.Where(d => SessionTime(d) >= DateTime.Now.AddDays(-2)); break;
                case BBLogCollect.FiveDays: dirs = dirs.Where(d => SessionTime(d) >= DateTime.Now.AddDays(-5)); break;
            }
            return dirs.Select(d => new BBLogFolderItem { path = d }).ToArray();
        }

        /// <summary>Number of sessions each BBLogCollect value takes, indexed by that value.</summary>
        public static int[] GetLogSessionsCountPerCollect(string logPath)
        {
            return Enum.GetValues(typeof(BBLogCollect)).Cast<BBLogCollect>().Select(c => GetLogSessions(logPath, c).Length).ToArray();
        }
        #endregion

        #region Clients
        /// <summary>Starts the log server program from this program's folder, if it is there.</summary>
        public static void StartLogger(string exeName)
        {
            Register();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);
            bool started = GetServer() != 0;
            if (!started && File.Exists(exe))
            {
                try { Process.Start(exe); started = true; }
                catch (Exception ex) { Exception(MethodBase.GetCurrentMethod(), ex); }
            }
            // Lines logged before the server ran went into a session of their own; the next ones go into the server's.
            lock (sync) followServer = started && !isServer;
        }

        static void Register()
        {
            if (registered || isServer)
                return;
            registered = true;
            Process p = Process.GetCurrentProcess();
            try { File.WriteAllText(Path.Combine(ClientsFolder, p.Id + ".txt"), p.StartTime.ToUniversalTime().Ticks.ToString()); } catch { }
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Unregister();
        }

        static void Unregister()
        {
            try { File.Delete(Path.Combine(ClientsFolder, Process.GetCurrentProcess().Id + ".txt")); } catch { }
        }

        /// <summary>Leaves the server; the last program to leave stops it and waits (30 s at most) for it to end.</summary>
        public static void StopServerAndWaitForExit()
        {
            Unregister();
            uint pid = GetServer();
            if (pid == 0 || CheckClients() > 0)
                return;
            Notify(BBLogNotify.ServerStop);
            try { Process.GetProcessById((int)pid).WaitForExit(30 * 1000); } catch { }
        }

        /// <summary>The process id of the running log server, 0 when none runs.</summary>
        public static uint GetServer()
        {
            string[] server = ReadServerFile();
            return server == null ? 0 : uint.Parse(server[1]);
        }

        /// <summary>The server file's lines (port, process id, session folder) while that server is alive.</summary>
        static string[] ReadServerFile()
        {
            try
            {
                string[] lines = File.ReadAllLines(ServerFile);
                return IsAlive(int.Parse(lines[1]), 0) ? lines : null;
            }
            catch { return null; }
        }

        /// <summary>Whether a process runs; a known start time (UTC ticks) tells it from a later one with the same id.</summary>
        static bool IsAlive(int pid, long startTicks)
        {
            try
            {
                Process p = Process.GetProcessById(pid);
                return !p.HasExited && (startTicks == 0 || Math.Abs(p.StartTime.ToUniversalTime().Ticks - startTicks) < TimeSpan.TicksPerSecond);
            }
            catch { return false; }
        }

        public static void Notify() { Notify(BBLogNotify.HostReady, ""); }
        public static void Notify(BBLogNotify kind) { Notify(kind, ""); }

        /// <summary>Sends a notification (and its JSON) to the running log server.</summary>
        public static void Notify(BBLogNotify kind, string json)
        {
            if (isServer && listener != null)
            {
                Dispatch(kind.ToString(), json);
                return;
            }
            string[] server = ReadServerFile();
            if (server == null)
            {
                Warning(MethodBase.GetCurrentMethod(), "No log server for {0}", kind);
                return;
            }
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, int.Parse(server[0]));
                    byte[] data = Encoding.UTF8.GetBytes(kind + "\n" + json);
                    client.GetStream().Write(data, 0, data.Length);
                }
            }
            catch (Exception ex) { Exception(MethodBase.GetCurrentMethod(), ex); }
        }
        #endregion

        #region Server
        /// <summary>Marks this program as the log server: it is not counted among the clients.</summary>
        public static void InitServer() { isServer = true; }

        public static void SetServer() { isServer = true; }

        /// <summary>Opens the server's session under logPath, trims old sessions to maxBytes and starts reading notifications.</summary>
        public static void StartReadMessages(string logPath, int maxBytes, BBLogMode mode)
        {
            lock (sync)
            {
                if (sessionPath == null || !sessionPath.StartsWith(logPath))
                {
                    writer?.Dispose();
                    writer = null;
                    sessionPath = NewSession(logPath);
                }
            }
            try { TrimSessions(logPath, maxBytes); } catch { }
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            File.WriteAllLines(ServerFile, new[] { ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), Process.GetCurrentProcess().Id.ToString(), sessionPath });
            readThread = new Thread(ReadMessages) { IsBackground = true, Name = "BBLog server" };
            readThread.Start(listener);
        }

        static void TrimSessions(string logPath, long maxBytes)
        {
            var dirs = Directory.GetDirectories(logPath).Where(d => d != sessionPath).OrderBy(SessionTime).ToList();
            long total = Directory.GetFiles(logPath, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
            for (int i = 0; total > maxBytes && i < dirs.Count; i++)
            {
                try
                {
                    long size = Directory.GetFiles(dirs[i], "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
                    Directory.Delete(dirs[i], true);
                    total -= size;
                }
                catch { }
            }
        }

        static void ReadMessages(object state)
        {
            var server = (TcpListener)state;
            try
            {
                while (true)
                {
                    string kind, msg;
                    using (TcpClient client = server.AcceptTcpClient())
                    using (var reader = new StreamReader(client.GetStream(), Encoding.UTF8))
                    {
                        kind = reader.ReadLine();
                        msg = reader.ReadToEnd();
                    }
                    if (Dispatch(kind, msg))
                        break;
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>Raises StateChanged for a notification; returns true when it stops the server.</summary>
        static bool Dispatch(string kind, string msg)
        {
            BBLogNotify notify;
            if (!Enum.TryParse(kind, out notify))
                return false;
            bool stop = notify == BBLogNotify.ServerStop;
            if (stop)
                StopReadMessages();
            stateChanged?.Invoke(null, new BBLogLibStateEventArgs { State = stop ? BBLogLibState.ThreadExit : BBLogLibState.HostReady, Msg = msg });
            return stop;
        }

        public static void StopReadMessages()
        {
            TcpListener l = listener;
            listener = null;
            if (l == null)
                return;
            l.Stop();
            try
            {
                string[] lines = File.ReadAllLines(ServerFile);
                if (lines[1] == Process.GetCurrentProcess().Id.ToString())
                    File.Delete(ServerFile);
            }
            catch { }
        }

        /// <summary>Number of live programs registered as clients; entries of ended ones are removed.</summary>
        public static int CheckClients()
        {
            int count = 0;
            foreach (string file in Directory.GetFiles(ClientsFolder, "*.txt"))
            {
                int pid;
                long start = 0;
                try { long.TryParse(File.ReadAllText(file).Trim(), out start); } catch { }
                if (int.TryParse(Path.GetFileNameWithoutExtension(file), out pid) && IsAlive(pid, start))
                    count++;
                else
                    try { File.Delete(file); } catch { }
            }
            return count;
        }
        #endregion
    }
}
