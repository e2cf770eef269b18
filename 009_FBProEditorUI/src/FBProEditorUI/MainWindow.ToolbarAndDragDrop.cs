/*
 * Handles the editor window's toolbar, panel and keyboard input, and the drag and drop of library
 * items onto the player or timeline. Library tiles take mouse capture on press. A move of more
 * than 3 units starts a drag through StartDragDrop, and a release that still holds capture counts
 * as a click. Dropped or clicked items all go through InsertDropItem, which picks an import or
 * create call by the item's runtime type and records a usage stat. Key presses pass in a fixed
 * order through focused edit controls, movie objects, the timeline and the window. The video name
 * editor and the Pexels search timers keep small pieces of state between their handlers.
 */
namespace FBProEditorUI
{
  using System;
  using Microsoft.Win32;
  using System.Linq;
  using System.Reflection;
  using FBThirdPartyToolkit.MahApps;
  using WinForms = System.Windows.Forms;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Controls.Primitives;
  using System.Windows.Input;
  using System.Windows.Media;
  using System.Windows.Threading;
  using PrideVex;
  using PrideVex.Social;
  using BBCustomControlsNew;
  using BBLogLibraryCore;
  using FBEditorCore;
  using FBUtils;
  using MovieObjects;
  using FBProEditorUI.Controls;
  using FBProEditorUI.Data;
  using Properties;

  //-----------------------------------------------------------------------------
  public partial class MainWindow : MetroWindow
  {
    #region Video Items UI
    //-----------------------------------------------------------------------------
    private void OpenMediaItemLocation(MediaLibraryItem item)
    {
      // Opens the folder that holds the item's file.
      BBUtils.OpenFileFolder(item.Path);
    }
    #endregion

    #region Images Items UI
    //-----------------------------------------------------------------------------
    private void ctrlItemAdd_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      // Clicking the add control inserts its bound item with no drop point; InsertDropItem ignores
      // types it does not recognise.
      var item = (sender as FrameworkElement).DataContext;
      InsertDropItem(item);
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }
    #endregion

    //-----------------------------------------------------------------------------
    private void miItemAdd_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      // The menu command does the same as the add control, using the DataContext of the menu item.
      var item = (sender as FrameworkElement).DataContext;
      InsertDropItem(item);
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    //-----------------------------------------------------------------------------
    private void ctrlMusicTrackAdd_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      // A DataContext that is not a MusicTrack becomes null here, and AddMusicItem then does
      // nothing.
      var item = (sender as FrameworkElement).DataContext as MusicTrack;
      AddMusicItem(item);
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    //-----------------------------------------------------------------------------
    private void AddMusicItem(MusicTrack item)
    {
      if (item != null)
      {
        // Music goes in at the timeline position, and the usage stat is recorded only when the URL
        // import reports success.
        if (ImportMediaFromUrl(timeline.Position, null, item.FileUrl, true))
        {
          app.fbStats.AddUsageStat(item.UsageStatAction);
        }
      }
    }

    #region Mouse Left Button Down / Up / Move
    //-----------------------------------------------------------------------------
    private void border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      var dragSource = sender as UIElement;
      if (dragSource != null)
      {
        // The press point, in window coordinates, is kept in dragPnt so border_MouseMove can
        // measure how far the pointer has travelled.
        dragPnt = e.GetPosition(this);
        // Capture keeps MouseMove and MouseLeftButtonUp coming to this element even after the
        // pointer leaves it, which is how a drag is told apart from a click.
        dragSource.CaptureMouse();
      }
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    //-----------------------------------------------------------------------------
    private void border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      var dragSource = sender as UIElement;
      var item = (sender as FrameworkElement).DataContext;
      // Capture is still held only if border_MouseMove never started a drag, because starting a
      // drag releases it, so this branch treats the release as a click.
      if (dragSource.IsMouseCaptured)
      {
        if (item is MusicTrack)
        {
          var state = (item as MusicTrack).AudioPlayerState;
          // A track that is playing or downloading is stopped, and one that is stopped or in error
          // starts playing, so clicking the tile toggles the preview.
          if (state == AudioPlayerCore.State.Play || state == AudioPlayerCore.State.Download)
          {
            MainParams.MusicLibrary.StopPlay();
          }
          else if (state == AudioPlayerCore.State.Stop || state == AudioPlayerCore.State.Error)
          {
            MainParams.MusicLibrary.StartPlay(item as MusicTrack);
          }
        }
        else if (item is CustomItem)
        {
          string title = null;
          string text = null;
          // Effect items cannot be inserted by clicking, so each listed type chooses a warning
          // that tells the user which kind of track to drag it onto.
          switch ((item as CustomItem).Type)
          {
            case CustomItemType.AIVoiceover:
              title = Properties.Resources.AI_Voice_Changer_2;
              text = Properties.Resources.Drag_the_effect_to_a_track_containing_speech;
              break;
            case CustomItemType.AIFillerWordsRemoval:
              title = Properties.Resources.AI_Filler_Words_Removal;
              text = Properties.Resources.Drag_the_effect_to_a_track_containing_speech;
              break;
            case CustomItemType.AIDirector:
              title = "AI Director";
              text = Properties.Resources.Drag_the_effect_to_a_track_containing_video;
              break;
            case CustomItemType.CursorHighlight:
            case CustomItemType.ZoomAndFollow:
            case CustomItemType.CursorAutoSmooth:
              title = Properties.Resources.Cursor_effect;
              text = Properties.Resources.Drag_the_effect_to_a_track_containing_a_Flashback_screen_recording;
              break;
            case CustomItemType.ZoomPan:
              title = Properties.Resources.Zoom_and_Pan;
              text = Properties.Resources.Drag_the_effect_to_a_track_containing_video;
              break;
            case CustomItemType.LayoutKeyframe:
              title = "Layout Keyframe";
              text = Properties.Resources.Drag_the_effect_to_a_track_containing_video;
              break;
          }
          BBDialog.Show(text, title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning);
        }
        // Releasing here ends the press and hover tracking that began in
        // border_MouseLeftButtonDown.
        dragSource.ReleaseMouseCapture();
      }
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    //-----------------------------------------------------------------------------
    private void border_MouseMove(object sender, MouseEventArgs e)
    {
      var dragSource = sender as UIElement;
      // Without capture from a left-button press, hover movement never starts a drag.
      if (dragSource.IsMouseCaptured)
      {
        var dataContext = (sender as FrameworkElement).DataContext;
        // Only these item types can be dragged, and a MediaLibraryItem must also report
        // IsAvailable.
        if ((dataContext is MediaLibraryItem && (dataContext as MediaLibraryItem).IsAvailable) ||
          (dataContext is MOText) ||
          (dataContext is PexelsItem) ||
          (dataContext is MusicTrack) ||
          (dataContext is TransitionItem) ||
          (dataContext is GraphicsItem) ||
          (dataContext is EmojiItem) ||
          (dataContext is GiphyItem) ||
          (dataContext is CustomItem) ||
          (dataContext is TitleTemplate))
        {
          var pnt = e.GetPosition(this);
          // Movement is measured from the press point; from (100,100) to (102,103) the length is
          // about 3.6, which is over the 3-unit threshold, so the drag starts.
          var offset = System.Windows.Point.Subtract(dragPnt, pnt);
          if (offset.Length > 3)
          {
            // Capture is released before the drag loop begins, and this also makes
            // border_MouseLeftButtonUp skip its click handling afterwards.
            dragSource.ReleaseMouseCapture();
            // The drag source passed on is the ListView that contains the tile, not the tile
            // itself.
            StartDragDrop(BBUtils.FindParent<ListView>(dragSource), dataContext);
          }
        }
      }
    }
    #endregion

    //-----------------------------------------------------------------------------
    private void StartDragDrop(DependencyObject control, object data)
    {
      // The GIF and sticker image lists are disabled while the drag runs and enabled again once it
      // finishes.
      MainParams.EnableGIFsImages(lvGraphicsGIFs, false);
      MainParams.EnableStickersImages(lvGraphicsStickers, false);

      // The overlay shows the dragged item. MetroWindow_PreviewDragOver moves it only while it is
      // visible.
      canvasDragDrop.DataContext = data;
      canvasDragDrop.Visibility = Visibility.Visible;

      // The timeline is told about the drag before the blocking call so it can react to the item
      // while the pointer is over it.
      timeline.StartManualDragDrop(data);

      // DoDragDrop blocks until the drop completes or is cancelled, so every line below runs after
      // the drop has been handled.
      DragDrop.DoDragDrop(control, new DataObject(data), DragDropEffects.Copy);

      canvasDragDrop.Visibility = Visibility.Collapsed;

      timeline.StopManualDragDrop();

      MainParams.EnableGIFsImages(lvGraphicsGIFs, true);
      MainParams.EnableStickersImages(lvGraphicsStickers, true);
    }

    #region Drag - Drop
    //-----------------------------------------------------------------------------
    private void MetroWindow_PreviewDragOver(object sender, DragEventArgs e)
    {
      // This tunnelling handler runs before any element's DragOver and resets the effect to None,
      // so only a target that recognises the data sets Copy.
      e.Effects = DragDropEffects.None;
      if (canvasDragDrop.Visibility == Visibility.Visible)
      {
        var pos = e.GetPosition(canvasDragDrop);
        // The overlay is centred on the pointer and shifted sideways by the timeline's snap shift;
        // with pos.X 400, width 120 and no shift, its left edge is at 340.
        Canvas.SetLeft(ctrlDragDrop, pos.X + timeline.DropPointSnapShift - (ctrlDragDrop.ActualWidth / 2));
        Canvas.SetTop(ctrlDragDrop, pos.Y - (ctrlDragDrop.ActualHeight / 2));
      }
    }

    //-----------------------------------------------------------------------------
    private void MetroWindow_GiveFeedback(object sender, GiveFeedbackEventArgs e)
    {
      // Forcing the arrow and turning off the default cursors hides the drag-effect cursor, so the
      // moving overlay is the only visual cue.
      Mouse.SetCursor(Cursors.Arrow);
      e.UseDefaultCursors = false;
      e.Handled = true;
    }
    #endregion

    #region Project UI
    //-----------------------------------------------------------------------------
    private void btnCloseProject_Click(object sender, RoutedEventArgs e)
    {
      CloseVideo();
    }
    #endregion

    #region History UI
    //-----------------------------------------------------------------------------
    private void btnUndo_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      // Pending edits to movie objects are saved first, and failing that pending subtitle property
      // changes, so they become part of the history before the step back. With neither, open edits
      // are cancelled.
      if (moManager.HasAnyEditObjectChanged())
      {
        SaveAllMovieObjects();
      }
      else if (HasSubtitlesPropsChanged())
      {
        SaveSubtitlesProps();
      }
      else
      {
        CancelAllMovieObjects();
      }
      // The step runs asynchronously and is not awaited, so the handler returns and logs Exit
      // before the undo completes.
      UndoRedoStep(true).ConfigureAwait(false);
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    //-----------------------------------------------------------------------------
    private void btnRedo_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      // Redo always cancels open edits rather than saving them, and then runs the forward step
      // without awaiting it.
      CancelAllMovieObjects();
      UndoRedoStep(false).ConfigureAwait(false);
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }
    #endregion

    #region Timeline Scale UI
    //-----------------------------------------------------------------------------
    private void NormalizeTimelineScale()
    {
      // Values within 0.01 of either end snap to that end; with Maximum 1, a value of 0.995
      // becomes 1, and 0.004 becomes 0.
      if (slTimelineScale.Value < 0.01)
      {
        slTimelineScale.Value = 0;
      }
      else if (slTimelineScale.Value > slTimelineScale.Maximum - 0.01)
      {
        slTimelineScale.Value = slTimelineScale.Maximum;
      }
    }

    //-----------------------------------------------------------------------------
    private void btnTimelineScaleDecrease_Click(object sender, RoutedEventArgs e)
    {
      // Each button press moves the scale by 0.04 and then snaps near-end values.
      slTimelineScale.Value -= 0.04;
      NormalizeTimelineScale();
    }

    //-----------------------------------------------------------------------------
    private void btnTimelineScaleIncrease_Click(object sender, RoutedEventArgs e)
    {
      slTimelineScale.Value += 0.04;
      NormalizeTimelineScale();
    }

    //-----------------------------------------------------------------------------
    private void btnTimelineScaleFit_Click(object sender, RoutedEventArgs e)
    {
      // The fit scale comes from the timeline, and the scroll is reset to 0 so the whole video
      // shows from its start.
      slTimelineScale.Value = timeline.GetVideoFitScale();
      NormalizeTimelineScale();
      timeline.ScrollPosition = 0;
    }

    //-----------------------------------------------------------------------------
    public void ChangeTimelineScale(double value)
    {
      // Unlike the buttons, this step is not passed through NormalizeTimelineScale.
      slTimelineScale.Value += value;
    }
    #endregion

    #region Timeline Editing Tools
    //-----------------------------------------------------------------------------
    private void btnSplit_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      // The selected timeline objects are split at the video player's current position.
      var items = timeline.GetSelectedObjects(true);
      SplitMovieObjects(items, videoPlayer.Position);
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }
    #endregion

    #region Import Media Items UI
    //-----------------------------------------------------------------------------
    private void btnImportMedia_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      OpenFileDialog openDialog = new OpenFileDialog();
      openDialog.Title = Properties.Resources.Import_media;
      openDialog.Filter = Properties.Resources.Import_Media_Filter;
      // Several files can be picked. Each is imported into the library on its own, and one stat
      // entry records how many there were.
      openDialog.Multiselect = true;
      if (openDialog.ShowDialog() == true)
      {
        foreach (var filename in openDialog.FileNames)
        {
          ImportMediaToLibrary(filename);
        }
        app.fbStats.AddUsageStat(UsageStatAction.EditorFilesImported, "", openDialog.FileNames.Length);
      }
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }
    #endregion

    #region Edit Menu / Edit Tools
    //-----------------------------------------------------------------------------
    private void btnClone_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      // The current timeline selection is cloned as a group.
      var mos = timeline.GetSelectedObjects(true);
      CloneMovieObject(mos);
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }
    #endregion

    #region Record/Edit/Publish Menu UI
    //-----------------------------------------------------------------------------
    private async void btnStartRecorder_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      // The window is minimised only when the recorder reports that it started, and the click stat
      // is recorded only in that case.
      if (await FBCommon.StartRecorder(app.ipcManager, FBCommon.noSplashOnStartupFlag))
      {
        app.fbStats.AddUsageStat(UsageStatAction.EditorRecordClicked);
        WindowState = WindowState.Minimized;
      }
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }
    #endregion

    #region Video Playback UI
    //-----------------------------------------------------------------------------
    private void btnPrevFrame_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      timeline.PrevFrame();
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    //-----------------------------------------------------------------------------
    private void btnVideoPlayPause_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      SwitchPlayback();
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    //-----------------------------------------------------------------------------
    private void btnNextFrame_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      timeline.NextFrame();
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }
    #endregion

    #region Hotkeys
    //-----------------------------------------------------------------------------
    private void MetroWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      // Handled is reset first because the checks below use it to pass the key along a chain of
      // handlers.
      e.Handled = false;
      // Typing in any text box is left to the text box, so editor hotkeys never take letters or
      // arrows from it.
      if (Keyboard.FocusedElement is TextBoxBase)
      {
        return;
      }
      if (moManager != null)
      {
        foreach (var ctrl in moManager.EditElements.Where(x => x.Control?.IsFocused == true).Select(x => x.Control))
        {
          // Every focused edit control gets the key, and with |= one control that handles it is
          // enough to mark the event handled.
          e.Handled |= ctrl.ProcessKeyDown(e);
        }
      }
      if (!e.Handled)
      {
        e.Handled = HandleMovieObjectsKeyDownEvent(e);
      }
      // The timeline only sees keys no earlier stage has taken, and sees none while fullscreen
      // mode is on.
      if (!e.Handled && !FullscreenMode)
      {
        e.Handled = timeline.ProcessKeyDown(e);
      }
    }

    //-----------------------------------------------------------------------------
    private void MetroWindow_KeyDown(object sender, KeyEventArgs e)
    {
      if (Keyboard.FocusedElement is TextBoxBase)
      {
        return;
      }
      // A key already handled in the preview chain does not reach this handler, so
      // HandleKeyDownEvent only gets keys the edit controls, movie objects and timeline left
      // alone.
      e.Handled = HandleKeyDownEvent(e);
    }
    #endregion

    #region Info Bar UI
    //-----------------------------------------------------------------------------
    private void btnUpgrade_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      // Opens the upgrade page, passing a fixed source tag.
      FBCommon.GoToUpgradeLink("fbex7editor");
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }
    #endregion

    //-----------------------------------------------------------------------------
    private void textBoxVideoName_GotFocus(object sender, RoutedEventArgs e)
    {
      // The text at the moment focus arrives is kept so Escape can restore it and
      // StopEditVideoName can tell whether the name changed.
      videoNameValue = textBoxVideoName.Text;
    }

    //-----------------------------------------------------------------------------
    private void textBoxVideoName_LostFocus(object sender, RoutedEventArgs e)
    {
      StopEditVideoName();
    }

    //-----------------------------------------------------------------------------
    private void textBoxVideoName_KeyDown(object sender, KeyEventArgs e)
    {
      switch (e.Key)
      {
        // Return commits the typed name. Escape first puts back the saved text, so
        // StopEditVideoName sees no change and commits nothing.
        case Key.Return:
          StopEditVideoName();
          break;
        case Key.Escape:
          textBoxVideoName.Text = videoNameValue;
          StopEditVideoName();
          break;
      }
    }

    //-----------------------------------------------------------------------------
    private void StartEditVideoName()
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      // The box starts with the current project title, and the read-only label is hidden while it
      // shows.
      textBoxVideoName.Text = MainParams.ProjectTitle;
      textBlockVideoName.Visibility = Visibility.Hidden;
      textBoxVideoName.Visibility = Visibility.Visible;
      // Focus and caret placement are queued on the dispatcher so they run after the box has
      // become visible. A hidden element cannot take focus.
      Dispatcher.BeginInvoke(new Action(() =>
      {
        textBoxVideoName.Focus();
        textBoxVideoName.CaretIndex = textBoxVideoName.Text.Length;
      }));
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    //-----------------------------------------------------------------------------
    private void StopEditVideoName()
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      // The title is written only when the text differs from the saved value. A second call, such
      // as LostFocus after Return, finds them equal and only resets visibility.
      if (videoNameValue != textBoxVideoName.Text)
      {
        videoNameValue = textBoxVideoName.Text;
        MainParams.ProjectTitle = videoNameValue;
      }
      textBlockVideoName.Visibility = Visibility.Visible;
      textBoxVideoName.Visibility = Visibility.Collapsed;
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    //-----------------------------------------------------------------------------
    private void btnRename_Click(object sender, RoutedEventArgs e)
    {
      StartEditVideoName();
    }

    //-----------------------------------------------------------------------------
    private void gridToolPanel_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      UpdateToolPanelSize();
    }

    //-----------------------------------------------------------------------------
    private void UpdateToolPanelSize()
    {
      // The panel size passed on is the width less 20 (32 taken, 12 given back) and the height
      // less 16; a 300 by 200 panel reports 280 by 184.
      MainParams.ToolPanelSizeChanged(gridToolPanel.ActualWidth - 32 + 12, gridToolPanel.ActualHeight - 16);
    }

    #region Drop Zone
    //-----------------------------------------------------------------------------
    private object GetDropItemFromEvent(DragEventArgs e)
    {
      // Formats are tried in a fixed order and the first one present wins. Any other dragged type,
      // such as a music track, transition or custom item, gives null here.
      object dropItem = null;
      dropItem = dropItem ?? e.Data.GetData(typeof(MediaLibraryItem));
      dropItem = dropItem ?? e.Data.GetData(typeof(FBTextStyle));
      dropItem = dropItem ?? e.Data.GetData(typeof(PexelsItem));
      dropItem = dropItem ?? e.Data.GetData(typeof(GraphicsItem));
      dropItem = dropItem ?? e.Data.GetData(typeof(EmojiItem));
      dropItem = dropItem ?? e.Data.GetData(typeof(GiphyItem));
      dropItem = dropItem ?? e.Data.GetData(typeof(TitleTemplate));
      return dropItem;
    }

    //-----------------------------------------------------------------------------
    private void gridVideoPlayer_DragOver(object sender, DragEventArgs e)
    {
      var dropItem = GetDropItemFromEvent(e);
      if (dropItem != null)
      {
        // The player area accepts only the recognised item types; for anything else the effect
        // stays at None from the window's preview handler.
        e.Effects = DragDropEffects.Copy;
      }
      // The event is marked handled either way, so elements higher in the tree do not change the
      // effect set here.
      e.Handled = true;
    }

    //-----------------------------------------------------------------------------
    private void gridVideoPlayer_Drop(object sender, DragEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      var dropItem = GetDropItemFromEvent(e);
      var dropPnt = e.GetPosition(gridVideoPlayer);
      // The Y point is raised by 0.4 of the overlay height (up 0.1 of the height, down half), so
      // with a 100-unit overlay it moves up 40.
      dropPnt.Y += ctrlDragDrop.ActualHeight * 0.1 - (ctrlDragDrop.ActualHeight / 2);
      // The panel point is converted into video coordinates by removing the video's origin and
      // dividing by its scale. With X 500, origin 100 and scale 0.5, X becomes 800.
      dropPnt.X = (dropPnt.X - videoPlayer.VideoOriginX) / videoPlayer.VideoScaleX;
      dropPnt.Y = (dropPnt.Y - videoPlayer.VideoOriginY) / videoPlayer.VideoScaleY;
      InsertDropItem(dropItem, dropPnt);
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    //-----------------------------------------------------------------------------
    private void InsertDropItem(object dropItem, Point? dropPnt = null)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      var mediaItem = dropItem as MediaLibraryItem;
      var textItem = dropItem as FBTextStyle;
      var pexelsItem = dropItem as PexelsItem;
      var graphicsItem = dropItem as GraphicsItem;
      var emojiItem = dropItem as EmojiItem;
      var giphyItem = dropItem as GiphyItem;
      var titleItem = dropItem as TitleTemplate;
      // Types are tested in this order, and only the first match is inserted. Every branch places
      // the item at the current timeline position, and dropPnt stays null when the call comes from
      // an add button.
      if (mediaItem != null)
      {
        ImportMedia(timeline.Position, null, mediaItem.Path, dropPnt);
      }
      else if (textItem != null)
      {
        CreateTextBox(timeline.Position, null, textItem, dropPnt);
        app.fbStats.AddUsageStat(UsageStatAction.EditorTextBoxesAdded);
      }
      else if (pexelsItem != null)
      {
        if (ImportMediaFromUrl(timeline.Position, null, pexelsItem.DownloadUrl, true, dropPnt))
        {
          app.fbStats.AddUsageStat(pexelsItem.UsageStatAction);
        }
      }
      else if (graphicsItem != null)
      {
        // A graphics item is a blur, a WPF shape, a local file or a remote file, tested in that
        // order. Its stat is recorded whatever the import returns.
        if (graphicsItem.IsBlur)
        {
          CreateBlur(graphicsItem.BlurKind, timeline.Position, null, dropPnt);
        }
        else if (graphicsItem.IsWpfShape)
        {
          CreateWpfShape(timeline.Position, null, graphicsItem.WpfShapeType, graphicsItem.Color, dropPnt);
        }
        else if (graphicsItem.IsLocalFile)
        {
          ImportMedia(timeline.Position, null, graphicsItem.FilePath, dropPnt, false, null, graphicsItem.Id, graphicsItem.FixedStrokeWidth, graphicsItem.Color);
        }
        else
        {
          ImportMediaFromUrl(timeline.Position, null, graphicsItem.FilePath, false, dropPnt, null, graphicsItem.Id, graphicsItem.FixedStrokeWidth, graphicsItem.Color);
        }
        app.fbStats.AddUsageStat(graphicsItem.UsageStatAction);
      }
      else if (giphyItem != null)
      {
        MovieObjectUISubType? subtype = null;
        // A Giphy kind other than Sticker or GIF leaves the subtype null.
        switch (giphyItem.Kind)
        {
          case ImageSearchKind.Sticker:
            subtype = MovieObjectUISubType.Sticker;
            break;
          case ImageSearchKind.GIF:
            subtype = MovieObjectUISubType.Gif;
            break;
        }
        if (ImportMediaFromUrl(timeline.Position, null, giphyItem.Data.url, true, dropPnt, subtype))
        {
          app.fbStats.AddUsageStat(giphyItem.UsageStatAction);
        }
      }
      else if (emojiItem != null)
      {
        CreateEmoji(timeline.Position, null, emojiItem.Emoji, dropPnt);
        app.fbStats.AddUsageStat(UsageStatAction.EditorEmojisAdded);
      }
      else if (titleItem != null)
      {
        // Title templates are created without the drop point, so where they were dropped does not
        // affect them.
        CreateTitleFromTemplate(timeline.Position, null, titleItem);
        app.fbStats.AddUsageStat(UsageStatAction.EditorTitleAdded);
      }
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }
    #endregion

    //-----------------------------------------------------------------------------
    private void TimerPexelsVideo_Tick(object sender, EventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      // Stopping the timer makes each pause in typing run exactly one search.
      timerPexelsVideo.Stop();
      MainParams.PexelsVideoSearch(edtPexelsVideoSearch.Text);
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    //-----------------------------------------------------------------------------
    private void TimerPexelsPhoto_Tick(object sender, EventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      timerPexelsPhoto.Stop();
      MainParams.PexelsPhotoSearch(edtPexelsPhotoSearch.Text);
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    //-----------------------------------------------------------------------------
    private void edtPexelsVideoSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
      // Restarting the timer on every change delays the search until typing has paused for one
      // full timer interval.
      timerPexelsVideo.Stop();
      timerPexelsVideo.Start();
    }

    //-----------------------------------------------------------------------------
    private void edtPexelsPhotoSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
      timerPexelsPhoto.Stop();
      timerPexelsPhoto.Start();
    }

    //-----------------------------------------------------------------------------
    private void lvPexelsVideo_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      var viewer = e.OriginalSource as ScrollViewer;
      // The next page loads only when the list is scrolled to the bottom. A zero offset is
      // ignored, so a list too short to scroll, where both values are 0, does not keep asking for
      // pages.
      if (e.VerticalOffset != 0 && e.VerticalOffset == viewer?.ScrollableHeight)
      {
        MainParams.PexelsVideoNext();
      }
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    //-----------------------------------------------------------------------------
    private void lvPexelsPhoto_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      var viewer = e.OriginalSource as ScrollViewer;
      // The photo list uses the same rule for loading the next page as the video list.
      if (e.VerticalOffset != 0 && e.VerticalOffset == viewer?.ScrollableHeight)
      {
        MainParams.PexelsPhotoNext();
      }
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }
  }
}
