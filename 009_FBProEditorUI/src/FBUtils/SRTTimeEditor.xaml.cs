/*
 * Subtitle entry types: a plain start/end/text record, and a WPF dependency object whose text and
 * active flag are dependency properties that bindings can observe, tied to an owning subtitles
 * handler used for time formatting.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using PrideVex;
using System.Windows.Threading;
using FBUtils;

namespace FBUtils
{
    public class SRTItemSimple
    {
        public SRTItemSimple(double start, double end, String text)
        {
            StartTime = start;
            EndTime = end;
            PlaintextLines = text;
        }

        public double StartTime;
        public double EndTime;
        public String PlaintextLines;
    }

    public class SRTItem : DependencyObject
    {
        FBSubtitlesHandler owner;
        public object UserData { get; set; }
        public double StartTime { get; set; }
        public double EndTime { get; set; }
        public string PlaintextLines { get { return (string)GetValue(PlaintextLinesProperty); } set { SetValue(PlaintextLinesProperty, value); } }
        /// <summary>
        /// Overwrites the existing lines in order with lines starting at index, keeping the item's
        /// line count, and returns how many were used so a caller can advance index. Example: text
        /// "a" and "b" on two lines, lines ["x","y","z"], index 1 gives "y" and "z", returning 2.
        /// </summary>
        public int UpdateLines(string[] lines, int index)
        {
            string[] oldLines = System.Text.RegularExpressions.Regex.Split(PlaintextLines, @"\r\n|\r|\n");
            int i = 0;
            while (index < lines.Length && i < oldLines.Length)
            {
                oldLines[i] = lines[index];
                ++index;
                ++i;
            }
            // Rejoins with the platform newline, whatever separator the original text used.
            PlaintextLines = String.Join(System.Environment.NewLine, oldLines);
            return i;
        }
        public bool IsActive { get { return (bool)GetValue(IsActiveProperty); } set { SetValue(IsActiveProperty, value); } }

        public SRTItem(FBSubtitlesHandler owner)
        {
            this.owner = owner;
        }

        public static readonly DependencyProperty PlaintextLinesProperty =
            DependencyProperty.Register("PlaintextLines", typeof(string), typeof(SRTItem));
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register("IsActive", typeof(bool), typeof(SRTItem));

        /// <summary>
        /// IsActive is not copied, so the clone has the property's default value.
        /// </summary>
        public SRTItem Clone()
        {
            return new SRTItem(owner)
            {
                UserData = UserData,
                StartTime = StartTime,
                EndTime = EndTime,
                PlaintextLines = PlaintextLines
            };
        }


        public string StartTimeStr
        {
            get
            {
                // Uses the owner's MaxTime, or 0 when there is no owner.
                return BBUtils.TimeToStringTwoZeros(StartTime, BBUtils.TimeRoundKind.SRT, owner != null?owner.MaxTime:0, false, ':');
            }
        }
    }
}
