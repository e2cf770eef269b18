/*
 * Wraps a subtitles segment as a timeline movie object, exposing its subtitle items, timing and
 * text format. Each edit first registers the object's media file with the project and pushes the
 * cached subtitles parameters to the segment. Only if that succeeds is the insert, delete, text
 * change or time change applied. After an insert, delete or time change, the object's right edge
 * is moved to the last subtitle's end. Subtitle times are milliseconds on the media clock and are
 * mapped to scene seconds through SubtitlesStartTime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BBLogLibraryCore;
using FBThirdPartyToolkit;
using FBUtils;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using PrideVex;

namespace FBProEditorUI.MovieObjects
{
    public class MovieObjectSubtitle : MovieObject
    {
        /// <summary>
        /// Filled from the segment on first read of SubtitlesParameters and reused afterwards;
        /// edits mutate this same instance and send it back to the segment.
        /// </summary>
        protected TSubtitlesParametersCore _SubtitlesParameters = null;

        public MOSubtitle MOSubtitle { get { return MOBase as MOSubtitle; } }

        public string Language { get { return MOSubtitle.Language; } set { MOSubtitle.Language = value; } }

        protected override Type GetObjectType()
        {
            return typeof(MOSubtitle);
        }

        protected override void UpdateDepthInternal(ref int depth)
        {
            // Ignores the incoming depth counter and takes the manager's subtitles depth instead.
            Depth = MOManager.SubtitlesDepth;
        }

        protected TSubtitlesSegment subtitlesSegment
        {
            // Null when the segment is not a TSubtitlesSegment, in which case the members that
            // dereference it throw.
            get { return segment as TSubtitlesSegment; }
        }

        public TSubtitlesParametersCore SubtitlesParameters
        {
            get
            {
                if (_SubtitlesParameters == null)
                {
                    _SubtitlesParameters = subtitlesSegment.GetSubtitlesParameters();
                }

                return _SubtitlesParameters;
            }
        }

        public IEnumerable<TSubtitleCore> Items
        {
            get
            {
                // Keeps only subtitles overlapping the object's window in scene seconds. Example:
                // StartTime 10 and StartMediaTime 4 give an offset of 6, so an item at 3000–5000
                // ms spans 9–11 s and is kept when EndTime exceeds 10. The comparison is strict,
                // so an item ending exactly at StartTime is dropped. With no segment or no list,
                // the result is empty.
                return segment?.GetSubtitles(false)?.Where(x =>
                {
                    var xStart = x.StartMs / 1000.0 + SubtitlesStartTime;
                    var xEnd = x.EndMs / 1000.0 + SubtitlesStartTime;

                    return Math.Max(xStart, StartTime) < Math.Min(xEnd, EndTime);
                }) ?? new TSubtitleCore[] { };
            }
        }

        public IEnumerable<TSubtitleCore> AllItems
        {
            get
            {
                // Unlike Items, this applies no window filter.
                return segment?.GetSubtitles(false) ?? new TSubtitleCore[] { };
            }
        }

        public double SubtitlesStartTime
        {
            get
            {
                // Scene time where media time zero falls. Example: StartTime 10 and StartMediaTime
                // 4 give 6.
                return StartTime - StartMediaTime;
            }
        }

        public bool HasSubtitles
        {
            get
            {
                // Counts every item, including those outside the visible window.
                return AllItems.Count() > 0;
            }
        }

        private bool UpdateMediaFile()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Stores the project-relative path of the registered media so the pushed parameters
            // point at the file the project knows. The segment's update result gates every edit
            // below.
            var file = moManager.EditorCore.fbProjectSettings.AddMedia(MediaFullPath, false, true);
            SubtitlesParameters.FilenameRelative = moManager.EditorCore.fbProjectSettings.GetMediaPathRelative(file.FileName);

            var ret = subtitlesSegment.UpdateSubtitlesParameters(SubtitlesParameters);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);

            return ret;
        }

        public bool DeleteItem(int uniqueId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter uniqueId: {0}", uniqueId);

            var ret = UpdateMediaFile();
            if (ret)
            {
                // The delete runs only after the media update succeeds, and the end time is refit
                // only after a successful delete.
                ret = subtitlesSegment.DeleteSubtitle(uniqueId);
                if (ret)
                {
                    UpdateSegmentEndTime();
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);

            return ret;
        }

        private string PrepareSubtitleText(string text)
        {
            // Splits on CRLF, CR or LF and drops empty or whitespace-only lines, then rejoins with
            // the platform newline. Example: "a\r\n\r\nb\n" becomes "a", newline, "b".
            var lines = Regex.Split(text, "\r\n|\r|\n");
            return String.Join(Environment.NewLine, lines.Where(x => !String.IsNullOrWhiteSpace(x)));
        }

        public bool UpdateText(int uniqueId, string text)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter uniqueId: {0}", uniqueId);

            text = PrepareSubtitleText(text);

            var ret = UpdateMediaFile();
            if (ret)
            {
                // Text changes leave timing alone, so the end time is not refit here.
                ret = subtitlesSegment.UpdateSubtitleText(uniqueId, text);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);

            return ret;
        }

        public bool UpdateTime(int uniqueId, long startTimeMs, long endTimeMs)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter uniqueId: {0}, startTimeMs: {1}, endTimeMs: {2}",
                uniqueId, startTimeMs, endTimeMs);

            var ret = UpdateMediaFile();
            if (ret)
            {
                ret = subtitlesSegment.UpdateSubtitleTime(uniqueId, startTimeMs, endTimeMs);
                if (ret)
                {
                    UpdateSegmentEndTime();
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);

            return ret;
        }

        public int Insert(string text, long startTimeMs, long endTimeMs)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter startTimeMs: {0}, endTimeMs: {1}",
                startTimeMs, endTimeMs);

            // Stays -1 when the media update or the insertion fails; otherwise InsertSubtitle
            // writes the new item's id into it.
            var ret = -1;

            if (UpdateMediaFile() && subtitlesSegment.InsertSubtitle(startTimeMs, endTimeMs, text, ref ret))
            {
                UpdateSegmentEndTime();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);

            return ret;
        }

        private void UpdateSegmentEndTime()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Takes the last item in returned order, not the latest end. Example: last EndMs 12000
            // with offset 6 gives 18; an object ending at 20 is shrunk to 18, so the refit can
            // both grow and shrink the object.
            var lastSubtitle = segment?.GetSubtitles(false)?.LastOrDefault();
            if (lastSubtitle != null)
            {
                var dur = lastSubtitle.EndMs / 1000.0 + SubtitlesStartTime;
                if (EndTime != dur)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Change subtitles object end time from: {0}, to: {1}", EndTime, dur);

                    MoveResize(ResizeMode.ResizeRight, dur, false);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private static void SetPropertiesInternal(TSubtitlesTextFormatCore textFormatCore, FBSubtitlesProps props)
        {
            // Colors are parsed from strings and cast to unsigned ints. Text size is an absolute
            // pixel size on a 1080p basis, and bold is always off.
            textFormatCore.TextColorBGRA = (uint)BBColor.ColorFromString(props.Foreground).ARGB;
            textFormatCore.TextSize = TTextSizeCore.AbsoluteSize_In_Pixels1080p;
            textFormatCore.FontSizeInPixels = (int)props.FontSize;
            textFormatCore.Bold = false;
            textFormatCore.Location = (TLocationCore)props.Position;
            textFormatCore.FontName = props.Font;
            // Box color, padding and corner radius fall to zero when the background is hidden.
            // Padding uses only the left value and the radius only the top-left corner.
            textFormatCore.BoxColorBGRA = props.ShowBackground ? (uint)BBColor.ColorFromString(props.Background).ARGB : 0;
            textFormatCore.Padding = props.ShowBackground ? (int)props.Padding.Left : 0;
            textFormatCore.CornersRadius = props.ShowBackground ? (int)props.CornerRadius.TopLeft : 0;
            // Box size and project padding are fixed percentages, not taken from props.
            textFormatCore.BoxWidthPercents_1_100 = 75;
            textFormatCore.BoxHeightPercents_1_100 = 50;
            textFormatCore.ProjectPaddingPercentsX_1_100 = 3;
            textFormatCore.ProjectPaddingPercentsY_1_100 = 3;
        }

        public void SetProperties(FBSubtitlesProps? props)
        {
            // A null props leaves the format untouched.
            if (props.HasValue)
            {
                SetPropertiesInternal(SubtitlesParameters.TextFormat, props.Value);

                subtitlesSegment.UpdateSubtitlesParameters(SubtitlesParameters);
            }
        }

        public void SetVisible(bool visible)
        {
            Enabled = visible;
        }

        public bool UpdateSpeed(double speed, bool updateLength)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter speed: {0}", speed);

            // Changes smaller than 1e-6 count as no change; then nothing is modified and false is
            // returned.
            var ret = Math.Abs(MOBase.Speed - speed) > 1e-6;
            if (ret)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Speed is updated");

                // Ratio of old speed to new. Example: going from 1 to 2 gives 0.5, so every
                // millisecond time is halved.
                var relation = MOBase.Speed / speed;

                MOBase.Speed = speed;

                if (segment != null)
                {
                    var items = segment.GetSubtitles(false).OrderBy(x => x.StartMs).ToArray();
                    // When times grow, items are processed from last to first. When they shrink,
                    // items go from first to last. Either way, a moved item does not land on a
                    // later or earlier one still at its old time.
                    if (relation > 1)
                        items = items.Reverse().ToArray();

                    if (items.Length > 0 && UpdateMediaFile())
                    {
                        foreach (var item in items)
                        {
                            subtitlesSegment.UpdateSubtitleTime(item.UniqueId, (long)(item.StartMs * relation), (long)(item.EndMs * relation));
                        }
                    }

                    // The media start offset is scaled by the same ratio. The segment length is
                    // scaled only on request, and CreateNew does not request it.
                    segment.ChangeMediaStartPosition((long)(segment.StartObjectSampleIndexInSceneAudioSamples * relation));

                    if (updateLength)
                    {
                        segment.SetStartAndLength(segment.FromSceneAudioSample, (long)(segment.LengthSceneAudioSamples * relation));
                    }
                }

                UpdateProperties();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);

            return ret;
        }

        public static MovieObjectSubtitle CreateNew(MOManager moManager, string subtitles, string language, double pos, double duration,
            double mediaPos, double speed, FBSubtitlesProps props)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter pos: {0}, duration: {1}, mediaPos: {2}", pos, duration, mediaPos);

            // The SRT text goes through a temporary project file, which is deleted once AddMedia
            // returns.
            var tempFile = moManager.GetTempFileInProject("subtitles.srt", false);
            File.WriteAllText(tempFile, subtitles);

            var file = moManager.EditorCore.fbProjectSettings.AddMedia(tempFile, false, false);

            BBUtils.TryDeleteFile(tempFile);

            var subtitlesParameters = new TSubtitlesParametersCore();

            subtitlesParameters.FilenameRelative = moManager.EditorCore.fbProjectSettings.GetMediaPathRelative(file.FileName);

            SetPropertiesInternal(subtitlesParameters.TextFormat, props);

            // Length is end sample minus start sample, both converted from seconds.
            var startTimeSceneAudioSamples = moManager.EditorCore.GetSampleByTime(pos);
            var endTimeSceneAudioSamples = moManager.EditorCore.GetSampleByTime(pos + duration);

            subtitlesParameters.PositionSceneAudioSampleIndex = startTimeSceneAudioSamples;
            subtitlesParameters.SceneAudioSamplesLength = endTimeSceneAudioSamples - startTimeSceneAudioSamples;

            TSubtitlesSegment segmentSubtitles = null;

            // On failure null is returned; the temporary file has already been removed.
            if (!moManager.SegmentsManager.InsertSubtitles(subtitlesParameters, ref segmentSubtitles))
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, failed InsertSubtitles");

                return null;
            }

            var mo = MovieObject.Create(moManager, null, segmentSubtitles) as MovieObjectSubtitle;

            // Language is set explicitly here, replacing the constructor's default.
            mo.MOBase.SourceFileName = file.SourceFileName;
            mo.MOSubtitle.Language = language;

            mo.UpdateProperties();

            // Only a positive media position shifts where the subtitles start in the media.
            if (mediaPos > 0)
            {
                var mediaShiftSceneAudioSamples = moManager.EditorCore.GetSampleByTime(mediaPos);

                segmentSubtitles.ShiftMediaStartPosition(mediaShiftSceneAudioSamples, false);
            }

            // Speed is applied after creation without touching length, and is a no-op if it
            // already matches.
            mo.UpdateSpeed(speed, false);

            // New objects follow the editor's global hide-subtitles setting.
            mo.Enabled = !moManager.EditorState.HideSubtitles;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with success");

            return mo;
        }

        public MovieObjectSubtitle(MOManager moManager, MovieObjectTrack moTrack, TSegment segment)
            : base(moManager, moTrack, segment)
        {
            // A null or empty language becomes "en".
            if (String.IsNullOrEmpty(MOSubtitle.Language))
                MOSubtitle.Language = "en";
        }
    }
}
