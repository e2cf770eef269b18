/*
 * Manages zoom-and-pan video effects that sit as siblings inside a parent and form a chain. Each
 * segment's main corners come from its own zoom rectangle, and its crop corners come from the
 * rectangle of the preceding zoom-pan, or from zero points when there is none. For that reason
 * UpdateProperties on one object also refreshes the next zoom-pan, which refreshes the one after
 * it. Move and resize limits are bounded by neighbouring effects and transitions. A right resize
 * of the last zoom-pan is pushed to the parent's end, moving or left-resizing an object pulls the
 * previous zoom-pan's end to meet it, and deleting an object closes the gap between its
 * neighbours. CreateNew can insert a new object inside an existing zoom-pan by trimming that one
 * and taking over its rectangle.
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
using System.Windows;

namespace FBProEditorUI.MovieObjects
{
    public class MovieObjectZoomPan : MovieObjectEffectBase
    {
        /// <summary>
        /// Backing store for ZoomPanEffectParameters; it stays null until the property is first
        /// read.
        /// </summary>
        protected TZoomPanEffectParametersCore _ZoomPanEffectParameters;

        /// <summary>
        /// The left limit starts at the parent's start and is raised twice: first by the
        /// latest-starting earlier effect, and then by the end of the latest earlier transition.
        /// </summary>
        protected override double GetLeftLimitTime()
        {
            double LeftLimitTime = this.Parent.StartTime;

            MovieObject LeftSibling;
            LeftSibling = this.Parent.Siblings.Where(x => (x is MovieObjectEffectBase) && x != this && x.StartTime < this.StartTime).MaxBy(x => x.StartTime);
            if (LeftSibling != null)
                LeftLimitTime = Math.Max(LeftLimitTime, LeftSibling is MovieObjectZoomPan ? LeftSibling.StartTime + (LeftSibling as MovieObjectZoomPan).MOZoomPan.ZoomInDuration : LeftSibling.EndTime);

            LeftSibling = this.Parent.Siblings.Where(x => (x is MovieObjectTransition) && x.StartTime < this.StartTime).MaxBy(x => x.StartTime);
            if (LeftSibling != null)
                LeftLimitTime = Math.Max(LeftLimitTime, LeftSibling.EndTime);

            return LeftLimitTime;
        }

        /// <summary>
        /// The right limit starts at the parent's end and is lowered to the start of the effect
        /// that ends soonest after this one, and to the start of the next transition.
        /// </summary>
        protected override double GetRightLimitTime()
        {
            double RightLimitTime = this.Parent.EndTime;

            MovieObject RightSibling;
            RightSibling = this.Parent.Siblings.Where(x => (x is MovieObjectEffectBase) && x != this && x.EndTime > this.EndTime).MinBy(x => x.EndTime);
            if (RightSibling != null)
                RightLimitTime = Math.Min(RightLimitTime, RightSibling.StartTime);

            RightSibling = this.Parent.Siblings.Where(x => (x is MovieObjectTransition) && x.StartTime > this.StartTime).MinBy(x => x.StartTime);
            if (RightSibling != null)
                RightLimitTime = Math.Min(RightLimitTime, RightSibling.StartTime);

            return RightLimitTime;
        }

        internal override void GetMediaLimits(out long sample, out long sampleLength, out double minDuration)
        {
            base.GetMediaLimits(out sample, out sampleLength, out minDuration);
            // The minimum duration reported is the zoom-in duration instead of the base value.
            minDuration = this.MOZoomPan.ZoomInDuration;
        }

        public MOZoomPan MOZoomPan
        {
            get
            {
                return MOBase as MOZoomPan;
            }
        }

        /// <summary>
        /// Gives the project's video size in pixels as a WPF Size.
        /// </summary>
        internal Size GetProjectSize()
        {
            return new Size(
                (double)moManager.EditorCore.VideoWidth,
                (double)moManager.EditorCore.VideoHeight
                );
        }

        protected override Type GetObjectType()
        {
            return typeof(MOZoomPan);
        }

        /// <summary>
        /// Contributes nothing to the bottom depth; only the top depth is assigned, through
        /// UpdateDepthInternal.
        /// </summary>
        protected override void UpdateBottomDepth(ref int depth)
        {
        }

        protected override void UpdateTopDepth(ref int depth)
        {
            UpdateDepthInternal(ref depth);
        }

        protected TEffectSegment effectSegment
        {
            get
            {
                return segment as TEffectSegment;
            }
        }

        /// <summary>
        /// The first read creates the parameters and fills them from the segment; later reads
        /// return the same cached instance.
        /// </summary>
        public TZoomPanEffectParametersCore ZoomPanEffectParameters
        {
            get
            {
                if (_ZoomPanEffectParameters == null)
                {
                    _ZoomPanEffectParameters = new TZoomPanEffectParametersCore();
                    effectSegment.GetVideoEffectParameters(_ZoomPanEffectParameters);
                }
                return _ZoomPanEffectParameters;
            }
        }

        public override void UpdateProperties()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The four main corners are copied from the zoom rectangle before the base update and
            // the parameter write.
            effectSegment.LeftTop = this.MOZoomPan.ZoomRect.TopLeft;
            effectSegment.RightTop = this.MOZoomPan.ZoomRect.TopRight;
            effectSegment.RightBottom = this.MOZoomPan.ZoomRect.BottomRight;
            effectSegment.LeftBottom = this.MOZoomPan.ZoomRect.BottomLeft;

            MovieObject LeftSibling;
            // The predecessor is the earlier-starting zoom-pan with the latest end; when there is
            // none, the crop corners fall back to zero points.
            LeftSibling = this.Parent?.Siblings.Where(x => x != this && x is MovieObjectZoomPan && x.StartTime < this.StartTime).MaxBy(x => x.EndTime);
            var SiblingZoomPan = LeftSibling as MovieObjectZoomPan;
            effectSegment.LeftTopCrop = SiblingZoomPan?.MOZoomPan.ZoomRect.TopLeft ?? new Point();
            effectSegment.RightTopCrop = SiblingZoomPan?.MOZoomPan.ZoomRect.TopRight ?? new Point();
            effectSegment.RightBottomCrop = SiblingZoomPan?.MOZoomPan.ZoomRect.BottomRight ?? new Point();
            effectSegment.LeftBottomCrop = SiblingZoomPan?.MOZoomPan.ZoomRect.BottomLeft ?? new Point();

            base.UpdateProperties();

            // Zoom-out is always zero. Easing selects the curve shape and Linear selects the
            // linear shape, while any other motion kind selects linear and also forces the zoom-in
            // to zero.
            ZoomPanEffectParameters.ZoomInDurationSecs = this.MOZoomPan.ZoomInDuration;
            ZoomPanEffectParameters.ZoomOutDurationSecs = 0;
            switch (this.MOZoomPan.MotionKind)
            {
                case MOZoomPanMotionKind.Easing:
                    ZoomPanEffectParameters.CurveType = TEasyCurveTypeCore.curve;
                    break;
                case MOZoomPanMotionKind.Linear:
                    ZoomPanEffectParameters.CurveType = TEasyCurveTypeCore.linear;
                    break;
                default:
                    ZoomPanEffectParameters.CurveType = TEasyCurveTypeCore.linear;
                    ZoomPanEffectParameters.ZoomInDurationSecs = 0;
                    break;
            }
            ZoomPanEffectParameters.BlurIntensityMultiplier = this.MOZoomPan.BlurIntensity;
            ZoomPanEffectParameters.BlurSampleCount_8_16 = this.MOZoomPan.BlurSampleCount;

            effectSegment.UpdateVideoEffectParameters(ZoomPanEffectParameters);

            MovieObject RightSibling;
            // The successor's crop corners depend on this rectangle, so it is refreshed as well;
            // each refresh moves to a strictly later start, so the chain ends at the last
            // zoom-pan.
            RightSibling = this.Parent?.Siblings.Where(x => x != this && x is MovieObjectZoomPan && x.StartTime > this.StartTime).MinBy(x => x.StartTime);
            SiblingZoomPan = RightSibling as MovieObjectZoomPan;
            if (SiblingZoomPan != null)
                SiblingZoomPan.UpdateProperties();//For update it's LeftCrop

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override MovieObject Split(double pos)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The part returned by the base split gets a zero zoom-in duration; a null result is
            // passed through unchanged.
            MovieObject NewObj = base.Split(pos);
            MovieObjectZoomPan NewObjZoomPan = NewObj as MovieObjectZoomPan;
            NewObjZoomPan?.SetZoomInDuration(0);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter with {0}", NewObj != null);
            return NewObj;
        }

        /// <summary>
        /// checkLastZoomPan enables the rule that stretches the last zoom-pan to the parent's end;
        /// CreateNew turns it off so it can trim an existing object to an exact point.
        /// </summary>
        private bool MoveResizeInternal(ResizeMode mode, bool searchForPlace, double pos, MovieObject selfObject, bool checkLastZoomPan, bool noSiblingInvalidate)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (mode == ResizeMode.ResizeRight)
            {
                if (checkLastZoomPan)
                {
                    if (!this.Parent.Siblings.Any(x => x != this && x is MovieObjectZoomPan && x.StartTime > this.StartTime))
                    {
                        // For example, the last zoom-pan dragged to 12 inside a parent that ends
                        // at 20 gets pos 20.
                        pos = Parent.EndTime;//Force resize to right edge if last ZoomPan in parent
                    }
                }
            }
            bool Res = base.MoveResize(mode, searchForPlace, pos, selfObject, false);
            if (Res)
            {
                // An object of four samples or fewer is deleted rather than kept.
                if (this.SamplesCount <= 4)
                {
                    Delete();
                }
                else
                {
                    this.MOZoomPan.OnUpdateDuration();
                    // After a move or left resize, the predecessor is asked to extend its right
                    // edge to this start. If that succeeds, this object is moved again to the
                    // predecessor's actual end: a target of 10 with the predecessor stopping at
                    // 9.5 moves this object to 9.5.
                    if (mode == ResizeMode.Move || mode == ResizeMode.ResizeLeft)
                    {
                        MovieObjectZoomPan MOZP;
                        MOZP = Parent.Siblings.Where(x => x != this && x is MovieObjectZoomPan && x.StartTime < this.StartTime).MaxBy(x => x.EndTime) as MovieObjectZoomPan;
                        if (MOZP?.MoveResize(ResizeMode.ResizeRight, this.StartTime, noSiblingInvalidate) == true)
                            base.MoveResize(mode, searchForPlace, MOZP.EndTime, selfObject, false);
                    }
                    // Refreshes this object's corners and, through the chain, those of every
                    // following zoom-pan.
                    UpdateProperties();
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", Res);
            return Res;
        }

        protected override bool MoveResize(ResizeMode mode, bool searchForPlace, double pos, MovieObject selfObject, bool noSiblingInvalidate = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Callers outside this class always get the last-zoom-pan rule.
            bool Res = MoveResizeInternal(mode, searchForPlace, pos, selfObject, true, noSiblingInvalidate);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", Res);
            return Res;
        }

        public override bool Delete()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The bounds are captured before the base delete so the neighbours can be fitted to
            // the space that was freed.
            double StartTime = this.StartTime;
            double EndTime = this.EndTime;
            bool Res = base.Delete();

            if (Res)
            {
                MovieObjectZoomPan MOZP;
                // The predecessor stretches right to the deleted end, and the successor's left
                // edge goes to where the predecessor actually ended. With A 0–5, B 5–10 deleted
                // and C 10–15, A grows to 10 and C keeps 10 but reloads its crop corners from A.
                MOZP = Parent.Siblings.Where(x => x is MovieObjectZoomPan && x.StartTime < StartTime).MaxBy(x => x.EndTime) as MovieObjectZoomPan;
                MOZP?.MoveResize(ResizeMode.ResizeRight, EndTime, false);
                EndTime = MOZP?.EndTime ?? EndTime;
                MOZP = Parent.Siblings.Where(x => x is MovieObjectZoomPan && x.StartTime > StartTime).MinBy(x => x.StartTime) as MovieObjectZoomPan;
                MOZP?.MoveResize(ResizeMode.ResizeLeft, EndTime, false);
                MOZP?.UpdateProperties();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", Res);

            return Res;
        }

        public override void OnWidthHeightChanged()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            base.OnWidthHeightChanged();

            var Rect = this.MOZoomPan.ZoomRect;
            this.MOZoomPan.ZoomRect = Rect;//NOTE: ZoomRect is updated depending on new project width\height
            // The rectangle read before the reassignment is compared with the result, so the
            // segment is rewritten only when the rectangle actually changed.
            if (this.MOZoomPan.ZoomRect != Rect)
                UpdateProperties();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Always returns true; the new zoom-in is written to the segment at once.
        /// </summary>
        public bool SetZoomInDuration(double duration)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, duration: {0}", duration);
            this.MOZoomPan.ZoomInDuration = duration;
            UpdateProperties();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return true;
        }

        /// <summary>
        /// Works like the cursor-zoom rescale with k equal to old speed divided by new speed. Going
        /// from 2 to 1 gives k = 2, so a 1 s zoom-in becomes 2 s and the segment's start and length
        /// double.
        /// </summary>
        public void UpdateSpeed(double speed)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter speed: {0}", speed);

            if (Math.Abs(this.MOBase.Speed - speed) > 0.000001)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Speed is updated");

                double k = this.MOBase.Speed / speed;

                this.MOBase.Speed = speed;

                var NewZIDuration = this.MOZoomPan.ZoomInDuration * k;

                if (segment != null)
                    segment.SetStartAndLength((long)(segment.FromSceneAudioSample * k), (long)(segment.LengthSceneAudioSamples * k));

                this.MOZoomPan.ZoomInDuration = NewZIDuration;
                UpdateProperties();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public static MovieObjectZoomPan CreateNew(MOManager moManager, MOZoomPanMotionKind motionKind, double pos, double zoomInDuration, MovieObject parentObj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            MovieObjectZoomPan NextSibling;
            // Picks the earliest-starting zoom-pan that ends after pos; the new object ends where
            // that one ends, or at the parent's end when there is none.
            NextSibling = parentObj.Siblings.Where(x => x is MovieObjectZoomPan && x.EndTime > pos).MinBy(x => x.StartTime) as MovieObjectZoomPan;
            double Duration = parentObj.EndTime;
            if (NextSibling != null)
                Duration = NextSibling.EndTime;

            Rect newZoomRect = Rect.Empty;
            // When pos falls inside that zoom-pan, its rectangle is copied and it is trimmed to
            // pos. The new object starts at the trimmed end: inserting at 7 into 4–12 gives 4–7
            // and a new object spanning 7–12.
            if ((NextSibling != null) && (NextSibling.StartTime < pos))
            {
                newZoomRect = NextSibling.MOZoomPan.ZoomRect;
                NextSibling.MoveResizeInternal(ResizeMode.ResizeRight, false, pos, NextSibling, false, false);//insert on previous
                pos = NextSibling.EndTime;
            }
            Duration = Duration - pos;

            var MO = new MOZoomPan();
            var EffectParameters = new TZoomPanEffectParametersCore()
            {
                PositionSceneAudioSampleIndex = moManager.EditorCore.GetSampleByTime(pos),
                SceneAudioSamplesLength = moManager.EditorCore.GetSampleByTime(Duration),
            };

            moManager.CheckProjectDuration(pos + Duration);

            TEffectSegment ES = null;
            if (!moManager.SegmentsManager.InsertVideoEffect(EffectParameters, ref ES))
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, failed InsertVideoEffect");
                return null;
            }

            MovieObjectZoomPan NewObject = MovieObject.Create(moManager, null, ES) as MovieObjectZoomPan;
            NewObject.UpdateMOBase(MO);
            MO.MotionKind = motionKind;
            // An empty rectangle means nothing was inherited, so the record keeps its default
            // rectangle.
            if (newZoomRect.IsEmpty == false)
                MO.ZoomRect = newZoomRect;
            MO.ZoomInDuration = zoomInDuration;
            MO.OnUpdateDuration();
            MO.Speed = parentObj.MOBase.Speed;

            // Registration as a sibling comes before UpdateProperties, which looks up the
            // preceding and following zoom-pans through Parent to set the crop corners and refresh
            // the successor.
            parentObj.AddSibling(NewObject, true);
            NewObject.UpdateProperties();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with success");

            return NewObject;
        }

        public MovieObjectZoomPan(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) : base(moManager, moTrack, segment)
        {
        }
    }

}
