/*
 * Describes one scheduled recording: its timing, repeat mode, recording area, audio sources, the
 * action to take at the end, and the last error and status. The constructor sets defaults with a
 * fresh Id, and Clone copies the object field by field.
 */
using System;
using System.Windows;

namespace FBUtils
{
    [Serializable]
    public class FBScheduledTask : ICloneable
    {
        public Guid Id;

        public bool IsEnabled;
        public string Name;
        public DateTime StartTime;
        public DateTime EndTime;
        public bool UseDuration;
        public FBScheduledTaskRepeat Repeat;

        public FBRecordingAreaMode RecordingAreaMode;
        public string RecordingDisplay;
        public Int32Rect RegionRect;

        public bool AudioMicEnabled;
        public bool AudioPCEnabled;

        public FBScheduledTaskEnd FinishAction;

        public FBScheduledTaskError LastError;
        public FBScheduledTaskStatus Status;

        public FBScheduledTask()
        {
            Id = Guid.NewGuid();

            IsEnabled = true;
            // A new task starts 10 minutes from now and ends 10 minutes after that, in local time.
            StartTime = DateTime.Now.AddMinutes(10);
            EndTime = StartTime.AddMinutes(10);
            UseDuration = false;
            Repeat = FBScheduledTaskRepeat.None;
            FinishAction = FBScheduledTaskEnd.Nothing;

            LastError = FBScheduledTaskError.None;
            Status = FBScheduledTaskStatus.Active;
        }

        public virtual object Clone()
        {
            // Shallow copy, so the clone keeps the same Id as the original.
            return MemberwiseClone();
        }

    }
}
