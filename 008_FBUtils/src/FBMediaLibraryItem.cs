/*
 * Represents one media library entry. An entry either points at a local file through a file URI or
 * keeps its media and thumbnail under the library's storage folder, named after the URI's last
 * segment and the item id. Assigning a different uri replaces the file watcher. For local files in
 * a library with watching enabled, that watcher reports deletion, rename and re-creation back to
 * the owning library through ItemUpdatedInternal. The owner link is excluded from JSON and has to
 * be restored before watchers can be created.
 */
using System;
using PrideVex;
using BBLogLibraryCore;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;

namespace FBUtils
{
	[Serializable]
	public class FBMediaLibraryItem : IDisposable
	{
		static internal string MediaFolderName = "Media";
		static internal string ThumbsFolderName = "Thumbs";

		private Uri _uri;

		private string storagePath;

		private FileSystemWatcher fileWatcher;

		public string id;

		[JsonIgnore]
		internal bool isDownloading;

		[JsonIgnore]
		internal FBMediaLibrary mediaLibrary;

		/// <summary>
		/// Uses Uri equality. On a change the old watcher is dropped before the new value is
		/// stored, and a new watcher is created only if an owner is set.
		/// </summary>
		public Uri uri
		{
			get { return _uri; }
			set
			{
				if (_uri != value)
				{
					RemoveFileWatcher();
					_uri = value;
					CreateFileWatcher();
				}
			}
		}

		public Uri thumb;

		public string Title;

		public FBMediaFileType ItemType;
		public double Duration;

		[JsonIgnore]
		public bool IsAvailable
		{
			get
			{
				return File.Exists(Path);
			}
		}

		[JsonIgnore]
		public bool IsLocal
		{
			get
			{
				return (_uri?.IsFile ?? false);
			}
		}

		[JsonIgnore]
		public string Path
		{
			get
			{
				// A local item resolves to its own file; any other item resolves to its stored
				// copy, or to null when uri is null.
				if (IsLocal)
				{
					return _uri.LocalPath;
				}

				return GetStoredMediaPath();
            }
		}

		[JsonIgnore]
		public Uri Thumb
		{
			get
			{
				// An explicitly set thumb wins; otherwise this is the stored JPEG named after id,
				// which may not exist yet.
				if (thumb != null)
				{
					return thumb;
				}

				return new Uri(GetStoredThumbPath());
			}
		}

		private void RemoveFileWatcher()
		{
			if (fileWatcher != null)
			{
				fileWatcher.Dispose();
				fileWatcher = null;
			}
		}

		private void CreateFileWatcher()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			var ml = mediaLibrary;

			if (ml != null && ml.IsFileWatcherEnabled && IsLocal)
			{
				try
				{

					// Watches only this file name in its folder. A missing folder makes the
					// constructor throw, which is logged and leaves no watcher.
					fileWatcher = new FileSystemWatcher(System.IO.Path.GetDirectoryName(Path), System.IO.Path.GetFileName(Path));
					fileWatcher.IncludeSubdirectories = false;
					fileWatcher.Deleted += FileWatcher_Deleted;
					fileWatcher.Renamed += FileWatcher_Renamed;
					fileWatcher.Created += FileWatcher_Created;

					fileWatcher.EnableRaisingEvents = true;
				}
				catch (Exception ex)
				{
					BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
				}
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void FileWatcher_Deleted(object sender, FileSystemEventArgs e)
		{
			mediaLibrary.ItemUpdatedInternal(this);
		}

		private void FileWatcher_Renamed(object sender, RenamedEventArgs e)
		{
			// Follows a renamed local file by pointing uri at the new path, which also moves the
			// watcher to the new name.
			if (IsLocal)
			{
				uri = new Uri(e.FullPath);
			}

			mediaLibrary.ItemUpdatedInternal(this);
		}

		private void FileWatcher_Created(object sender, FileSystemEventArgs e)
		{
			mediaLibrary.ItemUpdatedInternal(this);
		}

		internal string GetStoredMediaPath()
		{
			if (uri != null)
			{
				// Example: a URI ending in /clip.mp4 maps to clip.mp4 inside the Media folder
				// under the storage path.
				var uriName = uri.Segments[uri.Segments.Length - 1];
				return System.IO.Path.Combine(storagePath, FBMediaLibraryItem.MediaFolderName, uriName);
			}

			return null;
		}

		internal string GetStoredThumbPath()
		{
			return System.IO.Path.Combine(storagePath, FBMediaLibraryItem.ThumbsFolderName, id + ".jpeg");
		}

		/// <summary>
		/// Gets a fresh random id. Assigning null to uri here leaves the setter with nothing to do,
		/// because _uri is already null.
		/// </summary>
		public FBMediaLibraryItem(FBMediaLibrary mediaLibrary)
		{
			this.mediaLibrary = mediaLibrary;
			id = Guid.NewGuid().ToString();
			Title = "";

			isDownloading = false;

			uri = null;
			thumb = null;
			fileWatcher = null;
		}

		internal void UpdateFileWatcher()
		{
			RemoveFileWatcher();
			CreateFileWatcher();
		}

		public void SetStoragePath(string StoragePath)
		{
			storagePath = StoragePath;
		}

		/// <summary>
		/// Deletes only the stored media and thumbnail copies; a local item's own file is left
		/// alone.
		/// </summary>
		public void Remove()
		{
			BBUtils.TryDeleteFile(GetStoredMediaPath());
			BBUtils.TryDeleteFile(GetStoredThumbPath());
		}

		public bool UpdateThumbnailFromImage(BitmapSource bmp)
		{
			// Writes a thumbnail fitted to a 640x640 box at Thumb's local path, which is the
			// explicit thumb when one is set.
			return FBMediaFileInfo.CreateThumbnail(bmp, Thumb.LocalPath, 640, 640);
		}

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
				RemoveFileWatcher();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
