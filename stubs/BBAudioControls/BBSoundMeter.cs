// Stand-in for the maker's sound meter control (BBAudioControls.BBSoundMeter): a plain progress bar that
// shows silence; it keeps the device and volumes it is given.
using System;
using System.Windows.Controls;
using BBAudioCore;

namespace BBAudioControls
{
    public class BBSoundMeterDevice
    {
        public string Name { get; set; }
        public BBAudioInfoType Type { get; set; }
        public int LeftChannel { get; set; }
        public int RightChannel { get; set; }
    }

    public class BBSoundMeter : ProgressBar, IDisposable
    {
        private BBSoundMeterDevice device;

        public BBSoundMeter()
        {
            Maximum = 1.0;
        }

        /// <summary>The metered device; setting one creates its AudioInfo, null clears it.</summary>
        public BBSoundMeterDevice Device
        {
            get { return device; }
            set
            {
                device = value;
                AudioInfo = value == null ? null : new BBAudioInfo();
            }
        }

        public BBAudioInfo AudioInfo { get; private set; }

        public uint AudioVolumeLevelPercents { get; set; } = 100;

        public void Dispose()
        {
            Device = null;
        }
    }
}
