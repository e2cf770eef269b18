/*
 * Maps language codes to display names using three fixed language tables: one for transcription,
 * one for voiceover and one for translation. It also converts Windows culture codes to AssemblyAI
 * codes and picks a default language. Each table is a static array of FBLanguageItem, each holding
 * a Windows culture code, an AssemblyAI code (null for some translate entries) and a localized
 * name. Lookups scan a table with FirstOrDefault and return null, or a fixed fallback, when
 * nothing matches. Defaults come from the current UI culture, tried as its full name, then its
 * two-letter language, then English. Incoming codes for the supported-language lookup are first
 * shortened by GetShortWindowsCode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BBLogLibraryCore;
using FBProEditorUI.Properties;

namespace FBProEditorUI.Data
{
    public static class FBLanguages
    {
        #region Constants

        /// <summary>
        /// Codes that GetShortWindowsCode keeps whole, because the translate table tells the two
        /// Chinese scripts apart by region; a bare "zh" is also widened to the first of these,
        /// "zh-CN".
        /// </summary>
        private static readonly string[] _MajorLanguages = new string[] { "zh-CN", "zh-TW" };

        #endregion

        #region Static Variables

        /// <summary>
        /// Read in declaration order by Transcription and GetDefaultTranscriptionLanguage. Every
        /// entry has a non-null AssemblyAICode, so the lookup by that code can call Equals on it
        /// directly. The Name values are read from Resources once, when the class is initialized.
        /// </summary>
        private static readonly FBLanguageItem[] _Transcription = new FBLanguageItem[]
        {
            new FBLanguageItem() { WindowsCode = "en", AssemblyAICode = "en", Name = Resources.Global_English },
            new FBLanguageItem() { WindowsCode = "en-US", AssemblyAICode = "en_us", Name = Resources.US_English },
            new FBLanguageItem() { WindowsCode = "en-GB", AssemblyAICode = "en_uk", Name = Resources.British_English },
            new FBLanguageItem() { WindowsCode = "en-AU", AssemblyAICode = "en_au", Name = Resources.Australian_English },
            new FBLanguageItem() { WindowsCode = "es", AssemblyAICode = "es", Name = Resources.Spanish },
            new FBLanguageItem() { WindowsCode = "fr", AssemblyAICode = "fr", Name = Resources.French },
            new FBLanguageItem() { WindowsCode = "de", AssemblyAICode = "de", Name = Resources.German },
            new FBLanguageItem() { WindowsCode = "it", AssemblyAICode = "it", Name = Resources.Italian },
            new FBLanguageItem() { WindowsCode = "pt", AssemblyAICode = "pt", Name = Resources.Portuguese },
            new FBLanguageItem() { WindowsCode = "nl", AssemblyAICode = "nl", Name = Resources.Dutch },
            new FBLanguageItem() { WindowsCode = "hi", AssemblyAICode = "hi", Name = Resources.Hindi },
            new FBLanguageItem() { WindowsCode = "ja", AssemblyAICode = "ja", Name = Resources.Japanese },
            new FBLanguageItem() { WindowsCode = "zh", AssemblyAICode = "zh", Name = Resources.Chinese_Simplified },
            new FBLanguageItem() { WindowsCode = "fi", AssemblyAICode = "fi", Name = Resources.Finnish },
            new FBLanguageItem() { WindowsCode = "ko", AssemblyAICode = "ko", Name = Resources.Korean },
            new FBLanguageItem() { WindowsCode = "pl", AssemblyAICode = "pl", Name = Resources.Polish },
            new FBLanguageItem() { WindowsCode = "ru", AssemblyAICode = "ru", Name = Resources.Russian },
            new FBLanguageItem() { WindowsCode = "tr", AssemblyAICode = "tr", Name = Resources.Turkish },
            new FBLanguageItem() { WindowsCode = "vi", AssemblyAICode = "vi", Name = Resources.Vietnamese }
        };

        /// <summary>
        /// Holds only regional Windows codes, with no bare "en". Canadian and Indian English both
        /// map to the generic "en" AssemblyAI code, so that code does not identify a single entry
        /// here.
        /// </summary>
        private static readonly FBLanguageItem[] _Voiceover = new FBLanguageItem[]
        {
            new FBLanguageItem() { WindowsCode = "en-US", AssemblyAICode = "en_us", Name = Resources.US_English },
            new FBLanguageItem() { WindowsCode = "en-GB", AssemblyAICode = "en_uk", Name = Resources.British_English },
            new FBLanguageItem() { WindowsCode = "en-AU", AssemblyAICode = "en_au", Name = Resources.Australian_English },
            new FBLanguageItem() { WindowsCode = "en-CA", AssemblyAICode = "en", Name = Resources.Canadian_English },
            new FBLanguageItem() { WindowsCode = "en-IN", AssemblyAICode = "en", Name = Resources.Indian_English },
            new FBLanguageItem() { WindowsCode = "de-DE", AssemblyAICode = "de", Name = Resources.German },
            new FBLanguageItem() { WindowsCode = "es-ES", AssemblyAICode = "es", Name = Resources.Spanish },
            new FBLanguageItem() { WindowsCode = "fr-FR", AssemblyAICode = "fr", Name = Resources.French },
            new FBLanguageItem() { WindowsCode = "it-IT", AssemblyAICode = "it", Name = Resources.Italian },
            new FBLanguageItem() { WindowsCode = "pl-PL", AssemblyAICode = "pl", Name = Resources.Polish },
            new FBLanguageItem() { WindowsCode = "hi-IN", AssemblyAICode = "hi", Name = Resources.Hindi },
            new FBLanguageItem() { WindowsCode = "ja-JP", AssemblyAICode = "ja", Name = Resources.Japanese },
            new FBLanguageItem() { WindowsCode = "zh-CN", AssemblyAICode = "zh", Name = Resources.Chinese_Simplified },
        };

        /// <summary>
        /// Backs both Translate and Supported. Entries with a null AssemblyAICode, such as Arabic
        /// and Traditional Chinese, are still listed by Windows code but can never match the
        /// AssemblyAI-code comparison in GetSupportedLanguageFromWindowsCode.
        /// </summary>
        private static readonly FBLanguageItem[] _Translate = new FBLanguageItem[]
        {
            new FBLanguageItem() { WindowsCode = "en", AssemblyAICode = "en", Name = Resources.English },
            new FBLanguageItem() { WindowsCode = "fr", AssemblyAICode = "fr", Name = Resources.French },
            new FBLanguageItem() { WindowsCode = "es", AssemblyAICode = "es", Name = Resources.Spanish },
            new FBLanguageItem() { WindowsCode = "de", AssemblyAICode = "de", Name = Resources.German },
            new FBLanguageItem() { WindowsCode = "ja", AssemblyAICode = "ja", Name = Resources.Japanese },
            new FBLanguageItem() { WindowsCode = "ru", AssemblyAICode = "ru", Name = Resources.Russian },
            new FBLanguageItem() { WindowsCode = "ar", AssemblyAICode = null, Name = Resources.Arabic },
            new FBLanguageItem() { WindowsCode = "zh-CN", AssemblyAICode = "zh", Name = Resources.Chinese_Simplified },
            new FBLanguageItem() { WindowsCode = "zh-TW", AssemblyAICode = null, Name = Resources.Chinese_Traditional },
            new FBLanguageItem() { WindowsCode = "it", AssemblyAICode = "it", Name = Resources.Italian },
            new FBLanguageItem() { WindowsCode = "nl", AssemblyAICode = "nl", Name = Resources.Dutch },
            new FBLanguageItem() { WindowsCode = "pl", AssemblyAICode = "pl", Name = Resources.Polish },
            new FBLanguageItem() { WindowsCode = "cs", AssemblyAICode = null, Name = Resources.Czech },
            new FBLanguageItem() { WindowsCode = "tr", AssemblyAICode = "tr", Name = Resources.Turkish },
            new FBLanguageItem() { WindowsCode = "sv", AssemblyAICode = null, Name = Resources.Swedish },
            new FBLanguageItem() { WindowsCode = "pt", AssemblyAICode = "pt", Name = Resources.Portuguese },
            new FBLanguageItem() { WindowsCode = "el", AssemblyAICode = null, Name = Resources.Greek },
            new FBLanguageItem() { WindowsCode = "hi", AssemblyAICode = "hi", Name = Resources.Hindi },
            new FBLanguageItem() { WindowsCode = "iw", AssemblyAICode = null, Name = Resources.Hebrew },
            new FBLanguageItem() { WindowsCode = "fi", AssemblyAICode = "fi", Name = Resources.Finnish },
            new FBLanguageItem() { WindowsCode = "ko", AssemblyAICode = "ko", Name = Resources.Korean },
            new FBLanguageItem() { WindowsCode = "vi", AssemblyAICode = "vi", Name = Resources.Vietnamese }
        };

        /// <summary>
        /// Returns the array itself, unsorted, in declaration order.
        /// </summary>
        public static IEnumerable<FBLanguageItem> Transcription { get { return _Transcription; } }

        /// <summary>
        /// The OrderBy is deferred, so each enumeration sorts the translate table again by Name
        /// using the default culture-sensitive string comparer; Supported yields the same sequence.
        /// </summary>
        public static IEnumerable<FBLanguageItem> Translate { get { return _Translate.OrderBy(x => x.Name); } }

        public static IEnumerable<FBLanguageItem> Supported { get { return _Translate.OrderBy(x => x.Name); } }

        #endregion

        #region FBLanguages Members

        /// <summary>
        /// Matches the AssemblyAI code ignoring case. An unknown or null code yields the
        /// Auto_detect label instead of null: "EN_US" gives the US English name, while "xx" gives
        /// Auto_detect.
        /// </summary>
        public static string GetTranscriptionTitleByAssemblyAICode(string code)
        {
            return _Transcription.FirstOrDefault(x => x.AssemblyAICode.Equals(code, StringComparison.InvariantCultureIgnoreCase))?.Name ?? Resources.Auto_detect;
        }

        /// <summary>
        /// Returns null, not a fallback label, when the code is not a voiceover entry; matching
        /// ignores case, so "en-us" finds US English.
        /// </summary>
        public static string GetTitleByVoiceoverWindowsCode(string code)
        {
            return _Voiceover.FirstOrDefault(x => x.WindowsCode.Equals(code, StringComparison.InvariantCultureIgnoreCase))?.Name;
        }

        /// <summary>
        /// Uses the same lookup as above but returns the AssemblyAI code: "en-IN" gives "en",
        /// "ja-JP" gives "ja", and an unlisted code gives null.
        /// </summary>
        public static string GetAssemblyAICodeFromVoiceover(string code)
        {
            return _Voiceover.FirstOrDefault(x => x.WindowsCode.Equals(code, StringComparison.InvariantCultureIgnoreCase))?.AssemblyAICode;
        }

        /// <summary>
        /// Makes three passes over the list, each stopping at the first match: the full UI culture
        /// name, then its two-letter language, then "en". With UI culture zh-HK on the supported
        /// list, both "zh-HK" and "zh" miss because that list only has zh-CN and zh-TW, so English
        /// is returned. The result is null only if the list lacks "en", which is true of neither
        /// list passed in by this class.
        /// </summary>
        private static FBLanguageItem GetDefaultLanguageFromList(IEnumerable<FBLanguageItem> items)
        {
            CultureInfo ci = CultureInfo.CurrentUICulture;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, CurrentUICulture is {0}, {1}", ci.Name, ci.TwoLetterISOLanguageName);
            FBLanguageItem result = items.FirstOrDefault(x => x.WindowsCode.Equals(ci.Name, StringComparison.InvariantCultureIgnoreCase));
            if (result == null)
            {
                // The second pass covers regional cultures that have only a neutral entry; for
                // example, de-AT finds "de" in either list.
                result = items.FirstOrDefault(x => x.WindowsCode.Equals(ci.TwoLetterISOLanguageName, StringComparison.InvariantCultureIgnoreCase));
            }
            if (result == null)
            {
                result = items.FirstOrDefault(x => x.WindowsCode.Equals("en", StringComparison.InvariantCultureIgnoreCase));
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        /// <summary>
        /// A UI culture of en-GB matches the "en-GB" entry on the first pass; fr-CA falls through
        /// to "fr".
        /// </summary>
        public static FBLanguageItem GetDefaultTranscriptionLanguage()
        {
            return GetDefaultLanguageFromList(_Transcription);
        }

        /// <summary>
        /// Goes through the sorted Supported view; because its Windows codes are distinct, the sort
        /// does not change which entry is picked.
        /// </summary>
        public static FBLanguageItem GetDefaultSupportedLanguage()
        {
            return GetDefaultLanguageFromList(Supported);
        }

        /// <summary>
        /// Resolves the shortened code in three steps: against the supported Windows codes, then
        /// against their AssemblyAI codes, then by building an ad-hoc item from .NET culture data.
        /// For example, "sv-SE" shortens to "sv" and finds Swedish. "da" is not listed, so a new
        /// item is returned with WindowsCode "da" and no AssemblyAI code. Null or empty input
        /// returns null, as does a code that CultureInfo rejects.
        /// </summary>
        public static FBLanguageItem GetSupportedLanguageFromWindowsCode(string code)
        {
            code = GetShortWindowsCode(code);
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }
            FBLanguageItem lang = Supported.FirstOrDefault(x => x.WindowsCode.Equals(code, StringComparison.InvariantCultureIgnoreCase));
            if (lang == null)
            {
                // Uses an exact, case-sensitive comparison.
                lang = Supported.FirstOrDefault(x => x.AssemblyAICode == code);
            }
            if (lang == null)
            {
                try
                {
                    // CultureInfo throws for culture names it does not know; the exception is
                    // logged and lang stays null. The created item's Name is the English culture
                    // name rather than a Resources string.
                    CultureInfo ci = new CultureInfo(code);
                    lang = new FBLanguageItem { Name = ci.EnglishName, WindowsCode = code };
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            }
            return lang;
        }

        /// <summary>
        /// Reduces a culture code to its language part, but maps Chinese codes onto one of the
        /// region-specific codes in _MajorLanguages.
        /// </summary>
        public static string GetShortWindowsCode(string code)
        {
            // This check is exact and case-sensitive: "zh-TW" is returned unchanged, but "zh-tw"
            // continues and is cut to "zh".
            if (string.IsNullOrEmpty(code) || _MajorLanguages.Contains(code))
            {
                return code;
            }
            // Accepts both separators, so the Windows-style "en-US" and the AssemblyAI-style
            // "en_us" both become "en".
            int index = code.IndexOfAny(new char[] { '-', '_' });
            if (index >= 0)
            {
                code = code.Substring(0, index);
            }

            // StartsWith without a comparison argument is case-sensitive and culture-sensitive.
            // "zh" becomes "zh-CN" because that entry is listed first, so "zh-HK" and "zh-tw" both
            // end up as "zh-CN". "en" matches no entry and is returned as is.
            return _MajorLanguages.FirstOrDefault(x => x.StartsWith(code)) ?? code;
        }
        #endregion
    }
}
