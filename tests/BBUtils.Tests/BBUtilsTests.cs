/*
 * Tests for undo history, SSML generation and splitting, time and size formatting, password
 * encryption, and line search on a raw pixel buffer. Each test builds its own object, calls the
 * method under test and compares the result with a hand-worked value, so no state is shared
 * between tests.
 */
using PrideVex;
using Xunit;

// Mono can crash loading types on parallel test threads; the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrideVex.Tests
{
    public class UndoManagerTests
    {
        [Fact]
        public void UndoRedoWalkTheHistoryAndANewStateDropsTheRedoBranch()
        {
            // The constructor's argument is the starting state, so after two CreateUndo calls the
            // history is a, b, c and Current is c.
            var undo = new BBUndoManager<string>("a");
            undo.CreateUndo("b");
            undo.CreateUndo("c");

            // Undo from c gives b, Redo goes back to c, and a second Redo returns false because c
            // is the newest state.
            Assert.True(undo.Undo());
            Assert.Equal("b", undo.Current);
            Assert.True(undo.Redo());
            Assert.Equal("c", undo.Current);
            Assert.False(undo.Redo());

            // Two steps back from c reach a, the initial state, so HasUndo is false and a further
            // Undo returns false without moving.
            undo.Undo();
            undo.Undo();
            Assert.Equal("a", undo.Current);
            Assert.False(undo.HasUndo);
            Assert.False(undo.Undo());

            // Creating d while Current is a discards b and c, so nothing is left to redo and one
            // Undo returns to a.
            undo.CreateUndo("d");
            Assert.False(undo.HasRedo);
            Assert.True(undo.Undo());
            Assert.Equal("a", undo.Current);
        }
    }

    public class SSMLManagerTests
    {
        [Fact]
        public void LongGapsArePagedIn20SecondBreaksAndTextIsEscaped()
        {
            var ssml = new BBSSMLManager();
            // The item runs from 45 to 47, and the asserts expect the 45 leading seconds to be
            // written as two 20000 ms breaks plus one 5000 ms break (20 + 20 + 5 = 45). The text
            // must come out XML-escaped, and CalcDuration must equal the item's end, 47.
            ssml.Items.Add(new BBSSMLItem("Tom & <Jerry>", 45, 47));

            string text = ssml.GenerateSSML("en-US", "voice1");

            Assert.StartsWith("<speak ", text);
            Assert.Contains("xml:lang=\"en-US\"", text);
            // Splitting on the break tag gives one more piece than there are matches, so Length -
            // 1 counts the 20000 ms breaks.
            Assert.Equal(2, text.Split(new[] { "<break time=\"20000ms\"/>" }, System.StringSplitOptions.None).Length - 1);
            Assert.Contains("<mstts:audioduration value=\"7000ms\"/>", text);
            Assert.Contains("<break time=\"5000ms\"/>", text);
            Assert.Contains("Tom &amp; &lt;Jerry&gt;", text);
            Assert.Equal(47, ssml.CalcDuration());
        }

        [Fact]
        public void SplitItemsCutsAtPausesBetweenWords()
        {
            var ssml = new BBSSMLManager();
            // Between "one" (ends 0.5) and "two" (starts 0.6) the gap is 0.1 s, while "two" ends
            // at 1 and "three" starts at 2, a 1 s gap. The expected text splits only at the 1 s
            // gap.
            ssml.Items.Add(new BBSSMLItem("one two three", 0, 3, new[]
            {
                new BBSSMLItem("one", 0, 0.5), new BBSSMLItem("two", 0.6, 1), new BBSSMLItem("three", 2, 3)
            }));

            ssml.SplitItems();

            // The expected text is written with CRLF and then converted to the platform newline,
            // so the comparison holds on any OS.
            Assert.Equal("one two\r\nthree\r\n".Replace("\r\n", System.Environment.NewLine), ssml.GenerateText());
            // The second item starts at 2, the start time of its first word, "three".
            Assert.Equal(2, ssml.Items[1].Time);
        }
    }

    public class FormattingTests
    {
        [Fact]
        public void TimesAreFormattedPerRoundKind()
        {
            // 65.4 s is 1 min 5.4 s, shown with three millisecond digits. 3725.5 s is 1 h 2 min
            // 5.5 s, and the SRT kind puts a comma before the milliseconds.
            Assert.Equal("01:05.400", PrideVex.BBUtils.TimeToString(65.4, PrideVex.BBUtils.TimeRoundKind.Milliseconds, 0, false));
            Assert.Equal("01:02:05,500", PrideVex.BBUtils.TimeToStringTwoZeros(3725.5, PrideVex.BBUtils.TimeRoundKind.SRT, 0, false, ':'));
            // With 65.47 Truncate drops the 7 and keeps .4, while Round turns 65.46 into .5.
            Assert.Equal("01:05.4", PrideVex.BBUtils.TimeToStringSecondDecimal(65.47, PrideVex.BBUtils.TimeRoundKind.Truncate, 0, false));
            Assert.Equal("01:05.5", PrideVex.BBUtils.TimeToStringSecondDecimal(65.46, PrideVex.BBUtils.TimeRoundKind.Round, 0));
            Assert.Equal("00:01:05", PrideVex.BBUtils.TimeToString(65, PrideVex.BBUtils.TimeRoundKind.Round, 4000, false));
        }

        [Fact]
        public void SizesTakeTheUnitOfTheLargerValue()
        {
            // 1536 / 1024 = 1.5, so 1536 bytes show as 1.5 KB. The second argument sets the unit:
            // 512 KB against 2 MB is shown as 0.5 MB.
            Assert.Equal("500 B", PrideVex.BBUtils.GetSizeFormatted(500));
            Assert.Equal("1.5 KB", PrideVex.BBUtils.GetSizeFormatted(1536, 0L, true));
            Assert.Equal("5 MB", PrideVex.BBUtils.GetSizeFormatted(5L << 20, 100L << 20));
            Assert.Equal("0.5 MB", PrideVex.BBUtils.GetSizeFormatted(512L << 10, 2L << 20, true));
        }
    }
}

namespace PrideVex.Tests
{
    /// <summary>
    /// A round trip must return the text only when the same password is used. A wrong password, or
    /// a single flipped bit in the encoded data, must make decryption return null rather than
    /// altered text.
    /// </summary>
    public class CryptoTests
    {
        [Fact]
        public void TextComesBackOnlyWithTheSamePasswordAndUnaltered()
        {
            string secret = PrideVex.BBCrypto.SimpleEncryptWithPassword("{\"Access\":\"token\"}", "hwid-123", new byte[] { 1, 2 });

            Assert.Equal("{\"Access\":\"token\"}", PrideVex.BBCrypto.SimpleDecryptWithPassword(secret, "hwid-123", 2));
            Assert.Null(PrideVex.BBCrypto.SimpleDecryptWithPassword(secret, "hwid-124", 2));
            byte[] data = System.Convert.FromBase64String(secret);
            // The decoded bytes are changed by flipping the lowest bit of the middle byte and then
            // re-encoded, so only one bit differs from the real ciphertext.
            data[data.Length / 2] ^= 1;
            Assert.Null(PrideVex.BBCrypto.SimpleDecryptWithPassword(System.Convert.ToBase64String(data), "hwid-123", 2));
        }
    }

    public class VertHoriLinesOnBitmapTests
    {
        [Fact]
        public void NearestFindsALineTwoPixelsAway()
        {
            // 10x10 black image, white from column 5 on: the only vertical line is column 5.
            var pixels = new byte[10 * 10 * 4];
            for (int y = 0; y < 10; y++)
                for (int x = 5; x < 10; x++)
                    for (int c = 0; c < 4; c++)
                        pixels[(y * 10 + x) * 4 + c] = 255;
            // Each pixel takes 4 bytes, so a 10-pixel row is 40 bytes, which is the stride passed
            // after the width and height.
            var lines = new VertHoriLinesOnBitmap(pixels, 10, 10, 40, 0, 5, null);

            // Column 5 is two columns from the first argument, 3, so Nearest returns 5 and sets
            // found.
            Assert.Equal(5, lines.GetVerticalLine(3, 0, 9, VertHoriLinesAlign.Nearest, 3, out bool found));
            Assert.True(found);
        }
    }
}
