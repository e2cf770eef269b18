/*
 * Holds the editor's catalogs of AI voice previews, graphics elements and transitions. AIVoice
 * streams its sample through an AudioPlayerCore created on demand and mirrors the player's state
 * into a bindable property; AIVoiceover stops earlier previews before starting one.
 * GraphicsLibrary builds categories from stored category ids, each holding the graphics that list
 * that id, and tracks a selected category. TransitionLibrary flattens its categories into one list
 * with a header entry before each category's items, and links each item back to its category while
 * doing so.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using FBProEditorUI.MovieObjects;
using FBUtils;
using Newtonsoft.Json;

namespace FBProEditorUI.Data
{
    public class AIVoice : BBModelBase
    {
        public string  ShortName   { get; set; }
        public string  DisplayName { get; set; }
        public string  Language    { get; set; }
        public string  File        { get; set; }

        [JsonIgnore]
        public string Title
        {
            // Returns null when no "Voice_" plus ShortName resource exists, and ToString passes
            // that null through.
            get { return Properties.Resources.ResourceManager.GetString ("Voice_" + ShortName, Properties.Resources.Culture); }
        }

        [JsonIgnore]
        public string FileUrl
        {
            get { return FBConst.Mp3Url + "/AIVO/" + File; }
        }

        public override string ToString ()
        {
            return Title;
        }

        /// <summary>
        /// Starts as Stop; SetProperty raises change notification for bindings.
        /// </summary>
        AudioPlayerCore.State _AudioPlayerState = AudioPlayerCore.State.Stop;

        [JsonIgnore]
        public AudioPlayerCore.State AudioPlayerState
        {
            get => _AudioPlayerState;
            set => SetProperty (ref _AudioPlayerState, value);
        }

        AudioPlayerCore audioPlayer;

        /// <summary>
        /// Creates the player on the first call, showing Download until the player reports another
        /// state, then calls Play on every call; a player kept from an earlier call is reused.
        /// </summary>
        public void StartPlay ()
        {
            if (audioPlayer == null)
            {
                AudioPlayerState = AudioPlayerCore.State.Download;
                audioPlayer = new AudioPlayerCore (FileUrl);
                // Subscribed once per player instance; OnStateEvent drops the player when it
                // stops, so the next call builds a new one.
                audioPlayer.StateEvent += OnStateEvent;
            }
            audioPlayer.Play ();
        }

        /// <summary>
        /// Unsubscribes before stopping, so the player's own stop notification does not reach
        /// OnStateEvent, then sets Stop directly. On a voice with no player, this only resets the
        /// state to Stop.
        /// </summary>
        public void StopPlay ()
        {
            if (audioPlayer != null)
            {
                audioPlayer.StateEvent -= OnStateEvent;
                audioPlayer.Stop ();
                audioPlayer = null;
            }

            AudioPlayerState = AudioPlayerCore.State.Stop;
        }

        /// <summary>
        /// An Error from the player is shown as Stop, and either state releases the player so the
        /// next StartPlay creates a new one.
        /// </summary>
        private void OnStateEvent (AudioPlayerCore.State state)
        {
            if (state == AudioPlayerCore.State.Error)
            {
                state = AudioPlayerCore.State.Stop;
            }

            if (state == AudioPlayerCore.State.Stop)
            {
                audioPlayer = null;
            }

            AudioPlayerState = state;
        }
    }

    public class AIVoiceover : BBModelBase
    {
        public AIVoice [] Voices { get; set; }

        /// <summary>
        /// Set when a preview starts and cleared only by StopPlay, not when playback ends by
        /// itself.
        /// </summary>
        bool isPlaying = false;

        /// <summary>
        /// A null voice is ignored; otherwise earlier previews are stopped first, so one voice
        /// plays at a time through this method.
        /// </summary>
        public void StartPlay (AIVoice voice)
        {
            if (voice != null)
            {
                StopPlay ();
                isPlaying = true;
                voice.StartPlay ();
            }
        }

        public void StopPlay ()
        {
            if (isPlaying)
            {
                // Stops every voice instead of tracking which one was started; StopPlay on an idle
                // voice only resets its state.
                foreach (var v in Voices)
                {
                    v.StopPlay ();
                }
                isPlaying = false;
            }
        }
    }

    public class GraphicsItem : BBModelBase
    {
        public string   Id           { get; set; }
        public string   File         { get; set; }
        public string[] Categories   { get; set; }
        public string   Thumbnail    { get; set; }
        /// <summary>
        /// Optional; null when the JSON gives no color.
        /// </summary>
        public System.Windows.Media.Color?   Color        { get; set; }
        public bool     FixedStrokeWidth { get; set; }

        [JsonIgnore]
        public string Category
        {
            // The first listed category serves as the primary one for paths, captions and
            // statistics; null if Categories is empty.
            get { return Categories.FirstOrDefault (); }
        }

        [JsonIgnore]
        public string CategoryTitle
        {
            get { return Properties.Resources.ResourceManager.GetString ("Graphics_Element_Title_" + Category, Properties.Resources.Culture); }
        }

        /// <summary>
        /// Entries without an Id treat File as a ready path; others resolve to
        /// Graphics/SVGs/Category/File under the install directory.
        /// </summary>
        [JsonIgnore]
        string localPath => string.IsNullOrEmpty (Id) ? File : Path.Combine (GraphicsLibrary.GraphicsPath, "SVGs", Category, File);

        /// <summary>
        /// Remote location used when the local file is missing.
        /// </summary>
        [JsonIgnore]
        string urlPath => FBUtils.FBConst.Mp3Url + "/JPEG/" + File;

        /// <summary>
        /// Checks the file system on every read, and FilePath and IsSvg do so too because they read
        /// this property.
        /// </summary>
        [JsonIgnore]
        public bool IsLocalFile => System.IO.File.Exists (localPath);

        [JsonIgnore]
        public string FilePath => IsLocalFile ? localPath : urlPath;

        /// <summary>
        /// Lower-cases the extension before comparing, so "x.SVG" counts as SVG.
        /// </summary>
        [JsonIgnore]
        public bool IsSvg => Path.GetExtension (FilePath).ToLower () == ".svg";

        /// <summary>
        /// Needs a non-null Id; an item counts as a blur when its Id starts with "blur_".
        /// </summary>
        [JsonIgnore]
        public bool IsBlur => Id.StartsWith ("blur_");

        /// <summary>
        /// Maps the three named blur ids; any other id, such as "blur_rect", gives Rect.
        /// </summary>
        [JsonIgnore]
        public MOBlurKind BlurKind => Id switch
        {
            "blur_ellipse" => MOBlurKind.Ellipse,
            "blur_rect_pixelate" => MOBlurKind.RectPixelate,
            "blur_ellipse_pixelate" => MOBlurKind.EllipsePixelate,
            _ => MOBlurKind.Rect
        };

        [JsonIgnore]
        public bool IsWpfShape => Id.StartsWith ("frames_wpf_");

        /// <summary>
        /// "frames_wpf_oval" and "frames_wpf_line" map to their shapes; any other id gives Frame.
        /// </summary>
        [JsonIgnore]
        public MOWpfShapeType WpfShapeType => Id switch
        {
            "frames_wpf_oval" => MOWpfShapeType.Oval,
            "frames_wpf_line" => MOWpfShapeType.Line,
            _ => MOWpfShapeType.Frame
        };

        public string Thumb
        {
            // Same split as the file path: without an Id, Thumbnail is used as-is; otherwise it
            // resolves to Graphics/Thumbs/Category/Thumbnail.
            get { return string.IsNullOrEmpty (Id) ? Thumbnail : Path.Combine (GraphicsLibrary.GraphicsPath, "Thumbs", Category, Thumbnail); }
        }

        [JsonIgnore]
        public UsageStatAction UsageStatAction
        {
            get
            {
                // Keyed on the primary category; unknown categories are counted as shapes.
                return Category switch
                {
                    "Arrows"     => UsageStatAction.EditorArrowsAdded,
                    "Callouts"   => UsageStatAction.EditorCalloutsAdded,
                    "LowerThirds" => UsageStatAction.EditorLowerThirdsAdded,
                    "Backgrounds" => UsageStatAction.EditorBackgroundsAdded,
                    "Frames"     => UsageStatAction.EditorFramesAdded,
                    "Blur"       => UsageStatAction.EditorBlursAdded,
                    "Shapes"     => UsageStatAction.EditorShapesAdded,
                    _ => UsageStatAction.EditorShapesAdded,
                };
            }
        }
    }

    public class GraphicsCategory
    {
        public string        Id    { get; private set; }

        public string  Title
        {
            // Looks up "Graphics_" plus Id, while GraphicsItem captions use
            // "Graphics_Element_Title_"; both return null when the resource is missing.
            get { return Properties.Resources.ResourceManager.GetString ("Graphics_" + Id, Properties.Resources.Culture); }
        }

        public string Thumb
        {
            // Each category's icon is Graphics/Thumbs/Categories/Id.png under the install
            // directory.
            get { return Path.Combine (GraphicsLibrary.GraphicsPath, "Thumbs", "Categories", Id + ".png"); }
        }

        public GraphicsItem[]  Items { get; private set; }

        /// <summary>
        /// True only for these three ids.
        /// </summary>
        public bool IsCustom => (Id == "Emojis" || Id == "GIFs" || Id == "Stickers");

        public override string ToString ()
        {
            return Title;
        }

        public GraphicsCategory (string id, GraphicsItem[] items)
        {
            Id    = id;
            Items = items;
        }
    }

    public class GraphicsLibrary : BBModelBase
    {
        GraphicsCategory _SelectedCategory             = null;
        GraphicsCategory [] _Categories = null;

        public static string GraphicsPath => Path.Combine (MainParams.InstallDir, "Graphics");

        [JsonIgnore]
        public GraphicsCategory SelectedCategory
        {
            get => _SelectedCategory;
            set
            {
                // HasSelectedCategory is computed from the same field, so its change is raised
                // only when SetProperty reports an actual change.
                if (SetProperty (ref _SelectedCategory, value))
                {
                    OnPropertyChanged ("HasSelectedCategory");
                }
            }
        }

        public bool HasSelectedCategory
        {
            get => _SelectedCategory != null;
            // Setting true selects the first category, or null if there are none; setting false
            // clears the selection; setting the current value does nothing.
            set
            {
                if (HasSelectedCategory != value)
                {
                    SelectedCategory = value ? Categories.FirstOrDefault () : null;
                }
            }
        }

        [JsonIgnore]
        public GraphicsCategory[] Categories
        {
            get
            {
                if (_Categories == null)
                {
                    // One category per stored id, in stored order; a graphic listed under several
                    // ids appears in each. Built once and cached.
                    _Categories = CategoriesStored.Select (x => new GraphicsCategory (x, Graphics.Where (y => y.Categories.Contains (x)).ToArray ())).ToArray ();

                }
                return _Categories;
            }
        }

        /// <summary>
        /// The JSON "Categories" array holds plain ids; the Categories property above is the object
        /// view built from them.
        /// </summary>
        [JsonProperty("Categories")]
        public string         [] CategoriesStored    { get; set; }
        public GraphicsItem   [] Graphics { get; set; }
    }

    public class TransitionItem
    {
        public string Id
        {
            get;
            set;
        }

        [JsonIgnore]
        public TransitionCategory Category
        {
            get;
            set;
        }

        [JsonIgnore]
        public string Title
        {
            get
            {
                // Header entries reuse the category Id here, so their Title equals the category's
                // Title, which uses the same "Transition_" prefix.
                return Properties.Resources.ResourceManager.GetString("Transition_" + Id, Properties.Resources.Culture);
            }
        }

        [JsonIgnore]
        public string FullTitle
        {
            get
            {
                // Example: category title "Fades" and item title "Circle" give "Fades - Circle".
                // Category is assigned only when TransitionLibrary.Items is built, so before that
                // only the item title appears.
                return (Category != null? Category.Title + " - ": "") + Title;
            }
        }

        public TransitionType Type
        {
            get;
            set;
        }

        public MOTransitionCurve Curve
        {
            get;
            set;
        }

        public bool KeepAspectRatio
        {
            get;
            set;
        }

        public string Thumbnail
        {
            get;
            set;
        }

        [JsonIgnore]
        public string Thumb
        {
            get
            {
                return "/Images/Transitions/" + Thumbnail;
            }
        }

        public string Mask
        {
            get;
            set;
        }

        public TPushTransitionDirectionCore PushType
        {
            get;
            set;
        }

        /// <summary>
        /// Mask is a file name under the install directory's TransitionMasks folder.
        /// </summary>
        [JsonIgnore]
        public string MaskPath => Path.Combine (MainParams.InstallDir, "TransitionMasks", Mask);

        /// <summary>
        /// Relies on enum order: only types declared after CategoryHeader count, so headers and
        /// anything before them are excluded. CrossVideoPush is also excluded for fading in and
        /// out.
        /// </summary>
        [JsonIgnore]
        public bool IsFadeInAllowed => Type > TransitionType.CategoryHeader && Type != TransitionType.CrossVideoPush;

        [JsonIgnore]
        public bool IsFadeOutAllowed => Type > TransitionType.CategoryHeader && Type != TransitionType.CrossVideoPush;

        /// <summary>
        /// Unlike the fades, CrossVideoPush allows cross-fading.
        /// </summary>
        [JsonIgnore]
        public bool IsCrossFadeAllowed => Type > TransitionType.CategoryHeader;

        /// <summary>
        /// CrossVideoPush uses 0.7; every other type uses 1.5.
        /// </summary>
        [JsonIgnore]
        public double Duration => Type == TransitionType.CrossVideoPush ? 0.7 : 1.5;

        [JsonIgnore]
        public UsageStatAction UsageStatAction
        {
            get
            {
                // Items without a Category, including headers, count as other transitions.
                return Category?.Id switch
                {
                    "Fades" => UsageStatAction.EditorFadeTransitionsAdded,
                    "Wipes" => UsageStatAction.EditorWipeTransitionsAdded,
                    _ => UsageStatAction.EditorOtherTransitionsAdded,
                };
            }
        }

        public TransitionItem()
        {
        }

        public TransitionItem (string id, TransitionType type)
        {
            Id = id;
            Type = type;
        }
    }

    public class TransitionCategory
    {
        public string Id
        {
            get;
            set;
        }

        [JsonIgnore]
        public string Title
        {
            get
            {
                return Properties.Resources.ResourceManager.GetString("Transition_" + Id, Properties.Resources.Culture);
            }
        }

        public TransitionItem[] Items
        {
            get;
            set;
        }
    }

    public class TransitionLibrary
    {
        TransitionItem[] _Items = null;

        public TransitionCategory[] Categories
        {
            get;
            set;
        }

        [JsonIgnore]
        public TransitionItem[] Items
        {
            get
            {
                if (_Items == null)
                {
                    List<TransitionItem> items = new List<TransitionItem>();

                    foreach (var cat in Categories)
                    {
                        // Header entry carrying the category Id, so it shows the category title.
                        items.Add (new TransitionItem (cat.Id, TransitionType.CategoryHeader));

                        foreach (var tr in cat.Items)
                        {
                            // Back-reference used by FullTitle and UsageStatAction; Category is
                            // not serialized, so it exists only after this runs.
                            tr.Category = cat;
                        }
                        items.AddRange (cat.Items);
                    }

                    _Items = items.ToArray ();
                }
                return _Items;
            }
        }
    }
}
