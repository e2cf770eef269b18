/*
 * Exercises the AiDirector pipeline end to end and several of its stages alone. SilenceAnalyzer
 * proposes cuts, CutNormalizer merges and trims them, and TimelineBuilder maps source times onto
 * the shortened timeline. ZoomAnalyzer, WebcamDirector and CalloutGenerator then place their
 * events through a source-to-timeline mapping function. The stage tests pass a hand-written
 * mapping, either identity or a compression, so that their expected numbers are easy to trace. The
 * end-to-end expectations follow from 80 ms of breath padding, a 400 ms zoom lead, a 1.6 s zoom
 * hold and 500 ms of extra badge time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FBProEditorUI.AIDirector;
using FBProEditorUI.AIDirector.Contracts;
using FBProEditorUI.AIDirector.Processing;
using PrideVex.Social;
using Xunit;

namespace FBProEditorUI.Tests
{
    public class AiDirectorTests
    {
        /// <summary>
        /// Start and end are in milliseconds; confidence defaults to 0.9, and the silence test
        /// lowers it to 0.5 to block a cut.
        /// </summary>
        static TranscribeSentence Sentence(uint start, uint end, string text, double confidence = 0.9)
        {
            return new TranscribeSentence { start = start, end = end, text = text, confidence = confidence };
        }

        // A 14.5 s recording: speech 1-5 s, four seconds of silence, speech 9-14 s with a hotkey, a left
        // click at 10 s near the top right; webcam in the bottom right corner.
        static AiDirectorInput Recording()
        {
            return new AiDirectorInput
            {
                Sentences = new[]
                {
                    Sentence(1000, 5000, "Open the settings panel first."),
                    Sentence(9000, 14000, "Now press Ctrl+S to save the file.")
                },
                MouseEvents = new[]
                {
                    new MouseEvent { TimestampMs = 10000, X = 1600, Y = 200, EventType = MouseEventType.Click, Button = MouseButton.Left }
                },
                Settings = new ProjectSettings
                {
                    ProjectId = "p1",
                    SourceDurationMs = 14500,
                    ScreenResolution = new ScreenResolution { Width = 1920, Height = 1080 },
                    InitialWebcamBounds = new BoundingBox { X = 1496, Y = 796, Width = 400, Height = 260 }
                }
            };
        }

        [Fact]
        public void RecordingIsCutZoomedAndGivenWebcamAndCallouts()
        {
            var stages = new List<AiDirectorStage>();
            // SyncProgress runs the callback inline, so stages is complete as soon as Result
            // returns.
            AiDirectorOutput output = new AiDirector().ProcessAsync(Recording(), new SyncProgress(p => stages.Add(p.Stage))).Result;

            // The silence between the sentences is cut, keeping 80 ms of breath on each side; the
            // 1 s lead-in is cut from the very start, keeping 80 ms before the speech.
            Assert.Equal(2, output.Cuts.Count);
            // The first sentence starts at 1000, so the lead-in cut ends 80 ms earlier at 920. The
            // 5000-9000 gap loses 80 ms on each side, giving 5080-8920, which is 3840 ms. Together
            // 920 + 3840 = 4760 ms are removed, so the output runs 14500 - 4760 = 9740 ms.
            CutEvent leadIn = output.Cuts[0], cut = output.Cuts[1];
            Assert.Equal(0u, leadIn.SourceStartMs);
            Assert.Equal(920u, leadIn.SourceEndMs);
            Assert.Equal(5080u, cut.SourceStartMs);
            Assert.Equal(8920u, cut.SourceEndMs);
            Assert.Equal(14500u - 4760u, output.OutputDurationMs);

            // The click (source 10 s = timeline 5.24 s) zooms in 400 ms ahead onto a rectangle holding
            // the click, and back out to the full frame after the 1.6 s hold.
            Assert.Equal(2, output.ScreenZoomPans.Count);
            // The click at source 10000 lies after both cuts and maps to 10000 - 4760 = 5240; the
            // zoom-in starts 400 ms earlier at 4840, and the zoom-out at 5240 + 1600 = 6840.
            ZoomPanEvent zoomIn = output.ScreenZoomPans[0], zoomOut = output.ScreenZoomPans[1];
            Assert.Equal(4840u, zoomIn.StartMs);
            Assert.Equal(400u, zoomIn.TransitionInMs);
            Assert.True(zoomIn.Rect.Width < 1920 && zoomIn.Rect.Height < 1080);
            Assert.InRange(1600, zoomIn.Rect.X, zoomIn.Rect.X + zoomIn.Rect.Width);
            Assert.InRange(200, zoomIn.Rect.Y, zoomIn.Rect.Y + zoomIn.Rect.Height);
            Assert.Equal(6840u, zoomOut.StartMs);
            Assert.Equal(1920, zoomOut.Rect.Width);
            Assert.Equal(1080, zoomOut.Rect.Height);

            // The webcam starts where it was recorded.
            WebcamPositionEvent first = output.WebcamPositionEvents[0];
            // The first position event is at time zero and matches InitialWebcamBounds.
            Assert.Equal(0u, first.StartMs);
            Assert.Equal(1496, first.X);
            Assert.Equal(796, first.Y);
            Assert.Equal(400, first.Width);

            // "press Ctrl+S" becomes a hotkey badge over the (shifted) sentence, held 500 ms longer.
            CalloutElement badge = Assert.Single(output.Callouts);
            Assert.Equal(CalloutKind.HotkeyBadge, badge.Kind);
            Assert.Contains("S", badge.Text);
            // The sentence 9000-14000 lies after both cuts, so both of its ends shift back by the
            // full 4760, and the end gains the 500 ms hold.
            Assert.Equal(9000u - 4760u, badge.StartMs);
            Assert.Equal(14000u - 4760u + 500u, badge.EndMs);

            Assert.Equal(2, output.Metadata.CutsApplied);
            // SilenceRemovedMs is the sum of the two cut lengths, 920 and 3840.
            Assert.Equal(920u + 3840u, output.Metadata.SilenceRemovedMs);
            Assert.Equal(1, output.Metadata.ZoomEventsApplied);
            Assert.Equal(1, output.Metadata.CalloutsApplied);
            Assert.Equal("p1", output.ProjectId);
            // Only the first and last reported stages are checked; the ones between them may vary.
            Assert.Equal(AiDirectorStage.AnalyzingSilence, stages.First());
            Assert.Equal(AiDirectorStage.Finalizing, stages.Last());
        }

        [Fact]
        public void TimelineMapsTimesAroundTheCuts()
        {
            // One cut of 2000-5000 in 10000 ms leaves source pieces 0-2000 and 5000-10000, which
            // are laid end to end at 0-2000 and 2000-7000 on the timeline.
            var timeline = new TimelineBuilder().Build(new List<CutEvent> { new CutEvent { SourceStartMs = 2000, SourceEndMs = 5000 } }, 10000);

            Assert.Equal(7000u, timeline.OutputDurationMs);
            Assert.Equal(new uint[] { 0, 2000, 2000, 7000 }, timeline.Segments.SelectMany(s => new[] { s.TimelineStartMs, s.TimelineEndMs }));
            Assert.Equal(1000u, timeline.SourceToTimeline(1000));
            Assert.Equal(2000u, timeline.SourceToTimeline(3000));   // inside the cut: the next kept point
            // Source 7000 is 2000 ms into the second piece, which starts at timeline 2000, so it
            // maps to 4000.
            Assert.Equal(4000u, timeline.SourceToTimeline(7000));
            Assert.Equal(7000u, timeline.SourceToTimeline(12000));  // past the end
        }

        [Fact]
        public void OverlappingCutsRemoveTheirUnionOnce()
        {
            // The two cuts are listed out of order and overlap. Their union, 1000-6000, removes
            // 5000 ms once, leaving 0-1000 and 6000-10000, so source 6000 maps to timeline 1000.
            var timeline = new TimelineBuilder().Build(new List<CutEvent>
            {
                new CutEvent { SourceStartMs = 3000, SourceEndMs = 6000 },
                new CutEvent { SourceStartMs = 1000, SourceEndMs = 4000 }
            }, 10000);

            Assert.Equal(5000u, timeline.OutputDurationMs);
            Assert.Equal(2, timeline.Segments.Count);
            Assert.Equal(1000u, timeline.SourceToTimeline(6000));
        }

        [Fact]
        public void ACutInsideALongerCutRemovesNothingMore()
        {
            // The inner cut lies entirely within 1000-6000, so only 5000 ms go and two segments
            // remain, the same as with the outer cut alone.
            var timeline = new TimelineBuilder().Build(new List<CutEvent>
            {
                new CutEvent { SourceStartMs = 1000, SourceEndMs = 6000 },
                new CutEvent { SourceStartMs = 2000, SourceEndMs = 3000 }
            }, 10000);

            Assert.Equal(5000u, timeline.OutputDurationMs);
            Assert.Equal(2, timeline.Segments.Count);
        }

        [Fact]
        public void NormalizerMergesCutsAroundATinyKeptPieceAndDropsEdgeCuts()
        {
            List<CutEvent> cuts = CutNormalizer.Normalize(new List<CutEvent>
            {
                new CutEvent { SourceStartMs = 3500, SourceEndMs = 6000, Confidence = 0.8 },
                new CutEvent { SourceStartMs = 1500, SourceEndMs = 3000, Confidence = 0.95 },
                new CutEvent { SourceStartMs = 300, SourceEndMs = 900, Confidence = 0.9 },
                new CutEvent { SourceStartMs = 8000, SourceEndMs = 9500, Confidence = 0.9 }
            }, 10000);

            // 0-300 and 9500-10000 would be kept pieces under a second: those cuts go; the 500 ms piece
            // between 3000 and 3500 is swallowed by merging its cuts, at the lower confidence.
            CutEvent merged = Assert.Single(cuts);
            Assert.Equal(1500u, merged.SourceStartMs);
            Assert.Equal(6000u, merged.SourceEndMs);
            // The merged cut takes 0.8, the lower of its two parts' confidences.
            Assert.Equal(0.8, merged.Confidence);
            // A null cut list yields an empty list rather than an exception.
            Assert.Empty(CutNormalizer.Normalize(null, 10000));
        }

        [Fact]
        public void LowConfidenceAndShortGapsAreNotCutButTheLeadInIs()
        {
            // Only the 1500 ms lead-in qualifies; the two gaps between sentences are rejected for
            // the reasons noted beside them.
            var result = new SilenceAnalyzer().Analyze(new[]
            {
                Sentence(1500, 4000, "first", 0.5),     // 4000-6000 follows a low-confidence sentence
                Sentence(6000, 9000, "second"),         // 9000-9500 is too short
                Sentence(9500, 12000, "third")
            }, 12000);

            // The lead-in cut (80-1420) would keep only its 80 ms padding at the start, so the normalizer
            // extends it to the start.
            CutEvent leadIn = Assert.Single(result.Cuts);
            Assert.Equal(0u, leadIn.SourceStartMs);
            Assert.Equal(1420u, leadIn.SourceEndMs);
        }

        [Fact]
        public void AZoomOutIsShiftedBeforeTheZoomAfterASkippedOne()
        {
            // All three clicks are at screen centre; the mapping squeezes each 10 s step into 500
            // ms.
            MouseEvent[] clicks = new uint[] { 10000, 20000, 30000 }
                .Select(t => new MouseEvent { TimestampMs = t, X = 960, Y = 540, EventType = MouseEventType.Click, Button = MouseButton.Left })
                .ToArray();

            // Mapped to 10 s, 10.5 s and 11 s: the middle zoom is skipped, and the first zooms out
            // 400 ms before the third zooms in.
            ZoomAnalysisResult zooms = new ZoomAnalyzer().Analyze(null, clicks,
                new ScreenResolution { Width = 1920, Height = 1080 }, s => 10000 + (s - 10000) / 20);

            // ZoomEventsApplied counts zoom-ins: two, after the middle click is skipped.
            Assert.Equal(2, zooms.ZoomEventsApplied);
            // 9600 is 10000 minus the 400 ms lead. The third zoom starts at 11000 - 400 = 10600,
            // so the first zoom-out moves to 10600 - 400 = 10200 instead of 10000 + 1600. The last
            // zooms out at 11000 + 1600 = 12600.
            Assert.Equal(new uint[] { 9600, 10200, 10600, 12600 }, zooms.ZoomPans.Select(z => z.StartMs));
        }

        [Fact]
        public void AWebcamUnderAStillPointerMovesToTheFarthestCorner()
        {
            // The pointer rests over the bottom-right inset for two seconds.
            MouseEvent[] still = new uint[] { 0, 2000 }
                .Select(t => new MouseEvent { TimestampMs = t, X = 1700, Y = 900, EventType = MouseEventType.Move })
                .ToArray();

            // With identity mapping, the pointer at 1700,900 sits inside the inset, which spans
            // 1496-1896 by 796-1056. The expected move goes to the top-left corner, farthest from
            // the pointer, 24 px in from each edge, and is dated 0, where the rest began.
            WebcamDirectorResult result = new WebcamDirector().Direct(null, still,
                new BoundingBox { X = 1496, Y = 796, Width = 400, Height = 260 },
                new ScreenResolution { Width = 1920, Height = 1080 }, s => s);

            Assert.Equal(2, result.PositionEvents.Count);
            WebcamPositionEvent moved = result.PositionEvents[1];
            Assert.Equal(0u, moved.StartMs);
            Assert.Equal(24, moved.X);
            Assert.Equal(24, moved.Y);
        }

        [Fact]
        public void HotkeyBadgesNameWholeKeys()
        {
            // Each sentence is expected to yield one badge: a space-separated pair such as Shift
            // Tab is joined with +, and a lone key such as F12 stays whole.
            List<CalloutElement> badges = new CalloutGenerator().Generate(new[]
            {
                Sentence(0, 1000, "Press Ctrl+Enter to send."),
                Sentence(2000, 3000, "Then press Shift Tab to go back."),
                Sentence(4000, 5000, "The shortcut is F12."),
                Sentence(6000, 7000, "The hotkey is Alt+Tab.")
            }, new ScreenResolution { Width = 1920, Height = 1080 }, t => t);

            Assert.Equal(new[] { "Ctrl+Enter", "Shift+Tab", "F12", "Alt+Tab" }, badges.Select(b => b.Text));
        }

        [Fact]
        public void TrailingSilenceIsCutToTheEnd()
        {
            // Speech starts at 0, so there is no lead-in cut and the trailing gap is the only
            // candidate.
            var result = new SilenceAnalyzer().Analyze(new[] { Sentence(0, 4000, "only") }, 6000);

            // The trailing cut (4080-5920) would keep only its 80 ms padding at the end.
            CutEvent cut = Assert.Single(result.Cuts);
            Assert.Equal(4080u, cut.SourceStartMs);
            Assert.Equal(6000u, cut.SourceEndMs);
        }

        [Fact]
        public void EmptyRecordingKeepsEverything()
        {
            // With no sentences, clicks or webcam nothing is cut or placed. The output lasts as
            // long as the source, and WebcamPositionEvents is null rather than empty.
            var input = Recording();
            input.Sentences = new TranscribeSentence[0];
            input.MouseEvents = new MouseEvent[0];
            input.Settings.InitialWebcamBounds = null;

            AiDirectorOutput output = new AiDirector().ProcessAsync(input).Result;

            Assert.Empty(output.Cuts);
            Assert.Equal(14500u, output.OutputDurationMs);
            Assert.Empty(output.ScreenZoomPans);
            Assert.Empty(output.Callouts);
            Assert.Null(output.WebcamPositionEvents);
        }

        [Fact]
        public void AZoomAcrossSegmentsListedOutOfOrderIsSplitAtTheLaterOne()
        {
            // With identity mapping, the click at 1000 gives a zoom-in at 600 and a zoom-out due
            // at 2600. The segments are listed later-first, so the expected split at 2000 shows
            // that the analyzer does not rely on list order.
            var click = new MouseEvent { TimestampMs = 1000, X = 960, Y = 540, EventType = MouseEventType.Click, Button = MouseButton.Left };
            var segments = new List<TimelineSegment>
            {
                new TimelineSegment { TimelineStartMs = 2000, TimelineEndMs = 5000 },
                new TimelineSegment { TimelineStartMs = 0, TimelineEndMs = 2000 }
            };

            ZoomAnalysisResult zooms = new ZoomAnalyzer().Analyze(null, new[] { click },
                new ScreenResolution { Width = 1920, Height = 1080 }, s => s, segments);

            // The zoom-in at 600 holds until 2600, so it goes on again at 2000, the later segment's start.
            Assert.Equal(new uint[] { 600, 2000, 2600 }, zooms.ZoomPans.Select(z => z.StartMs));
        }

        [Fact]
        public void MissingSettingsAndCancellationFailAsDirectorErrors()
        {
            var input = Recording();
            input.Settings = null;
            // Assert.Throws matches the exact type, and Result on a faulted task would raise
            // AggregateException, so this passes only if the AiDirectorException escapes
            // ProcessAsync itself. The null Settings surfaces inside it as a
            // NullReferenceException.
            var error = Assert.Throws<AiDirectorException>(() => new AiDirector().ProcessAsync(input).Result);
            Assert.IsType<NullReferenceException>(error.InnerException);

            var cancelled = new System.Threading.CancellationTokenSource();
            cancelled.Cancel();
            // A token cancelled before the call must also end as AiDirectorException, wrapping
            // OperationCanceledException; progress may be null.
            error = Assert.Throws<AiDirectorException>(() => new AiDirector().ProcessAsync(Recording(), null, cancelled.Token).Result);
            Assert.IsType<OperationCanceledException>(error.InnerException);
        }

        /// <summary>
        /// Calls the callback directly on the reporting thread, unlike Progress&lt;T&gt;, which
        /// posts to a captured context or the thread pool and could deliver reports after Result
        /// returns.
        /// </summary>
        class SyncProgress : IProgress<AiDirectorProgress>
        {
            readonly Action<AiDirectorProgress> report;
            public SyncProgress(Action<AiDirectorProgress> report) { this.report = report; }
            public void Report(AiDirectorProgress value) { report(value); }
        }
    }
}
