/*
 * Central view-model state for the editor's side panels: it tracks the current selection's
 * property objects, sizes tiles in the tool panels, and fills bound collections from embedded
 * JSON, JSON files on disk, the Pexels and Giphy search services and an emoji list. Selection
 * changes come in through UpdateEditProps, which sets EditProps and a sibling list; every typed
 * *Props getter is derived from those two, so one change notification fans out to all of them.
 * Searches start fire-and-forget async tasks; each task bumps a page counter or offset and appends
 * results only if its cancellation token was not replaced in the meantime. Static helpers download
 * or verify media files with MD5 checks, and UpdateFillerWordsRemovalTools chains three such
 * downloads behind a progress dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBMediaInfoCore;
using FBProCommon.Data;
using FBProEditorUI.MovieObjects;
using FBUtils;
using FBv5UtilitiesCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PexelsDotNetSDK.Api;
using PexelsDotNetSDK.Models;
using PrideVex.Social;
using Emoji.Wpf;
using XamlAnimatedGif;
using Image = System.Windows.Controls.Image;

namespace FBProEditorUI.Data
{
    /// <summary>
    /// Bound as a data context; it reaches global state through the current App instance and reads
    /// project data from the MainWindow passed to the constructor.
    /// </summary>
    public class MainParams : BBModelBase
    {
        private App app { get { return ((App)Application.Current); } }
        private MainWindow mainWindow;
       public FTSUploadManager ftsUploadManager { get; private set; }

        /// <summary>
        /// Read on every access, so it reports the live Shift key state rather than a stored value.
        /// </summary>
        public static bool IsMultiselectShortcutPressed { get { return BBUtils.IsShift; } }

        private bool _DevMode;
        /// <summary>
        /// Changing this rebuilds the Custom item lists and reapplies the audio-effects filter,
        /// because both include extra entries only when DevMode is on.
        /// </summary>
        public bool DevMode
        {
            get { return _DevMode; }
            set  { if (SetProperty(ref _DevMode, value))  { UpdateAudioEffectsFilter();  UpdateCustom();  }  }
        }

        public static string InstallDir { get { return FBCommon.ExecutionFolderPath; } }
        
        public double[] FontSizes { get { return _FontSizes; } }
        
        /// <summary>
        /// Rebuilt by reflection on each access: every static FontStyle property of the WPF
        /// FontStyles class, with duplicates removed.
        /// </summary>
        public FontStyle[] FontStyles
        {
            get
            {
                return typeof(FontStyles)
                    .GetProperties()
                    .Where(x => x.PropertyType == typeof(FontStyle))
                    .Select(x => (FontStyle)x.GetValue(null))
                    .Distinct()
                    .ToArray();
            }
        }
        
        private static FontFamily[] _SystemFontFamilies;
        /// <summary>
        /// Built lazily once and shared by all instances, sorted by family source name.
        /// </summary>
        public static FontFamily[] SystemFontFamilies
        {
            get
            {
                if (_SystemFontFamilies == null)
                    _SystemFontFamilies = Fonts.SystemFontFamilies.OrderBy(x => x.Source).ToArray();
                return _SystemFontFamilies;
            }
        }
        
        private static FontFamily[] _FontFamilies;
        /// <summary>
        /// Cached statically on first access. The order is the app's "FBFontFamily" resource, then
        /// fonts bundled in the install folder's Fonts directory (sorted), then system fonts. Union
        /// drops repeats and keeps the first occurrence, so a family that is both bundled and
        /// installed appears at its bundled position.
        /// </summary>
        public static FontFamily[] FontFamilies
        {
            get
            {
                if (_FontFamilies == null)
                {
                    var defFF = new FontFamily[] { Application.Current.Resources["FBFontFamily"] as FontFamily };
                    var addFF = Fonts.GetFontFamilies(Path.Combine(InstallDir, "Fonts\\")).OrderBy(x => x.Source);
                    _FontFamilies = defFF.Union(addFF).Union(SystemFontFamilies).ToArray();
                }
                return _FontFamilies;
            }
        }
        
        /// <summary>
        /// A bundled font source has the form "location#Name", for example "./Fonts/#MyFont" gives
        /// "MyFont"; a source without '#' is returned as is. Only the text between the first and
        /// second '#' is kept.
        /// </summary>
        public static string GetFontFamilyName(FontFamily ff)
        {
            return ff.Source.Contains("#") ? ff.Source.Split('#')[1] : ff.Source;
        }

        private int _VisualEditObjectsCount;
        public bool HasVisualEditObjects { get { return _VisualEditObjectsCount > 0; } }
        public bool IsMultiselectMode { get { return _VisualEditObjectsCount > 1; } }
        /// <summary>
        /// Setter raises the two derived flags as well, since they are computed from this count and
        /// bindings would not see them change otherwise.
        /// </summary>
        public int VisualEditObjectsCount
        {
            get { return _VisualEditObjectsCount; }
            set
            {
                if (SetProperty(ref _VisualEditObjectsCount, value))
                {
                    OnPropertyChanged("IsMultiselectMode");
                    OnPropertyChanged("HasVisualEditObjects");
                }
            }
        }

        /// <summary>
        /// Called when the editor selection changes; excludeItems lets a caller ignore elements
        /// that are about to go away. The visual count is nonzero only when the manager reports a
        /// visual-only selection. EditProps is set only when exactly one element remains. For
        /// example, with two visual elements selected the count becomes 2, so IsMultiselectMode is
        /// true while EditProps is null.
        /// </summary>
        public void UpdateEditProps(MOManager moManager, MOManager.EditObjectElement[] excludeItems = null)
        {
            MOManager.EditObjectElement theEditObj = null;
            if (moManager != null)
            {
                // Lazy sequence, evaluated again by each Count call below; a null excludeItems
                // excludes nothing.
                IEnumerable<MOManager.EditObjectElement> arr = moManager.EditElements.Where(x => !(excludeItems?.Contains(x) ?? false));
                VisualEditObjectsCount = moManager.IsEditElementsVisualOnly ? arr.Count(x => x.Control is MOVisualBaseControl) : 0;
                if (arr.Count() == 1) theEditObj = arr.FirstOrDefault();
            }
            else
            {
                VisualEditObjectsCount = 0;
            }

            if (theEditObj != null)
            {
                EditProps = theEditObj.Control.Props;
                // The sibling list is cleared before it is refilled, so AudioProps and CursorProps
                // fall back to the siblings of the single selected element and never to those of a
                // previous selection.
                ClearSiblingEditProps();
                foreach (var sibling in theEditObj.Siblings)
                    AddSiblingEditProps(sibling.Control.Props);
            }
            else
            {
                EditProps = null;
                ClearSiblingEditProps();
            }
        }

        private MOBase _EditProps;
        /// <summary>
        /// All typed views below are casts of this one object, so the setter raises each of their
        /// names. SelectedPropsPanel is raised only for a non-null value, which keeps the chosen
        /// panel in place while nothing is selected.
        /// </summary>
        public MOBase EditProps
        {
            get { return _EditProps; }
            set
            {
                if (SetProperty(ref _EditProps, value))
                {
                    OnPropertyChanged("VisualBaseProps");
                    OnPropertyChanged("AllowFlip");
                    OnPropertyChanged("ImageProps");
                    OnPropertyChanged("EmojiProps");
                    OnPropertyChanged("VideoProps");
                    OnPropertyChanged("TextProps");
                    OnPropertyChanged("SvgProps");
                    OnPropertyChanged("WpfShapeProps");
                    OnPropertyChanged("TransitionProps");
                    OnPropertyChanged("BlurProps");
                    OnPropertyChanged("AudioProps");
                    OnPropertyChanged("CursorZoomProps");
                    OnPropertyChanged("ZoomPanProps");
                    OnPropertyChanged("TitleProps");
                    OnPropertyChanged("LayoutKeyframeProps");
                    OnPropertyChanged("HasSubtitlesProps");
                    if (_EditProps != null) OnPropertyChanged("SelectedPropsPanel");
                    OnPropertyChanged("PropsPanelLabel");
                }
            }
        }

        /// <summary>
        /// Props of the controls linked to the single edited element; read only by AudioProps and
        /// CursorProps.
        /// </summary>
        private List<MOBase> SiblingEditPropsList = new List<MOBase>();
        private void AddSiblingEditProps(MOBase props)
        {
            SiblingEditPropsList.Add(props);
            UpdateSiblingEditProps();
        }
        /// <summary>
        /// Notifies only when there was something to clear, which avoids redundant change events on
        /// each selection update.
        /// </summary>
        private void ClearSiblingEditProps()
        {
            if (SiblingEditPropsList.Count > 0)
            {
                SiblingEditPropsList.Clear();
                UpdateSiblingEditProps();
            }
        }
        private void UpdateSiblingEditProps()
        {
            OnPropertyChanged("AudioProps");
            OnPropertyChanged("CursorProps");
        }

        /// <summary>
        /// Null for blur and title objects even when they derive from MOVisualBase, so the generic
        /// visual property panel is not shown for them.
        /// </summary>
        public MOVisualBase VisualBaseProps
        {
            get { return (BlurProps != null || TitleProps != null) ? null : _EditProps as MOVisualBase; }
        }
        
        public bool AllowFlip
        {
            // False when nothing is selected or the selection has no owner control.
            get { return (_EditProps?.Owner?.GetAllowFlip()).GetValueOrDefault(); }
        }

        public MOImage ImageProps
        {
            // Exact type match, so a type derived from MOImage does not show up here.
            get { return (_EditProps?.GetType() == typeof(MOImage)) ? _EditProps as MOImage : null; }
        }

        public MOEmoji EmojiProps
        {
            get { return _EditProps as MOEmoji; }
        }

        public MOVideo VideoProps
        {
            get { return _EditProps as MOVideo; }
        }

        public MOText TextProps
        {
            get { return _EditProps as MOText; }
        }
        
        public MOTitle TitleProps
        {
            get { return _EditProps as MOTitle; }
        }

        public MOSvg SvgProps
        {
            get { return _EditProps as MOSvg; }
        }

        public MOWpfShape WpfShapeProps
        {
            get { return _EditProps as MOWpfShape; }
        }

        public MOTransition TransitionProps
        {
            get { return _EditProps as MOTransition; }
        }

        public MOBlur BlurProps
        {
            get { return _EditProps as MOBlur; }
        }

        public MOAudio AudioProps
        {
            get 
            {
                // The selected object itself wins; otherwise the first audio props among the
                // siblings are used, so selecting an element tied to an audio track still exposes
                // its audio settings.
                return (_EditProps is MOAudio) ? _EditProps as MOAudio : (SiblingEditPropsList.FirstOrDefault(x => x is MOAudio) as MOAudio);
            }
        }

        public MOCursor CursorProps
        {
            get { return SiblingEditPropsList.FirstOrDefault(x => x is MOCursor) as MOCursor; }
        }

        public MOCursorZoom CursorZoomProps
        {
            get { return _EditProps as MOCursorZoom; }
        }

        public MOZoomPan ZoomPanProps
        {
            get { return _EditProps as MOZoomPan; }
        }

        public MOLayoutKeyframe LayoutKeyframeProps
        {
            get { return _EditProps as MOLayoutKeyframe; }
        }

        /// <summary>
        /// Order matters: the first matching branch sets the label. Video props are split by
        /// subtype into Sticker, GIF or Video; SVG elements use their template's category title
        /// when there is one. Any unmatched selection, including no selection, falls through to
        /// Style.
        /// </summary>
        public string PropsPanelLabel
        {
            get
            {
                return (TextProps != null) ? Properties.Resources.Text :
                    (TitleProps != null) ? Properties.Resources.Title :
                    (ImageProps != null) ? Properties.Resources.Image :
                    (EmojiProps != null) ? Properties.Resources.Emoji :
                    (VideoProps != null) ? ((EditProps.SubType == MovieObjectUISubType.Sticker) ? Properties.Resources.Sticker : ((EditProps.SubType == MovieObjectUISubType.Gif) ? Properties.Resources.GIF : Properties.Resources.Video)) :
                    (SvgProps != null) ? (SvgProps.Template?.CategoryTitle ?? Properties.Resources.Element) :
                    (WpfShapeProps?.ShapeType == MOWpfShapeType.Frame) ? Properties.Resources.Frame :
                    (WpfShapeProps?.ShapeType == MOWpfShapeType.Oval) ? Properties.Resources.Oval :
                    (WpfShapeProps?.ShapeType == MOWpfShapeType.Line) ? Properties.Resources.Line :
                    (TransitionProps != null) ? Properties.Resources.Transition :
                    (BlurProps != null) ? Properties.Resources.Blur :
                    (CursorZoomProps != null) ? Properties.Resources.Smart_Zoom :
                    (ZoomPanProps != null) ? Properties.Resources.Zoom_and_Pan :
                    (LayoutKeyframeProps != null) ? "Layout Keyframe" :
                    Properties.Resources.Style;
            }
        }
        
        public bool HasSubtitlesProps
        {
            get 
            {
                // True only when the Subtitles tool panel is open, nothing is being edited, and
                // the main window has subtitle data that contains subtitles.
                return (SelectedToolPanel == FBToolPanelItem.Subtitles && _EditProps == null) ? (mainWindow.SubtitlesData?.HasSubtitles ?? false) : false;
            }
        }

        /// <summary>
        /// These four properties bind straight to fields of the shared editor settings; SetProperty
        /// writes through the ref and raises the change.
        /// </summary>
        public bool ShowTransitionsInfo
        {
            get { return app.editorSettings.ShowTransitionsInfo; }
            set { SetProperty(ref app.editorSettings.ShowTransitionsInfo, value); }
        }
        
        public bool ShowCursorInfo
        {
            get { return app.editorSettings.ShowCursorInfo; }
            set { SetProperty(ref app.editorSettings.ShowCursorInfo, value); }
        }

        public bool ShowZoomPanInfo
        {
            get { return app.editorSettings.ShowZoomPanInfo; }
            set { SetProperty(ref app.editorSettings.ShowZoomPanInfo, value); }
        }

        public bool ShowVoiceOverInfo
        {
            get { return app.editorSettings.ShowVoiceOverInfo; }
            set { SetProperty(ref app.editorSettings.ShowVoiceOverInfo, value); }
        }

        public ObservableCollection<MediaLibraryItem> MediaLibraryItems { get; private set; } = new ObservableCollection<MediaLibraryItem>();
        public ICollectionView MediaLibraryItemsView { get; private set; }

        private FBMediaFileType _MediaLibraryFilter;
        public FBMediaFileType MediaLibraryFilter
        {
            get { return _MediaLibraryFilter; }
            set { if (SetProperty(ref _MediaLibraryFilter, value)) UpdateMediaLibraryItemsView(); }
        }

        public MusicLibrary MusicLibrary { get; private set; }
        public AIVoiceover AIVoiceover { get; private set; }

        public GraphicsLibrary GraphicsLibrary { get; private set; }

        public ObservableCollection<CustomItem> CursorItems { get; private set; } = new ObservableCollection<CustomItem>();
        public ObservableCollection<CustomItem> EffectItems { get; private set; } = new ObservableCollection<CustomItem>();
        public ObservableCollection<CustomItem> AudioEffectsItems { get; private set; } = new ObservableCollection<CustomItem>();
        public ICollectionView AudioEffectsItemsView { get; private set; }

        public TransitionLibrary TransitionLibrary { get; private set; }

        public TitleLibrary TitleLibrary { get; private set; }

        public AnimationScriptLibrary AnimationScriptLibrary { get; private set; }

        private double[] _FontSizes = new double[] { 10, 11, 12, 13, 14, 15, 16, 20, 24, 32, 36, 40, 48, 64, 96, 128 };

        internal FBUtils.FBRecordInfo CurrentRecInfo;
        internal MediaLibraryItem CurrentMediaItemInfo;
        /// <summary>
        /// Null whenever a media library item is the current subject. Otherwise, while editing, it
        /// looks up the records list entry whose project path matches the open project, and falls
        /// back to CurrentRecInfo when there is no match. The lookup is repeated on every access.
        /// </summary>
        public FBUtils.FBRecordInfo RecordInfo
        {
            get
            {
                FBUtils.FBRecordInfo res = null;
                if (CurrentMediaItemInfo == null)
                {
                    if (mainWindow?.IsEditing ?? false)
                    {
                        res = app.recordsList.Files.FirstOrDefault(x => BBUtils.PathsEqual(x.ProjectPath, mainWindow.EditorCore.ProjectPath));
                    }
                    if (res == null)
                    {
                        res = CurrentRecInfo;
                    }
                }
                return res;
            }
        }
        
        public string ProjectTitle
        {
            get { return (CurrentMediaItemInfo == null) ? RecordInfo?.Title : CurrentMediaItemInfo.Title; }
            // The new title goes to the media item if there is one, otherwise to the record. For a
            // record, the old title is copied into a local first, so SetProperty can compare old
            // and new, raise ProjectTitle and save the records list only when the title actually
            // changed.
            set
            {
                if (CurrentMediaItemInfo != null)
                {
                    CurrentMediaItemInfo.Title = value;
                }
                else if (RecordInfo != null)
                {
                    var oldV = RecordInfo.Title;
                    RecordInfo.Title = value;
                    if (SetProperty(ref oldV, value, "ProjectTitle"))
                    {
                        app.recordsList.Save();
                    }
                }                
            }
        }

        public FBToolPanelItem _selectedToolPanel;
        /// <summary>
        /// HasSubtitlesProps depends on the selected panel, so it is re-raised here.
        /// </summary>
        public FBToolPanelItem SelectedToolPanel
        {
            get { return _selectedToolPanel; }
            set 
            { 
                if (SetProperty(ref _selectedToolPanel, value))
                    OnPropertyChanged("HasSubtitlesProps");
            }
        }

        public FBTextPanelItem _selectedTextPanel;
        public FBTextPanelItem SelectedTextPanel
        {
            get { return _selectedTextPanel; }
            set { SetProperty(ref _selectedTextPanel, value); }
        }

        public FBPropsPanelItem _selectedPropsPanel;
        public FBPropsPanelItem SelectedPropsPanel
        {
            // Forced to Style whenever there are no generic visual props to edit; the stored
            // choice comes back once a visual object is selected again.
            get { return (VisualBaseProps == null) ? FBPropsPanelItem.Style : _selectedPropsPanel; }
            set { SetProperty(ref _selectedPropsPanel, value); }
        }

        public FBVideoFit _videoFit = FBVideoFit.Fit;
        public FBVideoFit VideoFit
        {
            get { return _videoFit; }
            set { SetProperty(ref _videoFit, value); }
        }

        /// <summary>
        /// Each tile group below has a minimum width, a maximum width, a margin and a fixed height;
        /// ToolPanelSizeChanged turns them into the Calculated* widths.
        /// </summary>
        private const double MediaTileMinWidth = 114;
        private const double MediaTileMaxWidth = 198;
        private const double MediaTileMargin = 12;
        public double MediaTileHeight { get; private set; } = 106;

        private double _CalculatedMediaTileWidth;
        public double CalculatedMediaTileWidth
        {
            get { return _CalculatedMediaTileWidth; }
            set { SetProperty(ref _CalculatedMediaTileWidth, value); }
        }

        public FBTextStyles TextStyles { get; private set; }

        private const double TextTileMinWidth = 114;
        private const double TextTileMaxWidth = 198;
        private const double TextTileMargin = 12;
        public double TextTileHeight { get; private set; } = 64;

        private double _CalculatedTextTileWidth;
        public double CalculatedTextTileWidth
        {
            get { return _CalculatedTextTileWidth; }
            set { SetProperty(ref _CalculatedTextTileWidth, value); }
        }

        private const double PexelsTileMinWidth = 114;
        private const double PexelsTileMaxWidth = 198;
        private const double PexelsTileMargin = 12;
        public double PexelsTileHeight { get; private set; } = 78;

        private double _CalculatedPexelsTileWidth;
        public double CalculatedPexelsTileWidth
        {
            get { return _CalculatedPexelsTileWidth; }
            set { SetProperty(ref _CalculatedPexelsTileWidth, value); }
        }

        private double _CalculatedMusicTileWidth;
        public double CalculatedMusicTileWidth
        {
            get { return _CalculatedMusicTileWidth; }
            set { SetProperty(ref _CalculatedMusicTileWidth, value); }
        }

        private const double MusicTileMargin = 12;

        private double _CalculatedMusicTrackTileWidth;
        public double CalculatedMusicTrackTileWidth
        {
            get { return _CalculatedMusicTrackTileWidth; }
            set { SetProperty(ref _CalculatedMusicTrackTileWidth, value); }
        }

        private const double TransitionTileMinWidth = 114;
        private const double TransitionTileMaxWidth = 198;
        private const double TransitionTileMargin = 12;
        public double TransitionTileHeight { get; private set; } = 106;

        private double _CalculatedTransitionTileWidth;
        public double CalculatedTransitionTileWidth
        {
            get { return _CalculatedTransitionTileWidth; }
            set { SetProperty(ref _CalculatedTransitionTileWidth, value); }
        }

        private double _CalculatedTransitionHeaderTileWidth;
        public double CalculatedTransitionHeaderTileWidth
        {
            get { return _CalculatedTransitionHeaderTileWidth; }
            set { SetProperty(ref _CalculatedTransitionHeaderTileWidth, value); }
        }

        private const double TitleTileMinWidth = 114;
        private const double TitleTileMaxWidth = 198;
        private const double TitleTileMargin = 12;
        public double TitleTileHeight { get; private set; } = 78;

        private double _CalculatedTitleTileWidth;
        public double CalculatedTitleTileWidth
        {
            get { return _CalculatedTitleTileWidth; }
            set { SetProperty(ref _CalculatedTitleTileWidth, value); }
        }

        private double _CalculatedTitleHeaderTileWidth;
        public double CalculatedTitleHeaderTileWidth
        {
            get { return _CalculatedTitleHeaderTileWidth; }
            set { SetProperty(ref _CalculatedTitleHeaderTileWidth, value); }
        }

        private const double GraphicsTileMargin = 12;

        private double _CalculatedGraphicsTileWidth;
        public double CalculatedGraphicsTileWidth
        {
            get { return _CalculatedGraphicsTileWidth; }
            set { SetProperty(ref _CalculatedGraphicsTileWidth, value); }
        }

        private const double GraphicsItemTileMinWidth = 64;
        private const double GraphicsItemTileMaxWidth = 168;
        private const double GraphicsItemTileMargin = 12;
        public double GraphicsItemTileHeight { get; private set; } = 84;

        private double _CalculatedGraphicsItemTileWidth;
        public double CalculatedGraphicsItemTileWidth
        {
            get { return _CalculatedGraphicsItemTileWidth; }
            set { SetProperty(ref _CalculatedGraphicsItemTileWidth, value); }
        }

        /// <summary>
        /// Filled by EmojisSearch; the constructor loads it with every renderable emoji.
        /// </summary>
        public ObservableCollection<EmojiItem> GraphicsEmojisItems { get; private set; } = new ObservableCollection<EmojiItem>();

        private const double GraphicsEmojiTileMinWidth = 48;
        private const double GraphicsEmojiTileMaxWidth = 120;
        private const double GraphicsEmojiTileMargin = 12;
        public double GraphicsEmojiTileHeight { get; private set; } = 60;

        /// <summary>
        /// These two collections are placed into GiphyItems by the constructor, so Giphy searches
        /// fill them through that array.
        /// </summary>
        public ObservableCollection<GiphyItem> GraphicsGIFsItems { get; private set; } = new ObservableCollection<GiphyItem>();

        public ObservableCollection<GiphyItem> GraphicsStickersItems { get; private set; } = new ObservableCollection<GiphyItem>();

        /// <summary>
        /// Placeholder entries whose count ToolPanelSizeChanged grows to fill one screen of emoji
        /// tiles.
        /// </summary>
        public ObservableCollection<int> GraphicsFakeItems { get; private set; } = new ObservableCollection<int>();
        
        private double _CalculatedGraphicsEmojiTileWidth;
        public double CalculatedGraphicsEmojiTileWidth
        {
            get { return _CalculatedGraphicsEmojiTileWidth; }
            set { SetProperty(ref _CalculatedGraphicsEmojiTileWidth, value); }
        }

        private const double GraphicsLargeItemTileMinWidth = 114;
        private const double GraphicsLargeItemTileMaxWidth = 264;
        private const double GraphicsLargeItemTileMargin = 12;
        public double GraphicsLargeItemTileHeight { get; private set; } = 78;

        private double _CalculatedGraphicsLargeItemTileWidth;
        public double CalculatedGraphicsLargeItemTileWidth
        {
            get { return _CalculatedGraphicsLargeItemTileWidth; }
            set { SetProperty(ref _CalculatedGraphicsLargeItemTileWidth, value); }
        }

        private const double CustomTileMinWidth = 114;
        private const double CustomTileMaxWidth = 198;
        private const double CustomTileMargin = 12;
        public double CustomTileHeight { get; private set; } = 106;
        public double CustomTileNoTitleHeight { get; private set; } = 78;

        private double _CalculatedCustomTileWidth;
        public double CalculatedCustomTileWidth
        {
            get { return _CalculatedCustomTileWidth; }
            set { SetProperty(ref _CalculatedCustomTileWidth, value); }
        }

        /// <summary>
        /// Passed to the Pexels client created in the constructor; every Pexels request goes
        /// through that client.
        /// </summary>
        private const string PexelsApiKey = "YOUR_PEXELS_API_KEY";
        private PexelsClient pexelsClient;
        private GiphyClient giphyClient;

        /// <summary>
        /// Page size requested from both services for each search or next-page call.
        /// </summary>
        private const int PexelsPageSize = 50;
        private const int GiphyPageSize = 50;

        private BBRelayCommand _ResetZoomPanCommand;
        public BBRelayCommand ResetZoomPanCommand
        {
            get
            {
                if (_ResetZoomPanCommand == null)
                    _ResetZoomPanCommand = new BBRelayCommand(x => OnResetZoomPan(), null);
                return _ResetZoomPanCommand;
            }
        }
        /// <summary>
        /// A ZoomBy of 1 means no zoom; does nothing when the selection is not a zoom-and-pan
        /// object.
        /// </summary>
        protected void OnResetZoomPan()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (ZoomPanProps != null)
                ZoomPanProps.ZoomBy = 1;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private BBRelayCommand _AnimationScriptApplyCommand;
        public BBRelayCommand AnimationScriptApplyCommand
        {
            get
            {
                if (_AnimationScriptApplyCommand == null)
                    _AnimationScriptApplyCommand = new BBRelayCommand(x => OnAnimationScriptApply(x as object[]), null);
                return _AnimationScriptApplyCommand;
            }
        }
        /// <summary>
        /// The script is compiled only to validate it. On failure the compiler's line, column and
        /// message are shown; on success the source is stored as the in or out animation script.
        /// The bytecode and other outputs are discarded, and any value other than "in" or "out"
        /// stores nothing. Any exception is logged, not rethrown.
        /// </summary>
        protected void OnAnimationScriptApply(object[] prms)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            try
            {
                if (VisualBaseProps != null)
                {
                    string code = prms[0].ToString();
                    int errLine = 0;
                    int errColumn = 0;
                    byte[] bytecode = null;
                    string ace = "";
                    string errorText = "";
                    if (!mainWindow.EditorCore.FBEditorCore.CompileAnimationScript(code, ref errLine, ref errColumn, ref bytecode, ref ace, ref errorText))
                    {
                        BBDialog.Show($"Error at line {errLine}, column {errColumn}: {errorText}", "Compile script", BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                    }
                    else
                    {
                        switch (prms[1].ToString())
                        {
                            case "in": VisualBaseProps.AnimationInScriptCode = code; break;
                            case "out": VisualBaseProps.AnimationOutScriptCode = code; break;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        
        /// <summary>
        /// Order matters here: the Giphy slots must be in GiphyItems before any Giphy search, and
        /// AudioEffectsItemsView must exist before UpdateAudioEffectsFilter assigns its filter. The
        /// JSON loaders that read embedded resources have no catch, so a failure there aborts
        /// construction.
        /// </summary>
        public MainParams(MainWindow mainWindow)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.mainWindow = mainWindow;
           ftsUploadManager = new FTSUploadManager(app.ipcManager, app.secureSettings.fbcSettings);

            //Pexels API
            pexelsClient = new PexelsClient(PexelsApiKey);
            // Both Pexels searches are started without waiting and without a query, so the default
            // terms are used; their results arrive later.
            PexelsVideoSearch();
            PexelsPhotoSearch();

            //Giphy API
            GiphyItems[(int)ImageSearchKind.GIF] = GraphicsGIFsItems;
            GiphyItems[(int)ImageSearchKind.Sticker] = GraphicsStickersItems;
            giphyClient = new GiphyClient();

            // An empty query lists all renderable emojis and also loads the emoji list from the
            // embedded resource on this first call.
            EmojisSearch("");

            // The default view is shared with anything else bound to MediaLibraryItems, so the
            // filter set in UpdateMediaLibraryItemsView applies to those bindings too.
            MediaLibraryItemsView = CollectionViewSource.GetDefaultView(MediaLibraryItems);
            UpdateMediaLibrary();
            UpdateTextStyles();
            UpdateMusic();
            UpdateAIVoiceover();
            UpdateGraphics();
            UpdateTransitions();
            UpdateTitles();
            UpdateAnimationScriptLibrary();
            // A separate ListCollectionView is used here, so the dev-mode filter affects only
            // bindings to this view and not the raw AudioEffectsItems collection.
            AudioEffectsItemsView = new ListCollectionView(AudioEffectsItems);
            UpdateAudioEffectsFilter();
            UpdateCustom();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Kept apart from the constructor because the main window's subtitle and project data need
        /// to be set up before they can be initialized; OnVideoOpen calls this again for each
        /// opened video.
        /// </summary>
        public void Init()
        {
            mainWindow.SubtitlesData.Init();
            mainWindow.ProjectData?.Init();
            OnPropertyChanged("HasSubtitlesProps");
        }

        internal void UpdateLicenseState()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            mainWindow.CreditsData.UpdateLicenseState();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Reads the track catalogue from an embedded resource; a missing resource or malformed
        /// JSON throws to the caller.
        /// </summary>
        private void UpdateMusic()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"FBProEditorUI.Json.music.json"))
            using (StreamReader sr = new StreamReader(stream))
            {
                MusicLibrary = JsonConvert.DeserializeObject<MusicLibrary>(sr.ReadToEnd());
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void UpdateAIVoiceover()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"FBProEditorUI.Json.voices.json"))
            using (StreamReader sr = new StreamReader(stream))
            {
                AIVoiceover = JsonConvert.DeserializeObject<AIVoiceover>(sr.ReadToEnd());
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Unlike the embedded catalogues, graphics come from a JSON file in the graphics folder. A
        /// missing or unreadable file is logged and leaves GraphicsLibrary unchanged, which is null
        /// when called from the constructor.
        /// </summary>
        private void UpdateGraphics()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            try
            {
                string grJson = Path.Combine(GraphicsLibrary.GraphicsPath, "graphics.json");
                if (File.Exists(grJson))
                {
                    GraphicsLibrary = JsonConvert.DeserializeObject<GraphicsLibrary>(File.ReadAllText(grJson));
                }
                else
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "graphics.json doesn't exist");
                }
            }
            catch (Exception exc)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed reading graphics.json");
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void UpdateTransitions()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The camel-case string enum converter lets enum values in this JSON appear as
            // camel-cased names as well as numbers.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"FBProEditorUI.Json.transition.json"))
            using (StreamReader sr = new StreamReader(stream))
            {
                var settings = new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> { new StringEnumConverter { CamelCaseText = true } },
                };
                TransitionLibrary = JsonConvert.DeserializeObject<TransitionLibrary>(sr.ReadToEnd(), settings);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void UpdateTitles()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"FBProEditorUI.Json.titles.json"))
            using (StreamReader sr = new StreamReader(stream))
            {
                TitleLibrary = JsonConvert.DeserializeObject<TitleLibrary>(sr.ReadToEnd());
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void UpdateAnimationScriptLibrary()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            try
            {
                string atsJson = Path.Combine(AnimationScriptLibrary.AnimationScriptsPath, "AnimationScripts.json");
                if (File.Exists(atsJson))
                {
                    AnimationScriptLibrary = JsonConvert.DeserializeObject<AnimationScriptLibrary>(File.ReadAllText(atsJson));
                    // The deserialized library gets a back reference to this instance, which JSON
                    // cannot supply.
                    AnimationScriptLibrary.MainParams = this;
                }
                else
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "AnimationScripts.json doesn't exist");
                }
            }
            catch (Exception exc)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed reading AnimationScripts.json");
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Same file-based pattern as the graphics loader: failures are logged and leave TextStyles
        /// unchanged.
        /// </summary>
        private void UpdateTextStyles()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            try
            {
                string styles = Path.Combine(FBTextStyles.TextStylesPath, "TextStyles.json");
                if (File.Exists(styles))
                {
                    TextStyles = JsonConvert.DeserializeObject<FBTextStyles>(File.ReadAllText(styles));
                }
                else
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "TextStyles.json doesn't exist");
                }
            }
            catch (Exception exc)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed reading TextStyles.json");
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Rebuilds the three Custom panel lists from scratch, so repeated calls after DevMode
        /// changes do not add duplicates. The Layout Keyframe effect is added only in dev mode.
        /// </summary>
        private void UpdateCustom()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            CursorItems.Clear();
            CursorItems.Add(new CustomItem { Type = CustomItemType.CursorHighlight, MOType = TFBMovieObjectType.fbmtHighlight, Title = Properties.Resources.Highlight, Thumb = @"/Images/Custom/cursor-highlight.png" });
            CursorItems.Add(new CustomItem { Type = CustomItemType.ZoomAndFollow, MOType = TFBMovieObjectType.fbmtZoomAndFollow, Title = Properties.Resources.Smart_zoom_2, Thumb = @"/Images/Custom/cursor-zoomandfollow.png" });
            CursorItems.Add(new CustomItem { Type = CustomItemType.CursorAutoSmooth, MOType = TFBMovieObjectType.fbmtHighlight, Title = Properties.Resources.Cursor_smoothing, Thumb = @"/Images/Custom/cursor-auto-smooth.png" });

            EffectItems.Clear();
            EffectItems.Add(new CustomItem { Type = CustomItemType.ZoomPan, MOType = TFBMovieObjectType.ZoomPanEffect, Title = Properties.Resources.Zoom_and_Pan, Thumb = @"/Images/Custom/effect-zoompan.png" });
            if (DevMode) EffectItems.Add(new CustomItem { Type = CustomItemType.LayoutKeyframe, MOType = TFBMovieObjectType.LayoutKeyframe, SubType = MovieObjectUISubType.LayoutKeyframe, Title = "Layout Keyframe", Thumb = @"/Images/Custom/effect-layoutkeyframe.png" });

            AudioEffectsItems.Clear();
            AudioEffectsItems.Add(new CustomItem { Type = CustomItemType.AIVoiceover, MOType = TFBMovieObjectType.Audio, Title = Properties.Resources.AI_Voice_Changer_2, ThumbStretch = Stretch.UniformToFill, Thumb = @"/Images/Custom/ai-voiceover.png" });
            AudioEffectsItems.Add(new CustomItem { Type = CustomItemType.AIFillerWordsRemoval, MOType = TFBMovieObjectType.Audio, Title = Properties.Resources.AI_Filler_Words_Removal, ThumbStretch = Stretch.UniformToFill, Thumb = @"/Images/Custom/ai-fillerwordsremoval.png" });
            AudioEffectsItems.Add(new CustomItem { Type = CustomItemType.AIDirector, MOType = TFBMovieObjectType.fbmtHighlight, Title = "AI Director", ThumbStretch = Stretch.UniformToFill, Thumb = @"/Images/Custom/ai-director.png" });

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void UpdateAudioEffectsFilter()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The lambda reads DevMode each time an item is tested. In dev mode everything is
            // shown; otherwise the filler-words removal and AI director entries are hidden.
            // Assigning a new Filter also makes the view re-evaluate its items.
            AudioEffectsItemsView.Filter = obj => DevMode || (((obj as CustomItem)?.Type != CustomItemType.AIFillerWordsRemoval) && ((obj as CustomItem)?.Type != CustomItemType.AIDirector));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Called when the tool panel is resized. For each tile group, items per row is floor(width
        /// / (min + margin)), at least 1, and the tile width is width / itemsPerRow − margin,
        /// capped at the maximum. For example, with a width of 400 and media tiles: floor(400/126)
        /// = 3 per row, 400/3 − 12 ≈ 121.3. With a width of 100 the row count is clamped to 1,
        /// giving 88, which is below the minimum.
        /// </summary>
        public void ToolPanelSizeChanged(double availableWidth, double availableHeight)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            double itemsPerRow = Math.Max(1, Math.Floor(availableWidth / (MediaTileMinWidth + MediaTileMargin)));
            CalculatedMediaTileWidth = Math.Min((availableWidth / itemsPerRow) - MediaTileMargin, MediaTileMaxWidth);

            itemsPerRow = Math.Max(1, Math.Floor(availableWidth / (TextTileMinWidth + TextTileMargin)));
            CalculatedTextTileWidth = Math.Min((availableWidth / itemsPerRow) - TextTileMargin, TextTileMaxWidth);

            itemsPerRow = Math.Max(1, Math.Floor(availableWidth / (PexelsTileMinWidth + PexelsTileMargin)));
            CalculatedPexelsTileWidth = Math.Min((availableWidth / itemsPerRow) - PexelsTileMargin, PexelsTileMaxWidth);
            // Enough placeholders to cover the visible height. With a height of 500 and 3 per row
            // this is ceil(500/90) × 3 = 18. The list only grows and is never trimmed when the
            // panel shrinks.
            int iPerList = (int)Math.Ceiling(availableHeight / (PexelsTileHeight + PexelsTileMargin)) * (int)itemsPerRow;
            while (PexelsFakeItems.Count < iPerList) PexelsFakeItems.Add(0);

            // Music and header tiles take the full row width less one margin instead of being
            // split into columns.
            CalculatedMusicTileWidth = availableWidth - MusicTileMargin;
            CalculatedMusicTrackTileWidth = availableWidth - MusicTileMargin;

            itemsPerRow = Math.Max(1, Math.Floor(availableWidth / (TransitionTileMinWidth + TransitionTileMargin)));
            CalculatedTransitionTileWidth = Math.Min((availableWidth / itemsPerRow) - TransitionTileMargin, TransitionTileMaxWidth);

            CalculatedTransitionHeaderTileWidth = availableWidth - TransitionTileMargin;

            itemsPerRow = Math.Max(1, Math.Floor(availableWidth / (TitleTileMinWidth + TitleTileMargin)));
            CalculatedTitleTileWidth = Math.Min((availableWidth / itemsPerRow) - TitleTileMargin, TitleTileMaxWidth);

            CalculatedTitleHeaderTileWidth = availableWidth - TitleTileMargin;

            CalculatedGraphicsTileWidth = availableWidth - GraphicsTileMargin;

            itemsPerRow = Math.Max(1, Math.Floor(availableWidth / (GraphicsItemTileMinWidth + GraphicsItemTileMargin)));
            CalculatedGraphicsItemTileWidth = Math.Min((availableWidth / itemsPerRow) - GraphicsItemTileMargin, GraphicsItemTileMaxWidth);

            itemsPerRow = Math.Max(1, Math.Floor(availableWidth / (GraphicsEmojiTileMinWidth + GraphicsEmojiTileMargin)));
            CalculatedGraphicsEmojiTileWidth = Math.Min((availableWidth / itemsPerRow) - GraphicsEmojiTileMargin, GraphicsEmojiTileMaxWidth);
            // Emoji placeholders are sized the same way, using the emoji tile height and the emoji
            // row count computed just above.
            iPerList = (int)Math.Ceiling(availableHeight / (GraphicsEmojiTileHeight + GraphicsEmojiTileMargin)) * (int)itemsPerRow;
            while (GraphicsFakeItems.Count < iPerList) GraphicsFakeItems.Add(0);

            itemsPerRow = Math.Max(1, Math.Floor(availableWidth / (GraphicsLargeItemTileMinWidth + GraphicsLargeItemTileMargin)));
            CalculatedGraphicsLargeItemTileWidth = Math.Min((availableWidth / itemsPerRow) - GraphicsLargeItemTileMargin, GraphicsLargeItemTileMaxWidth);

            itemsPerRow = Math.Max(1, Math.Floor(availableWidth / (CustomTileMinWidth + CustomTileMargin)));
            CalculatedCustomTileWidth = Math.Min((availableWidth / itemsPerRow) - CustomTileMargin, CustomTileMaxWidth);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void OnVideoOpen(MOManager moManager)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Init();
            SignalProperties();
            // A project with no movie objects opens on the Audio panel; otherwise it opens on the
            // Text panel.
            SelectedToolPanel = (moManager.AllObjects.Count() == 0) ? FBToolPanelItem.Audio : FBToolPanelItem.Text;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void OnVideoClose()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Stops any preview playing from the music library so it does not continue after the
            // video is closed.
            MusicLibrary.StopPlay();
            SignalProperties();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void SignalProperties()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            OnPropertyChanged("ProjectTitle");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private string PexelsVideoQuery;
        private int PexelsVideoPageNum;
        private bool PexelsVideoSearching;
        private CancellationTokenSource PexelsVideoCancelToken;
        public ObservableCollection<PexelsItem> PexelsVideoItems { get; private set; } = new ObservableCollection<PexelsItem>();

        /// <summary>
        /// Starts a new search: the previous request's token is cancelled, so any late results it
        /// returns are dropped, and the page counter is reset to 0, which the async part raises to
        /// 1. A null or empty query makes the async part search for "Communication".
        /// </summary>
        public void PexelsVideoSearch(string query = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            PexelsVideoCancelToken?.Cancel();
            PexelsVideoCancelToken = new CancellationTokenSource();
            PexelsVideoQuery = query;
            PexelsVideoPageNum = 0;
            PexelsVideoItems.Clear();
            // Fire-and-forget; the task is not awaited and any exception inside it is handled
            // within PexelsVideoSearchAsync.
            PexelsVideoSearchAsync(PexelsVideoCancelToken.Token).ConfigureAwait(false);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Repeats the current query from page 1, for example after a setting that affects results
        /// has changed.
        /// </summary>
        public void PexelsVideoSearchUpdate()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            PexelsVideoCancelToken?.Cancel();
            PexelsVideoCancelToken = new CancellationTokenSource();
            PexelsVideoPageNum = 0;
            PexelsVideoItems.Clear();
            PexelsVideoSearchAsync(PexelsVideoCancelToken.Token).ConfigureAwait(false);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Fetches the following page into the same list; it is skipped while a request is still in
        /// flight, so a scroll-to-end burst cannot request the same page twice.
        /// </summary>
        public void PexelsVideoNext()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (!PexelsVideoSearching)
            {
                PexelsVideoCancelToken?.Cancel();
                PexelsVideoCancelToken = new CancellationTokenSource();
                PexelsVideoSearchAsync(PexelsVideoCancelToken.Token).ConfigureAwait(false);
            }
            else
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), $"In searching state, cancel");
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The token is not handed to the SDK call; it is checked only after the response arrives,
        /// so a superseded request still completes but its videos are not added. A failed request
        /// leaves res null and adds nothing, but the page counter stays incremented. The size
        /// argument asks for large files when the 4K download setting is on.
        /// </summary>
        private async Task PexelsVideoSearchAsync(CancellationToken cancelToken)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            PexelsVideoSearching = true;
            ++PexelsVideoPageNum;
            VideoPage res = null;
            string sz = app.editorSettings.Download4KVideo ? "large" : "";
            try
            {
                res = await pexelsClient.SearchVideosAsync(string.IsNullOrEmpty(PexelsVideoQuery) ? "Communication" : PexelsVideoQuery, "", sz, "", PexelsVideoPageNum, PexelsPageSize);
            }
            catch (Exception exc)
            {
                if (!(exc is TaskCanceledException))
                    BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
            }
            if (!cancelToken.IsCancellationRequested && res != null)
            {
                foreach (var item in res.videos)
                {
                    PexelsVideoItems.Add(new PexelsItem(item));
                }
            }
            PexelsVideoSearching = false;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Photo search mirrors the video search fields: query, page, in-flight flag and the token
        /// of the newest request.
        /// </summary>
        private string PexelsPhotoQuery;
        private int PexelsPhotoPageNum;
        private bool PexelsPhotoSearching;
        private CancellationTokenSource PexelsPhotoCancelToken;
        public ObservableCollection<PexelsItem> PexelsPhotoItems { get; private set; } = new ObservableCollection<PexelsItem>();
        public ObservableCollection<int> PexelsFakeItems { get; private set; } = new ObservableCollection<int>();
        /// <summary>
        /// Loaded once from the embedded emoji list on the first EmojisSearch call and reused for
        /// later searches.
        /// </summary>
        private EmojiItem[] EmojiList;

        public void PexelsPhotoSearch(string query = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            PexelsPhotoCancelToken?.Cancel();
            PexelsPhotoCancelToken = new CancellationTokenSource();
            PexelsPhotoQuery = query;
            PexelsPhotoPageNum = 0;
            PexelsPhotoItems.Clear();
            PexelsPhotoSearchAsync(PexelsPhotoCancelToken.Token).ConfigureAwait(false);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void PexelsPhotoNext()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (!PexelsPhotoSearching)
            {
                PexelsPhotoCancelToken?.Cancel();
                PexelsPhotoCancelToken = new CancellationTokenSource();
                PexelsPhotoSearchAsync(PexelsPhotoCancelToken.Token).ConfigureAwait(false);
            }
            else
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), $"In searching state, cancel");
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Same flow as the video search, with "City" as the default query; the 4K video setting
        /// also chooses the photo size argument.
        /// </summary>
        public async Task PexelsPhotoSearchAsync(CancellationToken cancelToken)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            PexelsPhotoSearching = true;
            ++PexelsPhotoPageNum;
            PhotoPage res = null;
            string sz = app.editorSettings.Download4KVideo ? "large" : "";
            try
            {
                res = await pexelsClient.SearchPhotosAsync(string.IsNullOrEmpty(PexelsPhotoQuery) ? "City" : PexelsPhotoQuery, "", sz, "", "", PexelsPhotoPageNum, PexelsPageSize);
            }
            catch (Exception exc)
            {
                if (!(exc is TaskCanceledException))
                    BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
            }
            if (!cancelToken.IsCancellationRequested && res != null)
            {
                foreach (var item in res.photos)
                {
                    PexelsPhotoItems.Add(new PexelsItem(item));
                }
            }
            PexelsPhotoSearching = false;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Query words are split on spaces, and empty pieces are dropped. An emoji matches when
        /// every word is one of its tags and the emoji is renderable in Emoji.Wpf's data. For
        /// example, "cat face" needs both "cat" and "face" as tags. A blank query lists all
        /// renderable emojis as new items without tags. The query must not be null, since it is
        /// split directly.
        /// </summary>
        public void EmojisSearch(string query)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            GraphicsEmojisItems.Clear();
            if (EmojiList == null)
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"FBProEditorUI.Json.emoji_en.json"))
                using (StreamReader sr = new StreamReader(stream))
                {
                    EmojiList = JsonConvert.DeserializeObject<EmojiItem[]>(sr.ReadToEnd());
                }
            }

            if (EmojiList != null)
            {
                IEnumerable<EmojiItem> arr = null;

                // Lazy query, enumerated by Count and again by the filter for each emoji.
                var searchItems = query.Split(' ').Where(x => !string.IsNullOrEmpty(x));
                if (searchItems.Count() > 0)
                {
                    arr = EmojiList.Where(x => 
                    {
                        foreach (var tag in searchItems)
                            if (!x.Tags.Contains(tag)) return false;
                        return EmojiData.AllEmoji.Any(y => y.Text == x.Emoji && y.Renderable);
                    });
                }
                else
                {
                    arr = EmojiData.AllEmoji.Where(x => x.Renderable).Select(x => new EmojiItem { Emoji = x.Text });
                }

                if (arr != null)
                {
                    foreach (var obj in arr)
                        GraphicsEmojisItems.Add(obj);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }


        /// <summary>
        /// Copies the whole response body into a MemoryStream, so the returned stream stays usable
        /// after the response and client are disposed. Returns null for a non-success status or any
        /// exception; cancellations are not logged.
        /// </summary>
        private static async Task<Stream> GetImageStream(string url, CancellationToken? token)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, url);

                    HttpResponseMessage response;
                    if (token != null)
                        response = await client.SendAsync(request, token.Value);
                    else
                        response = await client.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        {
                            var buffer = new byte[stream.Length];
                            await stream.ReadAsync(buffer, 0, (int)stream.Length);
                            return new MemoryStream(buffer);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                if (!(exc is TaskCanceledException))
                    BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
            }
            return null;
        }

        /// <summary>
        /// A fresh token source is stored on the item, so UpdateGiphyImages can tell that a load is
        /// pending and DisposeImageStream can cancel it. When the download finishes the token is
        /// cleared, and, unless it was cancelled, the stream is attached on the UI thread at Send
        /// priority and the animation duration is copied to the item (0 when there is no animator).
        /// </summary>
        private void LoadImageStream(Image img, GiphyItem item)
        {
            item.cancelToken = new CancellationTokenSource();
            var token = item.cancelToken.Token;
            GetImageStream(item.Data.previewUrl, token).ContinueWith(task =>
            {
                item.cancelToken = null;
                if (!token.IsCancellationRequested)
                {
                    app.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        AnimationBehavior.SetSourceStream(img, task.Result);
                        var anim = AnimationBehavior.GetAnimator(img);
                        item.SetDuration(anim?.Duration ?? 0);
                    }), System.Windows.Threading.DispatcherPriority.Send);
                }
            });
        }

        /// <summary>
        /// Cancels any pending load, then detaches the animated source before disposing its stream,
        /// so the image never keeps a disposed stream.
        /// </summary>
        private void DisposeImageStream(Image img, GiphyItem item)
        {
            if (item.cancelToken != null)
                item.cancelToken.Cancel();

            if (img != null)
            {
                Stream stream = AnimationBehavior.GetSourceStream(img);
                AnimationBehavior.SetSourceStream(img, null);
                stream?.Dispose();
            }
        }

        /// <summary>
        /// Returns the child named "img" inside the generated container, or null when the list has
        /// not created a container for the item, for example because it is virtualized off screen.
        /// </summary>
        private Image GetImageFromItem(ItemsControl parent, object obj)
        {
            var item = parent.ItemContainerGenerator.ContainerFromItem(obj);
            if (item != null)
            {
                return BBUtils.FindChild<Image>(item, "img");
            }
            return null;
        }

        /// <summary>
        /// An image counts as visible only on the Graphics panel with the category matching its
        /// kind. The test area runs from one container height above the top to two heights below
        /// it, so images just outside the viewport preload. For example, with a container 300 high
        /// the band is y from −300 to 600, and a tile whose top-left is at y = 450 still counts as
        /// visible.
        /// </summary>
        private bool IsElementUserVisible(ImageSearchKind kind, FrameworkElement element, FrameworkElement container)
        {
            if (SelectedToolPanel != FBToolPanelItem.Graphics) return false;
            if (kind == ImageSearchKind.GIF)
                if (GraphicsLibrary.SelectedCategory?.Id != "GIFs") return false;
            if (kind == ImageSearchKind.Sticker)
                if (GraphicsLibrary.SelectedCategory?.Id != "Stickers") return false;

            var tm = element.TransformToAncestor(container);
            Rect rc = tm.TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            Rect rcContainer = new Rect(0, -container.ActualHeight, container.ActualWidth, container.ActualHeight * 3);
            return rcContainer.Contains(rc.TopLeft) || rcContainer.Contains(rc.BottomRight);
        }

        /// <summary>
        /// Arrays are sized from the numeric value of the last ImageSearchKind plus two, so any
        /// kind value up to one past the last can be used as an index.
        /// </summary>
        private static int GiphyKindCount => (int)Enum.GetValues(typeof(ImageSearchKind)).Cast<ImageSearchKind>().Last() + 2;
        private Collection<GiphyItem>[] GiphyItems = new Collection<GiphyItem>[GiphyKindCount];
        private string[] GiphyQuery = new string[GiphyKindCount];
        private long[] GiphyOffset = new long[GiphyKindCount];
        private CancellationTokenSource[] GiphyCancelToken = new CancellationTokenSource[GiphyKindCount];

        /// <summary>
        /// Releases every loaded or loading image before the list is cleared, since the items'
        /// containers cannot be found afterwards.
        /// </summary>
        private void GiphySearchClear(ImageSearchKind kind, ItemsControl parent)
        {
            GiphyOffset[(int)kind] = 0;
            foreach (var item in GiphyItems[(int)kind])
            {
                var img = GetImageFromItem(parent, item);
                DisposeImageStream(img, item);
            }
            GiphyItems[(int)kind].Clear();
        }

        /// <summary>
        /// Keeps decoded GIF streams only for tiles near the viewport. A visible tile with no
        /// stream and no pending load starts loading. A tile out of range with a stream or a
        /// pending load is released.
        /// </summary>
        private void UpdateGiphyImages(ImageSearchKind kind, ItemsControl parent)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            foreach (var item in GiphyItems[(int)kind])
            {
                var img = GetImageFromItem(parent, item);
                if (img != null)
                {
                    var vis = IsElementUserVisible(kind, img, parent);
                    if (vis)
                    {
                        if (AnimationBehavior.GetSourceStream(img) == null)
                        {
                            if (item.cancelToken == null || item.cancelToken.IsCancellationRequested)
                                LoadImageStream(img, item);
                        }
                    }
                    if (!vis)
                    {
                        if (AnimationBehavior.GetSourceStream(img) != null || !(item.cancelToken == null || item.cancelToken.IsCancellationRequested))
                            DisposeImageStream(img, item);
                    }
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Starts or stops animation for every tile that has a container and an animator; tiles
        /// without a loaded source have no animator and are skipped.
        /// </summary>
        private void EnableGiphyImages(ImageSearchKind kind, ItemsControl parent, bool enable)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            foreach (var item in GiphyItems[(int)kind])
            {
                var img = GetImageFromItem(parent, item);
                if (img != null)
                {
                    var anim = AnimationBehavior.GetAnimator(img);
                    if (anim != null)
                    {
                        if (enable)
                        {
                            anim.Play();
                        }
                        else
                        {
                            anim.Stop();
                        }
                    }
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// A non-null list view marks a new search: the query is stored (blank becomes null,
        /// meaning trending), the offset is reset and old items are released. A null list view
        /// fetches the next page with the stored query and offset. Each call cancels the previous
        /// request of the same kind, and its token goes to the client so the old request stops
        /// early.
        /// </summary>
        private async Task GiphySearchAsync(ImageSearchKind kind, string query, ListView lv)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (GiphyCancelToken[(int)kind] != null)
                GiphyCancelToken[(int)kind].Cancel();
            GiphyCancelToken[(int)kind] = new CancellationTokenSource();
            var curToken = GiphyCancelToken[(int)kind].Token;

            bool firstSearch = lv != null;
            if (firstSearch)
            {
                GiphyQuery[(int)kind] = string.IsNullOrWhiteSpace(query) ? null : query;
                GiphySearchClear(kind, lv);
            }

            ImageSearch res;
            if (GiphyQuery[(int)kind] != null)
                res = await giphyClient.Search(kind, GiphyQuery[(int)kind], GiphyPageSize, GiphyOffset[(int)kind], curToken);
            else
                res = await giphyClient.Trending(kind, GiphyPageSize, GiphyOffset[(int)kind], curToken);

            if (!curToken.IsCancellationRequested && res != null)
            {
                // The offset advances by the count the service reports, so the next page starts
                // right after the items already shown.
                GiphyOffset[(int)kind] += res.pagination?.count ?? 0;

                if (res.data.Count() > 0)
                {
                    foreach (var item in res.data)
                    {
                        GiphyItems[(int)kind].Add(new GiphyItem(item, kind));
                    }
                }
                else
                {
                    // A new search that finds nothing clears the query, so the next-page call
                    // falls back to trending from offset 0.
                    if (firstSearch)
                        GiphyQuery[(int)kind] = null;
                }

                // A new result set scrolls the list back to the top; next-page calls keep the
                // current position.
                if (firstSearch)
                    BBUtils.FindChild<ScrollViewer>(lv)?.ScrollToTop();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void GIFsSearch(string query, ListView lv)
        {
            GiphySearchAsync(ImageSearchKind.GIF, query, lv).ConfigureAwait(false);
        }

        public void GIFsSearchNext()
        {
            GiphySearchAsync(ImageSearchKind.GIF, null, null).ConfigureAwait(false);
        }

        public void UpdateGIFsImages(ItemsControl parent)
        {
            UpdateGiphyImages(ImageSearchKind.GIF, parent);
        }

        public void EnableGIFsImages(ItemsControl parent, bool enable)
        {
            EnableGiphyImages(ImageSearchKind.GIF, parent, enable);
        }

        public void StickersSearch(string query, ListView lv)
        {
            // A blank sticker search is replaced by "Highlight", so a new sticker search uses the
            // search endpoint rather than trending.
            if (string.IsNullOrWhiteSpace(query)) query = "Highlight";
            GiphySearchAsync(ImageSearchKind.Sticker, query, lv).ConfigureAwait(false);
        }

        public void StickersSearchNext()
        {
            GiphySearchAsync(ImageSearchKind.Sticker, null, null).ConfigureAwait(false);
        }

        public void UpdateStickersImages(ItemsControl parent)
        {
            UpdateGiphyImages(ImageSearchKind.Sticker, parent);
        }

        public void EnableStickersImages(ItemsControl parent, bool enable)
        {
            EnableGiphyImages(ImageSearchKind.Sticker, parent, enable);
        }

        /// <summary>
        /// True only when the recording's mode is plain video; any other mode returned by the
        /// import helper counts as unsupported.
        /// </summary>
        public static bool CheckFB5VideoSupported(string path)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter path: {0}", path);
            var recMode = TFBRImportHelper.GetFBRRecordingMode(path);
            BBLog.Info(MethodBase.GetCurrentMethod(), "recMode: {0}", recMode);
            var res = recMode == TFBRRecordingModeCore.rmVideo;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Only file names are compared, case-insensitively, and directories are ignored. For
        /// example, "C:\a\rec1.fbr" matches a record stored at "D:\b\REC1.FBR". Records with no
        /// path are skipped.
        /// </summary>
        public bool IsFileNameOfRecording(string fileName)
        {
            fileName = Path.GetFileName(fileName);
            return app.recordsList.Files.Any(x => x.Path != null && string.Equals(Path.GetFileName(x.Path), fileName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Returns true when the download completes, null when the URL is empty or the user cancels
        /// the dialog, and false when the start fails or the download fails. The downloader's
        /// events come from another thread: progress is posted to the UI, and completion closes the
        /// dialog by setting its result if it is still open.
        /// </summary>
        public static bool? DownloadMediaFromUrlWithDialog(string url, string path, string dialogText)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool? res = null;
            if (!string.IsNullOrEmpty(url))
            {
                BBProgressDialog dlg = BBProgressDialog.Create(new BBProgressDialogOptions()
                {
                    Caption = FBConst.AppNameFriendly,
                    Text = dialogText,
                });
                bool downloadComplete = false;
                res = false;
                BBFileDownloader dldr = new BBFileDownloader();
                dldr.Progress += (long current, long total, object customData) =>
                {
                    Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        dlg.Maximum = total;
                        dlg.Progress = current;
                    }));
                };
                dldr.Complete += (bool success, object customData) =>
                {
                    downloadComplete = success;
                    if (!dlg.DialogResult.HasValue)
                        dlg.DialogResult = success;
                };
                var startOK = dldr.StartDownload(url, path);
                if (startOK)
                {
                    var dlgRes = dlg.ShowDialog();
                    res = dlgRes == true;
                    // A false dialog result covers both user cancel and download failure; only the
                    // dialog's cancel flag tells them apart, and the downloader is stopped in both
                    // cases.
                    if (res == false)
                    {
                        //normal cancel or something bad
                        if (dlg.IsCancelled)
                            res = null;
                        dldr.Cancel();
                    }
                }
                if (!downloadComplete)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed downloading url: {0}", url);
                }
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "No download url");
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Blocking form without UI: it waits for the downloader to finish and returns the success
        /// value reported by its Complete event, or null for an empty URL. The token allows a
        /// caller such as the filler-words setup to abort.
        /// </summary>
        public static bool? DownloadMediaFromUrl(string url, string path, CancellationToken cancellationToken = new CancellationToken())
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool? res = null;
            if (!string.IsNullOrEmpty(url))
            {
                bool downloadComplete = false;
                res = false;
                BBFileDownloader dldr = new BBFileDownloader();
                dldr.Complete += (bool success, object customData) =>
                {
                    downloadComplete = success;
                };
                var startOK = dldr.StartDownload(url, path, null, cancellationToken);
                if (startOK)
                {
                    dldr.WaitDownloadFinish();
                    res = downloadComplete;
                    if (res == false)
                        dldr.Cancel();
                }
                if (!downloadComplete)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed downloading url: {0}", url);
                }
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "No download url");
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Each matching wrapper is replaced at the same index with a new one built from the
        /// updated item, so bound lists redraw it without changing its position.
        /// </summary>
        internal void UpdateMediaLibraryItem(FBMediaLibraryItem item)
        {
            for (int i = 0; i < MediaLibraryItems.Count; i++)
            {
                if (MediaLibraryItems[i].MediaItem == item)
                {
                    MediaLibraryItems.RemoveAt(i);
                    MediaLibraryItems.Insert(i, new MediaLibraryItem(item));
                }
            }
        }

        /// <summary>
        /// Removes the item from both the bound list and the persisted media library, then saves
        /// the settings.
        /// </summary>
        public void RemoveMediaItem(MediaLibraryItem item)
        {
            MediaLibraryItems.Remove(item);
            app.editorSettings.MediaLibrary.RemoveMedia(item.MediaItem);
            app.editorSettings.Save();
        }

        /// <summary>
        /// The Unknown file type means no filter, so all items are shown; any other type shows only
        /// items of that type.
        /// </summary>
        private void UpdateMediaLibraryItemsView()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (MediaLibraryFilter != FBMediaFileType.Unknown)
            {
                MediaLibraryItemsView.Filter = new Predicate<object>(x => x is MediaLibraryItem && (x as MediaLibraryItem).Type == MediaLibraryFilter);
            }
            else
            {
                MediaLibraryItemsView.Filter = null;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Any difference in count marks the library as changed. For example, 3 saved items against
        /// 0 shown ones makes UpdateMediaLibrary rebuild the list, while two empty lists count as
        /// unchanged. With equal counts, each saved path is compared with the path of the first
        /// shown item.
        /// </summary>
        private bool HasMediaLibraryChanged()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var res = (app.editorSettings.MediaLibrary.MediaList.Count != MediaLibraryItems.Count);
            if (!res)
                foreach (var item in app.editorSettings.MediaLibrary.MediaList)
                {
                    if (!BBUtils.PathsEqual(MediaLibraryItems[0].Path, item.Path)) 
                    { 
                        res = true;
                        break;
                    }
                }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Rebuilds the bound list from the saved library only when a change is detected, and
        /// reports whether it did so.
        /// </summary>
        public bool UpdateMediaLibrary()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool changed = HasMediaLibraryChanged();
            if (changed)
            {
                MediaLibraryItems.Clear();
                foreach (var item in app.editorSettings.MediaLibrary.MediaList)
                {
                    MediaLibraryItems.Add(new MediaLibraryItem(item));
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", changed);
            return changed;
        }

        /// <summary>
        /// Registers the file in the saved library, using the given media info when supplied or
        /// probing the file with the settings' reader otherwise. An entry that already existed is
        /// removed from the bound list first, so the re-imported item appears once, at the top.
        /// Optional thumbnail and positive duration override the probed values. Returns null when
        /// the library rejects the file.
        /// </summary>
        public MediaLibraryItem ImportMedia(string path, TFBMediaInformationCore mediaInfo = null, BitmapSource thumbBitmap = null, double duration = 0)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FBMediaLibraryItem item;
            bool newItem;
            MediaLibraryItem mlItem = null;
            if (mediaInfo != null)
                item = app.editorSettings.MediaLibrary.AddMedia(path, mediaInfo, FBMediaFileType.Unknown, out newItem);
            else
                item = app.editorSettings.MediaLibrary.AddMedia(path, app.editorSettings.MediaReaderProvider, FBMediaFileType.Unknown, out newItem);
            if (item != null)
            {
                if (!newItem)
                    MediaLibraryItems.Remove(MediaLibraryItems.FirstOrDefault(x => x.MediaItem == item));
                mlItem = new MediaLibraryItem(item);
                if (thumbBitmap != null)
                    mlItem.UpdateThumb(thumbBitmap);
                if (duration > 0)
                    mlItem.Duration = duration;
                MediaLibraryItems.Insert(0, mlItem);
                app.editorSettings.Save();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", mlItem != null);
            return mlItem;
        }

        /// <summary>
        /// An existing file is accepted when the server's MD5 cannot be fetched within 5 seconds;
        /// otherwise its MD5 must match. A missing or mismatched file is downloaded again, with or
        /// without a dialog, after its folder is created. Returns true when the file is valid or
        /// downloaded, false on failure, and null when the dialog is cancelled or the URL is empty.
        /// </summary>
        public static bool? VerifyLocalFile(string localPath, string fileUrl, bool showDialog, string dialogText = null, CancellationToken cancellationToken = new CancellationToken())
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool? res = false;

            if (File.Exists(localPath))
            {
                res = true;
                string fileMD5;
                if (BBFileDownloader.GetMD5(fileUrl, out fileMD5, TimeSpan.FromSeconds(5)))
                {
                    res = (BBUtils.GetFileMD5(localPath) == fileMD5);
                }
            }

            if (res == false)
            {
                BBUtils.TryCreateDirectory(Path.GetDirectoryName(localPath));

                if (showDialog)
                {
                    res = DownloadMediaFromUrlWithDialog(fileUrl, localPath, dialogText);
                }
                else
                {
                    res = DownloadMediaFromUrl(fileUrl, localPath, cancellationToken);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Set after one successful preparation in this session; the folders are still checked each
        /// time, so a deleted tool folder triggers a new download.
        /// </summary>
        private bool fillerWordsRemovalToolsUpdated = false;
        /// <summary>
        /// Chains three stages inside a progress dialog: the spleeter archive, then its two-stem
        /// model into spleeter/models/2stems, then ffmpeg. Each stage is verified by MD5 or
        /// downloaded, then unpacked. A stage runs only if the previous one succeeded. The dialog's
        /// cancel token goes into every download.
        /// </summary>
        public bool  UpdateFillerWordsRemovalTools(out string spleeterFolder, out string ffmpegFolder)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            spleeterFolder = Path.Combine(FBSettings.GetCustomDataPath(), FBConst.BinFolder, "spleeter");
            ffmpegFolder = Path.Combine(FBSettings.GetCustomDataPath(), FBConst.BinFolder, "ffmpeg");
            if (fillerWordsRemovalToolsUpdated && Directory.Exists(spleeterFolder) && Directory.Exists(ffmpegFolder))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with true, already updated");
                return true;
            }
            var dlg = BBProgressDialog.Create(new BBProgressDialogOptions()
            {
                Text = Properties.Resources.Preparing_d,
                InfiniteProgress = true,
            });
            var ct = dlg.CancelToken.Token;
            // Local copies are needed because out parameters cannot be captured by the lambda
            // below.
            string _spleeterFolder = spleeterFolder;
            string _ffmpegFolder = ffmpegFolder;
            fillerWordsRemovalToolsUpdated = dlg.ShowWithAsyncTask((BBProgressDialog d, object prm) =>
            {
                string localPath = Path.Combine(FBSettings.GetCustomDataPath(), FBConst.BinFolder, "spleeter.zip");
                string fileUrl = FBConst.FilesUrl + "/fillerwords/spleeter.zip";
                bool? res = VerifyLocalFile(localPath, fileUrl, false, null, ct);
                if (res == true)
                {
                    res = BBUtils.UpdateFolderFromZipArchive(_spleeterFolder, localPath);
                }
                if (res == true)
                {
                    string modelsFolder = Path.Combine(FBSettings.GetCustomDataPath(), FBConst.BinFolder, "spleeter", "models", "2stems");
                    localPath = Path.Combine(FBSettings.GetCustomDataPath(), FBConst.BinFolder, "spleeter_2stems_model.zip");
                    fileUrl = FBConst.FilesUrl + "/fillerwords/spleeter_2stems_model.zip";
                    res = VerifyLocalFile(localPath, fileUrl, false, null, ct);
                    if (res == true)
                    {
                        res = BBUtils.UpdateFolderFromZipArchive(modelsFolder, localPath);
                    }
                }
                if (res == true)
                {
                    localPath = Path.Combine(FBSettings.GetCustomDataPath(), FBConst.BinFolder, "ffmpeg.zip");
                    fileUrl = FBConst.FilesUrl + "/fillerwords/ffmpeg.zip";
                    res = VerifyLocalFile(localPath, fileUrl, false, null, ct);
                    if (res == true)
                    {
                        res = BBUtils.UpdateFolderFromZipArchive(_ffmpegFolder, localPath);
                    }
                }

                // The task's result becomes the cached flag, so a failed or cancelled run is tried
                // again on the next call.
                return res == true;
            }, null);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", fillerWordsRemovalToolsUpdated);
            return fillerWordsRemovalToolsUpdated;
        }
    }
}
