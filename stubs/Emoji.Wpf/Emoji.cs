// Stands in for the Emoji.Wpf package: its TextBlock (here a plain WPF TextBlock; glyphs come from
// the system's emoji font) and EmojiData.AllEmoji (here the Unicode emoticons block, U+1F600-U+1F64F).
using System.Collections.Generic;
using System.Linq;

namespace Emoji.Wpf
{
    public class TextBlock : System.Windows.Controls.TextBlock
    {
    }

    public static class EmojiData
    {
        public class Emoji
        {
            public string Text { get; set; }

            /// <summary>Whether the emoji can be drawn.</summary>
            public bool Renderable { get; set; }
        }

        public static IEnumerable<Emoji> AllEmoji { get; } =
            Enumerable.Range(0x1F600, 0x50).Select(x => new Emoji { Text = char.ConvertFromUtf32(x), Renderable = true }).ToList();
    }
}
