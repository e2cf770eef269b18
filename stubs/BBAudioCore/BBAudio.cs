// Stand-in for the maker's audio device layer (BBAudioCore): no audio devices, no routing changes.
// It keeps the volume levels it is given and answers from them.
using System;

namespace BBAudioCore
{
    public enum BBAudioNotifyKind
    {
        SetAudioRouting
    }

    public class BBAudioNotifyEventArgs : EventArgs
    {
        public BBAudioNotifyKind Kind { get; set; }

        public override string ToString()
        {
            return Kind.ToString();
        }
    }

    /// <summary>Watches the audio devices; with no devices it never notifies.</summary>
    public class BBAudio : IDisposable
    {
        public event EventHandler<BBAudioNotifyEventArgs> Notify;

        public void Dispose()
        {
            Notify = null;
        }
    }

    public enum BBAudioInfoType
    {
        BBMicrophone,
        BBPCSound,
        BBASIO
    }

    public class BBAudioLevelEventArgs : EventArgs
    {
        public double Level { get; set; }
    }

    /// <summary>Volume level (0..1) of one device; OnLevel is raised when the device changes it, which no stand-in device does.</summary>
    public class BBAudioInfo
    {
        public double Level { get; set; } = 1.0;

        public event EventHandler<BBAudioLevelEventArgs> OnLevel;
    }
}
