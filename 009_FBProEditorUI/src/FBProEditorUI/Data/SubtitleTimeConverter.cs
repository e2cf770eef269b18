/*
 * Converts subtitle times held as seconds (double) to editable text and back, and wraps a core
 * subtitle entry as a bindable SubtitleItem. Convert uses the shortest format that fits, with one
 * decimal of seconds. ConvertBack accepts several short forms and falls back to general TimeSpan
 * parsing, leaving the source unchanged when parsing fails. SubtitleItem shows core times, stored
 * in milliseconds relative to the subtitle object's SubtitlesStartTime, as absolute seconds
 * clamped to the object's span, and sends edits back through SubtitlesData.mainWindow.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace FBProEditorUI.Data
{
    public class SubtitleTimeConverter : IValueConverter
    {
        /// <summary>
        /// Tried in order by TryParseExact on the trimmed text, so text such as "12.5" is read as
        /// 12.5 seconds.
        /// </summary>
        private static readonly string[] EditFormats =
        {
            @"hh\:mm\:ss\.FFFFFFF", @"h\:mm\:ss\.FFFFFFF", @"h\:mm\:ss",
            @"m\:ss\.FFFFFFF", @"m\:ss", @"s\.FFFFFFF", @"s"
        };

        /// <summary>
        /// The value must be a boxed double. For example, 3725.4 seconds becomes "1:02:05.4", 65.4
        /// becomes "1:05.4" and 5.4 becomes "5.4"; the "full" parameter always writes two-digit
        /// hours.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var ts = TimeSpan.FromSeconds((double)value);

            if ((parameter as string) == "full")
                return ts.ToString(@"hh\:mm\:ss\.f");

            if (ts.TotalHours >= 1)
                return ts.ToString(@"h\:mm\:ss\.f");
            else if (ts.TotalMinutes >= 1)
                return ts.ToString(@"m\:ss\.f");
            else
                return ts.ToString(@"s\.f");
        }

        /// <summary>
        /// Exact formats are tried on the trimmed text, then TryParse on the raw string; when
        /// neither parses, Binding.DoNothing leaves the bound value as it was.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (TimeSpan.TryParseExact((value as string)?.Trim(), EditFormats, CultureInfo.InvariantCulture, out TimeSpan ts)
                || TimeSpan.TryParse(value as string, out ts))
                return ts.TotalSeconds;
            else
                return Binding.DoNothing;
        }
    }

    public class SubtitleItem : PrideVex.BBModelBase
    {
        private bool _IsEditText;
        private bool _IsEditStartTime;
        private bool _IsEditEndTime;
        private bool _IsActive;

        private FBEditorCore.TSubtitleCore _SubtitleCoreItem;
        private FBProEditorUI.MovieObjects.MovieObjectSubtitle _SubtitleObject;
        private SubtitlesData _SubtitlesData;

        public string Text
        {
            get { return _SubtitleCoreItem?.Text; }
            set
            {
                // The comparison uses a local copy of the core text, so the value itself lives
                // only in the core item. Empty or whitespace-only text deletes the subtitle; any
                // other text updates it through the main window.
                string oldText = Text;
                if (SetProperty(ref oldText, value))
                {
                    if (string.IsNullOrWhiteSpace(oldText))
                        SubtitlesData.mainWindow.DeleteSubtitleItem(SubtitleObject, SubtitleCoreItem.UniqueId);
                    else
                        SubtitlesData.mainWindow.UpdateSubtitleItemText(SubtitleObject, SubtitleCoreItem.UniqueId, oldText);
                }
            }
        }

        public static double GetSubTimeFromCore(FBProEditorUI.MovieObjects.MovieObjectSubtitle subObj, long timeMs)
        {
            // Core times are milliseconds relative to the subtitle object's start: 2500 ms with
            // SubtitlesStartTime 10 gives 12.5 seconds. GetCoreSubTime is the inverse, rounded to
            // whole milliseconds.
            return (timeMs / 1000d) + subObj.SubtitlesStartTime;
        }

        public static long GetCoreSubTime(FBProEditorUI.MovieObjects.MovieObjectSubtitle subObj, double time)
        {
            return (long)Math.Round((time - subObj.SubtitlesStartTime) * 1000d);
        }

        public long GetCoreSubTime(double time)
        {
            return GetCoreSubTime(_SubtitleObject, time);
        }

        public double StartTime
        {
            get
            {
                var coreTime = ((SubtitleCoreItem?.StartMs ?? 0) / 1000d) + SubtitleObject.SubtitlesStartTime;
                // Clamped into the object's StartTime to EndTime span, so with a span of 10 to 20
                // a core time of 25 reads as 20. A missing core item counts as 0 ms, which is
                // SubtitlesStartTime.
                return Math.Max(SubtitleObject.StartTime, Math.Min(SubtitleObject.EndTime, coreTime));
            }
            set
            {
                double startTime = StartTime;
                // The requested value first passes through SubtitlesData validation. Only if the
                // result differs from the current start are both times sent, with the end taken
                // unchanged from EndTime.
                if (SetProperty(ref startTime, SubtitlesData.ValidateSubtitleItemStartTime(this, value)))
                    SubtitlesData.mainWindow.UpdateSubtitleItemTime(SubtitleObject, SubtitleCoreItem.UniqueId, GetCoreSubTime(startTime), GetCoreSubTime(EndTime));
            }
        }

        public double EndTime
        {
            get
            {
                var coreTime = ((SubtitleCoreItem?.EndMs ?? 0) / 1000d) + SubtitleObject.SubtitlesStartTime;
                return Math.Max(SubtitleObject.StartTime, Math.Min(SubtitleObject.EndTime, coreTime));
            }
            set
            {
                double endTime = EndTime;
                if (SetProperty(ref endTime, SubtitlesData.ValidateSubtitleItemEndTime(this, value)))
                    SubtitlesData.mainWindow.UpdateSubtitleItemTime(SubtitleObject, SubtitleCoreItem.UniqueId, GetCoreSubTime(StartTime), GetCoreSubTime(endTime));
            }
        }

        public bool IsEditText { get { return _IsEditText; } set { SetProperty(ref _IsEditText, value); } }

        public bool IsEditStartTime { get { return _IsEditStartTime; } set { SetProperty(ref _IsEditStartTime, value); } }

        public bool IsEditEndTime { get { return _IsEditEndTime; } set { SetProperty(ref _IsEditEndTime, value); } }

        public bool IsActive { get { return _IsActive; } set { SetProperty(ref _IsActive, value); } }

        public FBEditorCore.TSubtitleCore SubtitleCoreItem { get { return _SubtitleCoreItem; } }

        public FBProEditorUI.MovieObjects.MovieObjectSubtitle SubtitleObject { get { return _SubtitleObject; } }

        public SubtitlesData SubtitlesData { get { return _SubtitlesData; } }

        public int UpdateTextLines(string[] lines, int index)
        {
            // Overwrites this item's lines in order with lines taken from index onward, stopping
            // when either runs out, and returns how many were used so a caller can move index
            // across items. For a two-line text with five lines and index 4, only the first line
            // changes and 1 is returned. The item's line count never changes.
            var textLines = System.Text.RegularExpressions.Regex.Split(Text, "\r\n|\r|\n");
            int i = 0;
            while (index < lines.Length && i < textLines.Length)
                textLines[i++] = lines[index++];

            SubtitleObject.UpdateText(SubtitleCoreItem.UniqueId, string.Join(Environment.NewLine, textLines));
            return i;
        }

        public int GetLinesCount()
        {
            return System.Text.RegularExpressions.Regex.Split(Text, "\r\n|\r|\n").Length;
        }

        public SubtitleItem(SubtitlesData owner, FBProEditorUI.MovieObjects.MovieObjectSubtitle moSubtitle, FBEditorCore.TSubtitleCore subCore)
        {
            _SubtitlesData = owner;
            _SubtitleObject = moSubtitle;
            _SubtitleCoreItem = subCore;
        }
    }
}
