/*
 * Holds the ordered timed spans of a transcript and converts them to one SSML document, to plain
 * text and back, and to a total audio length. SplitItems breaks spans at pauses between words.
 * GenerateSSML and CalcDuration both pass each span the previous span's EndTime, so each gap is
 * measured from where the last span stopped rather than from zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PrideVex
{
    public class BBSSMLManager
    {
        public List<BBSSMLItem> Items { get; private set; } = new List<BBSSMLItem>();
        /// <summary>
        /// At the first gap of at least durationThreshold seconds, the words before it move into a
        /// new span inserted at i. The loop then reaches the trimmed original at i+1 and splits it
        /// again if it has more gaps. Example: words 0-1, 1.1-2 and 2.5-3 give spans 0-2 and 2.5-3.
        /// The original's EndTime is left as is because its last word is unchanged.
        /// </summary>
        public void SplitItems(double durationThreshold = 0.3)
        {
            for (int i = 0; i < Items.Count; ++i)
            {
                BBSSMLItem si = Items[i];
                for (int index = 1; index < si.Words.Count; ++index)
                {
                    BBSSMLItem siNew = new BBSSMLItem();
                    // 境界を見つける
                    if (si.Words[index].Time - si.Words[index - 1].EndTime >= durationThreshold)
                    {
                        siNew.Time = si.Words[0].Time;
                        siNew.EndTime = si.Words[index - 1].EndTime;
                        siNew.Words.AddRange(si.Words.GetRange(0, index));
                        siNew.Text = string.Join(" ", siNew.Words.Select(x => x.Text));

                        // 境界までを削除する
                        si.Words.RemoveRange(0, index);
                        si.Time = si.Words[0].Time;
                        si.Text = string.Join(" ", si.Words.Select(x => x.Text));

                        Items.Insert(i, siNew);
                        break;
                    }
                }
            }
        }
        public string GenerateSSML(string defaultLangCode, string voice)
        {
            double curTime = 0;

            var sb = new StringBuilder();
            sb.AppendLine(@"<speak xmlns=""http://www.w3.org/2001/10/synthesis"" xmlns:mstts=""http://www.w3.org/2001/mstts"" xmlns:emo=""http://www.w3.org/2009/10/emotionml"" version=""1.0"" xml:lang=""" + defaultLangCode + @""">");
            foreach (BBSSMLItem item in Items)
            {
                sb.Append(item.GetText(voice, curTime));
                curTime = item.EndTime;
            }
            sb.AppendLine(@"</speak>");
            return sb.ToString();
        }
        public string GenerateText()
        {
            var sb = new StringBuilder();
            foreach (BBSSMLItem item in Items)
            {
                sb.AppendLine(item.Text);
            }
            return sb.ToString();
        }
        public void UpdateText(string text)
        {
            // Blank and whitespace-only lines are dropped first, so the nth non-blank line goes to
            // the nth span. Surplus lines are ignored, and spans without a line keep their text.
            string[] lines = Regex.Split(text, "\r\n|\r|\n").Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            for (int i = 0; i < Items.Count; ++i)
            {
                if (i < lines.Length)
                {
                    Items[i].Text = lines[i];
                }
            }
        }
        public double CalcDuration()
        {
            double ret = 0;
            double curTime = 0;
            foreach (BBSSMLItem item in Items)
            {
                ret += item.CalcDuration(curTime);
                curTime = item.EndTime;
            }
            return ret;
        }
    }
}
