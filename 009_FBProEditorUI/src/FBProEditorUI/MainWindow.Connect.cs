/*
 * Connects the main window's markup elements to the fields and event handlers of this partial
 * class. The XAML loader calls IComponentConnector.Connect once for each element that carries a
 * connection id, passing that element as target. The switch stores the element in a field,
 * subscribes its handlers, or does both. Small helpers group repeated wiring: the window's own
 * events, bubbling scroll and slider-thumb events, and the subtitles and aspect-ratio menu items.
 * The ids here must stay in step with the ids assigned in the markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Shapes;

namespace FBProEditorUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : FBThirdPartyToolkit.MahApps.MetroWindow, IComponentConnector
    {
        #region Layout connections

        /// <summary>
        /// Attach the named layout elements and their event handlers
        /// </summary>
        /// <param name="connectionId"> Id of the layout element </param>
        /// <param name="target"> The layout element </param>
        void IComponentConnector.Connect(int connectionId, object target)
        {
            // Each case casts target to the type its id is expected to have, so a mismatch between
            // the markup and this switch throws InvalidCastException while loading. Every case
            // returns at once, so wiring never spills from one id into the next. The only sharing
            // happens where case labels are stacked on purpose.
            switch (connectionId)
            {
                case 1:
                    // Id 1 is the window itself, so nothing is stored; only its own events are
                    // attached.
                    ConnectWindowEvents((MainWindow)target);
                    return;
                case 60:
                    gridEmpty = (Grid)target;
                    return;
                case 61:
                    canvasDragDrop = (Canvas)target;
                    return;
                case 62:
                    ctrlDragDrop = (ContentControl)target;
                    return;
                case 63:
                    gridMain = (Grid)target;
                    return;
                case 64:
                    rowTimeline = (RowDefinition)target;
                    return;
                case 65:
                    ((Button)target).Click += btnOpenProject_Click;
                    return;
                case 66:
                    ((Button)target).Click += btnCreateProject_Click;
                    return;
                case 67:
                    ((Button)target).Click += btnEditVideo_Click;
                    return;
                case 68:
                    ((Button)target).Click += btnInsertTitles_Click;
                    return;
                case 69:
                    ((Button)target).Click += btnSaveProjectAs_Click;
                    return;
                case 70:
                    ((Button)target).Click += btnLogProjectStructure_Click;
                    return;
                case 71:
                    ((Button)target).Click += btnCloseProject_Click;
                    return;
                case 72:
                    colLHSPanel = (ColumnDefinition)target;
                    return;
                case 73:
                    gridSidePanel = (Grid)target;
                    return;
                case 74:
                    ((Button)target).Click += btnStartRecorder_Click;
                    return;
                case 75:
                    gridToolPanel = (Grid)target;
                    // The field is assigned before the subscription, so the SizeChanged handler is
                    // attached to the same instance the field refers to.
                    gridToolPanel.SizeChanged += gridToolPanel_SizeChanged;
                    return;
                case 76:
                    btnImportMedia = (Button)target;
                    btnImportMedia.Click += btnImportMedia_Click;
                    return;
                case 77:
                    {
                        // This list view is held only in a local variable, so the window keeps no
                        // reference to it, but its DragOver and Drop handlers stay attached to it.
                        var myFiles = (ListView)target;
                        myFiles.DragOver += MyFiles_DragOver;
                        myFiles.Drop += MyFiles_Drop;
                    }
                    return;
                case 78:
                    tiStockVideos = (TabItem)target;
                    return;
                case 79:
                    edtPexelsVideoSearch = (TextBox)target;
                    // Each search box gets both TextChanged and KeyUp, so every edit and every
                    // released key reach separate handlers.
                    edtPexelsVideoSearch.TextChanged += edtPexelsVideoSearch_TextChanged;
                    edtPexelsVideoSearch.KeyUp += edtPexelsVideoSearch_KeyUp;
                    return;
                case 80:
                    // The scroll handler is attached as a routed event on the element, not on a
                    // ScrollViewer field, so it catches ScrollChanged raised by any ScrollViewer
                    // inside it, such as the one in a ListView's template.
                    AddScrollChangedHandler((UIElement)target, lvPexelsVideo_ScrollChanged);
                    return;
                case 81:
                    tiStockImages = (TabItem)target;
                    return;
                case 82:
                    edtPexelsPhotoSearch = (TextBox)target;
                    edtPexelsPhotoSearch.TextChanged += edtPexelsPhotoSearch_TextChanged;
                    edtPexelsPhotoSearch.KeyUp += edtPexelsPhotoSearch_KeyUp;
                    return;
                case 83:
                    AddScrollChangedHandler((UIElement)target, lvPexelsPhoto_ScrollChanged);
                    return;
                case 84:
                    tiText = (TabItem)target;
                    return;
                case 85:
                    lvGraphicsItems = (ListView)target;
                    return;
                case 86:
                    edtEmojisSearch = (TextBox)target;
                    edtEmojisSearch.TextChanged += edtEmojisSearch_TextChanged;
                    edtEmojisSearch.KeyUp += edtEmojisSearch_KeyUp;
                    return;
                case 87:
                    lvGraphicsEmojis = (ListView)target;
                    return;
                case 88:
                    edtGIFsSearch = (TextBox)target;
                    edtGIFsSearch.TextChanged += edtGIFsSearch_TextChanged;
                    edtGIFsSearch.KeyUp += edtGIFsSearch_KeyUp;
                    return;
                case 89:
                    lvGraphicsGIFs = (ListView)target;
                    // Unlike the Pexels lists above, this list view is kept in a field, and the
                    // bubbling scroll handler is attached to that same instance.
                    AddScrollChangedHandler(lvGraphicsGIFs, lvGraphicsGIFs_ScrollChanged);
                    return;
                case 90:
                    edtStickersSearch = (TextBox)target;
                    edtStickersSearch.TextChanged += edtStickersSearch_TextChanged;
                    edtStickersSearch.KeyUp += edtStickersSearch_KeyUp;
                    return;
                case 91:
                    lvGraphicsStickers = (ListView)target;
                    AddScrollChangedHandler(lvGraphicsStickers, lvGraphicsStickers_ScrollChanged);
                    return;
                case 92:
                // Ids 92 and 94 are two separate buttons that share btnTransitionInfoClose_Click.
                // The voice-over, cursor and zoom-pan close buttons below follow the same
                // stacked-label pattern.
                case 94:
                    ((Button)target).Click += btnTransitionInfoClose_Click;
                    return;
                case 93:
                    ((Hyperlink)target).Click += hlReadAboutTransitions_Click;
                    return;
                case 95:
                case 97:
                    ((Button)target).Click += btnVoiceOverInfoClose_Click;
                    return;
                case 96:
                    ((Hyperlink)target).Click += hlReadAboutVoiceOver_Click;
                    return;
                case 98:
                    lvMusicTracks = (ListView)target;
                    return;
                case 99:
                    ((Button)target).Click += btnGenerateAutoSubtitles_Click;
                    return;
                case 100:
                    ((Hyperlink)target).Click += hlSubtitlesMoreCredits_Click;
                    return;
                case 101:
                    // A Run is an inline text piece inside a TextBlock, so keeping it lets its
                    // text change without rebuilding the surrounding text.
                    lblSubtitlesMoreCredits = (Run)target;
                    return;
                case 102:
                    ((Button)target).Click += btnImportSubtitles_Click;
                    return;
                case 103:
                    ((Button)target).Click += btnCreateSubtitlesManually_Click;
                    return;
                case 104:
                    cbxSubtitlesLanguage = (ComboBox)target;
                    cbxSubtitlesLanguage.SelectionChanged += cbxSubtitlesLanguage_SelectionChanged;
                    return;
                case 105:
                    // The item is only stored and gets no handler of its own, so choosing it is
                    // noticed only through cbxSubtitlesLanguage_SelectionChanged on the parent
                    // combo box.
                    cbxSubtitlesLanguage_AddTransation = (ComboBoxItem)target;
                    return;
                case 106:
                    // Each subtitles menu item is cast, subscribed and returned in one call. All
                    // eight end up on the same SubMenu_Item_Click, which therefore receives clicks
                    // from every one of them.
                    miSubAddTranslation = ConnectSubtitlesMenuItem(target);
                    return;
                case 107:
                    miSubAutoGenerate = ConnectSubtitlesMenuItem(target);
                    return;
                case 108:
                    miSubCreateManually = ConnectSubtitlesMenuItem(target);
                    return;
                case 109:
                    miSubImport = ConnectSubtitlesMenuItem(target);
                    return;
                case 110:
                    miSubDownload = ConnectSubtitlesMenuItem(target);
                    return;
                case 111:
                    miSubShowTiming = ConnectSubtitlesMenuItem(target);
                    return;
                case 112:
                    miSubHideTiming = ConnectSubtitlesMenuItem(target);
                    return;
                case 113:
                    miSubDeleteAll = ConnectSubtitlesMenuItem(target);
                    return;
                case 114:
                    svSubtitles = (ScrollViewer)target;
                    return;
                case 115:
                    icSubtitles = (ItemsControl)target;
                    return;
                case 116:
                case 118:
                    ((Button)target).Click += btnCursorInfoClose_Click;
                    return;
                case 117:
                    ((Hyperlink)target).Click += hlReadAboutCursor_Click;
                    return;
                case 119:
                case 121:
                    ((Button)target).Click += btnZoomPanInfoClose_Click;
                    return;
                case 120:
                    ((Hyperlink)target).Click += hlReadAboutZoomPan_Click;
                    return;
                case 122:
                    gridVideo = (Grid)target;
                    return;
                case 123:
                    svVideo = (ScrollViewer)target;
                    // PreviewMouseWheel tunnels, so svVideo_PreviewMouseWheel runs before the
                    // ScrollViewer's own wheel scrolling. ScrollChanged then reports the resulting
                    // offset changes.
                    svVideo.PreviewMouseWheel += svVideo_PreviewMouseWheel;
                    svVideo.ScrollChanged += svVideo_ScrollChanged;
                    return;
                case 124:
                    gridVideoPlayer = (Grid)target;
                    gridVideoPlayer.DragOver += gridVideoPlayer_DragOver;
                    // DragEnter and DragOver share gridVideoPlayer_DragOver, so the drop effect is
                    // decided as soon as a drag enters the grid and not only on later DragOver
                    // events.
                    gridVideoPlayer.DragEnter += gridVideoPlayer_DragOver;
                    gridVideoPlayer.Drop += gridVideoPlayer_Drop;
                    return;
                case 125:
                    // Controls.VideoPlayer here and Controls.Timeline at the end are types from
                    // this project's Controls namespace, cast like any framework element.
                    videoPlayer = (Controls.VideoPlayer)target;
                    return;
                case 126:
                    ctrLoader = (ContentControl)target;
                    return;
                case 127:
                    gridVisual = (Grid)target;
                    return;
                case 128:
                    {
                        var brdVisual = (Border)target;
                        // The border is kept only as a local, while its MouseMove and
                        // MouseLeftButtonDown handlers stay attached to it.
                        brdVisual.MouseMove += brdVisual_MouseMove;
                        brdVisual.MouseLeftButtonDown += brdVisual_MouseLeftButtonDown;
                    }
                    return;
                case 129:
                    gridVisualContainer = (Grid)target;
                    return;
                case 130:
                    lineVSnap = (Line)target;
                    return;
                case 131:
                    lineHSnap = (Line)target;
                    return;
                case 132:
                    brdSnapRect = (Border)target;
                    return;
                case 133:
                    popupBackground = (NorvoFenNew.FBPopupBox)target;
                    return;
                case 134:
                    popupAspectRatio = (NorvoFenNew.FBPopupBox)target;
                    return;
                case 135:
                    lblAspectRatio = (TextBlock)target;
                    return;
                case 136:
                    // The aspect-ratio items follow the same pattern as the subtitles items, and
                    // all seven report to ARMenu_Item_Click.
                    miAROriginal = ConnectAspectRatioMenuItem(target);
                    return;
                case 137:
                    miARCustom = ConnectAspectRatioMenuItem(target);
                    return;
                case 138:
                    miAR21x9 = ConnectAspectRatioMenuItem(target);
                    return;
                case 139:
                    miAR16x9 = ConnectAspectRatioMenuItem(target);
                    return;
                case 140:
                    miAR4x3 = ConnectAspectRatioMenuItem(target);
                    return;
                case 141:
                    miAR1x1 = ConnectAspectRatioMenuItem(target);
                    return;
                case 142:
                    miAR9x16 = ConnectAspectRatioMenuItem(target);
                    return;
                case 143:
                    pnlToolbarRight = (StackPanel)target;
                    return;
                case 144:
                    btnFullscreen = (Button)target;
                    btnFullscreen.Click += btnFullscreen_Click;
                    return;
                case 145:
                    gridPropertiesRHSPanel = (Grid)target;
                    return;
                case 146:
                    ((Button)target).Click += btnAlignTop_Click;
                    return;
                case 147:
                    ((Button)target).Click += btnAlignVCenter_Click;
                    return;
                case 148:
                    ((Button)target).Click += btnAlignBottom_Click;
                    return;
                case 149:
                    ((Button)target).Click += btnAlignLeft_Click;
                    return;
                case 150:
                    ((Button)target).Click += btnAlignHCenter_Click;
                    return;
                case 151:
                    ((Button)target).Click += btnAlignRight_Click;
                    return;
                case 152:
                    ((Button)target).Click += btnFilpVert_Click;
                    return;
                case 153:
                    ((Button)target).Click += btnFilpHorz_Click;
                    return;
                case 154:
                    ((Button)target).Click += btnSizeFill_Click;
                    return;
                case 155:
                    ((Button)target).Click += btnSizeFit_Click;
                    return;
                case 156:
                case 170:
                case 171:
                    // Ids 156, 170 and 171 are sliders that get neither a field nor a ValueChanged
                    // handler here, only the shared thumb drag handlers.
                    AddSliderDragHandlers((Slider)target);
                    return;
                case 157:
                    ((Button)target).Click += btnSetSmartBlur_Click;
                    return;
                case 158:
                    gridZoomPanSnapshotContainer = (Grid)target;
                    return;
                case 159:
                    gridZoomPanSnapshot = (Grid)target;
                    return;
                case 160:
                    imgZoomPanSnapshot = (Image)target;
                    return;
                case 161:
                    moZoomPanSidePanelControl = (MovieObjects.MOZoomPanSidePanelControl)target;
                    return;
                case 162:
                    {
                        var sliderZoomPanDuration = (Slider)target;
                        // This slider gets both the shared drag handlers and its own ValueChanged
                        // handler. Value changes made while the thumb is dragged still reach
                        // sliderZoomPanDuration_ValueChanged, between the drag-started and
                        // drag-completed calls.
                        AddSliderDragHandlers(sliderZoomPanDuration);
                        sliderZoomPanDuration.ValueChanged += sliderZoomPanDuration_ValueChanged;
                    }
                    return;
                case 163:
                    {
                        var sliderLayoutKeyframeDuration = (Slider)target;
                        AddSliderDragHandlers(sliderLayoutKeyframeDuration);
                        sliderLayoutKeyframeDuration.ValueChanged += sliderLayoutKeyframeDuration_ValueChanged;
                    }
                    return;
                case 164:
                    // The NumericUpDown and CheckBox fields in this run are only stored, and no
                    // handler is attached to them in this switch.
                    udTauIdleSecs = (FBThirdPartyToolkit.MahApps.NumericUpDown)target;
                    return;
                case 165:
                    udTauDragSecs = (FBThirdPartyToolkit.MahApps.NumericUpDown)target;
                    return;
                case 166:
                    udDragTimeoutSecs = (FBThirdPartyToolkit.MahApps.NumericUpDown)target;
                    return;
                case 167:
                    cbEstimateTauIdleFromMousePointerFPS = (CheckBox)target;
                    return;
                case 168:
                    udTauNumerator = (FBThirdPartyToolkit.MahApps.NumericUpDown)target;
                    return;
                case 169:
                    btnSmoothCursor = (Button)target;
                    btnSmoothCursor.Click += btnSmoothCursor_Click;
                    return;
                case 172:
                    // The toggle button is only stored. It gets no Checked or Click handler here.
                    tbAnimationScriptIn = (ToggleButton)target;
                    return;
                case 173:
                case 175:
                    ((ListView)target).SelectionChanged += lvAnimationScript_SelectionChanged;
                    return;
                case 174:
                    edtAnimationInScriptCode = (TextBox)target;
                    return;
                case 176:
                    edtAnimationOutScriptCode = (TextBox)target;
                    return;
                case 177:
                    brdToolBar = (Border)target;
                    return;
                case 178:
                    btnUndo = (Button)target;
                    // The toolbar buttons from here on are both stored and given a Click handler,
                    // so code can also reach them through their fields.
                    btnUndo.Click += btnUndo_Click;
                    return;
                case 179:
                    btnRedo = (Button)target;
                    btnRedo.Click += btnRedo_Click;
                    return;
                case 180:
                    btnSplit = (Button)target;
                    btnSplit.Click += btnSplit_Click;
                    return;
                case 181:
                    btnVoiceover = (Button)target;
                    btnVoiceover.Click += btnVoiceover_Click;
                    return;
                case 182:
                    btnAddSubtitle = (Button)target;
                    btnAddSubtitle.Click += btnAddSubtitle_Click;
                    return;
                case 183:
                    gridPlayContainer = (Grid)target;
                    return;
                case 184:
                    pnlPlay = (StackPanel)target;
                    return;
                case 185:
                    btnPrevFrame = (Button)target;
                    btnPrevFrame.Click += btnPrevFrame_Click;
                    return;
                case 186:
                    btnVideoPlayPause = (Button)target;
                    btnVideoPlayPause.Click += btnVideoPlayPause_Click;
                    return;
                case 187:
                    btnNextFrame = (Button)target;
                    btnNextFrame.Click += btnNextFrame_Click;
                    return;
                case 188:
                    lblTime = (TextBlock)target;
                    return;
                case 189:
                    lblTimeDelim = (TextBlock)target;
                    return;
                case 190:
                    lblTotalTime = (TextBlock)target;
                    return;
                case 191:
                    btnTimelineScaleDecrease = (Button)target;
                    btnTimelineScaleDecrease.Click += btnTimelineScaleDecrease_Click;
                    return;
                case 192:
                    // slTimelineScale gets no event handler in this switch, unlike the decrease,
                    // increase and fit buttons around it.
                    slTimelineScale = (Slider)target;
                    return;
                case 193:
                    btnTimelineScaleIncrease = (Button)target;
                    btnTimelineScaleIncrease.Click += btnTimelineScaleIncrease_Click;
                    return;
                case 194:
                    btnTimelineScaleFit = (Button)target;
                    btnTimelineScaleFit.Click += btnTimelineScaleFit_Click;
                    return;
                case 195:
                    timeline = (Controls.Timeline)target;
                    return;
                default:
                    // Any id without a case wires nothing and instead sets _contentLoaded to true.
                    // An element id added to the markup without a matching case here stays
                    // unconnected.
                    _contentLoaded = true;
                    return;
            }
        }

        /// <summary>
        /// Attach the window's own events
        /// </summary>
        /// <param name="window"> The main window </param>
        private void ConnectWindowEvents(MainWindow window)
        {
            // These subscriptions go on the instance passed for id 1, which is this window, so
            // every handler runs on the same object whose events it receives.
            window.IsVisibleChanged += MetroWindow_IsVisibleChanged;
            window.Closing += MetroWindow_Closing;
            window.Closed += MetroWindow_Closed;
            window.Activated += MetroWindow_Activated;
            window.ContentRendered += MetroWindow_ContentRendered;
            window.StateChanged += MetroWindow_StateChanged;
            window.Loaded += MetroWindow_Loaded;
            window.SizeChanged += MetroWindow_SizeChanged;
            window.PreviewMouseLeftButtonUp += MetroWindow_PreviewMouseLeftButtonUp;
            window.PreviewMouseUp += MetroWindow_PreviewMouseUp;
            window.PreviewKeyDown += MetroWindow_PreviewKeyDown;
            window.KeyDown += MetroWindow_KeyDown;
            window.PreviewDragOver += MetroWindow_PreviewDragOver;
            // PreviewDragEnter shares the PreviewDragOver handler, so the window reacts from the
            // moment a drag enters, as the video player grid does.
            window.PreviewDragEnter += MetroWindow_PreviewDragOver;
            // GiveFeedback is raised on the drag source, so this handler runs only for drags that
            // start inside this window.
            window.GiveFeedback += MetroWindow_GiveFeedback;
        }

        /// <summary>
        /// Listen to the scroll changes of the inner scroll viewer
        /// </summary>
        /// <param name="element"> The scrolled element </param>
        /// <param name="handler"> Scroll changed handler </param>
        private static void AddScrollChangedHandler(UIElement element, ScrollChangedEventHandler handler)
        {
            // AddHandler registers for the routed event as it bubbles through element. Without the
            // handledEventsToo overload, it is not called for ScrollChanged events already marked
            // handled further down.
            element.AddHandler(ScrollViewer.ScrollChangedEvent, handler);
        }

        /// <summary>
        /// Disable the properties update while the slider thumb is dragged
        /// </summary>
        /// <param name="slider"> The slider </param>
        private void AddSliderDragHandlers(Slider slider)
        {
            // DragStarted and DragCompleted are raised by the Thumb inside the slider's template
            // and bubble up to the slider, so no reference to the thumb is needed. Both must be
            // attached together so every disable on drag start is matched by the completion
            // handler.
            slider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(sliderDisablePropsUpdate_DragStarted));
            slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(sliderDisablePropsUpdate_DragCompleted));
        }

        /// <summary>
        /// Attach a subtitles menu item
        /// </summary>
        /// <param name="target"> The menu item </param>
        /// <returns> The attached menu item </returns>
        private MenuItem ConnectSubtitlesMenuItem(object target)
        {
            // A target that is not a MenuItem throws InvalidCastException here, before any handler
            // is attached.
            var item = (MenuItem)target;
            // The single shared handler is attached once per item, so connecting the same item
            // twice would make its click run the handler twice.
            item.Click += SubMenu_Item_Click;
            return item;
        }

        /// <summary>
        /// Attach an aspect ratio menu item
        /// </summary>
        /// <param name="target"> The menu item </param>
        /// <returns> The attached menu item </returns>
        private MenuItem ConnectAspectRatioMenuItem(object target)
        {
            // Same cast-subscribe-return shape as ConnectSubtitlesMenuItem, but routed to
            // ARMenu_Item_Click, and it throws on a non-MenuItem target in the same way.
            var item = (MenuItem)target;
            item.Click += ARMenu_Item_Click;
            return item;
        }

        #endregion Layout connections
    }
}
