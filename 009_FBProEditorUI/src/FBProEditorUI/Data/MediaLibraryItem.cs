/*
 * Wraps a media library entry for data binding in the editor's media panel. It exposes the entry's
 * fields, derived flags and movie object types. Thumbnails are decoded lazily and decoded again
 * after UpdateThumb. Title and Duration fall back to the file name and the default object duration
 * when the entry has none, and their setters write straight into the wrapped entry's fields.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProEditorUI.MovieObjects;
using FBProEditorUI.Properties;
using FBUtils;
using System;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace FBProEditorUI.Data
{
	public class MediaLibraryItem : BBModelBase
	{
		public FBMediaLibraryItem MediaItem;		

		public System.Windows.Media.Imaging.BitmapSource _Thumb;
		public System.Windows.Media.Imaging.BitmapSource Thumb
		{
			get
			{
				// Decoding is retried on each access while it keeps failing, because a failed
				// attempt leaves _Thumb null and the getter returns null.
				if (_Thumb == null)
				{
					try
					{
						var bmp = new System.Windows.Media.Imaging.BitmapImage();
						bmp.BeginInit();
						// OnLoad reads the whole image during EndInit, and IgnoreImageCache makes
						// a rewritten file at the same URI be read again instead of served from
						// WPF's image cache.
						bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
						bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
						bmp.UriSource = MediaItem.Thumb;
						bmp.EndInit();
						// Freezing makes the bitmap read-only, so it can be used from threads
						// other than the one that created it.
						bmp.Freeze();
						_Thumb = bmp;
					}
					catch
					{ }
				}
				return _Thumb;
			}
		}

		public void UpdateThumb(System.Windows.Media.Imaging.BitmapSource bmp)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			MediaItem.UpdateThumbnailFromImage(bmp);
			// Clears the cached bitmap and raises the change notification, so bindings read Thumb
			// again and decode the updated file.
			_Thumb = null;
			OnPropertyChanged(nameof(Thumb));
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}


		public string Title
		{
			get
			{
				if (!string.IsNullOrEmpty(MediaItem.Title))
				{
					return MediaItem.Title;
				}
				return System.IO.Path.GetFileName(MediaItem.Path);
			}
			set => SetProperty(ref MediaItem.Title, value, nameof(Title));
		}

		public String Path => MediaItem.Path;

		public FBMediaFileType Type => MediaItem.ItemType;

		public bool IsAvailable => MediaItem.IsAvailable;

		/// <summary>
		/// The extension is lower-cased first, so ".FBR" also matches.
		/// </summary>
		public bool IsFBv5 => System.IO.Path.GetExtension(Path).ToLower() == ".fbr";

		public bool IsFBProject => System.IO.Path.GetExtension(Path).ToLower() == FBProjectSettings.ProjectExtension;

		public double Duration
		{
			get
			{
				if(Type == FBMediaFileType.AddMedia)
				{
					return FBProEditorUI.MovieObjects.MOManager.DefaultObjectDuration;
				}
				// A zero duration is shown as the default object duration rather than zero.
				if (MediaItem.Duration == 0)
				{
					return FBProEditorUI.MovieObjects.MOManager.DefaultObjectDuration;
				}
				return MediaItem.Duration;
			}
			set
			{
				if (SetProperty(ref MediaItem.Duration, value, nameof(Duration)))
				{
					// DurationStr is notified only when the stored value actually changed.
					OnPropertyChanged(nameof(DurationStr));
				}
			}
		}

		public string DurationStr
		{
			get
			{
				if (MediaItem == null)
					return null;
				// Formats the stored duration directly, without the default substitution that
				// Duration applies.
				return FBCommon.GetDurationStr(MediaItem.Duration);
			}
		}

		public FBEditorCore.TFBMovieObjectType MOType
		{
			get
			{
				switch (Type)
				{
					case FBMediaFileType.Image:
					case FBMediaFileType.Video:
						return FBEditorCore.TFBMovieObjectType.Visual;
					case FBMediaFileType.Audio:
						return FBEditorCore.TFBMovieObjectType.Audio;
					case FBMediaFileType.AddMedia:
						return FBEditorCore.TFBMovieObjectType.Drawing;
					case FBMediaFileType.TitleTemplate:
						return FBEditorCore.TFBMovieObjectType.Drawing;
				}
				// Any media type not listed above maps to None.
				return FBEditorCore.TFBMovieObjectType.None;
			}
		}

		public MovieObjectUISubType MOSubType
		{
			get
			{
				if (Type == FBMediaFileType.TitleTemplate)
				{
					return MovieObjectUISubType.Title;
				}
				return MovieObjectUISubType.None;
			}
		}

		public MediaLibraryItem(FBMediaLibraryItem mediaItem)
		{
			MediaItem = mediaItem;
		}
	}
}
