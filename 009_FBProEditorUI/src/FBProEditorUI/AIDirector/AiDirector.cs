/*
 * Turns a transcript plus mouse and screen data into an edit plan by running the processing stages
 * in a fixed order. Silence analysis proposes cuts, and the timeline builder turns those cuts into
 * a source-to-output time mapping and a list of kept segments. The zoom, webcam and callout stages
 * then place their events on that output timeline. The results and summary metadata are collected
 * into one output. Cancellation is checked and progress is reported between stages, and any
 * failure leaves as an AiDirectorException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FBProEditorUI.AIDirector.Contracts;
using FBProEditorUI.AIDirector.Processing;

namespace FBProEditorUI.AIDirector
{
    /// <summary>
    /// Application/project layer over the pure processing components.
    /// </summary>
    public class AiDirector : IAiDirector
    {
        /// <summary>
        /// All work runs synchronously on the caller's thread, and the method returns an already
        /// completed task. A null input throws inside the try block, so it also comes out wrapped.
        /// </summary>
        public Task<AiDirectorOutput> ProcessAsync(AiDirectorInput input, IProgress<AiDirectorProgress> progress = null, CancellationToken cancellationToken = default)
        {
            DateTime start = DateTime.UtcNow;
            try
            {
                // Cancellation is only observed between stages, never inside one. The
                // OperationCanceledException it raises is caught below and rethrown wrapped in
                // AiDirectorException.
                cancellationToken.ThrowIfCancellationRequested();
                // Each reported percentage marks the start of a stage, so 0, 15, 30, 50, 70 and 90
                // are fixed points rather than measured work.
                ReportProgress(progress, AiDirectorStage.AnalyzingSilence, 0);

                var silence = new SilenceAnalyzer().Analyze(input.Sentences, input.Settings.SourceDurationMs);
                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, AiDirectorStage.BuildingTimeline, 15);

                // The zoom, webcam and callout stages need this mapping and segment list, so this
                // stage must run before them.
                var timeline = new TimelineBuilder().Build(silence.Cuts, input.Settings.SourceDurationMs);
                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, AiDirectorStage.DetectingZoomTriggers, 30);

                var zoom = new ZoomAnalyzer().Analyze(input.Sentences, input.MouseEvents, input.Settings.ScreenResolution,
                                                      timeline.SourceToTimeline, timeline.Segments);
                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, AiDirectorStage.DirectingWebcam, 50);

                // Webcam direction is skipped when no initial bounds are set, which leaves
                // WebcamPositionEvents null in the output.
                WebcamDirectorResult webcam = null;
                if (input.Settings.InitialWebcamBounds != null)
                {
                    webcam = new WebcamDirector().Direct(input.Sentences, input.MouseEvents,
                                                          input.Settings.InitialWebcamBounds, input.Settings.ScreenResolution,
                                                          timeline.SourceToTimeline, timeline.Segments);
                }
                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, AiDirectorStage.GeneratingCallouts, 70);

                var callouts = new CalloutGenerator().Generate(input.Sentences, input.Settings.ScreenResolution, timeline.SourceToTimeline);
                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, AiDirectorStage.Finalizing, 90);

                // For example, cuts 1000–3000 and 5000–5500 add up to 2500 ms removed.
                uint silenceRemovedMs = 0;
                foreach (var c in silence.Cuts) silenceRemovedMs += c.SourceEndMs - c.SourceStartMs;

                var output = new AiDirectorOutput
                {
                    ProjectId = input.Settings.ProjectId,
                    SourceDurationMs = input.Settings.SourceDurationMs,
                    OutputDurationMs = timeline.OutputDurationMs,
                    Cuts = silence.Cuts,
                    ScreenZoomPans = zoom.ZoomPans,
                    WebcamPositionEvents = webcam?.PositionEvents,
                    Callouts = callouts,
                    Metadata = new AiDirectorMetadata
                    {
                        ProcessingTimeMs = (uint)(DateTime.UtcNow - start).TotalMilliseconds,
                        CutsApplied = silence.Cuts.Count,
                        SilenceRemovedMs = silenceRemovedMs,
                        ZoomEventsApplied = zoom.ZoomEventsApplied,
                        CalloutsApplied = callouts.Count
                    }
                };

                // Finalizing is reported twice, at 90 when the stage begins and at 100 once the
                // output exists.
                ReportProgress(progress, AiDirectorStage.Finalizing, 100);
                return Task.FromResult(output);
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception.
                throw new AiDirectorException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Progress reporting is optional, and a null reporter makes this a no-op.
        /// </summary>
        private static void ReportProgress(IProgress<AiDirectorProgress> progress, AiDirectorStage stage, double percent)
        {
            progress?.Report(new AiDirectorProgress { Stage = stage, Percent = percent });
        }
    }
}
