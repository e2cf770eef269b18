/*
 * Emoji object on the timeline, stored as an image segment whose picture is a PNG rendered from
 * the MOEmoji model. Starting an edit drops the cached render. When an edit is saved with a visual
 * change, the emoji is rendered again, added to project media through a temporary file and swapped
 * into the segment, and the refresh context and thumbnail are updated. A render can also be cached
 * and pushed into the refresh context for redraws. CreateNew renders the emoji, adds it as a media
 * track, applies the model, then rebuilds the object so the caller gets a MovieObjectEmoji.
 */
using BBLogLibraryCore;
using PrideVex;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBMediaInfoCore;
using FBUtils;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;

namespace FBProEditorUI.MovieObjects
{
	public class MovieObjectEmoji : MovieObjectImage
	{
		/// <summary>
		/// Render pushed into the refresh context; cleared by StartEdit and StopEdit and set by
		/// UpdateCachedContextImage.
		/// </summary>
		private BitmapSource contextImage;

		public MOEmoji MOEmoji
		{
			get { return MOBase as MOEmoji; }
		}

		protected override Type GetObjectType()
		{
			return typeof(MOEmoji);
		}

		public override void StartEdit()
		{
			base.StartEdit();
			contextImage = null;
		}
		public override void StopEdit(bool save, bool visualChanged, out bool willHandleEditControl)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter, save: {save}, visualChanged: {visualChanged}");
			// Cleared before saving, so HasCachedContextImage reports false from this point on.
			contextImage = null;
			if (save)
			{
				if (visualChanged)
				{
					BitmapSource pngBitmap = MOEmoji.RenderToImage(false);
					string localSrcFileName = BBUtils.GetTempFile("image.png");
					using (var fileStream = new FileStream(localSrcFileName, FileMode.Create))
					{
						FBProEditorUI.MovieObjects.MOBase.WriteBitmapToStream(pngBitmap, fileStream);
					}
					FBMediaItem projectMediaFile = moManager.EditorCore.fbProjectSettings.AddMedia(localSrcFileName);
					BBUtils.TryDeleteFile(localSrcFileName);
					// Despite its name, this holds the project-relative path returned by
					// GetMediaPathRelative.
					string fullFilePath = EditorCore.fbProjectSettings.GetMediaPathRelative(projectMediaFile.FileName);
					segment.ReplaceImageFile(fullFilePath);
					UpdateImageInRefreshContext(pngBitmap);
					ResetImageThumbnail();
				}
			}
			// The base StopEdit runs last, after the segment already holds the new image.
			base.StopEdit(save, visualChanged, out willHandleEditControl);
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		public override void UpdateCachedContextImage()
		{
			base.UpdateCachedContextImage();
			contextImage = MOEmoji.RenderToImage(false);
			UpdateImageInRefreshContext(contextImage);
		}
		public override bool HasCachedContextImage()
		{
			// Needs both a refresh context and a cached render; if either is missing,
			// RedrawCachedContextImage does nothing beyond the base call.
			return EditorCore.RefreshContext != null && contextImage != null;
		}
		public override void RedrawCachedContextImage()
		{
			base.RedrawCachedContextImage();
			if (HasCachedContextImage())
			{
				// Reuses the stored render instead of rendering again.
				UpdateImageInRefreshContext(contextImage, false);
			}
		}


		public static MovieObjectEmoji CreateNew(MOManager moManager, string emoji, double pos, double duration, Point? centerPoint = null)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			MOEmoji mo = new MOEmoji();
			// A third of the video in each dimension; for example, 1920x1080 gives 640x360.
			mo.Size = new Size(moManager.EditorCore.VideoWidth / 3, moManager.EditorCore.VideoHeight / 3);
			mo.Text = emoji;
			BitmapSource pngBitmap = mo.RenderToImage(true);

			string localSrcFileName = BBUtils.GetTempFile("image.png");
			using (var fileStream = new FileStream(localSrcFileName, FileMode.Create))
			{
				FBProEditorUI.MovieObjects.MOBase.WriteBitmapToStream(pngBitmap, fileStream);
			}
			FBMediaItem projectMediaFile = moManager.EditorCore.fbProjectSettings.AddMedia(localSrcFileName);
			BBUtils.TryDeleteFile(localSrcFileName);

			/* Create TrackInfo */
			TMediaTrackInfoCore trackInfo = new TMediaTrackInfoCore();
			trackInfo.mttType = TMediaTrackTypeCore.mttTypeMedia;
			trackInfo.i32TrackIndex = 0;
			/* Create movie object */
			MovieObject obj = moManager.AddMediaTrack(pos, duration, projectMediaFile, trackInfo).FirstOrDefault();
			if (obj == null)
			{
				BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, obj == null");
				return null;
			}
			obj.UpdateMOBase(mo);
			obj.MOVisualBase.Center(centerPoint: centerPoint);
			obj.UpdateProperties();

			/* recreate object to get concrete type, not just MovieObject */
			/* set MOTrack to null to prevent Delete */
			MovieObjectTrack moTrack = obj.MOTrack;
			obj.MOTrack = null;
			TSegment segment = moManager.SegmentsManager.GetSegmentById(obj.SegmentId);
			// The new wrapper is built around the same segment, looked up by SegmentId, and the
			// saved track. The as-cast yields null if Create returns a different type.
			MovieObjectEmoji mo3 = MovieObject.Create(moManager, moTrack, segment) as MovieObjectEmoji;
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with success");
			return mo3;
		}


		public MovieObjectEmoji(MOManager moManager, MovieObjectTrack moTrack, TSegment segment)
			: base(moManager, moTrack, segment)
		{
		}
	}
}
