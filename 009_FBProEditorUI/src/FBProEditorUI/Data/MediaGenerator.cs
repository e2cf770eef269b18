/*
 * Serves as the base for objects that produce cached data for one media file on one track. It is
 * shared by reference counting across the MovieObjects that use that media. The scene's core movie
 * object for the media is found by filename and track id, cached, and looked up again when the
 * cached object is gone from the scene. Derived classes receive each newly resolved core through
 * UpdateCore and handle cache generation and closing.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBThirdPartyToolkit;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBProEditorUI.MovieObjects;
using FBProEditorUI.Properties;
using FBTypesCore;
using FBUtils;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Xml.Serialization;


namespace FBProEditorUI.Data
{
	public abstract class MediaGenerator
	{
		protected FBProEditorUI.MovieObjects.MOManager moManager;
		protected string mediaName;
		protected int mediaTrackId;

		int _moCoreId;
		FBEditorCore.TFBMovieObjectCore _moCore;

		protected abstract void UpdateCore(TFBMovieObjectCore mo);
		public abstract IEnumerable<string> GetCacheFiles();
		public abstract void CloseCache();
		public abstract void StopGenerateCache();

		protected VideoEditorCore EditorCore => moManager.EditorCore;

		public string MediaUniqueName => FBProEditorUI.MovieObjects.MovieObject.GetMediaUniqueName(mediaName, mediaTrackId);


		protected FBEditorCore.TFBSceneCore FBSceneCore => EditorCore?.FBSceneCore;


		protected FBEditorCore.TFBMovieObjectCore moCore
		{
			get
			{
				// The cached core is refreshed when none is held or when its id no longer exists
				// in the scene. When no match is found, _moCore stays null and every access
				// searches again.
				if (_moCore == null || FBSceneCore.GetMovieObjectById(_moCoreId) == null)
				{
					_moCore = FBSceneCore.MovieObjects.FirstOrDefault(x => x.FilenamesRelative.Any(y => y == mediaName) && x.MediaTrackId == mediaTrackId);
					// -1 marks that no core object was found.
					_moCoreId = _moCore?.Id ?? -1;
					// Also called with null, so derived classes learn that no core object matches.
					UpdateCore(_moCore);
				}
				return _moCore;
			}
		}

		protected HashSet<FBProEditorUI.MovieObjects.MovieObject> refSet = new HashSet<FBProEditorUI.MovieObjects.MovieObject>();

		public void AddRef(MovieObject obj)
		{
			refSet.Add(obj);
		}

		public bool RemoveRef(MovieObject obj)
		{
			refSet.Remove(obj);
			// When the last reference goes, generation stops before the cache is closed; the
			// return value tells the caller that no users remain.
			if (refSet.Count == 0)
			{
				StopGenerateCache();
				CloseCache();
			}
			return refSet.Count == 0;
		}

		public MediaGenerator(MOManager moManager, string mediaName, int mediaTrackId)
		{
			this.moManager = moManager;
			this.mediaName = mediaName;
			this.mediaTrackId = mediaTrackId;
		}
	}
}
