/*
 * Handles a layout keyframe that lives among a parent object's siblings and holds position, size,
 * crop, angle and flips for one span of time. Its start may not move before the previous effect's
 * end, or before the end of the previous keyframe's transition. Moving or resizing a keyframe also
 * stretches the previous keyframe to meet it. Deleting one stretches its neighbours to close the
 * gap. CreateNew cuts the keyframe that covers the insertion time in two and copies its geometry
 * into the new keyframe. Changing the speed rescales the transition duration and the segment
 * samples by the speed ratio.
 */
using PrideVex;
using BBLogLibraryCore;
using FBEditorWrappersAndHelpers;
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using static FBProEditorUI.MovieObjects.MovieObject;

namespace FBProEditorUI.MovieObjects
{
  public class MovieObjectLayoutKeyframe : MovieObjectEffectBase
  {
    /// <summary>
    /// The earliest start allowed is the latest of three times: the parent start, the nearest
    /// earlier effect sibling's bound, and the end of the nearest earlier transition.
    /// </summary>
    protected override double GetLeftLimitTime()
    {
      double limit = Parent.StartTime;
      var opposite = Parent.Siblings.Where(x => x is MovieObjectEffectBase && x != this && x.StartTime < StartTime).MaxBy(x => x.StartTime);
      if (opposite != null)
      {
        // When the earlier effect is a layout keyframe, only its transition must stay clear. For
        // example, a keyframe starting at 3 with a 1.5 s transition sets the limit to 4.5, not to
        // its end.
        limit = Math.Max(limit, (
          (opposite is MovieObjectLayoutKeyframe) ?
            (opposite.StartTime + (opposite as MovieObjectLayoutKeyframe).MOLayoutKeyframe.TransitionDuration) : opposite.EndTime));
      }

      opposite = Parent.Siblings.Where(x => x is MovieObjectTransition && x.StartTime < StartTime).MaxBy(x => x.StartTime);
      if (opposite != null)
      {
        limit = Math.Max(limit, opposite.EndTime);
      }

      return limit;
    }

    /// <summary>
    /// The latest end allowed is the earliest of three times: the parent end, the start of the
    /// nearest effect that ends after this one, and the start of the next transition.
    /// </summary>
    protected override double GetRightLimitTime()
    {
      double limit = Parent.EndTime;
      var opposite = Parent.Siblings.Where(x => x is MovieObjectEffectBase && x != this && x.EndTime > EndTime).MinBy(x => x.EndTime);
      if (opposite != null)
      {
        limit = Math.Min(limit, opposite.StartTime);
      }

      opposite = Parent.Siblings.Where(x => x is MovieObjectTransition && x.StartTime > StartTime).MinBy(x => x.StartTime);
      if (opposite != null)
      {
        limit = Math.Min(limit, opposite.StartTime);
      }

      return limit;
    }

    internal override void GetMediaLimits(out long sample, out long sampleLength, out double minDuration)
    {
      base.GetMediaLimits(out sample, out sampleLength, out minDuration);

      // The keyframe can't be resized shorter than its own transition.
      minDuration = MOLayoutKeyframe.TransitionDuration;
    }

    public MOLayoutKeyframe MOLayoutKeyframe
    {
      get { return MOBase as MOLayoutKeyframe; }
    }

    internal Size GetProjectSize()
    {
      return new Size(moManager.EditorCore.VideoWidth, moManager.EditorCore.VideoHeight);
    }

    protected override Type GetObjectType()
    {
      return typeof(MOLayoutKeyframe);
    }

    /// <summary>
    /// The bottom depth is left unchanged, so only the top pass assigns this object a depth.
    /// </summary>
    protected override void UpdateBottomDepth(ref int depth)
    {
      // do not do anything
    }

    protected override void UpdateTopDepth(ref int depth)
    {
      UpdateDepthInternal(ref depth);
    }

    public override void UpdateProperties()
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

      base.UpdateProperties();

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    public override MovieObject Split(double pos)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

      // The new part gets a zero transition, so only the original part keeps the transition at the
      // split point. The null-conditional skips this when the split returns nothing or another
      // type.
      MovieObject splittedObject = base.Split(pos);

      (splittedObject as MovieObjectLayoutKeyframe)?.SetTransitionDuration(0);

      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter with {0}", splittedObject != null);

      return splittedObject;
    }

    /// <summary>
    /// checkLastLayoutKeyframe lets a right resize of the last keyframe, meaning one with no later
    /// keyframe, snap to the parent end whatever pos was requested.
    /// </summary>
    private bool MoveResizeInternal(ResizeMode mode, bool searchForPlace, double pos, MovieObject selfObject, bool checkLastLayoutKeyframe, bool noSiblingInvalidate)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

      if (mode == ResizeMode.ResizeRight)
      {
        if (checkLastLayoutKeyframe && !Parent.Siblings.Any(x => x != this && x is MovieObjectLayoutKeyframe && x.StartTime > StartTime))
        {
          pos = Parent.EndTime;
        }
      }

      bool result = base.MoveResize(mode, searchForPlace, pos, selfObject, false);
      if (result)
      {
        // A keyframe left with 4 samples or fewer is deleted instead of kept. Delete then
        // stretches its neighbours over the gap.
        if (SamplesCount <= 4)
        {
          Delete();
        }
        else
        {
          MOLayoutKeyframe.OnUpdateDuration();
          if (mode == ResizeMode.Move || mode == ResizeMode.ResizeLeft)
          {
            // The previous keyframe is the earlier-starting one with the largest end. It is
            // stretched right up to this keyframe's new start, so no gap or overlap is left
            // between them.
            MovieObjectLayoutKeyframe opposite = Parent.Siblings.Where(x => (x != this && x is MovieObjectLayoutKeyframe && x.StartTime < StartTime)).MaxBy(x => x.EndTime) as MovieObjectLayoutKeyframe;
            if ((opposite != null) && opposite.MoveResize(ResizeMode.ResizeRight, StartTime, noSiblingInvalidate))
            {
              // here is workaround to avoid the problem with different rounding on right and left resizes
              base.MoveResize(mode, searchForPlace, opposite.EndTime, selfObject, false);
            }
          }

          UpdateProperties();
        }
      }

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
      return result;
    }

    protected override bool MoveResize(ResizeMode mode, bool searchForPlace, double pos, MovieObject selfObject, bool noSiblingInvalidate = false)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

      bool result = MoveResizeInternal(mode, searchForPlace, pos, selfObject, true, noSiblingInvalidate);

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);

      return result;
    }

    public override bool Delete()
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

      // The times are captured before the base delete, because the neighbours are resized to them
      // afterwards.
      double startTime = StartTime, endTime = EndTime;

      bool result = base.Delete();

      if (result)
      {
        // The previous keyframe is stretched to the deleted end. endTime then takes the end it
        // actually reached, and the next keyframe's start is pulled left to that time. For
        // example, deleting B [5,9] between A [0,5] and C [9,12] extends A to 9 and pins C's start
        // at 9.
        var opposite = (Parent.Siblings.Where(x => x is MovieObjectLayoutKeyframe && x.StartTime < startTime).MaxBy(x => x.EndTime) as MovieObjectLayoutKeyframe);
        opposite?.MoveResize(ResizeMode.ResizeRight, endTime);
        endTime = opposite?.EndTime ?? endTime;

        opposite = (Parent.Siblings.Where(x => x is MovieObjectLayoutKeyframe && x.StartTime > startTime).MinBy(x => x.StartTime) as MovieObjectLayoutKeyframe);
        opposite?.MoveResize(ResizeMode.ResizeLeft, endTime);
        opposite?.UpdateProperties();
      }

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
      return result;
    }

    public override void OnWidthHeightChanged()
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      base.OnWidthHeightChanged();

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// The call always returns true. UpdateProperties pushes the new duration back into the object.
    /// </summary>
    public bool SetTransitionDuration(double duration)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, duration: {0}", duration);

      MOLayoutKeyframe.TransitionDuration = duration;

      UpdateProperties();

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

      return true;
    }

    public void UpdateSpeed(double speed)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter speed: {0}", speed);
      if (Math.Abs(MOBase.Speed - speed) > 0.000001)
      {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Speed is updated");
        // ratio is old speed over new speed. Going from speed 1 to 2 gives ratio 0.5, so a 2 s
        // transition becomes 1 s, and the segment's start sample and length are halved.
        double ratio = MOBase.Speed / speed;
        MOBase.Speed = speed;
        double newTransition = MOLayoutKeyframe.TransitionDuration * ratio;
        if (segment != null)
          segment.SetStartAndLength((long)(segment.FromSceneAudioSample * ratio), (long)(segment.LengthSceneAudioSamples * ratio));
        MOLayoutKeyframe.TransitionDuration = newTransition;

        UpdateProperties();
      }
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    public static MovieObjectLayoutKeyframe CreateNew(MOManager moManager, FBProEditorUI.Data.VideoEditorCore editor, MOLayoutKeyframeMotionKind motionKind, double pos, double transitionDuration, MovieObject parentObj)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
      // Picks the earliest-starting keyframe that ends after pos, which is the one covering pos or
      // the next one after it. Its end, or else the parent end, bounds the new keyframe.
      MovieObjectLayoutKeyframe nextKeyFrame = parentObj.Siblings.Where(x => x is MovieObjectLayoutKeyframe && (x.EndTime > pos)).MinBy(x => x.StartTime) as MovieObjectLayoutKeyframe;
      double endTime = parentObj.EndTime;
      if (nextKeyFrame != null)
      {
        endTime = nextKeyFrame.EndTime;
      }
      // When that keyframe starts before pos, it is cut by a right resize to pos, with the
      // last-keyframe snap turned off. pos then moves to the end it actually got. For example,
      // keyframe [2,10] with pos 6 becomes [2,6], and the new keyframe fills 6..10.
      if ((nextKeyFrame != null) && (nextKeyFrame.StartTime < pos) &&
          nextKeyFrame.MoveResizeInternal(ResizeMode.ResizeRight, false, pos, nextKeyFrame, false, false))
      {
        pos = nextKeyFrame.EndTime;
      }
      double durationAvailable = endTime - pos;

      var mo = new MOLayoutKeyframe();

      // The project is made at least long enough to reach endTime, since pos + durationAvailable
      // equals endTime.
      moManager.CheckProjectDuration(pos + durationAvailable);
      long newSample = moManager.EditorCore.GetSampleByTime(pos);
      TImageSegment imgSegment = null;
      // A failed segment insert ends creation with null, before any sibling is added.
      if (!moManager.SegmentsManager.InsertDummyVideoObject(newSample, moManager.EditorCore.SamplesCount, ref imgSegment))
      {
        BBLog.Error(MethodBase.GetCurrentMethod(), "Failed on InsertDummyVideoObject");
        return null;
      }
      mo.SubType = MovieObjectUISubType.LayoutKeyframe;
      MovieObject.SaveMOBase(imgSegment.MovieObjectSegment, mo);

      MovieObjectLayoutKeyframe result = MovieObject.Create(moManager, null, imgSegment) as MovieObjectLayoutKeyframe;
      result.UpdateMOBase(mo);
      mo.MotionKind = motionKind;
      // A keyframe that was cut passes its geometry on, so the new keyframe starts from the same
      // layout. Otherwise the geometry is taken from the parent visual.
      if ((nextKeyFrame != null) && (nextKeyFrame.StartTime < pos))
      {
        mo.Origin = nextKeyFrame.MOLayoutKeyframe.Origin;
        mo.Size = nextKeyFrame.MOLayoutKeyframe.Size;
        mo.CropRect = nextKeyFrame.MOLayoutKeyframe.CropRect;
        mo.Angle = nextKeyFrame.MOLayoutKeyframe.Angle;
        mo.FlipHoriz = nextKeyFrame.MOLayoutKeyframe.FlipHoriz;
        mo.FlipVert = nextKeyFrame.MOLayoutKeyframe.FlipVert;
      }
      else
      {
        mo.Origin = parentObj.MOVisualBase.Origin;
        mo.Size = parentObj.MOVisualBase.Size;
        mo.CropRect = parentObj.MOVisualBase.CropRect;
        mo.Angle = parentObj.MOVisualBase.Angle;
        mo.FlipHoriz = parentObj.MOVisualBase.FlipHoriz;
        mo.FlipVert = parentObj.MOVisualBase.FlipVert;
      }
      mo.TransitionDuration = transitionDuration;
      mo.OnUpdateDuration();
      mo.Speed = parentObj.MOBase.Speed;

      // The speed is copied from the parent before the keyframe is added as a sibling.
      // UpdateProperties then applies the completed MOBase.
      parentObj.AddSibling(result, true);
      result.UpdateProperties();

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with success");

      return result;
    }

    public MovieObjectLayoutKeyframe(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) : base(moManager, moTrack, segment)
    {
    }
  }
}
