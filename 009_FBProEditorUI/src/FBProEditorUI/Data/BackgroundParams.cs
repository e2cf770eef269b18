/*
 * Builds the list of background choices for the editor and tracks which image or color is chosen.
 * Images from the project's background media library come first, followed by the built-in
 * "Backgrounds" graphics category. The constructor fills ImageItems and subscribes to library
 * updates, which replace matching entries in place. Init must run after construction: it looks for
 * a background image movie object in the project and selects the matching entry, otherwise falling
 * back to the editor's background color. ImportImage adds a file to the library and puts its entry
 * at the front of the list.
 */
using PrideVex;
using BBLogLibraryCore;
using FBProEditorUI.MovieObjects;
using FBUtils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;

namespace FBProEditorUI.Data
{
    public class BackgroundParams : BBModelBase
    {
        /// <summary>
        /// Resolved from the running application on each access; here it is used only to reach the
        /// editor settings' media reader provider when importing.
        /// </summary>
        private App app => (App)App.Current;

        ProjectData projectData;

        public MainParams MainParams => projectData.MainParams;

        public MOManager moManager => projectData.moManager;

        public FBMediaLibrary BackgroundImageLibrary => projectData.fbProjectSettings.BackgroundImageLibrary;

        /// <summary>
        /// Local library images come first in library order, then the built-in backgrounds;
        /// ImportImage inserts at index 0, so later imports lead the list.
        /// </summary>
        public ObservableCollection<GraphicsItem> ImageItems { get; private set; } = new ObservableCollection<GraphicsItem>();

        private GraphicsItem _SelectedImage;
        public GraphicsItem SelectedImage
        {
            get { return _SelectedImage; }
            set { SetProperty(ref _SelectedImage, value); }
        }

        public BackgroundParams(ProjectData projectData)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            this.projectData = projectData;

            // Add the local background images first...
            foreach (var mediaItem in BackgroundImageLibrary.MediaList)
                ImageItems.Add(new GraphicsItem() { File = mediaItem.Path, Thumbnail = mediaItem.Thumb.LocalPath });

            // The handler posts each update to the dispatcher instead of editing the bound
            // collection directly from the event.
            BackgroundImageLibrary.ItemUpdated += BackgroundImageLibrary_ItemUpdated;

            //...and then add the builtin backgrounds
            var backgrounds = MainParams.GraphicsLibrary.Categories.FirstOrDefault(x => x.Id == "Backgrounds");
            foreach (var item in backgrounds.Items)
                ImageItems.Add(item);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void BackgroundImageLibrary_ItemUpdated(object sender, FBMediaLibraryItemUpdatedArgs e)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() => UpdateMediaLibraryItem(e.Item)));
        }

        private FBThirdPartyToolkit.BBColor _SelectedColor;
        public FBThirdPartyToolkit.BBColor SelectedColor
        {
            get { return _SelectedColor; }
            set
            {
                // The handler is attached only when the value actually changes to a non-null
                // color, so AlphaColor edits on that color reach SelectedColor listeners.
                if (SetProperty(ref _SelectedColor, value))
                {
                    if (_SelectedColor != null)
                        _SelectedColor.PropertyChanged += Color_PropertyChanged;
                }
            }
        }

        private void Color_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only AlphaColor changes are forwarded, re-raised as a SelectedColor change so that
            // ProjectData applies the background again.
            if (e.PropertyName == "AlphaColor")
                OnPropertyChanged("SelectedColor");
        }

        public void Init()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            GraphicsItem imageItem = null;

            //Is there a background image movie object?
            var imgObj = moManager.GlobalObjects.FirstOrDefault(x => x is MovieObjectImage && x.MOBase.SubType == MovieObjectUISubType.Background);
            if (imgObj != null)
            {
                // The exact local path comparison is tried first, then file names alone, so an
                // entry for D:\b\sky.jpg still matches a movie object whose source is
                // C:\a\sky.jpg.
                imageItem = ImageItems.FirstOrDefault(x => x.IsLocalFile && BBUtils.PathsEqual(x.FilePath, imgObj.MOBase.SourceFileName));
                if (imageItem == null)
                    imageItem = ImageItems.FirstOrDefault(x => Path.GetFileName(x.FilePath) == Path.GetFileName(imgObj.MOBase.SourceFileName));
            }

            SelectedImage = imageItem;

            // With no matching image, the editor's current background color is reused; when an
            // image is selected, the color comes from a fixed string instead.
            if (SelectedImage == null)
                SelectedColor = new FBThirdPartyToolkit.BBColor(moManager.EditorCore.BackgroundColor);
            else
                SelectedColor = new FBThirdPartyToolkit.BBColor(FBThirdPartyToolkit.BBColor.ColorFromString("#FF010101"));
            SelectedColor.SignalProperties();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Every local entry whose path equals the updated item's path is replaced by a fresh
        /// GraphicsItem at the same index, so its position is kept and the new thumbnail path is
        /// picked up; built-in entries are never touched.
        /// </summary>
        internal void UpdateMediaLibraryItem(FBMediaLibraryItem item)
        {
            for (int i = 0; i < ImageItems.Count; i++)
            {
                if (ImageItems[i].IsLocalFile && BBUtils.PathsEqual(ImageItems[i].FilePath, item.Path))
                {
                    ImageItems.RemoveAt(i);
                    ImageItems.Insert(i, new GraphicsItem() { File = item.Path, Thumbnail = item.Thumb.LocalPath });
                }
            }
        }

        public GraphicsItem ImportImage(string path)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            GraphicsItem item = null;
            // AddMedia reports through added whether the file is new. If it was already in the
            // library, its old local entry is removed before the fresh one goes to the front, so
            // each path appears once. A null result leaves the list unchanged and returns null.
            if (BackgroundImageLibrary.AddMedia(path, app.editorSettings.MediaReaderProvider, FBMediaFileType.Unknown, out bool added) is FBMediaLibraryItem media)
            {
                if (!added)
                    ImageItems.Remove(ImageItems.FirstOrDefault(x => x.IsLocalFile && BBUtils.PathsEqual(x.FilePath, media.Path)));

                item = new GraphicsItem() { File = media.Path, Thumbnail = media.Thumb.LocalPath };
                ImageItems.Insert(0, item);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {item != null}");
            return item;
        }
    }
}
