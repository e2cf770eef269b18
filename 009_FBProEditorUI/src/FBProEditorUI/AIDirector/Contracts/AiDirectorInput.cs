/*
 * Plain data classes that carry what the AI director receives: transcript sentences, recorded
 * mouse events and project settings, bundled into one input object. ProjectSettings holds the
 * screen size, the source length and the starting webcam rectangle. None of these classes check
 * their values, so nulls or zero sizes reach whatever reads them unchanged.
 */
using PrideVex.Social;

namespace FBProEditorUI.AIDirector.Contracts
{
    public class AiDirectorInput
    {
        public TranscribeSentence[] Sentences { get; set; }
        public MouseEvent[] MouseEvents { get; set; }
        public ProjectSettings Settings { get; set; }
    }

    public class ProjectSettings
    {
        public string ProjectId { get; set; }
        public ScreenResolution ScreenResolution { get; set; }
        public uint SourceDurationMs { get; set; }
        public BoundingBox InitialWebcamBounds { get; set; }
    }

    public class ScreenResolution
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class BoundingBox
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class MouseEvent
    {
        public uint TimestampMs { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public MouseEventType EventType { get; set; }
        public MouseButton Button { get; set; }
    }
}
