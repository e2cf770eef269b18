/*
 * Plain data classes that describe the AI director's result: project id, source and output
 * durations, lists of cuts, screen zoom/pan steps, webcam moves and on-screen callouts, plus
 * counters that summarize the run. Nothing here validates or orders the lists; the producer
 * decides that. CalloutGenerator in this program fills CalloutElement with already-mapped timeline
 * times and returns its callouts sorted by StartMs.
 */
using System.Collections.Generic;

namespace FBProEditorUI.AIDirector.Contracts
{
    public class AiDirectorOutput
    {
        public string ProjectId { get; set; }
        public uint SourceDurationMs { get; set; }
        public uint OutputDurationMs { get; set; }
        public List<CutEvent> Cuts { get; set; }
        public List<ZoomPanEvent> ScreenZoomPans { get; set; }
        public List<WebcamPositionEvent> WebcamPositionEvents { get; set; }
        public List<CalloutElement> Callouts { get; set; }
        public AiDirectorMetadata Metadata { get; set; }
    }

    public class CutEvent
    {
        /// <summary>
        /// Cut bounds are kept in source time, unlike the callouts built by CalloutGenerator, whose
        /// StartMs and EndMs have already been passed through the source-to-timeline mapping.
        /// </summary>
        public uint SourceStartMs { get; set; }
        public uint SourceEndMs { get; set; }
        public double Confidence { get; set; }
    }

    public class TimelineSegment
    {
        public uint TimelineStartMs { get; set; }
        public uint TimelineEndMs { get; set; }
    }

    public class ZoomRect
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class ZoomPanEvent
    {
        public uint StartMs { get; set; }
        public ZoomRect Rect { get; set; }
        public uint TransitionInMs { get; set; }
    }

    public class WebcamPositionEvent
    {
        public uint StartMs { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public uint TransitionMs { get; set; }
    }

    public class CalloutElement
    {
        public uint StartMs { get; set; }
        public uint EndMs { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// CalloutGenerator sets the corner radius, colors and fade times from AiDirectorConstants
        /// and places the box in pixels of the project's screen resolution.
        /// </summary>
        public int CornerRadius { get; set; }
        public string BackgroundColor { get; set; }
        public string TextColor { get; set; }
        public string Text { get; set; }
        public int FadeInMs { get; set; }
        public int FadeOutMs { get; set; }
        public CalloutKind Kind { get; set; }
    }

    public class AiDirectorMetadata
    {
        /// <summary>
        /// These counters are independent properties, not computed from the lists above, so whoever
        /// builds the output has to set them.
        /// </summary>
        public uint ProcessingTimeMs { get; set; }
        public int CutsApplied { get; set; }
        public uint SilenceRemovedMs { get; set; }
        public int ZoomEventsApplied { get; set; }
        public int CalloutsApplied { get; set; }
    }
}
