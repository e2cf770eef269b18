/*
 * Plans where a picture-in-picture webcam sits over a screen recording, turning mouse movement and
 * transcript sentences into a time-ordered list of webcam position events. Direct checks its
 * inputs and starts with the given webcam box at timeline 0. It then merges two plans made in
 * source time: corner hops that move the webcam away from the pointer, and fullscreen expansions
 * during long, still sentences with no attention word, which return to whichever corner the hop
 * plan holds at that moment. The monologue pass reads the corner changes that the collision pass
 * produces, so the collision pass must run first. Pending events are mapped to timeline time
 * through the supplied callback, sorted, and, when segments are given, split and trimmed so a
 * transition does not run to or past the end of the segment it starts in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrideVex.Social;
using FBProEditorUI.AIDirector.Contracts;

namespace FBProEditorUI.AIDirector.Processing {
    public class WebcamDirector {
        /// <summary>
        /// Length of the window after a scan tick over which pointer velocity is averaged before a
        /// new corner is chosen.
        /// </summary>
        private const uint VelocityLookaheadMs = 1000;

        /// <summary>
        /// These are matched as case-insensitive substrings, so words that merely contain one, such
        /// as "there" or "seen", also stop a sentence from expanding the webcam.
        /// </summary>
        private static readonly string[] AttentionWords = {
            "look", "here", "notice", "see", "click", "highlight", "watch"
        };

        /// <summary>
        /// Returns an empty list when a required input is null or any size is not positive.
        /// Otherwise the result holds an event for the initial box at timeline 0, followed by the
        /// merged plan. timelineSegments may be null, in which case events are only sorted and are
        /// neither split nor trimmed.
        /// </summary>
        public WebcamDirectorResult Direct(
            TranscribeSentence[] sentences,
            MouseEvent[] mouseEvents,
            BoundingBox initialWebcamBounds,
            ScreenResolution resolution,
            Func<uint, uint> sourceToTimeline,
            IReadOnlyList<TimelineSegment> timelineSegments = null) {

            var positionEvents = new List<WebcamPositionEvent>();
            if (initialWebcamBounds == null || sourceToTimeline == null || resolution == null ||
                resolution.Width <= 0 || resolution.Height <= 0 ||
                initialWebcamBounds.Width <= 0 || initialWebcamBounds.Height <= 0) {
                return new WebcamDirectorResult { PositionEvents = positionEvents };
            }

            int frameW = resolution.Width;
            int frameH = resolution.Height;
            int pipW = initialWebcamBounds.Width;
            int pipH = initialWebcamBounds.Height;

            // Collision checks and monologue returns start from the quadrant the webcam already
            // occupies; after the first hop the webcam snaps to a margin-inset corner box rather
            // than its original X and Y.
            PipCorner initialCorner = DeriveInitialCorner(initialWebcamBounds, frameW, frameH);
            // The latest sentence end or mouse timestamp bounds the collision scan.
            uint sourceDurationMs = ComputeSourceDurationMs(sentences, mouseEvents);

            // The starting box goes straight to timeline 0 without passing through
            // sourceToTimeline, and it keeps its given position.
            positionEvents.Add(CreatePositionEvent(0, 0, initialWebcamBounds));

            var collisionAvoidance = BuildCollisionAvoidanceEvents(
                mouseEvents, frameW, frameH, pipW, pipH, initialCorner, sourceDurationMs);
            var monologueEvents = BuildMonologueEvents(
                sentences, mouseEvents, frameW, frameH, pipW, pipH, initialCorner, collisionAvoidance.CornerChanges);

            var combined = new List<PendingPositionEvent>();
            combined.AddRange(collisionAvoidance.Events);
            combined.AddRange(monologueEvents);
            // OrderBy is stable, so at equal SourceMs the collision events stay ahead of the
            // monologue events.
            combined = combined.OrderBy(p => p.SourceMs).ToList();

            foreach (PendingPositionEvent pending in combined) {
                positionEvents.Add(CreatePositionEvent(
                    sourceToTimeline(pending.SourceMs),
                    pending.TransitionMs,
                    pending.TargetBounds));
            }

            positionEvents = positionEvents.OrderBy(e => e.StartMs).ToList();
            positionEvents = SplitByWebcamObjects(positionEvents, timelineSegments);
            // Split pieces are added event by event, so a final sort puts them back in time
            // order.
            positionEvents = positionEvents.OrderBy(e => e.StartMs).ToList();

            return new WebcamDirectorResult { PositionEvents = positionEvents };
        }

        /// <summary>
        /// Each event holds its box until the next event starts, and the last event holds it until
        /// the latest segment end. When that span crosses more than one segment, the event is
        /// repeated at the start of each later overlapping segment with no transition. Example: an
        /// event at 2000 followed by one at 9000, over segments [0,3000), [3000,6000) and
        /// [6000,10000), becomes pieces at 2000, 3000 and 6000. Transitions are then trimmed
        /// against the segment that holds each start.
        /// </summary>
        private static List<WebcamPositionEvent> SplitByWebcamObjects(
            List<WebcamPositionEvent> positionEvents,
            IReadOnlyList<TimelineSegment> segments) {

            if (positionEvents == null || positionEvents.Count == 0) {
                return positionEvents ?? new List<WebcamPositionEvent>();
            }

            if (segments == null || segments.Count == 0) {
                return positionEvents;
            }

            // Sorting again here lets the next-event lookup work even if the list passed in is
            // unordered.
            List<WebcamPositionEvent> ordered = positionEvents
                .OrderBy(e => e.StartMs)
                .ToList();
            uint timelineEndMs = GetTimelineEndMs(segments);
            var result = new List<WebcamPositionEvent>(ordered.Count);

            // With a single segment, no span can reach a second segment, so only transitions are
            // trimmed.
            if (segments.Count == 1) {
                foreach (WebcamPositionEvent e in ordered) {
                    result.Add(ClampTransitionToSegment(e, segments));
                }
                return result;
            }

            for (int i = 0; i < ordered.Count; i++) {
                WebcamPositionEvent current = ordered[i];
                // If the last event starts at or after the latest segment end, the overlap test
                // finds nothing and the event is only trimmed.
                uint nextEventStartMs = i + 1 < ordered.Count ? ordered[i + 1].StartMs : timelineEndMs;
                List<TimelineSegment> overlappingSegments = GetOverlappingSegments(
                    current.StartMs,
                    nextEventStartMs,
                    segments);

                // No overlaps occur when the span lies wholly in a gap between segments or past
                // their end.
                if (overlappingSegments.Count <= 1) {
                    result.Add(ClampTransitionToSegment(current, segments));
                    continue;
                }

                for (int soIndex = 0; soIndex < overlappingSegments.Count; soIndex++) {
                    TimelineSegment soSegment = overlappingSegments[soIndex];
                    bool isFirstPiece = soIndex == 0;
                    // Later pieces start at their segment's start, which falls inside the span, so
                    // they stay after the original event.
                    uint pieceStartMs = isFirstPiece
                        ? current.StartMs
                        : soSegment.TimelineStartMs;
                    // Only the first piece animates, and its transition is trimmed against the
                    // earliest overlapping segment.
                    uint pieceTransitionMs = (uint)(isFirstPiece
                        ? ClampTransitionMsToSegment(pieceStartMs, current.TransitionMs, soSegment)
                        : 0);

                    result.Add(new WebcamPositionEvent {
                        StartMs = pieceStartMs,
                        X = current.X,
                        Y = current.Y,
                        Width = current.Width,
                        Height = current.Height,
                        TransitionMs = pieceTransitionMs
                    });
                }
            }

            // The first piece was trimmed against the earliest overlapping segment, which need not
            // contain its start. This pass trims every result against the segment that does
            // contain its start, when one exists.
            for (int i = 0; i < result.Count; i++) {
                result[i] = ClampTransitionToSegment(result[i], segments);
            }

            return result;
        }

        /// <summary>
        /// Returns the same instance when the start lies outside every segment, when the transition
        /// is zero, or when trimming changes nothing. Otherwise it returns a copy with the shorter
        /// transition. If segments overlap, the first match in list order is used.
        /// </summary>
        private static WebcamPositionEvent ClampTransitionToSegment(
            WebcamPositionEvent positionEvent,
            IReadOnlyList<TimelineSegment> segments) {

            TimelineSegment containingSegment = FindSegmentContaining(segments, positionEvent.StartMs);
            if (containingSegment == null || positionEvent.TransitionMs == 0) {
                return positionEvent;
            }

            uint clampedTransitionMs = ClampTransitionMsToSegment(
                positionEvent.StartMs,
                positionEvent.TransitionMs,
                containingSegment);

            if (clampedTransitionMs == positionEvent.TransitionMs) {
                return positionEvent;
            }

            return new WebcamPositionEvent {
                StartMs = positionEvent.StartMs,
                X = positionEvent.X,
                Y = positionEvent.Y,
                Width = positionEvent.Width,
                Height = positionEvent.Height,
                TransitionMs = clampedTransitionMs
            };
        }

        /// <summary>
        /// Keeps a transition from reaching the segment's end: if start plus transition reaches or
        /// passes the end, it becomes one millisecond less than the time left. Example: end 5000,
        /// start 4600 and transition 500 give 5100 &gt;= 5000, so the result is 400 - 1 = 399. A
        /// start at or after the end gives 0, and a start before the segment's start is still
        /// measured against its end.
        /// </summary>
        private static uint ClampTransitionMsToSegment(uint startMs, uint transitionMs, TimelineSegment segment) {
            if (transitionMs == 0 || segment == null) {
                return transitionMs;
            }

            if (startMs >= segment.TimelineEndMs) {
                return 0;
            }

            uint canonicalTransitionMs = segment.TimelineEndMs - startMs;
            if (canonicalTransitionMs == 0) {
                return 0;
            }

            if (startMs + transitionMs >= segment.TimelineEndMs) {
                return canonicalTransitionMs - 1;
            }

            return transitionMs;
        }

        /// <summary>
        /// Latest end across all segments; 0 when none has a positive end.
        /// </summary>
        private static uint GetTimelineEndMs(IReadOnlyList<TimelineSegment> segments) {
            uint timelineEndMs = 0;
            foreach (TimelineSegment segment in segments) {
                if (segment.TimelineEndMs > timelineEndMs) {
                    timelineEndMs = segment.TimelineEndMs;
                }
            }

            return timelineEndMs;
        }

        /// <summary>
        /// Segments are half-open [start, end), and the first match in list order wins.
        /// </summary>
        private static TimelineSegment FindSegmentContaining(IReadOnlyList<TimelineSegment> segments, uint timelineMs) {
            foreach (TimelineSegment segment in segments) {
                if (timelineMs >= segment.TimelineStartMs && timelineMs < segment.TimelineEndMs) {
                    return segment;
                }
            }

            return null;
        }

        /// <summary>
        /// Both ranges are half-open, so a span ending exactly where a segment starts, or starting
        /// where one ends, does not overlap it. Results are ordered by start, so the first entry is
        /// the earliest segment.
        /// </summary>
        private static List<TimelineSegment> GetOverlappingSegments(
            uint startMs,
            uint effectiveEndMs,
            IReadOnlyList<TimelineSegment> segments) {

            var overlapping = new List<TimelineSegment>();
            foreach (TimelineSegment segment in segments) {
                bool overlaps = startMs < segment.TimelineEndMs && effectiveEndMs > segment.TimelineStartMs;
                if (overlaps) {
                    overlapping.Add(segment);
                }
            }

            return overlapping.OrderBy(s => s.TimelineStartMs).ToList();
        }

        /// <summary>
        /// A planned move in source-recording time, converted to timeline time only in Direct.
        /// </summary>
        private sealed class PendingPositionEvent {
            public uint SourceMs { get; set; }
            public uint TransitionMs { get; set; }
            public BoundingBox TargetBounds { get; set; }
        }

        /// <summary>
        /// The corner the collision pass holds from SourceMs onward; entries are appended in
        /// increasing time, which ResolveCornerAt relies on.
        /// </summary>
        private sealed class CornerChange {
            public uint SourceMs { get; set; }
            public PipCorner Corner { get; set; }
        }

        private sealed class CollisionAvoidanceResult {
            public List<PendingPositionEvent> Events { get; set; }
            public List<CornerChange> CornerChanges { get; set; }
        }

        /// <summary>
        /// Average pointer velocity in pixels per millisecond.
        /// </summary>
        private sealed class VelocityVector {
            public double X { get; set; }
            public double Y { get; set; }
        }

        private enum PipCorner {
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight
        }

        /// <summary>
        /// Samples the pointer every PipCollisionCheckMs from 0 up to and including the duration,
        /// tracking the webcam's current corner. When the pointer's margin box touches that corner,
        /// the corner is re-chosen from the pointer's position and its velocity over the next
        /// second; a different choice records a change and a move. The returned changes always
        /// begin with the initial corner at 0, even when no scan runs.
        /// </summary>
        private static CollisionAvoidanceResult BuildCollisionAvoidanceEvents(
            MouseEvent[] mouseEvents,
            int frameW,
            int frameH,
            int pipW,
            int pipH,
            PipCorner initialCorner,
            uint sourceDurationMs) {

            var events = new List<PendingPositionEvent>();
            var cornerChanges = new List<CornerChange> {
                new CornerChange { SourceMs = 0, Corner = initialCorner }
            };

            if (mouseEvents == null || mouseEvents.Length == 0 || sourceDurationMs == 0) {
                return new CollisionAvoidanceResult { Events = events, CornerChanges = cornerChanges };
            }

            PipCorner currentCorner = initialCorner;

            for (uint scanMs = 0; scanMs <= sourceDurationMs; scanMs += AiDirectorConstants.PipCollisionCheckMs) {
                // Ticks before the first mouse event have no position and are skipped.
                if (!TryGetMousePositionAt(mouseEvents, scanMs, out int mouseX, out int mouseY)) {
                    continue;
                }

                BoundingBox bounds = GetCornerBounds(currentCorner, frameW, frameH, pipW, pipH);
                if (!MouseMarginIntersectsBounds(mouseX, mouseY, bounds, AiDirectorConstants.PipCollisionMarginPx)) {
                    continue;
                }

                uint lookaheadStartMs = scanMs;
                uint lookaheadEndMs = scanMs + VelocityLookaheadMs;
                VelocityVector velocity = ComputeAverageVelocity(mouseEvents, lookaheadStartMs, lookaheadEndMs);
                PipCorner newCorner = SelectLowestScoringCorner(
                    mouseX, mouseY, frameW, frameH, pipW, pipH, velocity);

                // The scorer may pick the corner the pointer is already in; the webcam then stays
                // put and is checked again at later ticks.
                if (newCorner == currentCorner) {
                    continue;
                }

                currentCorner = newCorner;
                cornerChanges.Add(new CornerChange { SourceMs = scanMs, Corner = currentCorner });
                events.Add(new PendingPositionEvent {
                    SourceMs = scanMs,
                    TransitionMs = AiDirectorConstants.PipTransitionMs,
                    TargetBounds = GetCornerBounds(currentCorner, frameW, frameH, pipW, pipH)
                });
            }

            return new CollisionAvoidanceResult { Events = events, CornerChanges = cornerChanges };
        }

        /// <summary>
        /// A sentence expands the webcam to fullscreen only if it lasts longer than
        /// MonologueMinUtteranceMs, has no attention word, keeps the pointer still, and keeps the
        /// pointer near its starting position for at least MonologueMinHoldMs. Each accepted
        /// sentence adds two events: an expansion at its start and a return at the exit point to
        /// the corner the collision pass held at that time.
        /// </summary>
        private static List<PendingPositionEvent> BuildMonologueEvents(
            TranscribeSentence[] sentences,
            MouseEvent[] mouseEvents,
            int frameW,
            int frameH,
            int pipW,
            int pipH,
            PipCorner initialCorner,
            List<CornerChange> cornerChanges) {

            var events = new List<PendingPositionEvent>();
            if (sentences == null || sentences.Length == 0) {
                return events;
            }

            foreach (TranscribeSentence sentence in sentences) {
                if (sentence == null) {
                    continue;
                }

                uint gapDurationMs = sentence.end - sentence.start;

                if (gapDurationMs <= AiDirectorConstants.MonologueMinUtteranceMs) {
                    continue;
                }

                if (HasAttentionWord(sentence.text)) {
                    continue;
                }

                // Stillness is measured from the first pointer sample inside the sentence, while
                // the exit point is measured from the position at the sentence start, so the exit
                // can fall before the sentence end.
                if (!IsMouseStillDuringRange(mouseEvents, sentence.start, sentence.end, AiDirectorConstants.MonologueStillnessPx)) {
                    continue;
                }

                uint exitPointMs = FindMonologueExitPoint(
                    mouseEvents, sentence.start, sentence.end, AiDirectorConstants.MonologueStillnessPx);

                // If the pointer moves soon after the start, the fullscreen hold would be too
                // short, so the sentence is dropped entirely.
                if (exitPointMs - sentence.start < AiDirectorConstants.MonologueMinHoldMs) {
                    continue;
                }

                events.Add(new PendingPositionEvent {
                    SourceMs = sentence.start,
                    TransitionMs = AiDirectorConstants.MonologueExpandMs,
                    TargetBounds = GetFullscreenBounds(frameW, frameH)
                });

                // Returning to the corner in force at the exit time keeps a hop made during the
                // sentence; a change at exactly that time counts.
                events.Add(new PendingPositionEvent {
                    SourceMs = exitPointMs,
                    TransitionMs = AiDirectorConstants.PipTransitionMs,
                    TargetBounds = ResolveCornerBoundsAt(
                        exitPointMs, initialCorner, cornerChanges, frameW, frameH, pipW, pipH)
                });
            }

            return events;
        }

        /// <summary>
        /// Compares the box centre with the frame midpoint; a centre exactly on the midpoint counts
        /// as left or top. Example: frame 1920x1080 with box X 1500, W 320, Y 700, H 240 gives
        /// centre (1660, 820), which is right of 960 and below 540, so BottomRight.
        /// </summary>
        private static PipCorner DeriveInitialCorner(BoundingBox initialWebcamBounds, int frameW, int frameH) {
            double wCenter = initialWebcamBounds.X + initialWebcamBounds.Width / 2.0;
            double hCenter = initialWebcamBounds.Y + initialWebcamBounds.Height / 2.0;
            bool isRight = wCenter > frameW / 2.0;
            bool isBottom = hCenter > frameH / 2.0;

            if (isRight && isBottom) {
                return PipCorner.BottomRight;
            }
            if (isRight) {
                return PipCorner.TopRight;
            }
            if (isBottom) {
                return PipCorner.BottomLeft;
            }
            return PipCorner.TopLeft;
        }

        /// <summary>
        /// Each corner box keeps the webcam's size and sits PipMarginPx in from both adjacent frame
        /// edges; any unmatched value falls back to the top-left box.
        /// </summary>
        private static BoundingBox GetCornerBounds(PipCorner corner, int frameW, int frameH, int pipW, int pipH) {
            switch (corner) {
                case PipCorner.TopRight:
                    return new BoundingBox {
                        X = frameW - pipW - AiDirectorConstants.PipMarginPx,
                        Y = AiDirectorConstants.PipMarginPx,
                        Width = pipW,
                        Height = pipH
                    };
                case PipCorner.BottomLeft:
                    return new BoundingBox {
                        X = AiDirectorConstants.PipMarginPx,
                        Y = frameH - pipH - AiDirectorConstants.PipMarginPx,
                        Width = pipW,
                        Height = pipH
                    };
                case PipCorner.BottomRight:
                    return new BoundingBox {
                        X = frameW - pipW - AiDirectorConstants.PipMarginPx,
                        Y = frameH - pipH - AiDirectorConstants.PipMarginPx,
                        Width = pipW,
                        Height = pipH
                    };
                default:
                    return new BoundingBox {
                        X = AiDirectorConstants.PipMarginPx,
                        Y = AiDirectorConstants.PipMarginPx,
                        Width = pipW,
                        Height = pipH
                    };
            }
        }

        private static BoundingBox GetFullscreenBounds(int frameW, int frameH) {
            return new BoundingBox {
                X = 0,
                Y = 0,
                Width = frameW,
                Height = frameH
            };
        }

        private static BoundingBox ResolveCornerBoundsAt(
            uint sourceMs,
            PipCorner initialCorner,
            List<CornerChange> cornerChanges,
            int frameW,
            int frameH,
            int pipW,
            int pipH) {

            PipCorner corner = ResolveCornerAt(sourceMs, initialCorner, cornerChanges);
            return GetCornerBounds(corner, frameW, frameH, pipW, pipH);
        }

        /// <summary>
        /// Takes the last change at or before sourceMs and stops at the first later one, so the
        /// list must be in increasing time.
        /// </summary>
        private static PipCorner ResolveCornerAt(uint sourceMs, PipCorner initialCorner, List<CornerChange> cornerChanges) {
            if (cornerChanges == null || cornerChanges.Count == 0) {
                return initialCorner;
            }

            PipCorner resolved = initialCorner;
            foreach (CornerChange change in cornerChanges) {
                if (change.SourceMs > sourceMs) {
                    break;
                }

                resolved = change.Corner;
            }

            return resolved;
        }

        private static WebcamPositionEvent CreatePositionEvent(uint timelineMs, uint transitionMs, BoundingBox bounds) {
            return new WebcamPositionEvent {
                StartMs = timelineMs,
                X = bounds.X,
                Y = bounds.Y,
                Width = bounds.Width,
                Height = bounds.Height,
                TransitionMs = transitionMs
            };
        }

        /// <summary>
        /// Null sentences and null mouse events are ignored; with no data the duration is 0, which
        /// skips the collision scan.
        /// </summary>
        private static uint ComputeSourceDurationMs(TranscribeSentence[] sentences, MouseEvent[] mouseEvents) {
            uint maxMs = 0;

            if (sentences != null) {
                foreach (TranscribeSentence sentence in sentences) {
                    if (sentence != null && sentence.end > maxMs) {
                        maxMs = sentence.end;
                    }
                }
            }

            if (mouseEvents != null) {
                foreach (MouseEvent mouseEvent in mouseEvents) {
                    if (mouseEvent != null && mouseEvent.TimestampMs > maxMs) {
                        maxMs = mouseEvent.TimestampMs;
                    }
                }
            }

            return maxMs;
        }

        /// <summary>
        /// Scores each corner by the dot product of the unit direction from the pointer to the
        /// corner centre with the unit velocity, then picks the lowest: the corner the pointer is
        /// moving most directly away from. Ties keep the earlier corner in the list. Example: with
        /// the pointer at the frame centre moving right, the two left corners get equal negative
        /// scores, and TopLeft wins.
        /// </summary>
        private static PipCorner SelectLowestScoringCorner(
            int mouseX,
            int mouseY,
            int frameW,
            int frameH,
            int pipW,
            int pipH,
            VelocityVector velocity) {

            var corners = new[] {
                PipCorner.TopLeft,
                PipCorner.TopRight,
                PipCorner.BottomLeft,
                PipCorner.BottomRight
            };

            PipCorner best = PipCorner.TopLeft;
            double bestScore = double.MaxValue;

            foreach (PipCorner corner in corners) {
                BoundingBox bounds = GetCornerBounds(corner, frameW, frameH, pipW, pipH);
                double pipCenterX = bounds.X + bounds.Width / 2.0;
                double pipCenterY = bounds.Y + bounds.Height / 2.0;

                double dirX = pipCenterX - mouseX;
                double dirY = pipCenterY - mouseY;

                // A pointer exactly on a corner centre gives no direction; that corner is kept
                // only as a placeholder until some corner gets a real score.
                if (!TryNormalize(dirX, dirY, out double normDirX, out double normDirY)) {
                    if (bestScore == double.MaxValue) {
                        best = corner;
                    }
                    continue;
                }

                // With zero velocity the pointer heads nowhere, so the corner farthest from it
                // scores lowest.
                double score = TryNormalize(velocity.X, velocity.Y, out double normVelX, out double normVelY)
                    ? normDirX * normVelX + normDirY * normVelY
                    : -Math.Sqrt(dirX * dirX + dirY * dirY);
                if (score < bestScore) {
                    bestScore = score;
                    best = corner;
                }
            }

            return best;
        }

        /// <summary>
        /// Averages the per-step velocities with equal weight, rather than dividing total
        /// displacement by total time. The last event before the window is paired with the first
        /// event inside it, and the loop stops at the first event past the window, so events must
        /// be in time order. Steps with equal timestamps add no sample, and no samples gives zero
        /// velocity.
        /// </summary>
        private static VelocityVector ComputeAverageVelocity(
            MouseEvent[] mouseEvents,
            uint windowStartMs,
            uint windowEndMs) {

            MouseEvent priorEvent = null;
            double totalVelX = 0;
            double totalVelY = 0;
            int sampleCount = 0;

            foreach (MouseEvent currentEvent in mouseEvents) {
                if (currentEvent == null) {
                    continue;
                }

                if (currentEvent.TimestampMs < windowStartMs) {
                    priorEvent = currentEvent;
                    continue;
                }

                if (currentEvent.TimestampMs > windowEndMs) {
                    break;
                }

                if (priorEvent != null && currentEvent.TimestampMs > priorEvent.TimestampMs) {
                    long deltaMs = (long)currentEvent.TimestampMs - priorEvent.TimestampMs;
                    int deltaPx = currentEvent.X - priorEvent.X;
                    int deltaPy = currentEvent.Y - priorEvent.Y;

                    totalVelX += (double)deltaPx / deltaMs;
                    totalVelY += (double)deltaPy / deltaMs;
                    sampleCount++;
                }

                priorEvent = currentEvent;
            }

            if (sampleCount == 0) {
                return new VelocityVector { X = 0, Y = 0 };
            }

            return new VelocityVector {
                X = totalVelX / sampleCount,
                Y = totalVelY / sampleCount
            };
        }

        /// <summary>
        /// Treats the pointer as a square 2 * marginPx wide; edges that only touch do not count as
        /// overlap.
        /// </summary>
        private static bool MouseMarginIntersectsBounds(int mouseX, int mouseY, BoundingBox bounds, int marginPx) {
            int marginLeft = mouseX - marginPx;
            int marginRight = mouseX + marginPx;
            int marginTop = mouseY - marginPx;
            int marginBottom = mouseY + marginPx;

            return marginLeft < bounds.X + bounds.Width && marginRight > bounds.X &&
                   marginTop < bounds.Y + bounds.Height && marginBottom > bounds.Y;
        }

        /// <summary>
        /// Finds the latest event at or before timestampMs, scanning the whole array, so order does
        /// not matter; on equal timestamps the later array entry wins. Returns false when every
        /// event is later or null.
        /// </summary>
        private static bool TryGetMousePositionAt(MouseEvent[] mouseEvents, uint timestampMs, out int x, out int y) {
            x = 0;
            y = 0;
            bool found = false;
            uint bestTimestamp = 0;

            foreach (MouseEvent mouseEvent in mouseEvents) {
                if (mouseEvent == null || mouseEvent.TimestampMs > timestampMs) {
                    continue;
                }

                if (!found || mouseEvent.TimestampMs >= bestTimestamp) {
                    bestTimestamp = mouseEvent.TimestampMs;
                    x = mouseEvent.X;
                    y = mouseEvent.Y;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// The anchor is the first in-range sample in array order, or the last position before the
        /// range when none falls inside. Movement must stay strictly under the threshold, and
        /// having no events or no position at all counts as still.
        /// </summary>
        private static bool IsMouseStillDuringRange(
            MouseEvent[] mouseEvents,
            uint rangeStartMs,
            uint rangeEndMs,
            int stillnessThresholdPx) {

            if (mouseEvents == null || mouseEvents.Length == 0) {
                return true;
            }

            if (!TryGetFirstMousePositionInRange(mouseEvents, rangeStartMs, rangeEndMs,
                out int anchorX, out int anchorY)) {
                return true;
            }

            double maxDistance = 0;
            foreach (MouseEvent mouseEvent in mouseEvents) {
                if (mouseEvent == null) {
                    continue;
                }

                if (mouseEvent.TimestampMs < rangeStartMs || mouseEvent.TimestampMs > rangeEndMs) {
                    continue;
                }

                double distance = Distance(mouseEvent.X, mouseEvent.Y, anchorX, anchorY);
                if (distance > maxDistance) {
                    maxDistance = distance;
                }
            }

            return maxDistance < stillnessThresholdPx;
        }

        /// <summary>
        /// Returns the time of the first sample in array order that falls after the start, up to
        /// and including the end, and lies more than the threshold from the start position;
        /// otherwise it returns the sentence end. Example: with anchor (100,100), threshold 20 and
        /// a 1000-4000 sentence, samples (105,100) at 1200 and (140,100) at 1500 give 1500.
        /// </summary>
        private static uint FindMonologueExitPoint(
            MouseEvent[] mouseEvents,
            uint sentenceStartMs,
            uint sentenceEndMs,
            int stillnessThresholdPx) {

            if (mouseEvents == null || mouseEvents.Length == 0) {
                return sentenceEndMs;
            }

            if (!TryGetMousePositionAt(mouseEvents, sentenceStartMs, out int anchorX, out int anchorY)) {
                return sentenceEndMs;
            }

            foreach (MouseEvent mouseEvent in mouseEvents) {
                if (mouseEvent == null) {
                    continue;
                }

                if (mouseEvent.TimestampMs <= sentenceStartMs || mouseEvent.TimestampMs > sentenceEndMs) {
                    continue;
                }

                double distance = Distance(mouseEvent.X, mouseEvent.Y, anchorX, anchorY);
                if (distance > stillnessThresholdPx) {
                    return mouseEvent.TimestampMs >= sentenceEndMs
                        ? sentenceEndMs
                        : mouseEvent.TimestampMs;
                }
            }

            return sentenceEndMs;
        }

        private static bool TryGetFirstMousePositionInRange(
            MouseEvent[] mouseEvents,
            uint rangeStartMs,
            uint rangeEndMs,
            out int x,
            out int y) {

            x = 0;
            y = 0;

            foreach (MouseEvent mouseEvent in mouseEvents) {
                if (mouseEvent == null) {
                    continue;
                }

                if (mouseEvent.TimestampMs >= rangeStartMs && mouseEvent.TimestampMs <= rangeEndMs) {
                    x = mouseEvent.X;
                    y = mouseEvent.Y;
                    return true;
                }
            }

            // When no sample falls inside the range, the position carried in from before the range
            // is used.
            return TryGetMousePositionAt(mouseEvents, rangeStartMs, out x, out y);
        }

        private static bool HasAttentionWord(string text) {
            if (string.IsNullOrEmpty(text)) {
                return false;
            }

            foreach (string word in AttentionWords) {
                if (text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A zero-length vector cannot be normalised, so it reports false with zero components.
        /// </summary>
        private static bool TryNormalize(double x, double y, out double normX, out double normY) {
            double length = Math.Sqrt(x * x + y * y);
            if (length <= double.Epsilon) {
                normX = 0;
                normY = 0;
                return false;
            }

            normX = x / length;
            normY = y / length;
            return true;
        }

        private static double Distance(int x1, int y1, int x2, int y2) {
            int dx = x1 - x2;
            int dy = y1 - y2;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
