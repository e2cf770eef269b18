/*
 * Text object shown as a rendered image on a 28-high timeline track, with no image thumbnail and
 * no flip. Its header shows up to 60 characters of the text. Saved visual edits re-render the text
 * to a PNG, replace the segment's image file and refresh the editor view. contextImage caches the
 * latest render for redraws and is cleared when editing starts or stops. CreateNew copies or
 * creates an MOText, renders it, adds it as a track item, then attaches the model, centers it and
 * wraps it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Reflection;
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBMediaInfoCore;

namespace FBProEditorUI.MovieObjects
{
	public class MovieObjectText : MovieObjectImage
	{
		//////////////////////////////////////////////////////////////////////

		public static readonly double TrackHeight = 28;
		public override double GetTrackHeight()
		{
			return TrackHeight;
		}

		/// <summary>
		/// Hides the base flag; GetHasTimelineImageThumb below returns this false value.
		/// </summary>
		public new static readonly bool HasTimelineImageThumb = false;
		public override bool GetAllowFlip()
		{
			return false;
		}

		public override bool GetHasTimelineImageThumb()
		{
			return HasTimelineImageThumb;
		}

		//////////////////////////////////////////////////////////////////////

		private BitmapSource contextImage;
		
		//////////////////////////////////////////////////////////////////////
		
		public MovieObjectText(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) : base(moManager, moTrack, segment)
		{
		}

		//////////////////////////////////////////////////////////////////////
		
		public MOText MOText
		{
			get
			{
				return MOBase as MOText;
			}
		}

		public override string GetTimelineHeaderText()
		{
			// Caps the header at 60 characters: a 25-character text shows whole, while a
			// 100-character one is cut to its first 60.
			return MOText.Text.Substring(0, Math.Min(MOText.Text.Length, 60));
		}

		protected override Type GetObjectType()
		{
			return typeof(MOText);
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

			// Cleared before saving so that HasCachedContextImage reports false after editing.
			contextImage = null;

			if (save)
			{
				if (visualChanged)
				{
					//Reset image
					var bmp = MOText.RenderToImage(false);
					var fn = BBUtils.GetTempFile("image.png");

					using (var stream = new System.IO.FileStream(fn, System.IO.FileMode.Create))
					{
						MOBase.WriteBitmapToStream(bmp, stream);
					}

					var mediaItem = moManager.EditorCore.fbProjectSettings.AddMedia(fn);
					BBUtils.TryDeleteFile(fn);

					var mediaPathRel = EditorCore.fbProjectSettings.GetMediaPathRelative(mediaItem.FileName);
					segment.ReplaceImageFile(mediaPathRel);

					// Waits for async editor work, then shows the new render at once.
					UpdateImageInRefreshContext(bmp, true);
				}
			}
			
			base.StopEdit(save, visualChanged, out willHandleEditControl);

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		public override void UpdateCachedContextImage()
		{
			base.UpdateCachedContextImage();
			
			contextImage = MOText.RenderToImage(false);
			// Renders once here so that RedrawCachedContextImage can reuse the bitmap without
			// waiting on the editor.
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
				UpdateImageInRefreshContext(contextImage, false);
			}
		}

		public static MovieObjectText CreateNew(MOManager moManager, double pos, double duration, MOText moText, Point? centerPoint = null)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			//Create shape
			if (moText == null)
			{
				// With no template a default MOText is used. A template is cloned and given a new
				// GroupId, so the copy gets its own group.
				moText = new MOText();
			}
			else
			{
				moText = moText.Clone() as MOText;
				moText.GroupId = Guid.NewGuid();
			}

			// The text box spans the full video width and a tenth of its height, for example
			// 1920x108 for a 1920x1080 video.
			moText.Size = new Size(moManager.EditorCore.VideoWidth, moManager.EditorCore.VideoHeight * 0.1);

			//Render to bitmap
			var bmp = moText.RenderToImage(true);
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

			// The PNG is placed first; then the track item receives the text model, which is
			// centered before the properties are applied.
			obj.UpdateMOBase(moText);
			obj.MOVisualBase.Center(null, centerPoint);
			obj.UpdateProperties();

			var moTrack = obj.MOTrack;
			obj.MOTrack = null;

			var segment = moManager.SegmentsManager.GetSegmentById(obj.SegmentId);
			var ret = (MovieObject.Create(moManager, moTrack, segment) as MovieObjectText);
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with success");
			return ret;
		}
	}
}
