/*
 * Checks that the JSON data used by the editor deserializes into its library types. Transitions,
 * titles, music, voices and emoji come from resources embedded in the assembly, and animation
 * scripts come from a file beside the test binaries. The asserted counts and orders, such as
 * headers before their items and None first, are ones the data must keep.
 */
using System.IO;
using System.Linq;
using FBProEditorUI.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Xunit;

namespace FBProEditorUI.Tests
{
    public class LibraryDataTests
    {
        /// <summary>
        /// Resource names are prefixed with FBProEditorUI.Json.; an unknown name makes
        /// GetManifestResourceStream return null, and the StreamReader constructor then throws.
        /// </summary>
        static string Embedded(string name)
        {
            using (var stream = typeof(TransitionLibrary).Assembly.GetManifestResourceStream("FBProEditorUI.Json." + name))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        [Fact]
        public void TransitionsListHeadersThenTheirItems()
        {
            // Transition types are written as camel-case strings, so a StringEnumConverter with
            // CamelCaseText is needed to parse them.
            var library = JsonConvert.DeserializeObject<TransitionLibrary>(Embedded("transition.json"),
                new JsonSerializerSettings { Converters = { new StringEnumConverter { CamelCaseText = true } } });
            Assert.Equal(TransitionType.CategoryHeader, library.Items[0].Type);
            // Items is flat, with one header per category followed by that category's items, so 2
            // categories of 3 and 4 items give 9 entries.
            Assert.Equal(library.Categories.Length + library.Categories.Sum(c => c.Items.Length), library.Items.Length);
            TransitionItem push = library.Items.Single(x => x.Type == TransitionType.CrossVideoPush);
            Assert.False(push.IsFadeInAllowed);
            Assert.True(push.IsCrossFadeAllowed);
        }

        [Fact]
        public void TitlesAndMusicGroupIntoCategories()
        {
            var titles = JsonConvert.DeserializeObject<TitleLibrary>(Embedded("titles.json"));
            Assert.Equal(new[] { 2, 1 }, titles.Categories.Select(c => c.Templates.Length));
            var music = JsonConvert.DeserializeObject<MusicLibrary>(Embedded("music.json"));
            Assert.Equal(new[] { 2, 2 }, music.Categories.Select(c => c.Tracks.Length));
            Assert.NotEmpty(JsonConvert.DeserializeObject<AIVoiceover>(Embedded("voices.json")).Voices);
            Assert.NotEmpty(JsonConvert.DeserializeObject<EmojiItem[]>(Embedded("emoji_en.json")));
        }

        [Fact]
        public void AnimationScriptsStartWithNone()
        {
            string dir = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "AnimationScripts");
            var library = JsonConvert.DeserializeObject<AnimationScriptLibrary>(File.ReadAllText(Path.Combine(dir, "AnimationScripts.json")));
            Assert.Equal("None", library.Items[0].Name);
            // ItemsOut holds only None and Fade in that order, and the lookup by name must return
            // the very instance held in Items.
            Assert.Equal(new[] { "None", "Fade" }, library.ItemsOut.Select(x => x.Name));
            Assert.Same(library.Items[1], library.GetScriptByName("Fade"));
        }
    }
}
