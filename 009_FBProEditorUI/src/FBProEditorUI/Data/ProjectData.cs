/*
 * Holds the project's media library as a bound, filterable list and owns the BackgroundParams for
 * the same project. The constructor enables the library's file watcher and subscribes to library
 * item updates and MainParams changes. It then builds the default collection view and fills the
 * list, and only then creates BackgroundParams, which reads settings through this object. Init
 * initialises the background selection and routes its SelectedColor and SelectedImage changes to
 * MainWindow.SetBackground on the dispatcher. The import and recording methods add files to the
 * underlying library and keep MediaLibraryItems in step, newest first.
 */
using PrideVex;
using BBLogLibraryCore;
using FBMediaInfoCore;
using FBProEditorUI.MovieObjects;
using FBUtils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Data;

namespace FBProEditorUI.Data
{
    public class ProjectData : BBModelBase
    {
        private App app = (App)App.Current;

        public MainWindow mainWindow { get; private set; }

        /// <summary>
        /// These accessors go through mainWindow on every call, so they work only after the
        /// constructor has stored it.
        /// </summary>
        public MOManager moManager => mainWindow.moManager;

        public MainParams MainParams => mainWindow.MainParams;

        public FBProjectSettings fbProjectSettings => moManager.EditorCore.fbProjectSettings;

        public BackgroundParams BackgroundParams { get; private set; }

        public ObservableCollection<MediaLibraryItem> MediaLibraryItems { get; private set; } = new ObservableCollection<MediaLibraryItem>();
        /// <summary>
        /// Default view of MediaLibraryItems; its Filter is replaced whenever
        /// MainParams.MediaLibraryFilter changes.
        /// </summary>
        public ICollectionView MediaLibraryItemsView { get; private set; }

        public ProjectData(MainWindow mainWindow)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.mainWindow = mainWindow;

            MainParams.PropertyChanged += MainParams_PropertyChanged;

            fbProjectSettings.MediaLibrary.IsFileWatcherEnabled = true;
            fbProjectSettings.MediaLibrary.ItemUpdated += MediaLibrary_ItemUpdated;

            // The view is obtained before UpdateMediaLibrary fills the collection, so it tracks
            // the collection from the start.
            MediaLibraryItemsView = CollectionViewSource.GetDefaultView(MediaLibraryItems);

            UpdateMediaLibrary();

            // Created last because its constructor reads fbProjectSettings and MainParams through
            // this instance.
            BackgroundParams = new BackgroundParams(this);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void Init()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Detaching first means changes raised while Init assigns SelectedImage and
            // SelectedColor are not applied to the window, and repeated Init calls do not attach
            // the handler twice.
            BackgroundParams.PropertyChanged -= BackgroundParams_PropertyChanged;
            BackgroundParams.Init();
            BackgroundParams.PropertyChanged += BackgroundParams_PropertyChanged;

            // Raised so that bindings read the freshly initialised background state again.
            OnPropertyChanged("BackgroundParams");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void BackgroundParams_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedColor" || e.PropertyName == "SelectedImage")
            {
                // The work is posted to the dispatcher, and the property name is checked again
                // inside because both names share this path; each applied change is also recorded
                // as a usage stat.
                app.Dispatcher.BeginInvoke(new Action(() =>
                 {
                     if (e.PropertyName == "SelectedColor")
                         mainWindow.SetBackground(BackgroundParams.SelectedColor);
                     else
                         mainWindow.SetBackground(BackgroundParams.SelectedImage);
                     app.fbStats.AddUsageStat(UsageStatAction.EditorBackgroundChanged);
                 }));
            }
        }

        private void MainParams_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "MediaLibraryFilter")
                UpdateMediaLibraryItemsView();
        }

        private void MediaLibrary_ItemUpdated(object sender, FBMediaLibraryItemUpdatedArgs e)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() => UpdateMediaLibraryItem(e.Item)));
        }

        /// <summary>
        /// Entries are matched by reference to the library item, not by path, and replaced at the
        /// same index so the list keeps its order.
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

        public void RemoveMediaItem(MediaLibraryItem item)
        {
            // Removes the entry from the bound list and the underlying library, so the item
            // disappears from both.
            MediaLibraryItems.Remove(item);
            fbProjectSettings.MediaLibrary.RemoveMedia(item.MediaItem);
        }

        private void UpdateMediaLibraryItemsView()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Unknown means no filter; any other value keeps only MediaLibraryItems of that Type.
            // The lambda reads MainParams.MediaLibraryFilter each time it runs.
            if (MainParams.MediaLibraryFilter != FBMediaFileType.Unknown)
                MediaLibraryItemsView.Filter = (x) => (x is MediaLibraryItem && (x as MediaLibraryItem).Type == MainParams.MediaLibraryFilter);
            else
                MediaLibraryItemsView.Filter = null;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Compares counts first, then paths pairwise in order, which is safe because the counts
        /// are equal by then; a library [a, b] against a list [b, a] therefore counts as changed.
        /// </summary>
        private bool HasMediaLibraryChanged()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var changed = fbProjectSettings.MediaLibrary.MediaList.Count != MediaLibraryItems.Count;
            if (!changed)
            {
                int index = 0;
                foreach (var item in fbProjectSettings.MediaLibrary.MediaList)
                {
                    if (!BBUtils.PathsEqual(MediaLibraryItems[index++].Path, item.Path))
                    {
                        changed = true;
                        break;
                    }
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {changed}");
            return changed;
        }

        /// <summary>
        /// Rebuilds the whole list only when HasMediaLibraryChanged reports a difference and
        /// returns that flag; an unchanged library keeps the existing item objects.
        /// </summary>
        public bool UpdateMediaLibrary()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var changed = HasMediaLibraryChanged();
            if (changed)
            {
                MediaLibraryItems.Clear();
                foreach (var item in fbProjectSettings.MediaLibrary.MediaList)
                {
                    MediaLibraryItems.Add(new MediaLibraryItem(item));
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {changed}");
            return changed;
        }

        public MediaLibraryItem ImportMedia(string path, TFBMediaInformationCore mediaInfo = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            MediaLibraryItem item = null;

            FBMediaLibraryItem media;
            bool added;

            // Supplied media information is passed straight to AddMedia; without it, the library
            // reads the file through the editor's media reader provider.
            if (mediaInfo != null)
                media = fbProjectSettings.MediaLibrary.AddMedia(path, mediaInfo, FBMediaFileType.Unknown, out added);
            else
                media = fbProjectSettings.MediaLibrary.AddMedia(path, app.editorSettings.MediaReaderProvider, FBMediaFileType.Unknown, out added);

            if (media != null)
            {
                // For media already in the library, the old entry, found by reference, is removed
                // so that the re-added item appears once, at the front.
                if (!added)
                    MediaLibraryItems.Remove(MediaLibraryItems.FirstOrDefault(x => x.MediaItem == media));

                item = new MediaLibraryItem(media);
                MediaLibraryItems.Insert(0, item);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {item != null}");
            return item;
        }

        public bool AddNewRecording(FBRecordInfo recInfo)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            FBMediaLibraryItem media = null;
            // A missing file adds nothing and returns false; otherwise the recording is added as
            // audio and goes to the front of the list like an import.
            if (File.Exists(recInfo.Path))
            {
                media = fbProjectSettings.MediaLibrary.AddMedia(recInfo.Path, app.editorSettings.MediaReaderProvider, FBMediaFileType.Audio, out var added);
                if (media != null)
                {
                    if (!added)
                        MediaLibraryItems.Remove(MediaLibraryItems.FirstOrDefault(x => x.MediaItem == media));

                    MediaLibraryItems.Insert(0, new MediaLibraryItem(media));
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {media != null}");
            return media != null;
        }
    }
}
