/*
 * SVG shape object shown on the timeline as a rendered image. The shape is kept as MOSvg data and
 * rasterized to a PNG that is added as project media. After a saved visual edit, the segment's
 * image file is replaced, and the refresh context and thumbnail are updated. contextImage caches
 * the latest render so that RedrawCachedContextImage can push it again without re-rendering;
 * StartEdit and StopEdit clear it. CreateNew builds the MOSvg, renders it, adds it as a track
 * item, then attaches the shape data, centers the item and wraps it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Reflection;
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBMediaInfoCore;

namespace FBProEditorUI.MovieObjects
{
	public class MovieObjectSvg : MovieObjectImage
	{
		private BitmapSource contextImage;
		
		//////////////////////////////////////////////////////////////////////
		
		public MovieObjectSvg(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) : base(moManager, moTrack, segment)
		{
		}
		
		//////////////////////////////////////////////////////////////////////
		
		public MOSvg MOSvg
		{
			get
			{
				return MOBase as MOSvg;
			}
		}
		
		protected override Type GetObjectType()
		{
			return typeof(MOSvg);
		}

		//////////////////////////////////////////////////////////////////////

		public override void StartEdit()
		{
			base.StartEdit();

			contextImage = null;
		}

		public override void StopEdit(bool save, bool visualChanged, out bool willHandleEditControl)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, save: {0}, visualChanged: {1}", save, visualChanged);

			// Cleared before saving so that HasCachedContextImage reports false once editing ends.
			contextImage = null;

			if (save)
			{
				if (visualChanged)
				{
					//Reset image
					var bmp = MOSvg.RenderToImage(false, 2);
					var fn = BBUtils.GetTempFile("image.png");

					using (var stream = new System.IO.FileStream(fn, System.IO.FileMode.Create))
					{
						MOBase.WriteBitmapToStream(bmp, stream);
					}

					var mediaItem = moManager.EditorCore.fbProjectSettings.AddMedia(fn);
					BBUtils.TryDeleteFile(fn);
					
					var mediaPathRel = EditorCore.fbProjectSettings.GetMediaPathRelative(mediaItem.FileName);
					// Points the segment at the new PNG, then shows it at once after waiting for
					// async editor work.
					segment.ReplaceImageFile(mediaPathRel);
					UpdateImageInRefreshContext(bmp, true);

					// Updates the timeline thumbnail so it matches the new render.
					ResetImageThumbnail();
				}
			}
			
			base.StopEdit(save, visualChanged, out willHandleEditControl);

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		public override void UpdateCachedContextImage()
		{
			base.UpdateCachedContextImage();
			
			contextImage = MOSvg.RenderToImage(false, 2);
			// Renders once and waits for async editor work, so later redraws can skip both.
			UpdateImageInRefreshContext(contextImage, true);
		}

		public override bool HasCachedContextImage()
		{
			return EditorCore.RefreshContext != null && contextImage != null;
		}

		public override void RedrawCachedContextImage()
		{
			base.RedrawCachedContextImage();
			
			if (HasCachedContextImage())
			{
				// Passes false so that redraws reuse the cached bitmap without waiting for async
				// editor work.
				UpdateImageInRefreshContext(contextImage, false);
			}
		}

		public static new MovieObjectSvg CreateNew(MOManager moManager, string svg, double pos, double duration, string templateId, bool fixedStrokeWidth, Color? overrideColor = null, Point? centerPoint = null, Size? size = null)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			//Create shape
			var mo = (new MOSvg()
			{
				TemplateId = templateId,
				Size = size ?? new Size(moManager.EditorCore.VideoWidth / 3, moManager.EditorCore.VideoHeight / 3),
				FixedStrokeWidth = fixedStrokeWidth,
				Data = svg,
			});

			if (overrideColor != null)
			{
				mo.UseOverrideColor = true;
				// The override color is stored in its string form.
				mo.ColorStored = overrideColor.ToString();
			}
			
			//Render to bitmap
			var bmp = size != null ? mo.RenderToImage(true, 1) : mo.RenderToImage(true, 2);
			var fn = BBUtils.GetTempFile("image.png");

			using (var stream = new System.IO.FileStream(fn, System.IO.FileMode.Create))
			{
				MOBase.WriteBitmapToStream(bmp, stream);
			}

			var mediaItem = moManager.EditorCore.fbProjectSettings.AddMedia(fn);
			BBUtils.TryDeleteFile(fn);

			var obj = moManager.AddMediaTrack(pos, duration, mediaItem, new TMediaTrackInfoCore
			{
				mttType = TMediaTrackTypeCore.mttVideo,
				i32TrackIndex = 0
			}).FirstOrDefault();
			if (obj == null)
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, obj == null");
				return null;
			}

			// The PNG is already in place; here the track item receives the SVG model, so later
			// edits re-render from the vector data.
			obj.UpdateMOBase(mo);
			obj.MOVisualBase.Center(null, centerPoint);
			obj.UpdateProperties();

			var moTrack = obj.MOTrack;
			obj.MOTrack = null;

			var segment = moManager.SegmentsManager.GetSegmentById(obj.SegmentId);
			var ret = (MovieObject.Create(moManager, moTrack, segment) as MovieObjectSvg);
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with success");
			return ret;
		}
	}
}
