using System;
using System.Collections.Generic;
using System.Linq;
using FBProEditorUI.AIDirector.Contracts;

namespace FBProEditorUI.AIDirector.Processing
{
    /// <summary>
    /// The callout zoom. Pure ZoomAnalyzer logic operating on raw social
    /// transcribe sentences + input-stream mouse events and a source-to-timeline mapping.
    /// </summary>
    public class ZoomAnalyzer
    {
        /// <summary>
        /// Produces the zoom-in/zoom-out event pairs.
        /// </summary>
        /// <param name="sentences">Transcribe sentences (source timeline).</param>
        /// <param name="mouseEvents">Input-stream (HookIOWrapper) mouse events (source timeline).</param>
        /// <param name="resolution">Output canvas (to compute the zoom rectangle).</param>
        /// <param name="sourceToTimeline">Source-ms -&gt; output timeline-ms mapping.</param>
        /// <param name="timelineSegments">
        /// Optional video-object segments used to split any event that crosses a object boundary.
        /// When null/empty no splitting is applied. Narrow multi-source stories set this so a zoom never
        /// spans two different recordings.
        /// </param>
        public ZoomAnalysisResult Analyze(PrideVex.Social.TranscribeSentence[] sentences, MouseEvent[] mouseEvents, ScreenResolution resolution, Func<uint, uint> sourceToTimeline, IReadOnlyList<TimelineSegment> timelineSegments = null)
        {
            var zoomPans = new List<ZoomPanEvent>();
            // A missing mapping or a non-positive canvas yields an empty result rather than an
            // exception; the zoom rectangle cannot be computed without a positive width and
            // height.
            if (sourceToTimeline == null || resolution == null || resolution.Width <= 0 || resolution.Height <= 0)
            {
                return new ZoomAnalysisResult { ZoomPans = zoomPans, ZoomEventsApplied = 0 };
            }

            // 1. Collect triggers from source-timeline events.
            var triggers = CollectTriggers(sentences, mouseEvents, resolution);

            // 2. Merge — two triggers within 1.5 s become one event at the stronger scale.
            MergeTriggers(triggers);

            // Full-frame rectangle used as the zoom-out (and between-zoom) state.
            var fullFrame = new ZoomRect { X = 0, Y = 0, Width = resolution.Width, Height = resolution.Height };

            // 3. Schedule each trigger as a zoom-in (anticipated) + zoom-out (held) pair, mapped to timeline.
            var scheduled = new List<ScheduledZoom>(triggers.Count);
            foreach (var t in triggers)
            {
                // Only the focal time is mapped to the timeline; the lead, hold and transitions
                // are added afterwards in timeline milliseconds.
                scheduled.Add(ScheduleZoom(sourceToTimeline(t.SourceMs), t));
            }

            // Resolve overlaps: a later zoom-in must not begin before the previous zoom-out has settled.
            ResolveZoomOverlaps(scheduled);

            // 4. Emit one ZoomPanEvent per retained transition.
            foreach (var z in scheduled)
            {
                // A zoom skipped by overlap resolution emits neither its zoom-in nor its zoom-out,
                // so the in/out pairing stays intact.
                if (z.Skipped) continue;

                // Example: a 1920x1080 canvas at scale 1.5 gives a 1280x720 rectangle centred on
                // the anchor and clamped inside the frame.
                var zoomedRect = ComputeZoomRect(z.AnchorX, z.AnchorY, z.Scale, resolution);

                // Zoom in: carries the pre-roll transition (0 once clamped to the source start).
                zoomPans.Add(new ZoomPanEvent
                {
                    StartMs = z.ZoomInStartMs,
                    Rect = zoomedRect,
                    TransitionInMs = z.ZoomInTransitionMs
                });

                // Zoom out: returns to the full frame with a 400 ms transition.
                zoomPans.Add(new ZoomPanEvent
                {
                    StartMs = z.ZoomOutStartMs,
                    Rect = fullFrame,
                    TransitionInMs = AiDirectorConstants.ZoomTransitionMs
                });
            }

            // 5. Resolve video-object boundaries: split any event that crosses one.
            zoomPans = SplitByVideoObjects(zoomPans, timelineSegments, resolution);

            // The segment split can append events out of order, so the list is sorted again before
            // it is returned.
            zoomPans.Sort((a, b) => a.StartMs.CompareTo(b.StartMs));
            return new ZoomAnalysisResult
            {
                ZoomPans = zoomPans,
                ZoomEventsApplied = scheduled.Count(z => !z.Skipped)
            };
        }

        /// <summary>
        /// Splits any ZoomPan event that crosses segment boundaries,
        /// and clamps TransitionInMs so the pre-roll stays inside its own segment.
        /// No-op when segments are null or empty (single-source workflows remain unchanged).
        /// </summary>
        private static List<ZoomPanEvent> SplitByVideoObjects(
            List<ZoomPanEvent> zoomPans,
            IReadOnlyList<TimelineSegment> segments,
            ScreenResolution resolution)
        {
            if (zoomPans == null || zoomPans.Count == 0)
            {
                // A null input becomes an empty list, so the caller always receives a non-null
                // list.
                return zoomPans ?? new List<ZoomPanEvent>();
            }

            if (segments == null || segments.Count == 0)
            {
                return zoomPans;
            }

            // The sort is required because each event's end is taken as the next event's start.
            var sorted = zoomPans.OrderBy(z => z.StartMs).ToList();
            var result = new List<ZoomPanEvent>(sorted.Count);

            for (int i = 0; i < sorted.Count; i++)
            {
                var e = sorted[i];

                // Determine the exclusive end of this event (= start of next event, or segment end).
                uint effectiveEndMs = (i + 1 < sorted.Count)
                    ? sorted[i + 1].StartMs
                    : GetSegmentEndMs(segments, e.StartMs);

                // Full-frame resets are resolution-wide clamps that must stay intact; only targeted zooms split.
                if (IsFullscreenZoom(e, resolution))
                {
                    // Full-frame resets are never split; their pre-roll is still clamped to the
                    // segment that contains their start.
                    result.Add(ClampTransitionToSegment(e, segments));
                    continue;
                }

                var overlapping = GetOverlappingSegments(e.StartMs, effectiveEndMs, segments);

                // Zero overlapping segments means the event lies in a gap; it passes through with
                // only a pre-roll clamp, which does nothing when no segment contains the start.
                if (overlapping.Count <= 1)
                {
                    // Fits entirely within one object — only clamp the pre-roll if needed.
                    result.Add(ClampTransitionToSegment(e, segments));
                    continue;
                }

                // The event crosses at least one segment boundary. Each created event keeps the original
                // targeted rect, while the pre-roll is clamped so it never extends into a different video object.
                for (int si = 0; si < overlapping.Count; si++)
                {
                    var seg = overlapping[si];
                    bool isFirst = (si == 0);

                    // Only the first piece keeps the original start and transition; later pieces
                    // start exactly on the segment boundary with no glide, so a pre-roll never
                    // crosses into another recording.
                    uint startMs = isFirst ? e.StartMs : seg.TimelineStartMs;
                    uint transition = isFirst ? e.TransitionInMs : 0u;

                    // Clamp transition so the pre-roll stays inside its own segment
                    if (transition > 0 && startMs + transition > seg.TimelineEndMs)
                    {
                        // Example: a start of 9800 with a transition of 400 in a segment ending at
                        // 10000 gives a transition of 200.
                        transition = seg.TimelineEndMs > startMs ? (uint)(seg.TimelineEndMs - startMs) : 0u;
                    }

                    result.Add(new ZoomPanEvent
                    {
                        StartMs = startMs,
                        Rect = e.Rect,
                        TransitionInMs = transition
                    });
                }
            }

            return result;
        }

        /// <summary>Clamps TransitionInMs so the pre-roll does not extend past the end of its segment.</summary>
        private static ZoomPanEvent ClampTransitionToSegment(ZoomPanEvent zoomPan, IReadOnlyList<TimelineSegment> segments)
        {
            var seg = FindSegmentContaining(segments, zoomPan.StartMs);
            // With no containing segment or no transition, the same instance is returned
            // unchanged.
            if (seg == null || zoomPan.TransitionInMs == 0u) return zoomPan;

            if (zoomPan.StartMs + zoomPan.TransitionInMs <= seg.TimelineEndMs) return zoomPan;

            // When the segment end is not after the start, the transition drops to 0 rather than
            // wrapping around as an unsigned value.
            uint clamped = seg.TimelineEndMs > zoomPan.StartMs ? (uint)(seg.TimelineEndMs - zoomPan.StartMs) : 0u;
            return new ZoomPanEvent
            {
                StartMs = zoomPan.StartMs,
                Rect = zoomPan.Rect,
                TransitionInMs = clamped
            };
        }

        /// <summary>Returns the exclusive timeline end of the segment containing <paramref name="timelineMs"/>, or timelineMs when absent.</summary>
        private static uint GetSegmentEndMs(IReadOnlyList<TimelineSegment> segments, uint timelineMs)
        {
            // When no segment contains the time, the end equals the start, so the last event spans
            // an empty interval and is not split.
            return FindSegmentContaining(segments, timelineMs)?.TimelineEndMs ?? timelineMs;
        }

        /// <summary>Returns the segment that contains <paramref name="timelineMs"/>, or null.</summary>
        private static TimelineSegment FindSegmentContaining(IReadOnlyList<TimelineSegment> segments, uint timelineMs)
        {
            foreach (var s in segments)
            {
                // Segments are half-open, so a time equal to TimelineEndMs belongs to the
                // following segment.
                if (timelineMs >= s.TimelineStartMs && timelineMs < s.TimelineEndMs) return s;
            }
            return null;
        }

        /// <summary>
        /// Returns all segments that overlap the interval [<paramref name="startMs"/>, <paramref name="effectiveEndMs"/>).
        /// </summary>
        private static List<TimelineSegment> GetOverlappingSegments(uint startMs, uint effectiveEndMs, IReadOnlyList<TimelineSegment> segments)
        {
            var result = new List<TimelineSegment>();
            foreach (var s in segments)
            {
                // Half-open intervals: a segment that only touches the event at its start or end
                // does not count as overlapping.
                if (startMs < s.TimelineEndMs && effectiveEndMs > s.TimelineStartMs)
                    result.Add(s);
            }
            return result.OrderBy(s => s.TimelineStartMs).ToList();
        }

        /// <summary>Returns true when the zoom rectangle covers the whole output frame.</summary>
        private static bool IsFullscreenZoom(ZoomPanEvent zoomPan, ScreenResolution resolution)
        {
            if (zoomPan?.Rect == null || resolution == null) return false;
            return zoomPan.Rect.X == 0
                && zoomPan.Rect.Y == 0
                && zoomPan.Rect.Width == resolution.Width
                && zoomPan.Rect.Height == resolution.Height;
        }

        private static List<ZoomTrigger> CollectTriggers(PrideVex.Social.TranscribeSentence[] sentences, MouseEvent[] mouseEvents, ScreenResolution resolution)
        {
            var triggers = new List<ZoomTrigger>();
            // Shared with FindComboClickIndex, so the same click is never paired with two
            // sentences or reused as a plain click.
            var consumed = new HashSet<int>(); // indices of click mouse events already used by an attention word
            var attendedSentences = new HashSet<int>(); // sentence indices already served by a click trigger

            // Priority 1: attention word + click combo — the click marks the spot the
            // speaker is pointing at, raising the ZoomIn strength to 1.5/1000.
            if (sentences != null)
            {
                for (int si = 0; si < sentences.Length; si++)
                {
                    var sentence = sentences[si];
                    if (sentence == null || !HasAttentionWord(sentence.text)) continue;

                    // Source times are unsigned; the sum could overflow only for timestamps near
                    // uint.MaxValue.
                    uint midpoint = (sentence.start + sentence.end) / 2;
                    int comboIndex = FindComboClickIndex(mouseEvents, midpoint, consumed);
                    if (comboIndex < 0) continue;

                    var mouseEvent = mouseEvents[comboIndex];
                    // The combo anchors on the click position, not the screen centre, and uses the
                    // strongest scale with a 1000 ms hold.
                    triggers.Add(CreateClickTrigger(mouseEvent, scale: AiDirectorConstants.ZoomScaleCombo, holdMs: AiDirectorConstants.ZoomHoldComboMs));
                    consumed.Add(comboIndex);
                    attendedSentences.Add(si);
                }
            }

            // Priority 2: left clicks not already claimed by the attention-word combo above.
            if (mouseEvents != null)
            {
                for (int i = 0; i < mouseEvents.Length; i++)
                {
                    if (consumed.Contains(i)) continue;

                    var mouseEvent = mouseEvents[i];
                    // Right and middle buttons, and non-click event types such as moves, never
                    // trigger a zoom.
                    if (mouseEvent == null || mouseEvent.Button != MouseButton.Left) continue;

                    // Left DoubleClick -> ZoomIn 1.5/800; left Click -> ZoomIn 1.35/1600.
                    if (mouseEvent.EventType == MouseEventType.DoubleClick)
                    {
                        triggers.Add(CreateClickTrigger(mouseEvent, scale: AiDirectorConstants.ZoomScaleDoubleClick, holdMs: AiDirectorConstants.ZoomHoldDoubleClickMs));
                    }
                    else if (mouseEvent.EventType == MouseEventType.Click)
                    {
                        triggers.Add(CreateClickTrigger(mouseEvent, scale: AiDirectorConstants.ZoomScaleClick, holdMs: AiDirectorConstants.ZoomHoldClickMs));
                    }
                }
            }

            // Priority 3: a bare attention-word sentence -> ZoomIn 1.3/1200 at its midpoint, anchored at the
            // screen centre. Sentences already served by a click trigger above are skipped.
            if (sentences != null)
            {
                for (int si = 0; si < sentences.Length; si++)
                {
                    // A sentence that already has a combo click is skipped, so it does not add a
                    // second centre-anchored zoom.
                    if (attendedSentences.Contains(si)) continue;

                    var sentence = sentences[si];
                    if (sentence == null || !HasAttentionWord(sentence.text)) continue;

                    uint midpoint = (sentence.start + sentence.end) / 2;
                    triggers.Add(new ZoomTrigger
                    {
                        SourceMs = midpoint,
                        Scale = AiDirectorConstants.ZoomScaleVerbalCue,
                        HoldMs = AiDirectorConstants.ZoomHoldVerbalCueMs,
                        AnchorX = resolution.Width / 2,
                        AnchorY = resolution.Height / 2
                    });
                }
            }

            // MergeTriggers relies on the triggers being in ascending source-time order; it also
            // sorts on its own.
            triggers.Sort((a, b) => a.SourceMs.CompareTo(b.SourceMs));
            return triggers;
        }

        /// <summary>Returns the index of a left Click/DoubleClick within ±500 ms of midpointMs, preferring the closest; -1 if none.</summary>
        private static int FindComboClickIndex(MouseEvent[] mouseEvents, uint midpointMs, HashSet<int> consumedClickIndices)
        {
            if (mouseEvents == null) return -1;

            // Clamped at 0 so that a midpoint under 500 ms does not underflow to a huge window
            // start.
            uint windowStart = midpointMs > AiDirectorConstants.ZoomComboWindowMs ? midpointMs - AiDirectorConstants.ZoomComboWindowMs : 0;
            uint windowEnd = midpointMs + AiDirectorConstants.ZoomComboWindowMs;

            int bestIndex = -1;
            uint bestDistance = uint.MaxValue;

            for (int i = 0; i < mouseEvents.Length; i++)
            {
                if (consumedClickIndices.Contains(i)) continue;

                var mouseEvent = mouseEvents[i];
                if (mouseEvent == null || mouseEvent.Button != MouseButton.Left) continue;
                if (mouseEvent.EventType != MouseEventType.Click && mouseEvent.EventType != MouseEventType.DoubleClick) continue;
                if (mouseEvent.TimestampMs < windowStart || mouseEvent.TimestampMs > windowEnd) continue;

                uint distance = AbsDiff(mouseEvent.TimestampMs, midpointMs);
                // Strict less-than, so when two clicks are equally close the one with the lower
                // index wins.
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        /// <summary>Builds a click trigger at the mouse event with the given zoom scale and hold.</summary>
        private static ZoomTrigger CreateClickTrigger(MouseEvent mouseEvent, float scale, uint holdMs)
        {
            return new ZoomTrigger
            {
                SourceMs = mouseEvent.TimestampMs,
                Scale = scale,
                HoldMs = holdMs,
                AnchorX = mouseEvent.X,
                AnchorY = mouseEvent.Y
            };
        }

        /// <summary>Merges triggers within 1.5 s into one; the merged event uses the stronger (higher) scale.</summary>
        private static void MergeTriggers(List<ZoomTrigger> triggers)
        {
            if (triggers.Count <= 1) return;

            triggers.Sort((a, b) => a.SourceMs.CompareTo(b.SourceMs));
            var merged = new List<ZoomTrigger> { triggers[0] };

            for (int i = 1; i < triggers.Count; i++)
            {
                var next = triggers[i];
                var last = merged[merged.Count - 1];
                // The subtraction cannot underflow because the list is sorted ascending. The gap
                // is measured from the trigger last kept, not from the first trigger in the run,
                // so a chain of close triggers can merge across more than 1.5 s.
                if (next.SourceMs - last.SourceMs <= AiDirectorConstants.ZoomMergeWindowMs)
                {
                    // The replacement takes the winner's time and anchor as well as its scale.
                    // Example: a 1.35 click at 1000 followed by a 1.5 combo at 2000 leaves the
                    // combo at 2000.
                    if (next.Scale > last.Scale || (next.Scale == last.Scale && next.SourceMs < last.SourceMs))
                    {
                        merged[merged.Count - 1] = next;
                    }
                }
                else
                {
                    merged.Add(next);
                }
            }

            triggers.Clear();
            triggers.AddRange(merged);
        }

        /// <summary>Centers a zoom rect on the anchor with the requested scale, clamped to the canvas.</summary>
        private static ZoomRect ComputeZoomRect(int anchorX, int anchorY, float scale, ScreenResolution resolution)
        {
            // Integer truncation: 1080 / 1.35 gives 800.
            int width = (int)(resolution.Width / scale);
            int height = (int)(resolution.Height / scale);
            // With a scale of 1 or more, the width fits the canvas, so the clamp range is
            // non-negative.
            int x = Clamp(anchorX - width / 2, 0, resolution.Width - width);
            int y = Clamp(anchorY - height / 2, 0, resolution.Height - height);
            return new ZoomRect { X = x, Y = y, Width = width, Height = height };
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        private static readonly string[] AttentionWords = { "look", "here", "notice", "see", "click", "highlight", "watch" };

        /// <summary>Case-insensitive scan for any attention word.</summary>
        private static bool HasAttentionWord(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var word in AttentionWords)
            {
                // This is a substring match, so a word that contains an attention word, such as
                // "here" inside "there", also counts.
                if (text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static uint AbsDiff(uint a, uint b) => a < b ? b - a : a - b;

        /// <summary>
        /// Schedules a zoom: focal = mapped trigger time. Zoom-in leads the focal by 400 ms
        /// (clamped to the timeline start); zoom-out starts the trigger's hold time past the focal.
        /// </summary>
        private static ScheduledZoom ScheduleZoom(uint focalMs, ZoomTrigger trigger)
        {
            uint zoomInStart;
            uint zoomInTransition;

            // Example: a focal point at 250 gives a zoom-in at 0 with a 250 ms transition, so the
            // glide still lands on the focal point.
            if (focalMs >= AiDirectorConstants.ZoomTransitionMs)
            {
                // Full lead before the focal point.
                zoomInStart = focalMs - AiDirectorConstants.ZoomTransitionMs;
                zoomInTransition = AiDirectorConstants.ZoomTransitionMs;
            }
            else
            {
                // Clamp pre-roll to 0 instead of suppressing the zoom.
                zoomInStart = 0;
                zoomInTransition = focalMs; // glide entirely at the very start
            }

            return new ScheduledZoom
            {
                FocalMs = focalMs,
                ZoomInStartMs = zoomInStart,
                ZoomInTransitionMs = zoomInTransition,
                ZoomOutStartMs = focalMs + trigger.HoldMs,
                Scale = trigger.Scale,
                AnchorX = trigger.AnchorX,
                AnchorY = trigger.AnchorY
            };
        }

        /// <summary>
        /// Prevents a later zoom-in from beginning before the previous zoom-out has finished its 400 ms
        /// transition. If next.ZoomInStartMs &lt; prev.ZoomOutStartMs + 400, the previous zoom-out is moved
        /// earlier to next.ZoomInStartMs - 400; if that lands before the previous zoom's focal point, the
        /// later zoom is skipped instead.
        /// </summary>
        private static void ResolveZoomOverlaps(List<ZoomAnalyzer.ScheduledZoom> scheduled)
        {
            // This relies on the list being in ascending focal order, which holds because the
            // triggers were sorted by source time and the mapping is assumed to keep that order.
            if (scheduled == null || scheduled.Count <= 1) return;

            for (int i = 0; i < scheduled.Count - 1; i++)
            {
                var prev = scheduled[i];
                if (prev.Skipped) continue;

                // Find the next non-skipped zoom to check against.
                int nextIdx = i + 1;
                while (nextIdx < scheduled.Count && scheduled[nextIdx].Skipped) nextIdx++;
                // The loop still runs for every index, so a zoom that was just skipped is passed
                // over as a candidate for prev.
                if (nextIdx >= scheduled.Count) break;

                var next = scheduled[nextIdx];
                uint prevSettledMs = prev.ZoomOutStartMs + AiDirectorConstants.ZoomTransitionMs;

                if (next.ZoomInStartMs < prevSettledMs)
                {
                    // Move the previous zoom-out earlier so it settles before the later zoom-in begins.
                    uint shiftedZoomOutStart = next.ZoomInStartMs >= AiDirectorConstants.ZoomTransitionMs ? next.ZoomInStartMs - AiDirectorConstants.ZoomTransitionMs : 0;

                    // Shortening is allowed back to the previous focal point and no further;
                    // beyond that the later zoom is dropped and the earlier one keeps its full
                    // hold.
                    if (shiftedZoomOutStart < prev.FocalMs)
                    {
                        // The previous zoom would end before its own focal point — skip the later zoom.
                        next.Skipped = true;
                        // Check the same previous zoom again against the zoom after the skipped one.
                        i--;
                    }
                    else
                    {
                        prev.ZoomOutStartMs = shiftedZoomOutStart;
                    }
                }
            }
        }

        private sealed class ZoomTrigger
        {
            public uint SourceMs { get; set; }
            public float Scale { get; set; }
            public uint HoldMs { get; set; }
            public int AnchorX { get; set; }
            public int AnchorY { get; set; }
        }

        /// <summary>
        /// These fields are timeline milliseconds after mapping, and ResolveZoomOverlaps changes
        /// them in place.
        /// </summary>
        private sealed class ScheduledZoom
        {
            public uint FocalMs { get; set; }
            public uint ZoomInStartMs { get; set; }
            public uint ZoomInTransitionMs { get; set; }
            public uint ZoomOutStartMs { get; set; }
            public float Scale { get; set; }
            public int AnchorX { get; set; }
            public int AnchorY { get; set; }
            public bool Skipped { get; set; }
        }
    }
}
