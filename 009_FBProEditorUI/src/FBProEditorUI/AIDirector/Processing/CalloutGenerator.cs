/*
 * Finds spoken keyboard shortcuts in transcript sentences and turns each one into a hotkey badge
 * callout near the bottom-right corner of the screen. Generate gets each sentence's text, and
 * ExtractHotkeyTexts runs three regexes over it. Every candidate passes NormalizeHotkeyText and
 * IsPlausibleHotkey, and a case-insensitive set then drops repeats within that sentence. Each
 * surviving hotkey becomes a badge spanning its sentence, with both ends mapped through the
 * caller's sourceToTimeline delegate, and the final list is sorted by start time.
 */
using FBProEditorUI.AIDirector.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FBProEditorUI.AIDirector.Processing
{
    public class CalloutGenerator
    {
        /// <summary>
        /// Matches a trigger verb, then a modifier and at least one more key joined by '+', 'plus'
        /// or 'and'; for 'press Ctrl + Shift + S' group 1 is 'Ctrl + Shift + S'. A lone 'press
        /// Shift' does not match because at least one join is required.
        /// </summary>
        private static readonly Regex HotkeyVerbPattern = new Regex(
            @"(?:press|hit|use|type)\s+((?:Ctrl|Cmd|Alt|Shift|Control|Command|Option)(?:(?:\s*\+\s*|\s+plus\s+|\s+and\s+)(?:Ctrl|Cmd|Alt|Shift|Control|Command|Option|\w+))+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Catches a verb, one modifier and the next word even with no join word, so 'hit Cmd S'
        /// gives 'Cmd' and 'S', which the caller joins with '+'. When this overlaps the first
        /// pattern, it produces the same normalized string, which the set then drops.
        /// </summary>
        private static readonly Regex HotkeySpacePattern = new Regex(
            @"(?:press|hit|use|type)\s+(Control|Command|Option|Ctrl|Cmd|Alt|Shift)\s+(?:plus\s+|and\s+)?(\w+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Takes the keys named after 'shortcut' or 'hotkey' when followed by 'is', a colon or
        /// dash, or directly by a modifier or function key; 'the shortcut is F5' gives 'F5'. A
        /// single letter such as 'shortcut: x' is captured too, and IsPlausibleHotkey later rejects
        /// it.
        /// </summary>
        private static readonly Regex ShortcutLabelPattern = new Regex(
            @"(?:shortcut|hotkey)(?:\s+is|\s*[:\-]|\s+(?=(?:Ctrl|Cmd|Alt|Shift|Control|Command|Option|F\d)))\s*((?:Ctrl|Cmd|Alt|Shift|Control|Command|Option|F\d+|\w)(?:(?:\+|\s+plus\s+|\s+and\s+)(?:Ctrl|Cmd|Alt|Shift|Control|Command|Option|F\d+|\w+))*)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public List<CalloutElement> Generate(
            PrideVex.Social.TranscribeSentence[] sentences,
            ScreenResolution resolution,
            Func<uint, uint> sourceToTimeline)
        {
            var result = new List<CalloutElement>();

            // Missing inputs or a non-positive screen size give an empty list, never null; badge
            // placement subtracts from the resolution.
            if (sourceToTimeline == null || resolution == null || resolution.Width <= 0 || resolution.Height <= 0 || sentences == null)
            {
                return result;
            }

            foreach (var sentence in sentences)
            {
                string sentenceText = GetSentenceText(sentence);
                if (string.IsNullOrEmpty(sentenceText))
                {
                    continue;
                }

                foreach (var hotkeyText in ExtractHotkeyTexts(sentenceText))
                {
                    // The badge runs from the sentence start to CalloutTrailingMs past the
                    // sentence end, both in timeline time. Two shortcuts in one sentence give two
                    // badges with identical times on the same bottom line.
                    result.Add(CreateHotkeyBadge(
                        hotkeyText,
                        sourceToTimeline(sentence.start),
                        sourceToTimeline(sentence.end) + AiDirectorConstants.CalloutTrailingMs,
                        resolution));
                }
            }

            // Only the start time is compared, and List.Sort is not stable, so badges from one
            // sentence may come out in either order.
            result.Sort((a, b) => a.StartMs.CompareTo(b.StartMs));
            return result;
        }

        private static string GetSentenceText(PrideVex.Social.TranscribeSentence sentence)
        {
            if (sentence == null)
            {
                return string.Empty;
            }

            // The sentence's own text wins. The word list is only a fallback, joined with single
            // spaces after null or blank words are skipped.
            if (!string.IsNullOrWhiteSpace(sentence.text))
            {
                return sentence.text;
            }

            if (sentence.words == null || sentence.words.Length == 0)
            {
                return string.Empty;
            }

            return string.Join(" ", sentence.words
                .Where(word => word != null && !string.IsNullOrWhiteSpace(word.text))
                .Select(word => word.text));
        }

        private static IEnumerable<string> ExtractHotkeyTexts(string text)
        {
            // Keys are compared ignoring case, so 'Ctrl+s' and 'Ctrl+S' found by different
            // patterns count once, keeping the spelling added first. Results are yielded only
            // after all three patterns have run.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (Match match in HotkeyVerbPattern.Matches(text))
            {
                if (match.Groups[1].Success)
                {
                    TryAddHotkey(seen, match.Groups[1].Value);
                }
            }

            foreach (Match match in HotkeySpacePattern.Matches(text))
            {
                if (match.Groups[1].Success && match.Groups[2].Success)
                {
                    TryAddHotkey(seen, match.Groups[1].Value + "+" + match.Groups[2].Value);
                }
            }

            foreach (Match match in ShortcutLabelPattern.Matches(text))
            {
                if (match.Groups[1].Success)
                {
                    TryAddHotkey(seen, match.Groups[1].Value);
                }
            }

            foreach (string value in seen)
            {
                yield return value;
            }
        }

        private static void TryAddHotkey(HashSet<string> seen, string raw)
        {
            string normalized = NormalizeHotkeyText(raw);
            if (!IsPlausibleHotkey(normalized))
            {
                return;
            }

            seen.Add(normalized);
        }

        private static bool IsPlausibleHotkey(string normalized)
        {
            if (string.IsNullOrEmpty(normalized))
            {
                return false;
            }

            // Any '+' marks a combination and is accepted as is. A single token must start with a
            // modifier or function key, so 'F5' passes and a bare 'x' does not.
            if (normalized.IndexOf('+') >= 0)
            {
                return true;
            }

            return Regex.IsMatch(
                normalized,
                @"^(?:Ctrl|Cmd|Alt|Shift|F\d+)",
                RegexOptions.IgnoreCase);
        }

        private static string NormalizeHotkeyText(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            string value = raw.Trim();
            // Join words become '+' before whitespace is removed; otherwise 'control plus c' would
            // turn into 'controlplusc'. The \b-anchored renames then treat '+' as a boundary, map
            // 'control+c' to 'Ctrl+c', and give 'CTRL' one spelling, while the final key keeps its
            // case.
            value = Regex.Replace(value, @"\s*\+\s*", "+", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\s+(?:plus|and)\s+", "+", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\s+", string.Empty);
            value = Regex.Replace(value, @"\bcontrol\b", "Ctrl", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bcommand\b", "Cmd", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\boption\b", "Alt", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bctrl\b", "Ctrl", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bcmd\b", "Cmd", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\balt\b", "Alt", RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\bshift\b", "Shift", RegexOptions.IgnoreCase);
            // Repeated separators collapse and stray ones at either end are cut, so '+Ctrl++S+'
            // ends as 'Ctrl+S'.
            value = Regex.Replace(value, @"\++", "+");
            value = value.Trim('+');

            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value;
        }

        private static CalloutElement CreateHotkeyBadge(
            string text,
            uint startMs,
            uint endMs,
            ScreenResolution resolution)
        {
            // Width is estimated from the character count at about 0.6 of the font size per
            // character, plus 24 pixels of padding. If CalloutFontSize were 14, 'Ctrl+S' (6
            // characters) gives 6 * 14 * 0.6 = 50.4, truncated to 50, plus 24 = 74.
            int approximateWidth = (int)(text.Length * AiDirectorConstants.CalloutFontSize * 0.6d) + 24;
            int height = 26;

            // The badge is anchored to the bottom-right, CalloutMarginPx in from both edges.
            // Nothing clamps X, so text wider than the screen gives a negative X.
            return new CalloutElement
            {
                Kind = CalloutKind.HotkeyBadge,
                StartMs = startMs,
                EndMs = endMs,
                Text = text,
                CornerRadius = AiDirectorConstants.CalloutCornerRadius,
                BackgroundColor = AiDirectorConstants.CalloutBgColor,
                TextColor = AiDirectorConstants.CalloutTextColor,
                FadeInMs = AiDirectorConstants.CalloutFadeInMs,
                FadeOutMs = AiDirectorConstants.CalloutFadeOutMs,
                Width = approximateWidth,
                Height = height,
                X = resolution.Width - approximateWidth - AiDirectorConstants.CalloutMarginPx,
                Y = resolution.Height - height - AiDirectorConstants.CalloutMarginPx
            };
        }
    }
}
