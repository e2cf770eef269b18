/*
 * Parses SubRip subtitle text into SRTItem entries, writes them back out as SRT text, and finds
 * the entry shown at a playback time. Load or UpdateItems fills Items and resets the cursor
 * curItem. GetItem moves that cursor forward or backward from its last position, so sequential
 * lookups stay cheap, and flips IsActive on the entries it leaves and enters.
 */
using System;
using System.IO;
using System.Linq;
using BBLogLibraryCore;
using System.Text;
using System.Windows;
using System.Reflection;
using System.Collections.Generic;

namespace FBUtils
{
    public class FBSubtitlesHandler
    {
        public List<SRTItem> Items { get; private set; }

        /// <summary>
        /// Index into Items of the entry matched by the last GetItem call, or -1 when none matches;
        /// each method that replaces or clears Items resets it.
        /// </summary>
        private int curItem = -1;

        public double MaxTime
        {
            get
            {
                if (Items?.Count > 0) {
                    return Items[Items.Count - 1].StartTime;
                }

                return 0;
            }
        }

        public FBSubtitlesHandler()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Items = new List<SRTItem>();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void Load(string srt)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            using (StringReader reader = new StringReader(srt))
            {
                Load(reader);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void Load(TextReader reader)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            curItem = -1;
            Items.Clear();
            string[] splitters = new[] { "-->" };

            string
                line,
                num = null,
                timeString = null;

            StringBuilder textBuilder = null;

            // Each block is a number line, a time line, then text lines up to a blank or
            // whitespace line. After the reader ends, the loop runs once more with a null line
            // that also counts as blank, so a final block without a trailing empty line is still
            // kept.
            do
            {
                line = reader.ReadLine();

                if (string.IsNullOrWhiteSpace(line))
                {
                    // A block with a time line but no text lines leaves textBuilder null and is
                    // dropped, as is one whose time line does not split into exactly two parts
                    // around "-->".
                    if (textBuilder != null)
                    {
                        string[] time = timeString.Split(splitters, StringSplitOptions.RemoveEmptyEntries);

                        if (time.Length == 2)
                        {
                            SRTItem item = new SRTItem(this);
                            item.StartTime = ParseTime(time[0]);
                            item.EndTime = ParseTime(time[1]);
                            // Trailing newline characters from AppendLine are trimmed, then inline
                            // tags in braces or angle brackets are removed, so "<i>Hi</i>" becomes
                            // "Hi".
                            item.PlaintextLines = System.Text.RegularExpressions.Regex.Replace(textBuilder.ToString().TrimEnd(Environment.NewLine.ToCharArray()), @"\{.*?\}|<.*?>", string.Empty);
                            Items.Add(item);
                        }
                    }

                    num = null;
                    timeString = null;
                    textBuilder = null;
                }
                else if (num == null)
                {
                    num = line;
                }
                else if (timeString == null)
                {
                    timeString = line;
                }
                else
                {
                    if (textBuilder == null)
                    {
                        textBuilder = new StringBuilder();
                    }

                    textBuilder.AppendLine(line);
                }
            }
            while (line != null);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Turns an SRT stamp into seconds by swapping the comma for a decimal point:
        /// "00:01:43,200" becomes 103.2. A string TimeSpan cannot parse yields 0.
        /// </summary>
        private static double ParseTime(string s)
        {
            // 00:01:43,200

            TimeSpan.TryParse(s.Replace(',', '.'), out TimeSpan t);
            return t.TotalSeconds;
        }

        public SRTItem CurrentItem
        {
            get
            {
                if (curItem >= 0 && curItem < Items.Count)
                {
                    return Items[curItem];
                }

                return null;
            }
        }



        public SRTItem GetItem(double time)
        {
            if (Items.Count == 0)
            {
                return null;
            }

            SRTItem prev = CurrentItem;

            // Clamps a cursor of -1 back to 0 so the search starts from the first entry; the
            // stepping below relies on entries sorted by time and not overlapping.
            curItem = Math.Max(Math.Min(curItem, Items.Count - 1), 0);

            // Steps one entry at a time toward the target. With entries [0,2), [3,5), [6,8) and
            // cursor 0, time 4 moves to index 1 and stops because 4 < 5; time 2.5 also stops at
            // index 1, but the check below finds it before 3 and sets -1, a gap between subtitles.
            if (time < Items[curItem].StartTime || time >= Items[curItem].EndTime)
            {
                if (time >= Items[curItem].EndTime)
                {
                    do
                    {
                        curItem++;
                    }
                    while (curItem < Items.Count && time >= Items[curItem].EndTime);
                }
                else
                {
                    // time < CurrentItem.StartTime
                    do
                    {
                        curItem--;
                    }
                    while (curItem >= 0 && time < Items[curItem].StartTime);
                }
            }

            if (curItem < 0 || curItem >= Items.Count || time < Items[curItem].StartTime || time >= Items[curItem].EndTime)
            {
                curItem = -1;
            }

            // Flags change only when the matched entry changes: the old entry is deactivated
            // before the new one is activated.
            if (CurrentItem != prev)
            {
                if (prev != null)
                {
                    prev.IsActive = false;
                }

                if (CurrentItem != null)
                {
                    CurrentItem.IsActive = true;
                }
            }

            return CurrentItem;
        }

        /// <summary>
        /// The passed list itself becomes Items, so later changes the caller makes to it show up
        /// here.
        /// </summary>
        public void UpdateItems(List<SRTItem> Items)
        {
            this.Items = Items;
            curItem = -1;
        }

        public void Reset()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Items.Clear();
            curItem = -1;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public string GenerateSRT()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < Items.Count; i++)
            {
                // Entries are renumbered from 1 in list order, regardless of the numbers Load
                // read.
                sb.AppendLine((i + 1).ToString());
                sb.AppendLine(TimeSpan.FromSeconds(Items[i].StartTime).ToString(@"hh\:mm\:ss\,fff") + " --> " + TimeSpan.FromSeconds(Items[i].EndTime).ToString(@"hh\:mm\:ss\,fff"));
                sb.AppendLine(Items[i].PlaintextLines);
                sb.AppendLine("");
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return sb.ToString();
        }

        public SRTItemSimple[] GetItemsSimple()
        {
            return Items.Select(x => new SRTItemSimple(x.StartTime, x.EndTime, x.PlaintextLines)).ToArray();
        }

    }
}
