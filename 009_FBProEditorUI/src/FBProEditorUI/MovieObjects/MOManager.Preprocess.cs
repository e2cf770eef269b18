/*
 * Converts imported movie objects and segments into the editor's UI model. It turns webcam capture
 * entries into webcam video objects, splitting segments where a camera entry starts, and it gives
 * child video segments full-frame video settings. It also rebuilds a whole project into tracks.
 * That rebuild splits cursor-overlay segments at video-segment boundaries and walks every segment
 * in ascending depth. Video, slide and text-image segments each get a track, and cursor pieces are
 * paired with videos. Fade and fade-through-color effects are rewritten into separate fade-in and
 * fade-out effects, whose settings are stored as UTF-8 JSON in segment CustomData, and the result
 * is recorded in the undo manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using FBEditorCore;
using BBLogLibraryCore;
using FBEditorWrappersAndHelpers;
using FBMediaInfoCore;
using System.Windows.Shapes;
using System.Windows;
using Newtonsoft.Json;
using XamlAnimatedGif;
using FBUtils;

namespace FBProEditorUI.MovieObjects
{
    public partial class MOManager
    {
        /// <summary>
        /// Builds one webcam video object per camera entry and saves it on the segment holding that
        /// entry's time. Camera timestamps are relative to the start of the first non-empty
        /// segment. Nothing happens when there are no camera entries or no non-empty segments, and
        /// a null data only logs a warning.
        /// </summary>
        private void PreprocessWebcamMetadata(TFBMovieObjectCore obj, TFBMetaData data)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (data != null)
            {
                if (data.VideoCaptureTrackMetadataCore != null && data.VideoCaptureTrackMetadataCore.Length > 0)
                {
                    int numSegs = obj.Segments.Count(x => !x.Empty);
                    if (numSegs > 0)
                    {
                        // Offset in milliseconds. For example, a first non-empty segment starting
                        // at 2.5 s gives 2500, so a camera entry at 1000 ms maps to position 3.5
                        // s.
                        long fromMs = (long)(obj.Segments.FirstOrDefault(x => !x.Empty).StartIncludingAtSecsDouble * 1000);
                        foreach (var camera in data.VideoCaptureTrackMetadataCore)
                        {
                            double pos = (camera.TimestampMs + fromMs) / 1000.0;
                            // Segments are matched as half-open ranges, start included and end
                            // excluded, so a position exactly on a boundary belongs to the later
                            // segment. Entries that fall in no non-empty segment are skipped.
                            TFBMovieObjectSegment seg = obj.Segments.FirstOrDefault(x => !x.Empty && pos >= x.StartIncludingAtSecsDouble && pos < x.EndExcludingAtSecsDouble);

                            if (seg != null)
                            {
                                MOVideo mo = new MOVideo();
                                mo.SubType = MovieObjectUISubType.VideoWebcam;
                                switch (camera.Shape)
                                {
                                    case TVideoCaptureShapeCore.Oval:
                                        // The smaller side is cast to int before halving, so this
                                        // is integer division. Example: 200x150 with radius 60
                                        // gives minSize 75 and CornerRadiusNum 0.8, and any radius
                                        // above 75 clamps to 1. Shapes other than these two cases
                                        // leave CornerRadiusNum unset here.
                                        int minSize = (int)Math.Min(camera.Width, camera.Height) / 2;
                                        mo.CornerRadiusNum = Math.Min((double)camera.Radius / minSize, 1);
                                        break;
                                    case TVideoCaptureShapeCore.RectangleWithRoundCorners:
                                        mo.CornerRadiusNum = 1;
                                        break;
                                }
                                mo.Origin = new Point(camera.Left, camera.Top);
                                mo.Size = new Size(camera.Width, camera.Height);
                                // Crops the source around its center to the camera's aspect ratio.
                                // Example: a 1920x1080 source (ratio 1.78) and a 200x200 camera
                                // (ratio 1.0) give crop width 1080 and X 420, a centered 1080x1080
                                // square. A source narrower than the camera trims top and bottom
                                // instead.
                                Rect cropRect = new Rect(0, 0, obj.SourceWidth, obj.SourceHeight);
                                double cropRatio = (double)obj.SourceWidth / obj.SourceHeight;
                                double camRatio = (double)camera.Width / camera.Height;
                                if (cropRatio > camRatio)
                                {
                                    cropRect.Width = obj.SourceHeight * camRatio;
                                    cropRect.X = (obj.SourceWidth - cropRect.Width) / 2;
                                }
                                else
                                {
                                    cropRect.Height = obj.SourceWidth / camRatio;
                                    cropRect.Y = (obj.SourceHeight - cropRect.Height) / 2;
                                }
                                mo.CropRect = cropRect;

                                // A non-zero timestamp splits the containing segment at the
                                // entry's position, and the segment returned through otherSeg
                                // becomes the target for the settings. An entry at timestamp 0
                                // uses the segment found above without splitting.
                                if (camera.TimestampMs > 0)
                                {
                                    // Splitting works on TSegment, so the matching segment is
                                    // looked up by both this movie object's id and the segment id.
                                    var parentSeg = SegmentsManager.VideoSegmentsList.FirstOrDefault(x => x.CurrentMovieObjectId == obj.Id && x.Id == seg.Id);
                                    if (parentSeg != null)
                                    {
                                        TSegment otherSeg = null;
                                        if (parentSeg.Split(EditorCore.GetSampleByTime(pos), ref otherSeg, false))
                                        {
                                            seg = otherSeg.MovieObjectSegment;
                                            // For a hidden camera, the piece returned by the split
                                            // is removed and nothing is saved for this entry.
                                            if (!camera.Visible)
                                            {
                                                otherSeg.Remove();
                                                seg = null;
                                            }
                                        }
                                        else
                                        {
                                            // When the split fails, seg is still the whole
                                            // containing segment, so a visible camera's settings
                                            // are saved on it.
                                            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed splitting segment at {0}", pos);
                                        }                                            
                                    }
                                    else
                                    {
                                        BBLog.Error(MethodBase.GetCurrentMethod(), "Unable to find a segment via SegmentManager");
                                    }

                                }
                                // Only visible entries are saved. When no split happened, a hidden
                                // entry changes nothing.
                                if (camera.Visible)
                                {
                                    MovieObject.SaveMOBase(seg, mo);
                                }
                            }
                        }
                    }
                }
            }
            else { BBLog.Warning(MethodBase.GetCurrentMethod(), "No FB media data"); }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }



        /// <summary>
        /// Gives every non-empty segment of the object the same full-frame video settings of the
        /// given subtype. The origin is 0,0, and size and crop both equal the source dimensions.
        /// One MOVideo instance is passed to each SaveMOBase call.
        /// </summary>
        private void PreprocessChildVideo(TFBMovieObjectCore obj, MovieObjectUISubType subType)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            MOVideo mo = new MOVideo();
            mo.SubType = subType;
            mo.Origin = new Point(0, 0);
            mo.Size = new Size(obj.SourceWidth, obj.SourceHeight);
            mo.CropRect = new Rect(0, 0, obj.SourceWidth, obj.SourceHeight);
            foreach (var segment in obj.Segments.Where(x => !x.Empty))
            {
                MovieObject.SaveMOBase(segment, mo);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Rebuilds the project into the editor's track model in two passes. The first pass cuts
        /// cursor-overlay segments at video boundaries. The second walks all segments by depth,
        /// creating tracks and siblings and rewriting fade effects. Unpaired cursor pieces are then
        /// removed and the state is saved for undo.
        /// </summary>
        private void PreprocessFBv5Project()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var allSegs = GetAllSegments().OrderBy(x => x.Depth).ToList();

            var fbmSegs = new List<TSegment>();
            // Id of the first cursor-overlay segment, or -1 when there is none, in which case no
            // cursor handling happens. Pieces made by the splits below are selected by this id.
            int mouseCursorID = allSegs.FirstOrDefault(x => x.CurrentMovieObject.Type == TFBMovieObjectType.CursorOverlay)?.Id ?? -1;
            if (mouseCursorID >= 0)
            {
                // For each video-track segment in start order, the cursor segment straddling the
                // video's start is split, then the one straddling its end. After this no cursor
                // piece crosses a video boundary. Example: cursor 0–1000 samples and video 200–600
                // give cuts at 200 and 600. The comparisons are strict, so a cursor segment
                // starting exactly at a boundary is not split there.
                foreach (var videoSeg in allSegs.Where(x => x.CurrentMovieObject.Type == TFBMovieObjectType.Video && x.CurrentMovieObject.VideoObjectType == TFBVideoObjectTypeCore.VideoTrack).OrderBy(x => x.FromSceneAudioSample))
                {
                    var fbmSeg = SegmentsManager.FBMousePointerSegmentsList.FirstOrDefault(x => x.Id == mouseCursorID && x.FromSceneAudioSample < videoSeg.FromSceneAudioSample && x.FromSceneAudioSample + x.LengthSceneAudioSamples > videoSeg.FromSceneAudioSample);
                    if (fbmSeg != null)
                    {
                        TSegment otherSeg = null;
                        fbmSeg.Split(videoSeg.FromSceneAudioSample, ref otherSeg, false);
                    }
                    fbmSeg = SegmentsManager.FBMousePointerSegmentsList.FirstOrDefault(x => x.Id == mouseCursorID && x.FromSceneAudioSample < videoSeg.FromSceneAudioSample + videoSeg.LengthSceneAudioSamples && x.FromSceneAudioSample + x.LengthSceneAudioSamples > videoSeg.FromSceneAudioSample + videoSeg.LengthSceneAudioSamples);
                    if (fbmSeg != null)
                    {
                        TSegment otherSeg = null;
                        fbmSeg.Split(videoSeg.FromSceneAudioSample + videoSeg.LengthSceneAudioSamples, ref otherSeg, false);
                    }
                }
                // All cursor pieces with that id. Pieces not claimed by a video in the loop below
                // are removed at the end.
                fbmSegs = SegmentsManager.FBMousePointerSegmentsList.Where(x => x.Id == mouseCursorID).ToList();
            }

            // Read again because the splits above added segments to the lists.
            allSegs = GetAllSegments().OrderBy(x => x.Depth).ToList(); ;
            for (int segIdx = 0; segIdx < allSegs.Count; segIdx++)
            {
                var seg = allSegs[segIdx];

                TFBMovieObjectCore fbMO = seg.CurrentMovieObject;

                // Video and slide segments each get a new track inserted at index 0. Later
                // (deeper) segments therefore end up ahead of earlier ones in the track list.
                if (fbMO.Type == TFBMovieObjectType.Video || fbMO.Type == TFBMovieObjectType.movSlideCore)
                {
                    FBMovieObject parent = new FBMovieObject() { Id = fbMO.Id, SegmentId = seg.Id };
                    FBTrack track = new FBTrack();
                    track.Items.Add(parent);
                    EditorState.Tracks.Insert(0, track);

                    if (fbMO.Type == TFBMovieObjectType.Video)
                    {
                        // The first unclaimed cursor piece lying wholly inside the video's time
                        // span becomes the video's sibling. Removing it from fbmSegs stops it
                        // being paired twice or deleted in the final cleanup.
                        var fbmSeg = fbmSegs.FirstOrDefault(x => x.StartIncludingAtSecsDouble >= seg.StartIncludingAtSecsDouble && x.EndExcludingAtSecsDouble <= seg.EndExcludingAtSecsDouble);
                        if (fbmSeg != null)
                        {
                            FBMovieObject sibling = new FBMovieObject() { Id = fbmSeg.CurrentMovieObjectId, SegmentId = fbmSeg.Id };
                            parent.Siblings.Add(sibling);
                            fbmSegs.Remove(fbmSeg);
                        }
                    }
                }
                else if (fbMO.Type == TFBMovieObjectType.TextImage)
                {
                    FBMovieObject imageObj = new FBMovieObject() { Id = fbMO.Id, SegmentId = seg.Id };
                    FBTrack track = new FBTrack();
                    track.Items.Add(imageObj);
                    EditorState.Tracks.Insert(0, track);

                    // Looks for an effect segment one depth below the image. Only a fade
                    // transition is rewritten, which splits its combined fade-in and fade-out
                    // lengths into separate effects.
                    var effectSeg0 = allSegs.FirstOrDefault(x => x.Depth == seg.Depth - 1 && x.CurrentMovieObject.Type == TFBMovieObjectType.VideoEffect) as TEffectSegment;
                    if (effectSeg0 != null)
                    {
                        TTransitionVideoEffectParametersCore trans = new TTransitionVideoEffectParametersCore();
                        if (effectSeg0.GetVideoEffectParameters(trans) && trans.TransitionVideoEffectKind == TFBTransitionVideoEffectKindCore.FBTransitionVideoEffectKindFadeSceneAudioSamplesCore)
                        {
                            TEffectSegment newSeg = null;
                            MOImage img = new MOImage();
                            // The image is placed at the segment's rectangle with a full-source
                            // crop. It is serialized into seg.CustomData further down, once the
                            // fade flags are set.
                            var fbRect = new System.Windows.Rect(seg.LeftTop, seg.RightBottom);
                            img.Origin = fbRect.Location;
                            img.Size = fbRect.Size;
                            img.CropRect = img.MaxCropRect = new Rect(0, 0, fbMO.SourceWidth, fbMO.SourceHeight);
                            if (trans.FadeOutAudioSamplesLength > 0)
                            {
                                // New fade-out effect that ends where the segment ends, with a
                                // curve from 1 to 0. Example: a segment from sample 48000 with
                                // length 480000 and a 96000-sample fade-out gives position 432000
                                // and length 96000.
                                TTransitionVideoEffectParametersCore fadeOut = new TTransitionVideoEffectParametersCore()
                                {
                                    PositionSceneAudioSampleIndex = seg.FromSceneAudioSample + seg.LengthSceneAudioSamples - trans.FadeOutAudioSamplesLength,
                                    SceneAudioSamplesLength = trans.FadeOutAudioSamplesLength,
                                    FadeInAudioSamplesLength = 0,
                                    FadeOutAudioSamplesLength = 0,
                                    TransitionCurve = new Tuple<double, double>[]
                                            {
                                                new Tuple<double, double>(0, 1),
                                                new Tuple<double, double>(1, 0),
                                            },
                                    TransitionVideoEffectKind = TFBTransitionVideoEffectKindCore.FBTransitionVideoEffectKindFadeSceneAudioSamplesCore
                                };
                                if (SegmentsManager.InsertVideoEffect(fadeOut, ref newSeg))
                                {
                                    MOTransition mot = new MOTransition()
                                    {
                                        SubType = MovieObjectUISubType.FadeOut,
                                        FixedLength = EditorCore.GetSampleTime(fadeOut.SceneAudioSamplesLength),
                                        FixedLengthAlignment = MovieObjectFixedLengthAlignment.Right,
                                        TransitionType = MOTransitionType.ObjectPropFadeInOut
                                    };
                                    // The transition settings go into the new segment's CustomData
                                    // as UTF-8 JSON. The new segment takes the original effect's
                                    // depth and becomes a sibling of the image.
                                    string json = JsonConvert.SerializeObject(mot);
                                    byte[] byteArray = Encoding.UTF8.GetBytes(json);
                                    newSeg.CustomData = new System.IO.MemoryStream(byteArray);
                                    newSeg.Depth = effectSeg0.Depth;
                                    FBMovieObject sibling = new FBMovieObject() { Id = newSeg.CurrentMovieObjectId, SegmentId = newSeg.Id };
                                    imageObj.Siblings.Add(sibling);

                                    img.UseFadeOut = true;
                                    img.FadeOutDuration = mot.FixedLength;
                                }
                                else
                                {
                                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed InsertVideoEffect for fade out effect");
                                }
                            }
                            // The original effect is reused as the fade-in. It moves to the
                            // segment start with the fade-in length and a 0-to-1 curve, and both
                            // fade lengths are zeroed so it is a single ramp.
                            if (trans.FadeInAudioSamplesLength > 0)
                            {
                                trans.PositionSceneAudioSampleIndex = seg.FromSceneAudioSample;
                                trans.SceneAudioSamplesLength = trans.FadeInAudioSamplesLength;
                                trans.FadeInAudioSamplesLength = 0;
                                trans.FadeOutAudioSamplesLength = 0;
                                trans.TransitionCurve = new Tuple<double, double>[]
                                        {
                                            new Tuple<double, double>(0, 0),
                                            new Tuple<double, double>(1, 1),
                                        };
                                effectSeg0.UpdateVideoEffectParameters(trans);
                                MOTransition mot = new MOTransition()
                                {
                                    SubType = MovieObjectUISubType.FadeIn,
                                    FixedLength = EditorCore.GetSampleTime(trans.SceneAudioSamplesLength),
                                    FixedLengthAlignment = MovieObjectFixedLengthAlignment.Left,
                                    TransitionType = MOTransitionType.ObjectPropFadeInOut
                                };
                                string json = JsonConvert.SerializeObject(mot);
                                byte[] byteArray = Encoding.UTF8.GetBytes(json);
                                effectSeg0.CustomData = new System.IO.MemoryStream(byteArray);
                                FBMovieObject sibling = new FBMovieObject() { Id = effectSeg0.CurrentMovieObjectId, SegmentId = effectSeg0.Id };
                                imageObj.Siblings.Add(sibling);

                                img.UseFadeIn = true;
                                img.FadeInDuration = mot.FixedLength;
                            }
                            else
                            {
                                // Without a fade-in, the original effect is removed, since any
                                // fade-out now lives in the new segment. Removing an item at or
                                // before segIdx shifts later items left. Decrementing segIdx keeps
                                // the loop from skipping the segment after the current one.
                                effectSeg0.Remove();
                                if (allSegs.IndexOf(effectSeg0) <= segIdx) { segIdx--; }
                                allSegs.Remove(effectSeg0);
                            }

                            string imgJson = JsonConvert.SerializeObject(img);
                            byte[] imgBytes = Encoding.UTF8.GetBytes(imgJson);
                            seg.CustomData = new System.IO.MemoryStream(imgBytes);
                        }
                    }

                    // An effect one depth above, of the fade-through-color kind, is rewritten into
                    // a cross fade between this image and the image one depth below.
                    var effectSeg1 = allSegs.FirstOrDefault(x => x.Depth == seg.Depth + 1 && x.CurrentMovieObject.Type == TFBMovieObjectType.VideoEffect) as TEffectSegment;
                    if (effectSeg1 != null)
                    {
                        TTransitionVideoEffectParametersCore params1 = new TTransitionVideoEffectParametersCore();
                        if (effectSeg1.GetVideoEffectParameters(params1) && params1.TransitionVideoEffectKind == TFBTransitionVideoEffectKindCore.FBTransitionVideoEffectKindFadeColorSysColorCore)
                        {
                            TEffectSegment newSeg = null;

                            TSegment imageSeg0 = allSegs.FirstOrDefault(x => x.Depth == seg.Depth - 1 && x.CurrentMovieObject.Type == TFBMovieObjectType.TextImage);
                            // Searches all tracks for the lower image's FBMovieObject, which is
                            // present only if that image was already handled earlier in this loop.
                            FBMovieObject imageObj0 = imageSeg0 != null ? EditorState.Tracks.SelectMany(x => x.Items).FirstOrDefault(x => x.Id == imageSeg0.CurrentMovieObjectId && x.SegmentId == imageSeg0.Id) : null; ;
                            if (imageObj0 != null)
                            {  
                                // New effect at this image's start, with length taken from the
                                // original's fade-out length, a curve from 1 to 0, and the same
                                // through color. It is labelled CrossFadeIn and attached to this
                                // image.
                                TTransitionVideoEffectParametersCore fadeOut = new TTransitionVideoEffectParametersCore()
                                {
                                    PositionSceneAudioSampleIndex = seg.FromSceneAudioSample,
                                    SceneAudioSamplesLength = params1.FadeOutAudioSamplesLength,
                                    FadeInAudioSamplesLength = 0,
                                    FadeOutAudioSamplesLength = 0,
                                    TransitionCurve = new Tuple<double, double>[]
                                            {
                                                new Tuple<double, double>(0, 1),
                                                new Tuple<double, double>(1, 0),
                                            },
                                    TransitionVideoEffectKind = TFBTransitionVideoEffectKindCore.FBTransitionVideoEffectKindFadeColorSysColorCore,
                                    ThroughColorBGRA = params1.ThroughColorBGRA
                                };
                                if (SegmentsManager.InsertVideoEffect(fadeOut, ref newSeg))
                                {
                                    MOTransition mot = new MOTransition()
                                    {
                                        SubType = MovieObjectUISubType.CrossFadeIn,
                                        FixedLength = EditorCore.GetSampleTime(fadeOut.SceneAudioSamplesLength),
                                        FixedLengthAlignment = MovieObjectFixedLengthAlignment.Left,
                                        TransitionType = MOTransitionType.CrossColor
                                    };
                                    string json = JsonConvert.SerializeObject(mot);
                                    byte[] byteArray = Encoding.UTF8.GetBytes(json);
                                    newSeg.CustomData = new System.IO.MemoryStream(byteArray);
                                    newSeg.Depth = effectSeg1.Depth;
                                    FBMovieObject sibling = new FBMovieObject() { Id = newSeg.CurrentMovieObjectId, SegmentId = newSeg.Id };
                                    imageObj.Siblings.Add(sibling);
                                }
                                else
                                {
                                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed InsertVideoEffect for fade out effect");
                                }

                                // Runs whether or not the insert above succeeded. The original
                                // effect moves to the end of the lower image, starting its fade-in
                                // length before that image ends. Example: image0 from 0 with
                                // length 240000 and a 24000 fade-in gives position 216000. Its
                                // curve is 0 to 1, and it is labelled CrossFadeOut and attached to
                                // the lower image.
                                params1.PositionSceneAudioSampleIndex = imageSeg0.FromSceneAudioSample + imageSeg0.LengthSceneAudioSamples - params1.FadeInAudioSamplesLength;
                                params1.SceneAudioSamplesLength = params1.FadeInAudioSamplesLength;
                                params1.FadeInAudioSamplesLength = 0;
                                params1.FadeOutAudioSamplesLength = 0;
                                params1.TransitionCurve = new Tuple<double, double>[]
                                        {
                                        new Tuple<double, double>(0, 0),
                                        new Tuple<double, double>(1, 1),
                                        };
                                effectSeg1.UpdateVideoEffectParameters(params1);
                                {
                                    MOTransition mot = new MOTransition()
                                    {
                                        SubType = MovieObjectUISubType.CrossFadeOut,
                                        FixedLength = EditorCore.GetSampleTime(params1.SceneAudioSamplesLength),
                                        FixedLengthAlignment = MovieObjectFixedLengthAlignment.Right,
                                        TransitionType = MOTransitionType.CrossColor
                                    };
                                    string json = JsonConvert.SerializeObject(mot);
                                    byte[] byteArray = Encoding.UTF8.GetBytes(json);
                                    effectSeg1.CustomData = new System.IO.MemoryStream(byteArray);

                                    FBMovieObject sibling = new FBMovieObject() { Id = effectSeg1.CurrentMovieObjectId, SegmentId = effectSeg1.Id };
                                    imageObj0.Siblings.Add(sibling);
                                }
                                // This image's own track is dropped and the image is added to the
                                // lower image's track, so the two images share one track.
                                EditorState.Tracks.Remove(track);
                                track = EditorState.Tracks.FirstOrDefault(x => x.Items.Contains(imageObj0));
                                track.Items.Add(imageObj);
                            }
                            else
                            {
                                // In this case the fade-through-color effect is left as it was.
                                BBLog.Error(MethodBase.GetCurrentMethod(), "Found FadeThroughColor effect, but no corresponding image0");
                            }
                        }
                    }

                }
            }

            // Cursor pieces not paired with any video are removed from the project.
            foreach (var padding in fbmSegs)
            {
                padding.Remove();
            }

            // Once all segment changes are done, an undo state labelled with this method's
            // description is saved, then the editor state.
            string description = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod());
            EditorCore.UndoManager.SaveState(description);
            EditorCore.UndoManager.SaveEditorState();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Merges six segment lists. Union drops duplicates and is evaluated lazily, so each call
        /// reflects the lists' current contents, which is why it is called again after the splits.
        /// </summary>
        private IEnumerable<TSegment> GetAllSegments() => SegmentsManager.VideoSegmentsList.Union(SegmentsManager.AudioSegmentsList).Union(SegmentsManager.ImageSegmentsList).Union(SegmentsManager.EffectSegmentsList).Union(SegmentsManager.SubtitlesSegmentsList).Union(SegmentsManager.FBMousePointerSegmentsList);
    }
}
