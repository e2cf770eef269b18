namespace FBUtils
{
    /// <summary>
    /// Message sent when an app starts, naming which app it is and its process id.
    /// </summary>
    public class FBIPCAppStart
    {
        public FBApplication App { get; set; }
        public int ProcessId { get; set; }

        public FBIPCAppStart(FBApplication app, int processId)
        {
            App = app;
            ProcessId = processId;
        }

    }

    /// <summary>
    /// Message carrying the process id of an app that is exiting.
    /// </summary>
    public class FBIPCAppExit
    {
        public int ProcessId { get; set; }

        public FBIPCAppExit(int processId)
        {
            ProcessId = processId;
        }

    }

        /// <summary>
        /// Message that an app has started, naming the app and its process id.
        /// </summary>
        public class FBIPCAppStarted
    {
        public FBApplication App { get; set; }
        public int ProcessId { get; set; }

        public FBIPCAppStarted(FBApplication app, int processId)
        {
            App = app;
            ProcessId = processId;
        }
    }
}
