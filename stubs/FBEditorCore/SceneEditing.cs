// Stand-in for the whole-movie editing and the special objects of the maker's native video engine
// scene (FBEditorCore): cut, crop, speed change, freeze frame, empty space, transitions, zoom/pan,
// audio fades and tones, graphics effects. Only positions, lengths and parameters are kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace FBEditorCore
{
    public partial class TFBSceneCore
    {
        IEnumerable<TFBMovieObjectCore> Chosen(int[] aObjectIds) { return Objects.Where(o => aObjectIds == null || aObjectIds.Contains(o.Id)).ToList(); }

        /// <summary>Shifts every segment from the position on by the delta.</summary>
        static void ShiftFrom(TFBMovieObjectCore o, long from, long delta)
        {
            foreach (TFBMovieObjectSegment s in o.SegmentsList.Where(x => x.From >= from)) s.From += delta;
        }

        /// <summary>Cuts the range out of the objects; with bShift the rest of the movie moves left to close the gap.</summary>
        public bool DeleteMoviePart(long i64FromSceneAudioSample, long i64LengthSceneAudioSamples, bool bShift, int[] aObjectIds)
        {
            if (i64FromSceneAudioSample < 0 || i64LengthSceneAudioSamples <= 0) return false;
            foreach (TFBMovieObjectCore o in Chosen(aObjectIds))
            {
                List<TFBMovieObjectSegment> range = o.RangeSegments(i64FromSceneAudioSample, i64LengthSceneAudioSamples);
                if (bShift)
                {
                    o.SegmentsList.RemoveAll(range.Contains);
                    ShiftFrom(o, i64FromSceneAudioSample + i64LengthSceneAudioSamples, -i64LengthSceneAudioSamples);
                }
                else foreach (TFBMovieObjectSegment s in range) s.Empty = true;
                o.JoinSubsequentEmptySegments();
            }
            if (bShift) FBProjectCore.AudioSamplesNumber = Math.Max(i64FromSceneAudioSample, FBProjectCore.AudioSamplesNumber - i64LengthSceneAudioSamples);
            return true;
        }

        /// <summary>Keeps only the range of the objects.</summary>
        public bool CropMoviePart(long i64FromSceneAudioSample, long i64LengthSceneAudioSamples, bool bShift, int[] aObjectIds)
        {
            if (i64FromSceneAudioSample < 0 || i64LengthSceneAudioSamples <= 0) return false;
            long end = i64FromSceneAudioSample + i64LengthSceneAudioSamples;
            long total = Math.Max(FBProjectCore.AudioSamplesNumber, Objects.SelectMany(o => o.SegmentsList).Select(s => s.From + s.Length).DefaultIfEmpty(0).Max());
            if (total > end) DeleteMoviePart(end, total - end, bShift, aObjectIds);
            if (i64FromSceneAudioSample > 0) DeleteMoviePart(0, i64FromSceneAudioSample, bShift, aObjectIds);
            return true;
        }

        /// <summary>Plays the range at the ratio (media per scene time); with bShift the rest of the movie follows the new length.</summary>
        public bool ChangeSpeedOfMoviePart(long i64FromSceneAudioSample, long i64LengthSceneAudioSamples, Tuple<long, long> tRatio, bool bShift, int[] aObjectIds)
        {
            if (i64LengthSceneAudioSamples <= 0 || tRatio == null || tRatio.Item1 <= 0 || tRatio.Item2 <= 0) return false;
            long newLength = i64LengthSceneAudioSamples * tRatio.Item2 / tRatio.Item1;
            foreach (TFBMovieObjectCore o in Chosen(aObjectIds))
            {
                List<TFBMovieObjectSegment> range = o.RangeSegments(i64FromSceneAudioSample, i64LengthSceneAudioSamples);
                if (bShift) ShiftFrom(o, i64FromSceneAudioSample + i64LengthSceneAudioSamples, newLength - i64LengthSceneAudioSamples);
                foreach (TFBMovieObjectSegment s in range)
                {
                    s.From = i64FromSceneAudioSample + (s.From - i64FromSceneAudioSample) * tRatio.Item2 / tRatio.Item1;
                    s.Length = s.Length * tRatio.Item2 / tRatio.Item1;
                    s.SpeedRatio = new Tuple<long, long>(s.SpeedRatio.Item1 * tRatio.Item1, s.SpeedRatio.Item2 * tRatio.Item2);
                }
            }
            if (bShift) FBProjectCore.AudioSamplesNumber += newLength - i64LengthSceneAudioSamples;
            return true;
        }

        /// <summary>Opens a gap of the length at the position in the objects.</summary>
        public bool InsertEmptySpace(long i64FromSceneAudioSample, long i64LengthSceneAudioSamples, bool bShift, int[] aObjectIds)
        {
            if (i64FromSceneAudioSample < 0 || i64LengthSceneAudioSamples <= 0) return false;
            foreach (TFBMovieObjectCore o in Chosen(aObjectIds)) o.InsertEmptySegment(i64FromSceneAudioSample, i64LengthSceneAudioSamples);
            FBProjectCore.AudioSamplesNumber += i64LengthSceneAudioSamples;
            return true;
        }

        /// <summary>Holds the frame at the position for the length: the rest of the movie moves right.</summary>
        public bool FreezeFrame(long i64FromSceneAudioSample, long i64LengthSceneAudioSamples, bool bShift, int[] aObjectIds)
        {
            if (i64FromSceneAudioSample < 0 || i64LengthSceneAudioSamples <= 0) return false;
            foreach (TFBMovieObjectCore o in Chosen(aObjectIds))
            {
                TFBMovieObjectSegment at = o.SegmentsList.FirstOrDefault(s => s.From <= i64FromSceneAudioSample && i64FromSceneAudioSample < s.From + s.Length);
                o.InsertEmptySegment(i64FromSceneAudioSample, i64LengthSceneAudioSamples);
                if (at == null || at.Empty) continue;
                TFBMovieObjectSegment gap = o.SegmentsList.First(s => s.Empty && s.From == i64FromSceneAudioSample && s.Length == i64LengthSceneAudioSamples);
                TFBMovieObjectSegment still = at.CopyTo(o, gap.Id);
                still.From = gap.From; still.Length = gap.Length;
                still.MediaStart = at.MediaStart + at.ToMedia(i64FromSceneAudioSample - at.From);
                still.SpeedRatio = new Tuple<long, long>(0, 1);
                o.SegmentsList[o.SegmentsList.IndexOf(gap)] = still;
            }
            FBProjectCore.AudioSamplesNumber += i64LengthSceneAudioSamples;
            return true;
        }

        /// <summary>A copy of the object and all its segments (new ids).</summary>
        public bool CloneObject(TFBMovieObjectCore pObject, bool bDuplicateFiles, out TFBMovieObjectCore pClone)
        {
            pClone = null;
            if (pObject == null || !Objects.Contains(pObject)) return false;
            pClone = CloneEmpty(pObject);
            foreach (TFBMovieObjectSegment s in pObject.SegmentsList) pClone.SegmentsList.Add(s.CopyTo(pClone, NextSegmentId()));
            return true;
        }

        /// <summary>Copies every object of the other scene into this one, moved to the position.</summary>
        public bool InsertObjectsFromScene(long i64PositionSceneAudioSampleIndex, TFBSceneCore pScene, bool bReserved, ref TFBMovieObjectCore[] aNewObjects)
        {
            if (pScene == null || pScene == this) return false;
            List<TFBMovieObjectCore> list = new List<TFBMovieObjectCore>();
            foreach (TFBMovieObjectCore src in pScene.Objects)
            {
                TFBMovieObjectCore o = CloneEmpty(src);
                o.ParentId = -1;
                foreach (TFBMovieObjectSegment s in src.SegmentsList)
                {
                    TFBMovieObjectSegment c = s.CopyTo(o, NextSegmentId());
                    c.From += i64PositionSceneAudioSampleIndex;
                    o.SegmentsList.Add(c);
                }
                if (i64PositionSceneAudioSampleIndex > 0) o.SegmentsList.Insert(0, o.NewSegment(0, i64PositionSceneAudioSampleIndex, true));
                FBProjectCore.AudioSamplesNumber = Math.Max(FBProjectCore.AudioSamplesNumber, o.SegmentsList.Max(x => x.From + x.Length));
                list.Add(o);
            }
            aNewObjects = list.ToArray();
            return true;
        }

        /// <summary>A video track with no media over the whole movie.</summary>
        public bool InsertEmptySceneAsTrack(out TFBMovieObjectCore pTrackObject)
        {
            pTrackObject = AddObject(TFBMovieObjectType.Video, 0, Math.Max(1, AudioSamplesNumber));
            return true;
        }

        TFBMovieObjectCore AddEffect(TFBMovieObjectType type, TEffectParametersCore p)
        {
            TFBMovieObjectCore o = AddObject(type, p.PositionSceneAudioSampleIndex, p.SceneAudioSamplesLength);
            o.EffectParameters = p;
            return o;
        }

        public bool InsertZoomPanObject(long i64PositionSceneAudioSampleIndex, long i64ZoomInSceneAudioSamples, long i64SceneAudioSamplesLength, long i64ZoomOutSceneAudioSamples,
            Int32Rect tZoomRect, TEasyCurveTypeCore CurveType, out TFBMovieObjectCore pMovieObject)
        {
            pMovieObject = null;
            if (i64SceneAudioSamplesLength <= 0 || tZoomRect.Width <= 0 || tZoomRect.Height <= 0) return false;
            pMovieObject = AddEffect(TFBMovieObjectType.ZoomPanEffect, new TZoomPanEffectParametersCore
            {
                PositionSceneAudioSampleIndex = i64PositionSceneAudioSampleIndex, SceneAudioSamplesLength = i64SceneAudioSamplesLength,
                Left = tZoomRect.X, Top = tZoomRect.Y, Width = tZoomRect.Width, Height = tZoomRect.Height, CurveType = CurveType,
                ZoomInDurationSecs = (double)i64ZoomInSceneAudioSamples / AudioSampleRate, ZoomOutDurationSecs = (double)i64ZoomOutSceneAudioSamples / AudioSampleRate
            });
            return true;
        }

        public bool InsertVideoTransitionObject(long i64PositionSceneAudioSampleIndex, long i64SceneAudioSamplesLength, TFBTransitionVideoEffectKindCore Kind, long i64FadeSceneAudioSamplesLength, out TFBMovieObjectCore pMovieObject)
        {
            pMovieObject = null;
            if (i64SceneAudioSamplesLength <= 0) return false;
            pMovieObject = AddEffect(TFBMovieObjectType.Transition, new TTransitionVideoEffectParametersCore
            {
                PositionSceneAudioSampleIndex = i64PositionSceneAudioSampleIndex, SceneAudioSamplesLength = i64SceneAudioSamplesLength, TransitionVideoEffectKind = Kind,
                FadeInAudioSamplesLength = i64FadeSceneAudioSamplesLength, FadeOutAudioSamplesLength = i64FadeSceneAudioSamplesLength
            });
            return true;
        }

        public bool InsertVideoTransitionEffectFromVideoObject(long i64PositionSceneAudioSampleIndex, long i64SceneAudioSamplesLength, string sTransitionVideoRelative, int i32TrackIndex,
            TFBTransitionVideoEffectKindCore Kind, TFadeEffectKindCore FadeKind, out TFBMovieObjectCore pMovieObject)
        {
            pMovieObject = null;
            if (i64SceneAudioSamplesLength <= 0 || string.IsNullOrEmpty(sTransitionVideoRelative)) return false;
            pMovieObject = AddEffect(TFBMovieObjectType.Transition, new TTransitionVideoEffectParametersCore
            {
                PositionSceneAudioSampleIndex = i64PositionSceneAudioSampleIndex, SceneAudioSamplesLength = i64SceneAudioSamplesLength, TransitionVideoEffectKind = Kind,
                TransitionVideo = sTransitionVideoRelative
            });
            pMovieObject.Files.Add(sTransitionVideoRelative);
            return true;
        }

        /// <summary>The effect's parameters are kept as given.</summary>
        public bool InsertGraphicsEffectObject(long i64PositionSceneAudioSampleIndex, long i64SceneAudioSamplesLength, Dictionary<string, object> dictParameters, ref TFBMovieObjectCore pMovieObject)
        {
            if (i64SceneAudioSamplesLength <= 0 || dictParameters == null) return false;
            pMovieObject = AddObject(TFBMovieObjectType.VideoEffect, i64PositionSceneAudioSampleIndex, i64SceneAudioSamplesLength);
            pMovieObject.EffectParameters = new Dictionary<string, object>(dictParameters);
            return true;
        }

        public bool InsertAudioFadeObject(long i64PositionSceneAudioSampleIndex, long i64SceneAudioSamplesLength, TFadeAudioEffectKindCore Kind, out TFBMovieObjectCore pMovieObject)
        {
            pMovieObject = null;
            if (i64SceneAudioSamplesLength <= 0) return false;
            double secs = (double)i64SceneAudioSamplesLength / AudioSampleRate;
            bool fadeIn = Kind == TFadeAudioEffectKindCore.TFadeInAudio;
            pMovieObject = AddEffect(TFBMovieObjectType.AudioEffect, new TAudioFadeEffectParametersCore
            {
                PositionSceneAudioSampleIndex = i64PositionSceneAudioSampleIndex, SceneAudioSamplesLength = i64SceneAudioSamplesLength,
                AudioEffectDirection = fadeIn ? TAudioEffectDirectionCore.aedIn : TAudioEffectDirectionCore.aedFadeOut, FadeInSecs = fadeIn ? secs : 0, FadeOutSecs = fadeIn ? 0 : secs
            });
            return true;
        }

        public bool InsertAudioCrossFadeObject(long i64PositionSceneAudioSampleIndex, long i64SceneAudioSamplesLength, out TFBMovieObjectCore pMovieObject)
        {
            pMovieObject = null;
            if (i64SceneAudioSamplesLength <= 0) return false;
            double secs = (double)i64SceneAudioSamplesLength / AudioSampleRate;
            pMovieObject = AddEffect(TFBMovieObjectType.AudioEffect, new TAudioFadeEffectParametersCore
            {
                PositionSceneAudioSampleIndex = i64PositionSceneAudioSampleIndex, SceneAudioSamplesLength = i64SceneAudioSamplesLength,
                AudioEffectDirection = TAudioEffectDirectionCore.aedBothisCore, FadeInSecs = secs, FadeOutSecs = secs
            });
            return true;
        }

        /// <summary>An audio object that plays a tone; it has no media file.</summary>
        public bool InsertAudioToneGeneratorObject(long i64PositionSceneAudioSampleIndex, long i64SceneAudioSamplesLength, out TFBMovieObjectCore pMovieObject)
        {
            pMovieObject = null;
            if (i64SceneAudioSamplesLength <= 0) return false;
            pMovieObject = AddObject(TFBMovieObjectType.Audio, i64PositionSceneAudioSampleIndex, i64SceneAudioSamplesLength);
            return true;
        }

        public double VideoMasterTrackImageSizeMultiplierForHQZoomPan { get; private set; } = 1.0;
        public void SetVideoMasterTrackImageSizeMultiplierForHQZoomPan(double dMultiplier) { VideoMasterTrackImageSizeMultiplierForHQZoomPan = dMultiplier; }

        /// <summary>Writes one line per object and per segment to the file.</summary>
        public void LogObjectsAndSegments(string sFilename)
        {
            List<string> lines = new List<string>();
            foreach (TFBMovieObjectCore o in Objects)
            {
                lines.Add(string.Format("object {0} {1} depth {2} parent {3} files [{4}]", o.Id, o.Type, o.Depth, o.ParentId, string.Join(", ", o.Files)));
                foreach (TFBMovieObjectSegment s in o.SegmentsList)
                    lines.Add(string.Format("  segment {0} from {1} length {2}{3}{4} media {5} speed {6}/{7}", s.Id, s.From, s.Length, s.Empty ? " empty" : "", s.Enabled ? "" : " disabled", s.MediaStart, s.SpeedRatio.Item1, s.SpeedRatio.Item2));
            }
            File.WriteAllLines(sFilename, lines);
        }
    }
}
