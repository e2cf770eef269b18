/*
 * Loads a three-cue SRT text into FBSubtitlesHandler and checks the parsed items. It also writes
 * them back with GenerateSRT and loads that text a second time. GetItem is checked for its lookup
 * by time, which also sets or clears each item's IsActive.
 */
using System;
using FBUtils;
using Xunit;

namespace FBShared.Tests
{
    public class SubtitlesTests
    {
        /// <summary>
        /// The second cue has no time line, so it is dropped; markup such as &lt;i&gt; and {\an8}
        /// is stripped from cue text.
        /// </summary>
        const string Srt = "1\r\n00:00:01,000 --> 00:00:02,500\r\n<i>Hello</i> {\\an8}there\r\n\r\n" +
                           "2\r\nno time line here\r\nDropped\r\n\r\n" +
                           "3\r\n00:01:43,200 --> 00:01:45,000\r\nTwo\r\nlines\r\n";

        [Fact]
        public void SrtTextParsesIntoItemsAndWritesBack()
        {
            var srt = new FBSubtitlesHandler();
            srt.Load(Srt);

            Assert.Equal(2, srt.Items.Count);
            Assert.Equal(1.0, srt.Items[0].StartTime, 3);
            Assert.Equal(2.5, srt.Items[0].EndTime, 3);
            Assert.Equal("Hello there", srt.Items[0].PlaintextLines);
            // 00:01:43,200 is 60 + 43.2 = 103.2 seconds; the cue's two text lines are joined with
            // Environment.NewLine.
            Assert.Equal(103.2, srt.Items[1].StartTime, 3);
            Assert.Equal("Two" + Environment.NewLine + "lines", srt.Items[1].PlaintextLines);

            string written = srt.GenerateSRT();
            Assert.StartsWith("1" + Environment.NewLine + "00:00:01,000 --> 00:00:02,500" + Environment.NewLine + "Hello there", written);

            var again = new FBSubtitlesHandler();
            again.Load(written);
            Assert.Equal(2, again.Items.Count);
            Assert.Equal(srt.Items[1].StartTime, again.Items[1].StartTime, 3);
            Assert.Equal(srt.Items[1].EndTime, again.Items[1].EndTime, 3);
            Assert.Equal(srt.Items[1].PlaintextLines, again.Items[1].PlaintextLines);
        }

        [Fact]
        public void GetItemFindsTheItemShownAtATime()
        {
            var srt = new FBSubtitlesHandler();
            srt.Load(Srt);

            // 104 lies between 103.2 and 105, so the second item is returned and marked active;
            // the miss at 50 clears that mark.
            Assert.Same(srt.Items[1], srt.GetItem(104));
            Assert.True(srt.Items[1].IsActive);
            Assert.Null(srt.GetItem(50));
            Assert.False(srt.Items[1].IsActive);
            Assert.Same(srt.Items[0], srt.GetItem(1.0));
            // Start is inclusive and end exclusive: 1.0 finds the first item, but 2.5, its end,
            // finds none.
            Assert.Null(srt.GetItem(2.5));
        }
    }
}
