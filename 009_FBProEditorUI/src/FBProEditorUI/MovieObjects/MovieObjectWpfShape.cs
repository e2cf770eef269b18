/*
 * Handles a shape object that is kept as an image. The shape is rendered to a PNG, added to the
 * project media, and the segment points at that media. While editing, a rendered bitmap is cached
 * in contextImage and pushed to the refresh context. StartEdit and StopEdit clear the cache,
 * UpdateCachedContextImage fills it, and RedrawCachedContextImage pushes it again when present.
 * CreateNew adds the rendered shape as a video media track, then rebuilds the object as this type
 * from the same segment.
 */
using BBLogLibraryCore;
using FBEditorWrappersAndHelpers;
using FBMediaInfoCore;
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FBProEditorUI.MovieObjects
{
  public class MovieObjectWpfShape : MovieObjectImage
  {
    public MOWpfShape MOWPFShape
    {
      get { return MOBase as MOWpfShape; }
    }

    protected override Type GetObjectType()
    {
      return typeof(MOWpfShape);
    }

    /// <summary>
    /// Null means no cached render. HasCachedContextImage also requires a refresh context.
    /// </summary>
    private BitmapSource contextImage;

    public override void StartEdit()
    {
      base.StartEdit();

      contextImage = null;
    }

    public override void StopEdit(bool save, bool visualChanged, out bool willHandleEditControl)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, save: {0}, visualChanged: {1}", save, visualChanged);

      contextImage = null;

      if (save)
      {
        if (visualChanged)
        {
          // Only a saved edit that changed the visual is re-rendered and stored as new media. The
          // temporary PNG is deleted right after AddMedia, and the segment gets the media item's
          // project-relative path.
          BitmapSource image = MOWPFShape.RenderToImage();

          string filename = PrideVex.BBUtils.GetTempFile("image.png");
          using (System.IO.FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.Create))
          {
            MOBase.WriteBitmapToStream(image, fs);
          }
          FBUtils.FBMediaItem mediaItem = moManager.EditorCore.fbProjectSettings.AddMedia(filename, false, false);
          PrideVex.BBUtils.TryDeleteFile(filename);

          string relPath = EditorCore.fbProjectSettings.GetMediaPathRelative(mediaItem.FileName);
          segment.ReplaceImageFile(relPath);

          UpdateImageInRefreshContext(image, true);

          ResetImageThumbnail();
        }
      }

      // The cache is cleared and the new image stored before the base StopEdit runs, for both
      // saved and cancelled edits.
      base.StopEdit(save, visualChanged, out willHandleEditControl);

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    public override void UpdateCachedContextImage()
    {
      base.UpdateCachedContextImage();

      // Each call renders the shape again, so the cache matches the current shape state.
      contextImage = MOWPFShape.RenderToImage();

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

    public static MovieObjectWpfShape CreateNew(MOManager moManager, MOWpfShapeType type, double pos, double duration, Color? strokeColor = null, Point? centerPoint = null)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

      MOWpfShape moImage = new MOWpfShape();

      moImage.ShapeType = type;
      if (strokeColor.HasValue)
      {
        moImage.StrokeColorStored = strokeColor.Value.ToString();
      }

      // The default size is a third of the video frame. For example, 1920x1080 gives 640x360.
      moImage.UpdateDefaultSize(new Size(moManager.EditorCore.VideoWidth / 3, moManager.EditorCore.VideoHeight / 3));

      BitmapSource image = moImage.RenderToImage();
      string filename = PrideVex.BBUtils.GetTempFile("image.png");
      using (System.IO.FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.Create))
      {
        MOBase.WriteBitmapToStream(image, fs);
      }
      FBUtils.FBMediaItem mediaItem = moManager.EditorCore.fbProjectSettings.AddMedia(filename, false, false);
      PrideVex.BBUtils.TryDeleteFile(filename);

      // The shape is added as track 0 of a video media track, and only the first object created is
      // used. If no object is created, the method logs the failure and returns null.
      MovieObject moNew = moManager.AddMediaTrack(pos, duration, mediaItem, new TMediaTrackInfoCore { mttType = TMediaTrackTypeCore.mttVideo, i32TrackIndex = 0 }).FirstOrDefault();

      if (moNew == null)
      {
        BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, obj == null");
        return null;
      }

      moNew.UpdateMOBase(moImage);
      moNew.MOVisualBase.Center(centerPoint: centerPoint);
      moNew.UpdateProperties();

      // The track is taken off the generic object, and a new object built by Create from the same
      // segment takes it over. That way the caller receives a MovieObjectWpfShape.
      MovieObjectTrack trackObj = moNew.MOTrack;
      moNew.MOTrack = null;

      var segment = moManager.SegmentsManager.GetSegmentById(moNew.SegmentId);
      MovieObjectWpfShape result = MovieObject.Create(moManager, trackObj, segment) as MovieObjectWpfShape;

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with success");

      return result;
    }

    public MovieObjectWpfShape(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) : base(moManager, moTrack, segment)
    {
    }
  }
}
