namespace FBProEditorUI.AIDirector.Processing
{
    internal static class AiDirectorConstants
    {
        // ── Silence cuts ───────────────────────────────────────────────────────

        /// <summary>Minimum silence duration in ms to consider for compression.</summary>
        public const uint SilenceCutThresholdMs = 600;

        /// <summary>Minimum confidence score to classify a silence as inaction.</summary>
        public const double SilenceCutMinConfidence = 0.75;

        /// <summary>Breath padding: ms removed from each side of a cut so the
        /// cut doesn't land mid-breath.</summary>
        public const uint CutPaddingMs = 80;

        /// <summary>Minimum duration of the silence region (after padding) to
        /// actually perform the cut. Prevents micro-adjustments.</summary>
        public const uint MinCutDurationMs = 200;

        /// <summary>Segments shorter than this are merged into their neighbour.</summary>
        public const uint MinKeptSegmentDurationMs = 1000;

        // ── Zoom triggers ──────────────────────────────────────────────────────

        /// <summary>Two triggers within this window are considered the same action.</summary>
        public const uint ZoomMergeWindowMs = 1500;

        // Scale multipliers.
        public const float ZoomScaleClick = 1.35f;
        /// <summary>
        /// A click and a double click within 500 ms combine into one combo zoom at 1.50 times
        /// scale, held for 1000 ms.
        /// </summary>
        public const float ZoomScaleDoubleClick = 1.50f;
        public const float ZoomScaleVerbalCue = 1.30f;
        public const float ZoomScaleCombo = 1.50f;

        // Durations.
        public const uint ZoomTransitionMs = 400;
        /// <summary>
        /// A click zoom lasts 400 ms in, 1600 ms held and 400 ms out, 2400 ms in all.
        /// </summary>
        public const uint ZoomHoldClickMs = 1600;
        public const uint ZoomHoldDoubleClickMs = 800;
        public const uint ZoomHoldVerbalCueMs = 1200;
        public const uint ZoomHoldComboMs = 1000;

        /// <summary>Two independent triggers within this window produce a merged combo zoom.</summary>
        public const uint ZoomComboWindowMs = 500;

        // ── Webcam PiP ────────────────────────────────────────────────────────

        /// <summary>How often the collision checker polls the mouse position during a PiP hold.</summary>
        public const uint PipCollisionCheckMs = 200;

        /// <summary>Margin around the webcam rect for the collision hot-zone check.</summary>
        public const int PipCollisionMarginPx = 80;

        /// <summary>PiP slide-in / move animation duration.</summary>
        public const uint PipTransitionMs = 350;

        /// <summary>Spatial gap between the corner-based webcam target rect and the canvas edges.</summary>
        public const int PipMarginPx = 24;

        /// <summary>
        /// Pointer movement within 15 px counts as still; 4000 ms of stillness counts toward a
        /// monologue.
        /// </summary>
        public const int MonologueStillnessPx = 15;

        public const uint MonologueStillnessMs = 4000;

        /// <summary>A speaking-only sweep must last at least this long before it
        /// counts as a monologue.</summary>
        public const uint MonologueMinUtteranceMs = 3000;

        public const uint MonologueExpandMs = 600;

        public const uint MonologueMinHoldMs = 2000;

        // ── Callouts ──────────────────────────────────────────────────────────

        public const int CalloutCornerRadius = 6;
        public const int CalloutPaddingX = 12;
        public const int CalloutPaddingY = 6;
        public const int CalloutFontSize = 14;
        /// <summary>
        /// Colours are ARGB hex strings; the leading CC byte sets the alpha.
        /// </summary>
        public const string CalloutBgColor = "#CC000000";   // 80% black
        public const string CalloutTextColor = "#FFFFFF";
        public const int CalloutMarginPx = 32;
        public const int CalloutFadeInMs = 150;
        public const int CalloutFadeOutMs = 300;
        public const uint CalloutTrailingMs = 500;

        // ── Click indicator ────────────────────────────────────────────────────

        public const uint ClickIndicatorDurationMs = 600;
        public const string ClickIndicatorBgColor = "#66FFFFFF"; // 40% white
        public const int ClickIndicatorSize = 36;
        /// <summary>
        /// A radius far larger than the 36 px size renders the indicator as a circle.
        /// </summary>
        public const int ClickIndicatorCornerRadius = 999;
    }
}
