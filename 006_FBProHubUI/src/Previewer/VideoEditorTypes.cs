using System;
namespace FBProHubUI.Previewer
{
    /// <summary>
    /// Allow multi-threaded command decoupling
    /// </summary>
    public class CommandItem
    {
        /// <summary>
        /// Each queued command reports success through its bool result.
        /// </summary>
        public Func<bool> Func;
        public bool DoProgress;
    }
    public class FrameDisplayedEventArgs
    {
        /// <summary>
        /// Sample position lets a displayed frame be matched to audio.
        /// </summary>
        public long i64AudioSampleIndex;
    }
}
