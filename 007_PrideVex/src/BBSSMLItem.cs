/*
 * Turns one timed text span into SSML voice elements and reports how much audio time that markup
 * covers. GetText and CalcDuration follow the same steps from the previous span's end time
 * (curTime): 20-second break pages while the gap is over 20, then the remaining gap, then the
 * span's own length. Because of this the returned duration matches the markup. Words holds
 * per-word sub-spans that are used when spans are split at pauses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PrideVex
{
    public class BBSSMLItem
    {
        public List<BBSSMLItem> Words { get; private set; } = new List<BBSSMLItem>();
        public string Text;
        /// <summary>
        /// Start and end times are in seconds; they are multiplied by 1000 when written as
        /// millisecond SSML values.
        /// </summary>
        public double Time;
        public double EndTime;
        public double Duration => EndTime - Time;

        public BBSSMLItem()
        {

        }
        public BBSSMLItem(string text, double time, double endTime, BBSSMLItem[] words = null)
        {
            Text = text;
            Time = time;
            EndTime = endTime;
            if (words != null)
            {
                Words.AddRange(words);
            }
        }
        
        /// <summary>
        /// The ampersand is replaced first so that the ampersands inside the entities added after
        /// it are not escaped a second time.
        /// </summary>
        private string EscapeString(string s)
        {
            s = s.Replace("&", "&amp;");
            s = s.Replace("\"", "&quot;");
            s = s.Replace("'", "&apos;");
            s = s.Replace("<", "&lt;");
            s = s.Replace(">", "&gt;");
            return s;
        }
        /// <summary>
        /// Example: curTime 0, Time 45, EndTime 48 gives two 20-second pages, a 5-second gap and 3
        /// seconds of speech, so it returns 48. If curTime is already past Time, only Duration is
        /// added.
        /// </summary>
        public double CalcDuration(double curTime)
        {
            double ret = 0;
            if (Time - curTime > 20)
            {
                // Azure TTS上限の20sec以上離れているとエラーになるため分割してページングする
                while (Time - curTime > 20)
                {
                    double ssmlTime = Math.Min(Time - curTime, 20);
                    ret += ssmlTime;
                    curTime += ssmlTime;
                }
            }
            if (curTime < Time)
            {
                ret += Time - curTime;
            }
            ret += Duration;
            return ret;
        }
        public string GetText(string voice, double curTime)
        {
            var sb = new StringBuilder();
            
            if (Time - curTime > 20)
            {
                sb.AppendLine(@"<voice name=""" + voice + @""">");
                while (Time - curTime > 20)
                {
                    // Azure TTS上限の20sec以上離れているとエラーになるため分割してページングする
                    double ssmlTime = Math.Min(Time - curTime, 20);
                    sb.AppendLine(string.Format(@"<break time=""{0}ms""/>", (int)(ssmlTime * 1000)));
                    curTime += ssmlTime;
                }
                sb.AppendLine(@"</voice>");
            }
            double relativeTime = 0;
            if (curTime < Time)
            {
                relativeTime = Time - curTime;
            }
            sb.AppendLine(@"<voice name=""" + voice + @""">");
            // The audioduration covers the leading break plus the speech; for example, a 5-second
            // gap and 3 seconds of text give 8000ms.
            sb.AppendLine(string.Format(@"<mstts:audioduration value=""{0}ms""/>", (int)((relativeTime + Duration) * 1000)));
            // Breakを入れて場所を合わせる
            if (relativeTime > 0)
            {
                sb.AppendLine(string.Format(@"<break time=""{0}ms""/>", (int)(relativeTime * 1000)));
            }
            sb.AppendLine(EscapeString(Text));
            sb.AppendLine(@"</voice>");
            return sb.ToString();
        }
    }
}
