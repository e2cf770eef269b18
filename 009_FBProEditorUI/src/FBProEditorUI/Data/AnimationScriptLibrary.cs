/*
 * Turns a deserialized list of animation scripts into entries a user can pick from.
 * AnimationScriptLibrary puts a synthetic "None" entry before Scripts, caches the combined array
 * in Items, and derives cached In and Out subsets from it by each entry's Kind. Each
 * AnimationScriptItem finds its thumbnail and script file under the install directory's
 * AnimationScripts folder. It reads its code on demand and writes its predefined variables, plus
 * an in/out duration pair, into a dictionary the caller supplies. Setting the library's MainParams
 * builds Items if needed and hands the same instance to every entry. CustomItem is a separate
 * plain model for a typed item with a title and thumbnail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Newtonsoft.Json;

namespace FBProEditorUI.Data
{
    /// <summary>
    /// Plain data holder; ThumbStretch defaults to Uniform when not set.
    /// </summary>
    public class CustomItem : PrideVex.BBModelBase
    {
        public CustomItemType Type { get; set; }
        public FBEditorCore.TFBMovieObjectType MOType { get; set; }
        public FBProEditorUI.MovieObjects.MovieObjectUISubType SubType { get; set; }
        public string Title { get; set; }
        public string Thumb { get; set; }
        public System.Windows.Media.Stretch ThumbStretch { get; set; } = System.Windows.Media.Stretch.Uniform;
    }

    public class AnimationScriptItem
    {
        [JsonIgnore]
        MainParams _MainParams;

        public string   Name         { get; set; }
        public string   File         { get; set; }
        public string   Thumbnail    { get; set; }
        /// <summary>
        /// Directions this script may be used for; null means it is offered in both the In and the
        /// Out lists.
        /// </summary>
        public AnimationScriptKind[]     Kind { get; set; }

        [JsonIgnore]
        public string Thumb
        {
            // A missing Thumbnail falls back to "none.png" in the same Thumbs folder.
            get { return Path.Combine (AnimationScriptLibrary.AnimationScriptsPath, "Thumbs", Thumbnail ?? "none.png"); }
        }

        public AnimationScriptType   Type { get; set; }
        public Dictionary<string, double> PredefinedVars { get; set; }

        [JsonIgnore]
        public string Title
        {
            // Looks up a localized string keyed "AnimationScript_" plus Name, and shows the raw
            // Name when no such resource exists.
            get { return Properties.Resources.ResourceManager.GetString("AnimationScript_" + Name, Properties.Resources.Culture) ?? Name; }
        }

        [JsonIgnore]
        public string ScriptPath
        {
            get { return Path.Combine (AnimationScriptLibrary.AnimationScriptsPath, "Scripts", File); }
        }

        [JsonIgnore]
        public MainParams MainParams
        {
            get { return _MainParams;  }
            set { _MainParams = value; }
        }

        /// <summary>
        /// Returns the file contents, or an empty string when the type is None or the script file
        /// is absent; a missing file is only logged, not thrown.
        /// </summary>
        public string GetScriptCode ()
        {
            BBLogLibraryCore.BBLog.Info ();
            string script = "";

            if (Type != AnimationScriptType.None)
            {
                if (System.IO.File.Exists (ScriptPath))
                {
                    script = System.IO.File.ReadAllText (ScriptPath);
                }
                else
                {
                    BBLogLibraryCore.BBLog.Error ();
                }
            }
            else
            {
                BBLogLibraryCore.BBLog.Info ("Type=None, no code");
            }

            BBLogLibraryCore.BBLog.Info ("Exit");
            return script;
        }

        /// <summary>
        /// Copies PredefinedVars into dict, overwriting equal keys, then sets the duration for the
        /// chosen direction and zero for the other. Example: inScript true with duration 2 gives
        /// _dAnimationInSecs = 2 and _dAnimationOutSecs = 0; inScript false gives
        /// _dAnimationOutSecs = 2 and _dAnimationInSecs = 0.
        /// </summary>
        public void UpdatePredefinedVars (Dictionary<string, double> dict, double duration, bool inScript)
        {
            if (PredefinedVars != null)
            {
                foreach (var pv in PredefinedVars)
                {
                    dict [pv.Key] = pv.Value;
                }
            }

            string AnimationSecondsIn = "Out";
            string AnimationSecondsOut = "In";
            // The defaults above are the out-script case; this swap makes the in-script case.
            if (inScript)
            {
                AnimationSecondsIn = "In";
                AnimationSecondsOut = "Out";
            }

            // Written after the predefined copy, so these two keys win if PredefinedVars also
            // defines them.
            dict ["_dAnimation" + AnimationSecondsIn + "Secs"]  = duration;
            dict ["_dAnimation" + AnimationSecondsOut + "Secs"] = 0;
        }

        public override string ToString ()
        {
            return Title;
        }

        public AnimationScriptItem ()
        {
        }

        /// <summary>
        /// Used for the synthetic "None" entry, which has no File or Kind.
        /// </summary>
        public AnimationScriptItem (string name, AnimationScriptType type)
        {
            Name     = name;
            Type     = type;
        }
    }

    public class AnimationScriptLibrary
    {
        [JsonIgnore]
        MainParams _MainParams;

        /// <summary>
        /// Caches filled on first read and never rebuilt, so changes to Scripts after Items has
        /// been read are not reflected.
        /// </summary>
        AnimationScriptItem [] _Items    = null;
        AnimationScriptItem [] _ItemsIn  = null;
        AnimationScriptItem [] _ItemsOut = null;

        [JsonIgnore]
        public MainParams MainParams
        {
            get => _MainParams;
            set
            {
                _MainParams = value;

                // Reading Items here builds the cache, so Scripts has to be set before MainParams
                // for the script entries to receive it.
                foreach (var anim in Items)
                {
                    anim.MainParams = _MainParams;
                }
            }
        }

        [JsonIgnore]
        public static string AnimationScriptsPath => Path.Combine (MainParams.InstallDir, "AnimationScripts");

        public AnimationScriptItem [] Scripts { get; set; }

        /// <summary>
        /// A method to find an item.
        /// </summary>
        public AnimationScriptItem GetScriptByName (string name)
        {
            // Null or empty names map to the built-in "None" entry. Only None and Script entries
            // are searched, and a name with no match yields null.
            if (string.IsNullOrEmpty (name))
            {
                name = "None";
            }
            return Items.Where (x => x.Type == AnimationScriptType.None || x.Type == AnimationScriptType.Script).FirstOrDefault (x => x.Name == name);
        }

        /// <summary>
        /// A property containing all effects.
        /// </summary>
        [JsonIgnore]
        public AnimationScriptItem [] Items
        {
            get
            {
                if (_Items == null)
                {
                    List <AnimationScriptItem> items = new List <AnimationScriptItem> ();

                    // Added first, so index 0 of Items, ItemsIn and ItemsOut is the "None" entry.
                    items.Add (new AnimationScriptItem ("None", AnimationScriptType.None));

                    if (Scripts != null)
                    {
                        foreach (AnimationScriptItem anim in Scripts)
                        {
                            items.Add (anim);
                        }
                    }

                    _Items = items.ToArray ();
                }

                return _Items;
            }
        }

        [JsonIgnore]
        public AnimationScriptItem [] ItemsIn
        {
            get
            {
                if (_ItemsIn == null)
                {
                    // Keeps None, direction-neutral entries (Kind null) and entries declaring In,
                    // in the order of Items.
                    _ItemsIn = Items.Where (x => (x.Type == AnimationScriptType.None || x.Kind == null || x.Kind.Contains (AnimationScriptKind.In))).ToArray ();
                }

                return _ItemsIn;
            }
        }

        [JsonIgnore]
        public AnimationScriptItem [] ItemsOut
        {
            get
            {
                if (_ItemsOut == null)
                {
                    // Same rule as ItemsIn, but for the Out direction.
                    _ItemsOut = Items.Where (x => (x.Type == AnimationScriptType.None || x.Kind == null || x.Kind.Contains (AnimationScriptKind.Out))).ToArray ();
                }

                return _ItemsOut;
            }
        }
    }
}
