/*
 * Carries the zoom stage's output, the zoom and pan events and a count that goes into metadata.
 */
using System.Collections.Generic;
using PrideVex;
using PrideVex.Social;
using FBProEditorUI.AIDirector.Contracts;

namespace FBProEditorUI.AIDirector.Processing
{
    public class ZoomAnalysisResult
    {
        public List<ZoomPanEvent> ZoomPans { get; set; }
        public int ZoomEventsApplied { get; set; }
    }
}
