/*
 * Timeline object for a blur video effect, backed by a TEffectSegment. The segment's blur
 * parameters are read lazily and rewritten from the MOBlur model. UpdateProperties maps the
 * model's Kind, Strength and PixelateSize onto the engine parameters unless the blur is a smart
 * blur, which is also locked against move, resize and clone. SetSmartBlur preprocesses the
 * segment, stores the resulting mask image as project media, builds the smart blur from it and, on
 * success, drops the cached parameters and refreshes. CreateNew inserts a new effect segment sized
 * to a third of the video and wraps it in a new track object.
 */
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBUtils;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Reflection;
using PrideVex;

namespace FBProEditorUI.MovieObjects
{
	public class MovieObjectBlur : MovieObject
	{
		public static readonly double TrackHeight = 56;
		public static readonly bool VisibleAtTimeline = true;
		public static readonly bool HasTimelineImageThumb = true;
		protected TBlurEffectParametersCore _BlurEffectParameters;

		public override double GetTrackHeight()
		{
			return TrackHeight;
		}
		public override bool GetVisibleAtTimeline()
		{
			return VisibleAtTimeline;
		}
		public override bool GetHasTimelineImageThumb()
		{
			return HasTimelineImageThumb;
		}

		public override bool IsMoveResizeAllowed()
		{
			// Once IsSmartBlur is set, moving, resizing and cloning are refused.
			return !MOBlur.IsSmartBlur;
		}
		public override bool IsCloneAllowed()
		{
			return !MOBlur.IsSmartBlur;
		}


		public MOBlur MOBlur
		{
			get { return MOBase as MOBlur; }
		}

		protected override double GetImageThumbAspectRatio()
		{
			// Thumbnail width over height in pixels; for example, a 200x100 image gives 2.
			return (double)ImageThumbSource.PixelWidth / (double)ImageThumbSource.PixelHeight;
		}
		protected override BitmapSource GetImageThumbSource()
		{
			// Looks up the thumbnail of the "Blur" category item whose BlurKind matches the model;
			// the null-conditional chain yields null when no item matches.
			string str = moManager.MainParams.GraphicsLibrary.Categories.FirstOrDefault(x => x.Id == "Blur")?.Items
				?.FirstOrDefault(x => x.BlurKind == MOBlur.Kind)?.Thumb;
			BitmapImage retBI = new BitmapImage();
			retBI.BeginInit();
			// OnLoad with IgnoreImageCache reads the file fully at EndInit and bypasses cached
			// copies; Freeze then makes the bitmap usable from other threads.
			retBI.CacheOption = BitmapCacheOption.OnLoad;
			retBI.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
			retBI.UriSource = new Uri(str);
			retBI.EndInit();
			retBI.Freeze();
			return retBI;
		}

		protected override Type GetObjectType()
		{
			return typeof(MOBlur);
		}

		protected TEffectSegment effectSegment
		{
			get { return segment as TEffectSegment; }
		}

		public TVideoEffectTypeCore EffectType
		{
			get
			{
				return effectSegment.GetVideoEffectType();
			}
		}

		public TBlurEffectParametersCore BlurEffectParameters
		{
			get
			{
				// Filled from the segment on first access and kept until SetSmartBlur clears it.
				if (_BlurEffectParameters == null)
				{
					_BlurEffectParameters = new TBlurEffectParametersCore();
					effectSegment.GetVideoEffectParameters(_BlurEffectParameters);
				}
				return _BlurEffectParameters;
			}
		}


		public override void UpdateProperties()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			base.UpdateProperties();
			UpdateBlurEffectParameters();
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}
		private void UpdateBlurEffectParameters()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			// For a smart blur, the parameters are left as the segment holds them.
			if ((MOBlur.IsSmartBlur == false))
			{
				// Kind selects the mask shape and the algorithm. EllipsePixelate gives an elliptic
				// mask with Pixelate, RectPixelate gives Pixelate with no mask, Ellipse gives the
				// mask with Box, and any other kind gives Box with no mask.
				BlurEffectParameters.EllipseMask = (MOBlur.Kind == MOBlurKind.Ellipse) || (MOBlur.Kind == MOBlurKind.EllipsePixelate);
				BlurEffectParameters.BlurAlgorithm = ((MOBlur.Kind == MOBlurKind.RectPixelate) || (MOBlur.Kind == MOBlurKind.EllipsePixelate)) ? TBlurAlgorithmCore.Pixelate : TBlurAlgorithmCore.Box;
				BlurEffectParameters.BoxStrength_1_16 = MOBlur.Strength;
				// One value sets both pixel dimensions, so pixelation cells are square.
				BlurEffectParameters.PixelatePixelWidth = BlurEffectParameters.PixelatePixelHeight = MOBlur.PixelateSize;
				// The backing field is non-null here because the getter calls above have already
				// filled it.
				effectSegment.UpdateVideoEffectParameters(_BlurEffectParameters);
			}
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		public bool SetSmartBlur()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			if (MOBlur.IsSmartBlur == true)
			{
				BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, smart blur already set");
				return false;
			}
			bool ok = false;
			Tuple<long, long> proxyScale = new Tuple<long, long>(5, 1);
			long orgWidth = -1;
			long orgHeight = -1;
			Rect trackingBox = new Rect();
			Rect rectPulseArea = new Rect();
			BitmapSource imgMask = null;
			if (effectSegment.PreprocessSmartBlur(proxyScale, ref orgWidth, ref orgHeight, ref trackingBox, ref rectPulseArea, ref imgMask))
			{
				// The mask goes to a temporary PNG that is handed to AddMedia, after which the
				// temp file is deleted. The project-relative media path is then passed to the
				// creation call.
				string localSrcFileName = BBUtils.GetTempFile("image.png");
				using (var fileStream = new FileStream(localSrcFileName, FileMode.Create))
				{
					FBProEditorUI.MovieObjects.MOBase.WriteBitmapToStream(imgMask, fileStream);
				}
				FBMediaItem projectMediaFile = moManager.EditorCore.fbProjectSettings.AddMedia(localSrcFileName);
				BBUtils.TryDeleteFile(localSrcFileName);

				string pathRelative = EditorCore.fbProjectSettings.GetMediaPathRelative(projectMediaFile.FileName);
				ok = effectSegment.CreateSmartBlurFromPreprocessedData(orgWidth, orgHeight, trackingBox, rectPulseArea, new Tuple<long, long>(2, 1), pathRelative);
				if (ok)
				{
					// Clearing the cache makes the next BlurEffectParameters access reread the
					// segment. UpdateProperties then skips the manual mapping because IsSmartBlur
					// is now true.
					_BlurEffectParameters = null;
					MOBlur.IsSmartBlur = true;
					UpdateProperties();
				}
				else
				{
					BBLog.Error(MethodInfo.GetCurrentMethod(), "effectSegment.CreateSmartBlurFromPreprocessedData failed");
				}
			}
			else
			{
				BBLog.Error(MethodInfo.GetCurrentMethod(), "effectSegment.PreprocessSmartBlur failed");
			}
			BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit with {ok}");
			return ok;
		}


		/// <summary>
		/// Returns null when the effect segment cannot be inserted. pos and duration are converted
		/// to sample indices with GetSampleByTime.
		/// </summary>
		public static MovieObjectBlur CreateNew(MOManager moManager, MOBlurKind blurKind, double pos, double duration, Point? centerPoint = null)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			MOBlur mo = new MOBlur();
			mo.Kind = blurKind;
			// A third of the video in each dimension; for example, 1920x1080 gives 640x360.
			mo.Size = new Size(moManager.EditorCore.VideoWidth / 3, moManager.EditorCore.VideoHeight / 3);
			TBlurEffectParametersCore blurEffectParams = new TBlurEffectParametersCore()
			{
				PositionSceneAudioSampleIndex = moManager.EditorCore.GetSampleByTime(pos),
				SceneAudioSamplesLength = moManager.EditorCore.GetSampleByTime(duration),
				NumberOfTimes = 2
			};
			// Checks the project duration against the effect's end before the segment is inserted.
			moManager.CheckProjectDuration(pos + duration);
			TEffectSegment segment = null;
			if (moManager.SegmentsManager.InsertVideoEffect(blurEffectParams, ref segment) == false)
			{
				BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, failed InsertVideoEffect");
				return null;
			}

			MovieObjectTrack moTrack = new MovieObjectTrack(moManager);
			// The as-cast yields null if Create returns a type other than MovieObjectBlur.
			MovieObjectBlur obj = MovieObject.Create(moManager, moTrack, segment) as MovieObjectBlur;
			// The model is applied before centering and UpdateProperties, so the effect parameters
			// are written from the new Kind and size.
			obj.UpdateMOBase(mo);
			obj.MOVisualBase.Center(centerPoint: centerPoint);
			obj.UpdateProperties();
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with success");
			return obj;
		}
		

		public MovieObjectBlur(MOManager moManager, MovieObjectTrack moTrack, TSegment segment)
			: base(moManager, moTrack, segment)
		{
		}
	}
}
