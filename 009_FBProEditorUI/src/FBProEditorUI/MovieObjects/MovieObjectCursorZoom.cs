/*
 * Manages a cursor-zoom video effect placed as a sibling inside a parent object. Its typed base
 * record holds the enlarge factor and the zoom-in and zoom-out durations. UpdateProperties copies
 * those values into a lazily loaded parameter object and writes it back to the effect segment.
 * CreateNew clamps the requested length so it ends before the next effect sibling or the parent's
 * end, inserts a video effect segment, wraps it, attaches a fresh record, inherits the parent's
 * speed, pushes the properties and registers the object as a sibling. Moves and resizes delete an
 * object whose duration drops to zero. UpdateSpeed rescales the durations and the segment's sample
 * range by the ratio of the old speed to the new one.
 */
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBProEditorUI;
using FBProEditorUI.MovieObjects;
using System;
using System.Linq;
using System.Reflection;

namespace FBProEditorUI.MovieObjects
{
    public class MovieObjectCursorZoom : MovieObjectEffectBase
    {
        /// <summary>
        /// Backing store for ZoomEffectParameters; it stays null until the property is first read.
        /// </summary>
        protected TMousePointerZoomEffectParametersCore _ZoomEffectParameters;

        public MOCursorZoom MOCursorZoom
        {
            get
            {
                return MOBase as MOCursorZoom;
            }
        }

        protected override Type GetObjectType()
        {
            return typeof(MOCursorZoom);
        }

        /// <summary>
        /// Is null when the segment is not a TEffectSegment.
        /// </summary>
        protected TEffectSegment effectSegment
        {
            get
            {
                return segment as TEffectSegment;
            }
        }

        /// <summary>
        /// The first read creates the parameters and fills them from the segment; later reads
        /// return the same cached instance, so edits pile up on it until UpdateProperties writes it
        /// back.
        /// </summary>
        public TMousePointerZoomEffectParametersCore ZoomEffectParameters
        {
            get
            {
                if (_ZoomEffectParameters == null)
                {
                    _ZoomEffectParameters = new TMousePointerZoomEffectParametersCore();
                    effectSegment.GetVideoEffectParameters(_ZoomEffectParameters);
                }
                return _ZoomEffectParameters;
            }
        }

        public override void UpdateProperties()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The base update runs first, then the three record values overwrite their fields
            // before the whole parameter set is written back to the segment.
            base.UpdateProperties();

            ZoomEffectParameters.EnlargeBy_1_4 = this.MOCursorZoom.EnlargeBy;
            ZoomEffectParameters.ZoomInDurationSecs = this.MOCursorZoom.ZoomInDuration;
            ZoomEffectParameters.ZoomOutDurationSecs = this.MOCursorZoom.ZoomOutDuration;

            effectSegment.UpdateVideoEffectParameters(ZoomEffectParameters);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// After a successful change, a zero-length object deletes itself and any other length
        /// makes the record recompute its durations; the move result is returned even when the
        /// object was deleted.
        /// </summary>
        protected override bool MoveResize(ResizeMode mode, bool searchForPlace, double pos, MovieObject selfObject, bool noSiblingInvalidate = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool Result = base.MoveResize(mode, searchForPlace, pos, selfObject, noSiblingInvalidate);

            if (Result)
            {
                if (IsDurationZero)
                {
                    this.Delete();
                }
                else
                {
                    this.MOCursorZoom.OnUpdateDuration();
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", Result);
            return Result;
        }

        public void UpdateSpeed(double speed)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter speed: {0}", speed);

            // Speed changes of 0.000001 or less are ignored.
            if (Math.Abs(this.MOBase.Speed - speed) > 0.000001)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Speed is updated");

                // k is the ratio of old to new speed; going from 1 to 2 gives k = 0.5, so a 2 s
                // zoom-in becomes 1 s.
                double k = this.MOBase.Speed / speed;

                this.MOBase.Speed = speed;

                this.MOCursorZoom.ZoomInDuration *= k;
                this.MOCursorZoom.ZoomOutDuration *= k;

                // The start and length in samples scale by the same k and are truncated by the
                // cast; with k = 0.5, start 96000 and length 48001 become 48000 and 24000.
                if (segment != null)
                    segment.SetStartAndLength((long)(segment.FromSceneAudioSample * k), (long)(segment.LengthSceneAudioSamples * k));

                // Writes the rescaled durations back to the effect segment.
                UpdateProperties();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public static MovieObjectCursorZoom CreateNew(MOManager moManager, double pos, double duration, MovieObject parentObj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            MovieObject NextSibling;
            // The nearest effect sibling that starts after pos caps the end; with none, the
            // parent's end is the cap. For example, pos 10, parent end 30 and the next effect at
            // 18 clamp a requested 12 s to 8 s.
            NextSibling = parentObj.Siblings.Where(x => (x is MovieObjectEffectBase) && x.StartTime > pos).MinBy(x => x.StartTime);
            double MaxDuration = parentObj.EndTime;
            if (NextSibling != null)
                MaxDuration = NextSibling.StartTime;

            duration = Math.Min(duration, MaxDuration - pos);

            var MO = new MOCursorZoom();

            // Zoom-in and zoom-out durations start at zero here; UpdateProperties later writes the
            // record's values over them.
            var EffectParameters = new TMousePointerZoomEffectParametersCore()
            {
                PositionSceneAudioSampleIndex = moManager.EditorCore.GetSampleByTime(pos),
                SceneAudioSamplesLength = moManager.EditorCore.GetSampleByTime(duration),
                EnlargeBy_1_4 = MO.EnlargeBy,
                ZoomInDurationSecs = 0,
                ZoomOutDurationSecs = 0,
            };

            moManager.CheckProjectDuration(pos + duration);

            TEffectSegment ES = null;
            // InsertVideoEffect fills ES; if it fails, nothing is created and null is returned.
            if (!moManager.SegmentsManager.InsertVideoEffect(EffectParameters, ref ES))
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, failed InsertVideoEffect");
                return null;
            }

            MovieObjectCursorZoom NewObject = MovieObject.Create(moManager, null, ES) as MovieObjectCursorZoom;
            // The record is attached before its duration is recomputed and the parent's speed is
            // copied, so both act on the record the object now uses.
            NewObject.UpdateMOBase(MO);
            MO.OnUpdateDuration();
            MO.Speed = parentObj.MOBase.Speed;

            // The parameters are written to the segment before the object is registered as a
            // sibling of the parent.
            NewObject.UpdateProperties();

            parentObj.AddSibling(NewObject, true);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with success");

            return NewObject;
        }

        public MovieObjectCursorZoom(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) : base(moManager, moTrack, segment)
        {
        }
    }

}
