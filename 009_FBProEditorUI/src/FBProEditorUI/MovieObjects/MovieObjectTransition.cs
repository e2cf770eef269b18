/*
 * Wraps a transition effect segment as a movie object. The transition type is mapped to an effect
 * kind, the effect parameters are read from the segment on first use, and UpdateProperties writes
 * them back. A duration change is saved on the MOTransition data and then handed to the parent,
 * which realigns its siblings. A still-image sibling can be built from a video frame or an image
 * so the transition has a picture to work on. CreateNew inserts a new effect segment through the
 * segments manager and wraps it.
 */
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBUtils;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace FBProEditorUI.MovieObjects
{
    public class MovieObjectTransition : MovieObject
    {
        /// <summary>
        /// FadeColor and CrossColor share the fade-color kind, and CrossPush maps to the push kind.
        /// Every other type, including ones added later, falls back to CrossFade.
        /// </summary>
        public static TFBTransitionVideoEffectKindCore GetEffectKind(MOTransitionType type)
        {
            switch (type)
            {
                case MOTransitionType.FadeColor:
                case MOTransitionType.CrossColor:
                    return TFBTransitionVideoEffectKindCore.FBTransitionVideoEffectKindFadeColorSysColorCore;

                case MOTransitionType.CrossPush:
                    return TFBTransitionVideoEffectKindCore.tvePushWithVideo;

                default:
                    return TFBTransitionVideoEffectKindCore.CrossFade;
            }
        }

        public new MOTransition MOTransition
        {
            get { return MOBase as MOTransition; }
        }

        protected override Type GetObjectType()
        {
            return typeof(MOTransition);
        }

        /// <summary>
        /// This is null when the segment is not an effect segment; EffectType and
        /// VideoEffectParameters dereference it without checking.
        /// </summary>
        protected TEffectSegment effectSegment
        {
            get { return segment as TEffectSegment; }
        }

        public TVideoEffectTypeCore EffectType
        {
            get { return effectSegment.GetVideoEffectType(); }
        }

        protected TTransitionVideoEffectParametersCore _VideoEffectParameters;
        /// <summary>
        /// The parameters are created and filled from the segment only on first read, and later
        /// reads return the same instance. Edits made to it therefore reach the segment only when
        /// UpdateVideoEffectParameters pushes them back.
        /// </summary>
        public TTransitionVideoEffectParametersCore VideoEffectParameters
        {
            get
            {
                if (_VideoEffectParameters == null)
                {
                    _VideoEffectParameters = new TTransitionVideoEffectParametersCore();
                    effectSegment.GetVideoEffectParameters(_VideoEffectParameters);
                }
                return _VideoEffectParameters;
            }
        }

        /// <summary>
        /// Adds the transition's own video file to the base list when one is set; Union already
        /// removes the duplicates.
        /// </summary>
        protected override string[] GetMediaFiles()
        {
            var files = base.GetMediaFiles();
            if (!string.IsNullOrEmpty(VideoEffectParameters.TransitionVideo))
                files = files.Union(new string[] { VideoEffectParameters.TransitionVideo }).Distinct().ToArray();
            return files;
        }

        public override void UpdateProperties()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            base.UpdateProperties();
            UpdateVideoEffectParameters();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void UpdateVideoEffectParameters()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // If the parameters were never read, there are no local edits, so nothing is written
            // to the segment.
            if (_VideoEffectParameters != null)
                effectSegment.UpdateVideoEffectParameters(_VideoEffectParameters);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The new duration is stored and saved before UpdateLength, so the parent realigns its
        /// siblings against the saved length. With no parent, nothing is realigned.
        /// </summary>
        public virtual void SetLength(double duration)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, duration = {0}", duration);
            MOTransition.TransitionDuration = duration;
            SaveMOBase();
            UpdateLength();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public virtual void UpdateLength()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Parent?.AlignSiblingWithFixedLength(this);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// For a video, frame 0 at the given position is encoded as PNG into a temp file,
        /// registered as project media, and the temp file is deleted. For an image, the image's own
        /// file is registered. A video track spanning this transition's StartTime and Duration is
        /// then added for that media, given obj's geometry, and attached as a sibling. Any other
        /// object type leaves mi null.
        /// </summary>
        protected void CreateStaticImage(MovieObject obj, TFramePositionTypeCore position)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            FBMediaItem mi = null;
            if (obj is MovieObjectVideo)
            {
                var img = obj.segment.GetFrameImageFromMovieObjectSegment(0, position);
                img.Freeze();
                string tempFile = PrideVex.BBUtils.GetTempFile("image.png");
                using (var stream = new FileStream(tempFile, FileMode.Create))
                    MOBase.WriteBitmapToStream(img, stream);
                mi = moManager.EditorCore.fbProjectSettings.AddMedia(tempFile, false, false);
                PrideVex.BBUtils.TryDeleteFile(tempFile);
            }
            else if (obj is MovieObjectImage)
            {
                mi = moManager.EditorCore.fbProjectSettings.AddMedia(obj.MediaFullPath, false, false);
            }

            var image = moManager.AddMediaTrack(StartTime, Duration, mi, trackInfo: new FBMediaInfoCore.TMediaTrackInfoCore() { mttType = FBMediaInfoCore.TMediaTrackTypeCore.mttVideo, i32TrackIndex = 0 }).FirstOrDefault() as MovieObjectImage;
            UpdateImageProps(obj, image);
            AddSibling(image, true);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Uses the first image sibling; if there is none, nothing changes.
        /// </summary>
        public void UpdateImageProps(MovieObject obj)
        {
            UpdateImageProps(obj, _Siblings.FirstOrDefault(x => x is MovieObjectImage) as MovieObjectImage);
        }

        /// <summary>
        /// Origin, size and crop are copied so the still lines up with the source object.
        /// UpdateProperties then applies them.
        /// </summary>
        protected void UpdateImageProps(MovieObject obj, MovieObjectImage moImage)
        {
            if (moImage != null)
            {
                moImage.MOVisualBase.Origin = obj.MOVisualBase.Origin;
                moImage.MOVisualBase.Size = obj.MOVisualBase.Size;
                moImage.MOVisualBase.CropRect = obj.MOVisualBase.CropRect;
                moImage.UpdateProperties();
            }
        }

        /// <summary>
        /// startPos and endPos are fractions of the curve length. The slice is respaced so that X
        /// runs evenly from 0 to 1. When normalize is set, Y is rescaled so that the first and last
        /// points map to 0 and 1. For example, an 8-point curve with a range of 0.25–0.75 skips 2
        /// points, takes 4 and sets X to 0, 1/3, 2/3 and 1.
        /// </summary>
        protected static Tuple<double, double>[] GetPartCurve(Tuple<double, double>[] curve, double startPos, double endPos, bool normalize)
        {
            var part = curve.Skip((int)(curve.Length * startPos)).Take((int)(curve.Length * (endPos - startPos))).ToArray();
            if (part.Length > 0)
            {
                double step = 1d / (part.Length - 1);
                //place by step
                for (int i = 0; i < part.Length; i++)
                    part[i] = new Tuple<double, double>(step * i, part[i].Item2);
                //normalize
                if (normalize)
                {
                    double min = Math.Min(part[0].Item2, part[part.Length - 1].Item2);
                    double delta = 1d / Math.Abs(part[part.Length - 1].Item2 - part[0].Item2);
                    for (int i = 0; i < part.Length; i++)
                        part[i] = new Tuple<double, double>(part[i].Item1, (part[i].Item2 - min) * delta);
                }
            }
            return part;
        }

        /// <summary>
        /// Builds effect parameters from a start and a length in samples, with no audio fades. The
        /// project duration is checked against the end time before the segment is inserted. The
        /// result is null if insertion fails; otherwise the new segment is wrapped with no track.
        /// </summary>
        protected static MovieObjectTransition CreateNew(MOManager moManager, TFBTransitionVideoEffectKindCore effectKind, long startSample, long samplesCount)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            TTransitionVideoEffectParametersCore par = new TTransitionVideoEffectParametersCore()
            {
                PositionSceneAudioSampleIndex = startSample,
                SceneAudioSamplesLength = samplesCount,
                FadeInAudioSamplesLength = 0L,
                FadeOutAudioSamplesLength = 0L,
                TransitionVideoEffectKind = effectKind,
            };
            var endTime = moManager.EditorCore.GetSampleTime(startSample + samplesCount);
            moManager.CheckProjectDuration(endTime);

            TEffectSegment effectSegment = null;
            if (!moManager.SegmentsManager.InsertVideoEffect(par, ref effectSegment))
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, failed InsertVideoEffect");
                return null;
            }

            var mo = MovieObject.Create(moManager, null, effectSegment) as MovieObjectTransition;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with success");
            return mo;
        }

        public MovieObjectTransition(MOManager moManager, MovieObjectTrack moTrack, TSegment segment) : base(moManager, moTrack, segment)
        {
        }
    }
}
