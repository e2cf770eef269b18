/*
 * Timeline object for a still image that can also serve as a background. Background mode is stored
 * as the base SubType. Turning it on centers and fills the visual. While it is on, the image is
 * hidden on the timeline, has no thumbnail or flip, and sits at the manager's background depth.
 * UpdateProperties turns the corner-radius setting into segment corner values.
 * UpdateImageInRefreshContext pushes a bitmap into the editor's refresh context. CreateNew writes
 * a bitmap to a temporary PNG, adds it as media on a video track, and wraps the resulting segment.
 */
using System;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Reflection;
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBMediaInfoCore;

namespace FBProEditorUI.MovieObjects
{
    public class MovieObjectImage : MovieObject
    {
		//////////////////////////////////////////////////////////////////////

	    public static readonly double TrackHeight = 56;
	    public override double GetTrackHeight()
	    {
		    return TrackHeight;
	    }

	    public new static readonly bool VisibleAtTimeline = true;
	    public override bool GetVisibleAtTimeline()
	    {
		    return VisibleAtTimeline && !IsBackground;
	    }
	    
	    public new static readonly bool AllowFadeAsDragDrop = true;
	    public override bool GetAllowFadeAsDragDrop()
	    {
		    return AllowFadeAsDragDrop;
	    }

	    public override bool GetAllowFlip()
	    {
		    return !IsBackground;
	    }
	    
	    public new static readonly bool HasTimelineImageThumb = true;
	    public override bool GetHasTimelineImageThumb()
	    {
		    return HasTimelineImageThumb && !IsBackground;
	    }

	    public override bool IsCustomDropObjectAllowed(TFBMovieObjectType moType, MovieObjectUISubType? moSubType = null)
	    {
		    // Only trim-background objects may be dropped onto an image.
		    if (moType == TFBMovieObjectType.MIX_ENF_IMAGE_TRIM_BG)
		    {
			    return true;
		    }
		    
		    return false;
	    }

	    //////////////////////////////////////////////////////////////////////
	    
	    public MovieObjectImage(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) : base(moManager, moTrack, segment)
        {
        }
        
        //////////////////////////////////////////////////////////////////////
		
        public MOImage MOImage
        {
            get
            {
                return MOBase as MOImage;
            }
        }

        //////////////////////////////////////////////////////////////////////

	    protected override void UpdateDepthInternal(ref int depth)
	    {
		    if (IsBackground)
		    {
			    // A background image takes the fixed background depth and leaves the running depth
			    // counter untouched.
			    Depth = MOManager.BackgroundDepth;
		    }
		    else
		    {
			    base.UpdateDepthInternal(ref depth);
		    }
	    }
	    
        public bool IsBackground
        {
	        get
	        {
		        return MOBase.SubType == MovieObjectUISubType.Background;
	        }
            set
            {
	            // Setting the same value again does nothing, so CenterAndFill and UpdateProperties
	            // only run on a real change.
	            if (value != IsBackground)
	            {
		            MOBase.SubType = value ? MovieObjectUISubType.Background : MovieObjectUISubType.None;
		            if (IsBackground)
		            {
			            MOVisualBase.CenterAndFill();
		            }
		            UpdateProperties();
	            }
            }
        }
	    
        //////////////////////////////////////////////////////////////////////

		protected override Type GetObjectType()
        {
            return typeof(MOImage);
        }

        //////////////////////////////////////////////////////////////////////
        
        public override void UpdateProperties()
        {
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

	        if (segment != null && MOImage != null)
	        {
				// The radius scales with the shorter side. CornerRadiusNum 1 on a 400x300 image
				// gives 1*300/2 = 150, and any nonzero radius sets the edge softness to 1.
				double min = Math.Min(MOImage.Size.Width, MOImage.Size.Height);
				segment.CornersRadius = MOImage.CornerRadiusNum * min / 2;
		        segment.CornersEdgeSoftness_0_1 = MOImage.CornerRadiusNum > 0 ? 1 : 0;
	        }
	        
            base.UpdateProperties();
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        //////////////////////////////////////////////////////////////////////

		protected virtual void UpdateImageInRefreshContext(BitmapSource bmp, bool syncEditorCore = true)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, syncEditorCore: {0}", syncEditorCore);

			if (syncEditorCore)
			{
				// Pending async editor work is awaited first unless the caller passes false.
				EditorCore.WaitForAsyncOpComplete();
			}

			if (EditorCore.RefreshContext != null)
			{
				// The image is only pushed when a refresh context exists; otherwise a warning is
				// logged and nothing is drawn.
				EditorCore.UpdateRefreshContextIfNeeded();
				segment.UpdateImageInRefreshContext(bmp, EditorCore.RefreshContext);
			}
			else
			{
				BBLog.Warning(MethodBase.GetCurrentMethod(), "EditorCore.RefreshContext == null");
			}
			
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
        
	    //////////////////////////////////////////////////////////////////////

	    public static new MovieObjectImage CreateNew(MOManager moManager, BitmapSource bmp, double pos, double duration)
	    {
		    BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

		    //Render to bitmap
		    var fn = BBUtils.GetTempFile("image.png");

		    using (var stream = new System.IO.FileStream(fn, System.IO.FileMode.Create))
		    {
			    MOBase.WriteBitmapToStream(bmp, stream);
		    }

		    var mediaItem = moManager.EditorCore.fbProjectSettings.AddMedia(fn);
		    // The temporary PNG is deleted right after AddMedia, whether or not an item came back.
		    BBUtils.TryDeleteFile(fn);

		    var obj = moManager.AddMediaTrack(pos, duration, mediaItem, new TMediaTrackInfoCore
		    {
			    mttType = TMediaTrackTypeCore.mttVideo,
			    i32TrackIndex = 0
		    }).FirstOrDefault();
		    // No object from AddMediaTrack means failure and a null return.
		    if (obj == null)
		    {
			    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, obj == null");
			    return null;
		    }

		    var moTrack = obj.MOTrack;
		    // The track is detached from the temporary object and passed to Create, which builds a
		    // new wrapper for the same segment. The `as` cast gives null if that wrapper is not a
		    // MovieObjectImage.
		    obj.MOTrack = null;

		    var segment = moManager.SegmentsManager.GetSegmentById(obj.SegmentId);
		    var ret = (MovieObject.Create(moManager, moTrack, segment) as MovieObjectImage);
		    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with success");
		    return ret;
	    }
    }
}
