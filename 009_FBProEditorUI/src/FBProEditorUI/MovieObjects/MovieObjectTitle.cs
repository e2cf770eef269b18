/*
 * MovieObjectTitle is a timeline object that gathers copies of the project's existing objects as
 * its siblings and keeps its own segment corners on the bounding box of its visual objects.
 * CreateNew builds one in a fixed order: it reserves project length, inserts a dummy video
 * segment, saves an MOTitle covering the whole frame, optionally adds a solid SVG background, then
 * pastes copies of every global and track object with rising depth order before placing and
 * updating. UpdateProperties unions the rectangles of the visual objects into the four segment
 * corners. The skipNotifySiblingUpdated flag is shared by the update methods and
 * NotifySiblingUpdated, so sibling notifications raised during an update don't start another
 * bounds recalculation.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows;
using BBLogLibraryCore;
using FBProEditorUI.Data;
using System.Windows.Media.Imaging;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBThirdPartyToolkit;

namespace FBProEditorUI.MovieObjects
{
	public class MovieObjectTitle : MovieObject
	{

		//
		// General entries
		//

		static public readonly double TrackHeight = 56;
		static public readonly bool VisibleAtTimeline = true;
		static public readonly bool AllowFadeAsDragDrop = true;
		static public readonly bool HasTimelineImageThumb = true;
	
		/// <summary>
		/// Format string where {0} is the width, {1} the height and {2} the fill colour; the path
		/// traces a closed rectangle over the whole canvas.
		/// </summary>
		static readonly string SVGRectPath = @"<svg xmlns=""http://www.w3.org/2000/svg"" width=""{0}"" height=""{1}"">" +
											 @"  <path d = ""M0 0 L{0} 0 L{0} {1} L0 {1}Z"" fill=""{2}""/></svg>";

		public override double GetTrackHeight()
		{
			return TrackHeight;
		}

		public override bool GetVisibleAtTimeline()
		{
			return VisibleAtTimeline;
		}

		public override bool GetAllowFadeAsDragDrop()
		{
			return AllowFadeAsDragDrop;
		}

		public override bool IsSplitAllowed()
		{
			return false;
		}

		public override bool GetHasTimelineImageThumb()
		{
			return HasTimelineImageThumb;
		}

		public MOTitle MOTitle { get { return MOBase as MOTitle; } }

		protected override Type GetObjectType()
		{
			return typeof(MOTitle);
		}

		protected override double GetImageThumbAspectRatio()
		{
			// Width divided by height of the thumbnail, e.g. a 1920x1080 thumb gives about 1.78.
			return (double)ImageThumbSource?.PixelWidth / (double)ImageThumbSource?.PixelHeight;
		}

		protected override BitmapSource GetImageThumbSource()
		{
			BitmapImage bitmap = new BitmapImage();

			bitmap.BeginInit();
			// OnLoad reads the whole image into memory during EndInit, so the source isn't kept
			// open afterwards.
			bitmap.CacheOption = BitmapCacheOption.OnLoad;
			bitmap.UriSource = new Uri(MOTitle?.Template?.Thumb);
			bitmap.EndInit();

			return bitmap;
		}

		public override void UpdateProperties()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			Rect segmentRect = Rect.Empty;
			// The first visual rectangle seeds the bounds and each later one widens it, e.g.
			// (0,0,100,50) and (80,40,60,60) give (0,0,140,100).
			foreach (MovieObject o in GetAllObjects<MovieObject>().Where(x => x.IsVisual))
			{
				Point p, s;
				Rect r;
				o.MOVisualBase.GetRect(null, out p, out _, out s, out _);

				r = new Rect(p, s);
				if (segmentRect.IsEmpty) segmentRect = r;
				else segmentRect.Union(r);
			}

			// With no visual objects, all four corners collapse onto the origin.
			if (segmentRect.IsEmpty)
			{
				segment.LeftTop = new Point();
				segment.RightTop = new Point();
				segment.RightBottom = new Point();
				segment.LeftBottom = new Point();
			}
			else
			{
				segment.LeftTop = segmentRect.TopLeft;
				segment.RightTop = segmentRect.TopRight;
				segment.RightBottom = segmentRect.BottomRight;
				segment.LeftBottom = segmentRect.BottomLeft;
			}

			// The previous flag value is saved and restored rather than cleared, so a nested call
			// still leaves suppression on for its caller.
			bool ONSU = skipNotifySiblingUpdated;
			skipNotifySiblingUpdated = true;
			base.UpdateProperties();
			skipNotifySiblingUpdated = ONSU;

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		public override void UpdatePropertiesAndSiblings()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			bool ONSU = skipNotifySiblingUpdated;
			skipNotifySiblingUpdated = true;
			base.UpdatePropertiesAndSiblings();
			skipNotifySiblingUpdated = ONSU;

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private bool skipNotifySiblingUpdated;
		/// <summary>
		/// After base handling, the bounds are recomputed unless the notification came from inside
		/// one of this object's own updates.
		/// </summary>
		protected override void NotifySiblingUpdated(MovieObject sibling)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, skipNotifySiblingUpdated: {0}",
				skipNotifySiblingUpdated);

			base.NotifySiblingUpdated(sibling);

			if (!skipNotifySiblingUpdated) UpdateProperties();
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		//
		// Place the object initially
		//

		public void PlaceInitially()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			MOTitle.CenterAndFill();

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		//
		// Create a new object
		//

		public static MovieObjectTitle CreateNew(MOManager moManager, VideoEditorCore editor, double pos, string templateId)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			// The project must be long enough to hold one video duration starting at pos.
			moManager.CheckProjectDuration(pos + editor.VideoDuration);

			long sampleIndex = editor.GetSampleByTime(pos);
			TImageSegment imageSegment = null;
			// The dummy video spans SamplesCount samples from the sample at pos and is returned
			// through imageSegment; on failure nothing else is created and null is returned.
			if (!moManager.SegmentsManager.InsertDummyVideoObject(sampleIndex, editor.SamplesCount, ref imageSegment))
			{
				BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed on InsertDummyVideoObject");
				return null;
			}

			// Save MOTitle at a segment
			if (!moManager.AllObjects.Any(x => x.IsVisual)) moManager.CheckMaxWidthHeight(editor.VideoWidth, editor.VideoHeight);

			// The title covers the full video frame from (0,0) and its fixed length is the video
			// duration.
			MOTitle moTitle = new MOTitle
			{
				Origin = new Point(0, 0),
				Size = new Size(editor.VideoWidth, editor.VideoHeight),
				TemplateId = templateId,
				SubType = MovieObjectUISubType.Title,
				FixedLengthAlignment = MovieObjectFixedLengthAlignment.Flex,
				FixedLength = editor.VideoDuration,
			};

			MovieObject.SaveMOBase(imageSegment.MovieObjectSegment, moTitle);

			// Create siblings
			int depthOrder = 1;

			// The new title is wrapped around the dummy segment on a fresh track.
			MovieObjectTitle title = MovieObject.Create(moManager, new MovieObjectTrack(moManager), imageSegment as TImageSegment) as MovieObjectTitle;

			// SVG Background
			if (!editor.moManager.GlobalObjects.Any(x => (x as MovieObjectImage)?.IsBackground ?? false) &&
				(editor.FBSceneCore != null && editor.FBSceneCore.FillColor != 0 && editor.FBSceneCore.FillColor != 0xFF000000))
			{
				// A background rectangle in the scene fill colour is added only when no global
				// image is marked as background and the fill is neither zero nor opaque black; it
				// takes depth 1 and the title's full size.
				MovieObjectSvg objSvg =
					moManager.CreateSvg(
						string.Format(SVGRectPath, editor.VideoWidth, editor.VideoHeight, editor.FBSceneCore.FillColor.ColorFromARGB()),
						pos, editor.VideoDuration, null, false, null, null, new Size(100, 100 / editor.AspectRatio));

				objSvg.MOBase.FixedLengthAlignment = MovieObjectFixedLengthAlignment.Flex;
				objSvg.MOBase.FixedLength = editor.VideoDuration;
				objSvg.MOBase.DepthOrder = depthOrder++;
				objSvg.MOVisualBase.Origin = new Point(0, 0);
				objSvg.MOVisualBase.Size = moTitle.Size;
				title.AddSibling(objSvg);
			}

			// Global objects come first, then track objects with the track order reversed; Union
			// drops duplicates. Each copy is pasted at pos plus its own start time, keeps its
			// original length and takes the next depth order.
			foreach (MovieObject o in editor.moManager.GlobalObjects.Union(editor.moManager.Tracks.Reverse().SelectMany(x => x.Objects)))
			{
				MovieObjectClipboardData data = o.CreateClipboardData();
				MovieObject sibling = moManager.PasteMovieObjectFromClipboard(data, pos + data.StartTime, false);
				sibling.MOBase.FixedLengthAlignment = MovieObjectFixedLengthAlignment.Flex;
				sibling.MOBase.FixedLength = data.EndTime - data.StartTime;
				sibling.MOBase.DepthOrder = depthOrder++;
				// Pasted background images lose the background flag and become ordinary layers
				// inside the title.
				if ((sibling as MovieObjectImage)?.IsBackground ?? false) (sibling as MovieObjectImage).IsBackground = false;
				title.AddSibling(sibling);
			}

			// Placement runs before the full update, so the update uses the centred, filled title.
			title.PlaceInitially();
			title.UpdatePropertiesAndSiblings();

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with success");
			return title;
		}

		public MovieObjectTitle(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) :
			base(moManager, moTrack, segment)
		{ }
	}
}
