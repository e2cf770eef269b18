/*
 * Turns a time-stamped list of cursor anchors into evenly spaced animation frames that follow
 * curved paths and flag the frame nearest each click. GenerateTrajectory copies the inputs into
 * anchors, BuildSegments plans one cubic Bezier per consecutive pair with a movement window that
 * fits a speed target, an optional pre-click pause and the time between the anchors, and
 * BuildFrames samples that plan at the configured frame rate through EvaluatePosition. Durations
 * come from ResolveDurationForTargetPeakSpeed, which searches with EstimatePeakSpeed; that
 * estimate uses the same easing (EvaluateMotionProgress) and curve (EvaluateBezier) as the
 * sampling, so planned and drawn speeds agree. MarkNearestClickFrames runs last, once every frame
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MouseUtilities
{
    /// <summary>
    /// Global generator configuration.
    /// </summary>
    public sealed class MouseTrajectorySettings
    {
        /// <summary>
        /// Frames per second of the output; the frame step is 1/Fps, and ValidateInputs rejects
        /// zero or negative values.
        /// </summary>
        public int Fps { get; set; }

        /// <summary>
        /// Amount scaled by distance in VariableSpeed mode.
        /// </summary>
        public double NormalSpeed { get; set; }

        /// <summary>
        /// Hard cap used if UseMaxSpeedCap = true.
        /// </summary>
        public double MaxSpeed { get; set; }

        /// <summary>
        /// Minimum move duration in seconds.
        /// Useful to avoid a human-unfriendly instant snap.
        /// </summary>
        public double MinMoveDurationSeconds { get; set; }

        /// <summary>
        /// Chooses how CalculatePreferredPeakSpeed gets the target peak: FixedSpeed uses
        /// NormalSpeed as is, any other value scales NormalSpeed by the move's distance.
        /// </summary>
        public MouseTrajectorySpeedAlgorithm SpeedAlgorithm { get; set; }

        /// <summary>
        /// When true, the distance multiplier for variable speed is held between MinSpeedMultiplier
        /// and MaxSpeedMultiplier; when false, very short or very long moves get proportionally low
        /// or high speeds, though never below 1 unit per second.
        /// </summary>
        public bool ClampVariableSpeed { get; set; }

        /// <summary>
        /// Lower bound for the variable speed multiplier.
        /// </summary>
        public double MinSpeedMultiplier { get; set; }

        /// <summary>
        /// Upper bound for the variable speed multiplier.
        /// </summary>
        public double MaxSpeedMultiplier { get; set; }

        /// <summary>
        /// When true, BuildSegments also computes the shortest duration that keeps the estimated
        /// peak at or below MaxSpeed and uses it to limit how much of the gap the pre-click pause
        /// may take.
        /// </summary>
        public bool UseMaxSpeedCap { get; set; }

        /// <summary>
        /// FullDuration eases across the whole move with EaseInOut; any other value uses the
        /// fixed-length acceleration and deceleration windows of EvaluateTimedWindowProgress.
        /// </summary>
        public MouseTrajectoryEasingMode EasingMode { get; set; }

        /// <summary>
        /// Exponent of the EaseInOut curve, read only in FullDuration mode; 1 gives linear
        /// progress, 2 gives progress 0.125 at a quarter of the move and 0.875 at three quarters.
        /// </summary>
        public double EasingPower { get; set; }

        /// <summary>
        /// Desired beginning acceleration window for timed windows mode.
        /// The solver remains stable by scaling both windows down when needed.
        /// </summary>
        public double EaseInDurationSeconds { get; set; }

        /// <summary>
        /// Desired ending deceleration window for timed windows mode.
        /// </summary>
        public double EaseOutDurationSeconds { get; set; }

        /// <summary>
        /// This is the amount of curvature.
        /// 0 = straight into the target.
        /// </summary>
        public double CurveDeviationFactor { get; set; }

        /// <summary>
        /// Pause in seconds before a click anchor during which the cursor rests on the target;
        /// BuildSegments shrinks it so it never takes time the target-speed movement needs, down to
        /// zero when the gap is too short.
        /// </summary>
        public double PreClickDelaySeconds { get; set; }

        public double PathPreviewOpacity { get; set; }

        /// <summary>
        /// When true, each segment picks its bulge side at random and a bulge size between 0.35 and
        /// 1.0 of the deviation; when false, sides alternate by segment index and the size is fixed
        /// at 0.75.
        /// </summary>
        public bool RandomizeCurves { get; set; }

        public bool ShowComputedTrajectoryOverlay { get; set; }

        /// <summary>
        /// Useful starting point for a smooth human-like click path.
        /// </summary>
        public static MouseTrajectorySettings CreateUsefulDefaults()
        {
            // With these values a 250-unit move gets multiplier 0.5, clamped up to 0.6, for a
            // preferred peak of 540 units per second, while a 1500-unit move gets 3.0, clamped
            // down to 2.25, for 2025 units per second.
            return new MouseTrajectorySettings
            {
                Fps = 30,
                SpeedAlgorithm = MouseTrajectorySpeedAlgorithm.VariableSpeed,
                NormalSpeed = 900,
                ClampVariableSpeed = true,
                MinSpeedMultiplier = 0.6,
                MaxSpeedMultiplier = 2.25,
                UseMaxSpeedCap = true,
                MaxSpeed = 1800,
                MinMoveDurationSeconds = 0.15,
                EasingMode = MouseTrajectoryEasingMode.TimedWindows,
                EasingPower = 2,
                EaseInDurationSeconds = 0.14,
                EaseOutDurationSeconds = 0.18,
                CurveDeviationFactor = 0.2,
                PreClickDelaySeconds = 0.2,
                PathPreviewOpacity = 0.85,
                RandomizeCurves = false,
                ShowComputedTrajectoryOverlay = false
            };
        }
    }

    /// <summary>
    /// One recorded anchor: a position and the time the cursor must be there; GenerateTrajectory
    /// requires the list sorted by TimestampSeconds, with equal times allowed.
    /// </summary>
    public sealed class MouseTrajectoryInputPoint
    {
        public double X { get; set; }
        public double Y { get; set; }

        /// <summary>
        /// Use seconds, not raw milliseconds.
        /// </summary>
        public double TimestampSeconds { get; set; }

        /// <summary>
        /// Marks this anchor as a click target even if the recording
        /// does not already contain real mouse-down/up frames.
        /// </summary>
        public bool IsClick { get; set; }
    }

    /// <summary>
    /// One output frame; X and Y are in the same units as the input points and TimestampSeconds is
    /// on the same clock as the input timestamps.
    /// </summary>
    public sealed class MouseTrajectoryPoint
    {
        public int FrameIndex { get; set; }
        public double TimestampSeconds { get; set; }
        public double X { get; set; }
        public double Y { get; set; }

        /// <summary>
        /// TRUE if this is the sampled frame nearest to a click target.
        /// </summary>
        public bool Click { get; set; }
    }

    public static class MouseTrajectoryGenerator
    {
        /// <summary>
        /// Threshold below which distances, durations and speeds count as zero; it is also the
        /// smallest move duration and the margin added past a duration ceiling to mark a speed
        /// target that cannot be reached.
        /// </summary>
        private const double Epsilon = 0.0001;

        /// <summary>
        /// Internal copy of an input point held as a WPF Point so vector arithmetic can be applied
        /// to it.
        /// </summary>
        private sealed class AnchorPoint
        {
            public Point Position { get; set; }
            public double TimestampSeconds { get; set; }
            public bool IsClick { get; set; }
        }

        /// <summary>
        /// Plan for travel between two consecutive anchors: StartTime and EndTime are the anchor
        /// timestamps, the cursor holds StartPosition until MovementStartTime, follows the Bezier
        /// through both control points for Duration seconds, and holds EndPosition from
        /// MovementEndTime on; BuildSegments keeps this movement window inside StartTime to
        /// EndTime.
        /// </summary>
        private sealed class MovementSegment
        {
            public Point StartPosition { get; set; }
            public Point EndPosition { get; set; }
            public Point ControlPoint1 { get; set; }
            public Point ControlPoint2 { get; set; }
            public double StartTime { get; set; }
            public double EndTime { get; set; }
            public double MovementStartTime { get; set; }
            public double MovementEndTime { get; set; }
            public double Duration { get; set; }
        }

        /// <summary>
        /// Empty input returns an empty list before any validation; a single point is validated and
        /// then returned as one frame with its own timestamp and click flag, without sampling.
        /// </summary>
        public static List<MouseTrajectoryPoint> GenerateTrajectory(
            IList<MouseTrajectoryInputPoint> inputPoints,
            MouseTrajectorySettings settings)
        {
            if (inputPoints == null)
                throw new ArgumentNullException("inputPoints");

            if (settings == null)
                throw new ArgumentNullException("settings");

            if (inputPoints.Count == 0)
                return new List<MouseTrajectoryPoint>();

            ValidateInputs(inputPoints, settings);

            if (inputPoints.Count == 1)
            {
                return new List<MouseTrajectoryPoint>
                {
                    new MouseTrajectoryPoint
                    {
                        FrameIndex = 0,
                        TimestampSeconds = inputPoints[0].TimestampSeconds,
                        X = inputPoints[0].X,
                        Y = inputPoints[0].Y,
                        Click = inputPoints[0].IsClick
                    }
                };
            }

            // Created per call without a fixed seed; only CreateControlPoints reads it, and only
            // when RandomizeCurves is true.
            Random random = new Random();

            List<AnchorPoint> anchors = inputPoints.Select(point => new AnchorPoint
            {
                Position = new Point(point.X, point.Y),
                TimestampSeconds = point.TimestampSeconds,
                IsClick = point.IsClick
            }).ToList();

            List<MovementSegment> segments = BuildSegments(anchors, settings, random);
            List<MouseTrajectoryPoint> frames = BuildFrames(segments, anchors, settings);

            // Click flags are set after sampling because each click anchor is matched to whichever
            // existing frame lies closest in time.
            MarkNearestClickFrames(frames, anchors);

            return frames;
        }

        /// <summary>
        /// Checks settings before any work; the multiplier order is checked even when
        /// ClampVariableSpeed is false, and a list whose timestamps ever step backwards is rejected
        /// while repeated timestamps pass.
        /// </summary>
        private static void ValidateInputs(
            IList<MouseTrajectoryInputPoint> inputPoints,
            MouseTrajectorySettings settings)
        {
            if (settings.Fps <= 0)
                throw new ArgumentOutOfRangeException("settings.Fps");

            if (settings.NormalSpeed <= 0)
                throw new ArgumentOutOfRangeException("settings.NormalSpeed");

            if (settings.MaxSpeed <= 0)
                throw new ArgumentOutOfRangeException("settings.MaxSpeed");

            if (settings.MinSpeedMultiplier > settings.MaxSpeedMultiplier)
                throw new ArgumentException("MinSpeedMultiplier cannot exceed MaxSpeedMultiplier.");

            for (int index = 1; index < inputPoints.Count; index++)
            {
                if (inputPoints[index].TimestampSeconds < inputPoints[index - 1].TimestampSeconds)
                    throw new ArgumentException("Input points must be sorted by TimestampSeconds.");
            }
        }

        /// <summary>
        /// Produces anchors.Count - 1 segments, one per consecutive pair, each planned on its own
        /// apart from the alternating curve side taken from its index.
        /// </summary>
        private static List<MovementSegment> BuildSegments(
            IList<AnchorPoint> anchors,
            MouseTrajectorySettings settings,
            Random random)
        {
            List<MovementSegment> segments = new List<MovementSegment>();

            for (int index = 0; index < anchors.Count - 1; index++)
            {
                AnchorPoint start = anchors[index];
                AnchorPoint end = anchors[index + 1];

                Vector path = end.Position - start.Position;
                double distance = path.Length;

                Tuple<Point, Point> controlPoints = CreateControlPoints(
                    start.Position,
                    end.Position,
                    distance,
                    settings.CurveDeviationFactor,
                    settings.RandomizeCurves,
                    index,
                    random);

                // Gap between the two anchors, never negative; zero for repeated timestamps.
                double availableDuration = Math.Max(0, end.TimestampSeconds - start.TimestampSeconds);
                double preferredPeakSpeed = CalculatePreferredPeakSpeed(distance, settings);

                // Shortest duration whose estimated peak stays at or below the preferred speed,
                // searched up to the gap; a value just past the gap signals the target cannot be
                // met inside it, and a zero-length move needs no time.
                double preferredMovementDuration =
                    distance <= Epsilon
                        ? 0
                        : ResolveDurationForTargetPeakSpeed(
                            start.Position,
                            controlPoints.Item1,
                            controlPoints.Item2,
                            end.Position,
                            settings,
                            preferredPeakSpeed,
                            availableDuration);

                // The same search against MaxSpeed, giving the least time the move may take
                // without passing the cap; zero when the cap is off or the anchors coincide.
                double minimumAllowedDurationDueToMaxSpeed =
                    settings.UseMaxSpeedCap && distance > Epsilon
                        ? ResolveDurationForTargetPeakSpeed(
                            start.Position,
                            controlPoints.Item1,
                            controlPoints.Item2,
                            end.Position,
                            settings,
                            settings.MaxSpeed,
                            availableDuration)
                        : 0;

                double cappedTargetDuration = settings.UseMaxSpeedCap
                    ? minimumAllowedDurationDueToMaxSpeed
                    : preferredMovementDuration;

                double requestedClickDelay = end.IsClick ? settings.PreClickDelaySeconds : 0;
                // Example: a 1.0 s gap, 0.5 s target duration and 0.2 s requested pause keep the
                // full 0.2 s; a 0.9 s target keeps only 0.1 s, and a target above 1.0 s leaves no
                // pause.
                double clickDelayToApply = end.IsClick
                    ? Math.Min(requestedClickDelay, Math.Max(0, availableDuration - cappedTargetDuration))
                    : 0;

                // Time left for the move after the pause; 0.8 s in the first case above.
                double remainingTimeForMovement = Math.Max(0, availableDuration - clickDelayToApply);

                double durationThatPreservesMinSpeed;
                // With 0.8 s remaining and a 0.6 s preferred duration, the move takes 0.6 s; when
                // the preferred duration is longer than what remains, the move takes all the
                // remaining time.
                if (remainingTimeForMovement >= preferredMovementDuration)
                {
                    // There is enough time to move at the preferred speed.
                    durationThatPreservesMinSpeed = preferredMovementDuration;
                }
                else if (settings.UseMaxSpeedCap && remainingTimeForMovement >= minimumAllowedDurationDueToMaxSpeed)
                {
                    // We need to go faster than the preferred speed, but not faster than max speed.
                    durationThatPreservesMinSpeed = remainingTimeForMovement;
                }
                else
                {
                    // Not enough time to stay within bounds anyway.
                    // Use all remaining time, even if we go faster than max.
                    durationThatPreservesMinSpeed = remainingTimeForMovement;
                }

                double resolvedMovementDuration = durationThatPreservesMinSpeed;
                // Zero-length moves and moves squeezed to nothing become instant jumps, which
                // EvaluatePosition places at MovementEndTime.
                if (distance <= Epsilon || resolvedMovementDuration <= Epsilon)
                    resolvedMovementDuration = 0;

                // The move is aligned to finish right before the pause that precedes the end
                // anchor, so slack time is spent resting at the start anchor. Example: end at 5.0
                // s, pause 0.2 s, duration 0.6 s gives a move from 4.2 s to 4.8 s.
                double movementEndTime = end.TimestampSeconds - clickDelayToApply;
                double movementStartTime = movementEndTime - resolvedMovementDuration;

                segments.Add(new MovementSegment
                {
                    StartPosition = start.Position,
                    EndPosition = end.Position,
                    ControlPoint1 = controlPoints.Item1,
                    ControlPoint2 = controlPoints.Item2,
                    StartTime = start.TimestampSeconds,
                    EndTime = end.TimestampSeconds,
                    MovementStartTime = movementStartTime,
                    MovementEndTime = movementEndTime,
                    Duration = resolvedMovementDuration
                });
            }

            return segments;
        }

        /// <summary>
        /// Samples the plan at fixed steps from the first anchor's time to the last, producing one
        /// frame per step plus the starting frame.
        /// </summary>
        private static List<MouseTrajectoryPoint> BuildFrames(
            IList<MovementSegment> segments,
            IList<AnchorPoint> anchors,
            MouseTrajectorySettings settings)
        {
            List<MouseTrajectoryPoint> frames = new List<MouseTrajectoryPoint>();

            double startTime = anchors[0].TimestampSeconds;
            double endTime = anchors[anchors.Count - 1].TimestampSeconds;
            double frameStep = 1.0 / settings.Fps;

            // Floored, so the final partial step is not sampled: a 1.0 s span at 30 fps gives
            // frames 0 to 30 with the last at 1.0 s, and a 1.02 s span also stops at 1.0 s.
            int frameCount = (int)Math.Floor((endTime - startTime) * settings.Fps);

            for (int frameIndex = 0; frameIndex <= frameCount; frameIndex++)
            {
                // Computed from the index rather than accumulated, so rounding error does not
                // build up over long recordings.
                double timestampSeconds = startTime + (frameIndex * frameStep);
                Point point = EvaluatePosition(segments, anchors, timestampSeconds, settings);

                frames.Add(new MouseTrajectoryPoint
                {
                    FrameIndex = frameIndex,
                    TimestampSeconds = timestampSeconds,
                    Click = false,
                    X = point.X,
                    Y = point.Y
                });
            }

            if (frames.Count == 0)
            {
                frames.Add(new MouseTrajectoryPoint
                {
                    FrameIndex = 0,
                    TimestampSeconds = startTime,
                    X = anchors[0].Position.X,
                    Y = anchors[0].Position.Y,
                    Click = false
                });
            }

            return frames;
        }

        /// <summary>
        /// For each click anchor, marks the frame closest in time; ties go to the earlier frame
        /// because only a strictly smaller distance replaces the choice, clicks outside the sampled
        /// span land on the first or last frame, and two clicks may mark the same frame.
        /// </summary>
        private static void MarkNearestClickFrames(
            IList<MouseTrajectoryPoint> frames,
            IList<AnchorPoint> anchors)
        {
            if (frames.Count == 0)
                return;

            foreach (AnchorPoint anchor in anchors.Where(anchor => anchor.IsClick))
            {
                int closestIndex = 0;
                double closestDistance = double.MaxValue;

                for (int index = 0; index < frames.Count; index++)
                {
                    double currentDistance = Math.Abs(
                        frames[index].TimestampSeconds - anchor.TimestampSeconds);

                    if (currentDistance < closestDistance)
                    {
                        closestDistance = currentDistance;
                        closestIndex = index;
                    }
                }

                frames[closestIndex].Click = true;
            }
        }

        /// <summary>
        /// Returns the speed, in position units per second, at which the move should peak.
        /// </summary>
        private static double CalculatePreferredPeakSpeed(
            double distance,
            MouseTrajectorySettings settings)
        {
            if (settings.SpeedAlgorithm == MouseTrajectorySpeedAlgorithm.FixedSpeed)
                return settings.NormalSpeed;

            // Variable speed scales linearly with distance, with 500 units mapping to multiplier
            // 1.0, i.e. NormalSpeed itself; a 1000-unit move doubles it before clamping.
            double multiplier = distance / 500.0;

            if (settings.ClampVariableSpeed)
                multiplier = Clamp(multiplier, settings.MinSpeedMultiplier, settings.MaxSpeedMultiplier);

            // Never below 1, so even a near-zero move gets a positive target.
            return Math.Max(1, settings.NormalSpeed * multiplier);
        }

        /// <summary>
        /// This finds the shortest duration that still keeps peak speed at or below the target.
        /// </summary>
        private static double ResolveDurationForTargetPeakSpeed(
            Point start,
            Point controlPoint1,
            Point controlPoint2,
            Point end,
            MouseTrajectorySettings settings,
            double targetPeakSpeed,
            double durationCeiling)
        {
            // The search range runs from the minimum move duration, never below Epsilon, up to the
            // gap, or just the minimum when the gap is shorter.
            double minimumDuration = Math.Max(settings.MinMoveDurationSeconds, Epsilon);
            double upperBoundDuration = Math.Max(durationCeiling, minimumDuration);

            // No finite duration reaches a zero target speed, so the unreachable marker is
            // returned: a value just past the upper bound.
            if (targetPeakSpeed <= Epsilon)
                return upperBoundDuration + Epsilon;

            // If even the shortest allowed duration stays within the target peak speed,
            // use it.
            double peakAtMinimumDuration = EstimatePeakSpeed(
                start,
                controlPoint1,
                controlPoint2,
                end,
                minimumDuration,
                settings);

            if (peakAtMinimumDuration <= targetPeakSpeed)
                return minimumDuration;

            // If even the longest available time is still too fast, this target cannot be met.
            double peakAtUpperBound = EstimatePeakSpeed(
                start,
                controlPoint1,
                controlPoint2,
                end,
                upperBoundDuration,
                settings);

            if (peakAtUpperBound > targetPeakSpeed)
                return upperBoundDuration + Epsilon;

            // Binary search for the shortest valid duration.
            double lo = minimumDuration;
            double hi = upperBoundDuration;

            // Each step halves the interval, so 24 steps narrow a 1 s range to about 0.06
            // microseconds; the bisection relies on peak speed falling as duration grows.
            const int iterations = 24;
            for (int i = 0; i < iterations; i++)
            {
                double mid = (lo + hi) * 0.5;

                double peak = EstimatePeakSpeed(
                    start,
                    controlPoint1,
                    controlPoint2,
                    end,
                    mid,
                    settings);

                if (peak > targetPeakSpeed)
                {
                    lo = mid; // too fast, need more time
                }
                else
                {
                    hi = mid; // safe, try shorter
                }
            }

            // hi always holds a duration whose estimated peak passed the test, since it starts at
            // the upper bound checked above, so the result never exceeds the target by the
            // estimate.
            return hi;
        }

        /// <summary>
        /// Finds the segment covering the time and returns the cursor position there; times before
        /// the first anchor give the first start position, times after the last anchor use the last
        /// segment.
        /// </summary>
        private static Point EvaluatePosition(
            IList<MovementSegment> segments,
            IList<AnchorPoint> anchors,
            double timeSeconds,
            MouseTrajectorySettings settings)
        {
            if (anchors.Count == 0)
                return new Point(0, 0);

            if (segments.Count == 0)
                return anchors[0].Position;

            if (timeSeconds <= segments[0].StartTime)
                return segments[0].StartPosition;

            for (int index = 0; index < segments.Count; index++)
            {
                MovementSegment segment = segments[index];

                // The first segment whose EndTime reaches the time wins, so a time exactly on an
                // anchor belongs to the earlier segment, which returns its EndPosition there.
                if (timeSeconds <= segment.EndTime || index == segments.Count - 1)
                {
                    // An instant segment jumps from start to end at MovementEndTime.
                    if (segment.Duration <= Epsilon)
                        return timeSeconds < segment.MovementEndTime ? segment.StartPosition : segment.EndPosition;

                    if (timeSeconds <= segment.MovementStartTime)
                        return segment.StartPosition;

                    if (timeSeconds >= segment.MovementEndTime)
                        return segment.EndPosition;

                    double localTime = Clamp(
                        timeSeconds - segment.MovementStartTime,
                        0,
                        segment.Duration);

                    // Easing maps elapsed movement time to a Bezier parameter between 0 and 1.
                    double progress = EvaluateMotionProgress(
                        localTime,
                        segment.Duration,
                        settings);

                    return EvaluateBezier(
                        segment.StartPosition,
                        segment.ControlPoint1,
                        segment.ControlPoint2,
                        segment.EndPosition,
                        progress);
                }
            }

            return segments[segments.Count - 1].EndPosition;
        }

        /// <summary>
        /// Builds the two inner control points of a cubic Bezier that bows to one side of the
        /// straight line; coincident anchors or zero deviation return the endpoints themselves,
        /// which keeps the path on the straight segment.
        /// </summary>
        private static Tuple<Point, Point> CreateControlPoints(
            Point start,
            Point end,
            double distance,
            double deviationFactor,
            bool randomizeCurves,
            int segmentIndex,
            Random random)
        {
            if (distance <= Epsilon || deviationFactor <= Epsilon)
                return Tuple.Create(start, end);

            Vector tangent = end - start;
            tangent.Normalize();

            // Tangent rotated a quarter turn, giving the unit direction of the bulge.
            Vector normal = new Vector(-tangent.Y, tangent.X);

            // Without randomization, even segments bow toward the normal and odd ones away from
            // it, so consecutive moves alternate sides.
            double side = randomizeCurves
                ? (random.NextDouble() < 0.5 ? -1.0 : 1.0)
                : (segmentIndex % 2 == 0 ? 1.0 : -1.0);

            // Only one outward offset, not a mirrored S-curve.
            double localDeviation = randomizeCurves
                ? 0.35 + random.NextDouble() * 0.65
                : 0.75;

            // Example: a 400-unit move with factor 0.2 and deviation 0.75 gives a 60-unit offset;
            // control1 sits 120 units along the line and 60 to the side, control2 288 along and 51
            // to the side.
            Vector offset = normal * (distance * deviationFactor * localDeviation * side);

            // Keep both control points on one side only.
            Point control1 = start + (tangent * (distance * 0.30)) + offset;
            Point control2 = start + (tangent * (distance * 0.72)) + (offset * 0.85);

            return Tuple.Create(control1, control2);
        }

        /// <summary>
        /// Converts elapsed time into path progress between 0 and 1; a zero duration counts as
        /// finished.
        /// </summary>
        private static double EvaluateMotionProgress(
            double elapsedSeconds,
            double durationSeconds,
            MouseTrajectorySettings settings)
        {
            if (durationSeconds <= Epsilon)
                return 1;

            double clampedElapsed = Clamp(elapsedSeconds, 0, durationSeconds);

            // Here the easing shape stretches with the move, so doubling the duration halves the
            // peak speed; timed windows keep their absolute lengths, so their shape changes with
            // duration instead.
            if (settings.EasingMode == MouseTrajectoryEasingMode.FullDuration)
            {
                double linearProgress = clampedElapsed / durationSeconds;
                return EaseInOut(linearProgress, settings.EasingPower);
            }

            return EvaluateTimedWindowProgress(
                clampedElapsed,
                durationSeconds,
                settings.EaseInDurationSeconds,
                settings.EaseOutDurationSeconds);
        }

        /// <summary>
        /// Trapezoidal velocity profile: speed rises linearly over the ease-in window, holds at a
        /// peak during cruise and falls linearly over the ease-out window, with the peak chosen so
        /// the area under the curve, which is total progress, equals 1.
        /// </summary>
        private static double EvaluateTimedWindowProgress(
            double elapsedSeconds,
            double durationSeconds,
            double requestedEaseInSeconds,
            double requestedEaseOutSeconds)
        {
            if (durationSeconds <= Epsilon)
                return 1;

            double easeInSeconds = Math.Max(0, requestedEaseInSeconds);
            double easeOutSeconds = Math.Max(0, requestedEaseOutSeconds);
            double totalRequestedEaseSeconds = easeInSeconds + easeOutSeconds;

            // Example: a 0.2 s move with 0.14 s and 0.18 s windows scales both by 0.625 to 0.0875
            // s and 0.1125 s, leaving no cruise and a triangular profile.
            if (totalRequestedEaseSeconds > durationSeconds && totalRequestedEaseSeconds > Epsilon)
            {
                // Scale both windows down proportionally so the move still eases
                // in and out instead of only handling one side.
                double scale = durationSeconds / totalRequestedEaseSeconds;
                easeInSeconds *= scale;
                easeOutSeconds *= scale;
            }

            double cruiseSeconds = Math.Max(0, durationSeconds - easeInSeconds - easeOutSeconds);
            // Each ramp counts as half its length. Example: 1.0 s with 0.14 s and 0.18 s windows
            // gives 0.68 s cruise and area 0.68 + 0.07 + 0.09 = 0.84.
            double totalVelocityArea = cruiseSeconds + 0.5 * easeInSeconds + 0.5 * easeOutSeconds;

            // Reached only when the duration is at most about twice Epsilon; progress is then
            // linear.
            if (totalVelocityArea <= Epsilon)
                return elapsedSeconds / durationSeconds;

            // With the 0.84 area above, the peak is about 1.19 progress per second.
            double peakVelocity = 1.0 / totalVelocityArea;
            double clampedElapsed = Clamp(elapsedSeconds, 0, durationSeconds);

            if (easeInSeconds > Epsilon && clampedElapsed < easeInSeconds)
            {
                // Ease-in phase: acceleration.
                return 0.5 * peakVelocity * clampedElapsed * clampedElapsed / easeInSeconds;
            }

            // Continuing the example, progress is about 0.083 at the end of ease-in and about
            // 0.893 at the end of cruise, and the ease-out triangle adds the remaining 0.107 to
            // reach 1.
            double progressAtEaseInEnd = 0.5 * peakVelocity * easeInSeconds;

            if (clampedElapsed <= easeInSeconds + cruiseSeconds)
            {
                // Cruise phase: constant speed.
                return progressAtEaseInEnd + peakVelocity * Math.Max(0, clampedElapsed - easeInSeconds);
            }

            double progressAfterCruise = progressAtEaseInEnd + peakVelocity * cruiseSeconds;

            // With no ease-out window, reaching here means the time is at the very end, where
            // progress is already 1.
            if (easeOutSeconds <= Epsilon)
                return Clamp(progressAfterCruise, 0, 1);

            double remaining = clampedElapsed - easeInSeconds - cruiseSeconds;

            // Deceleration phase: descending triangle.
            double progress =
                progressAfterCruise +
                peakVelocity * remaining -
                0.5 * peakVelocity * remaining * remaining / easeOutSeconds;

            return Clamp(progress, 0, 1);
        }

        /// <summary>
        /// Symmetric power curve passing through 0.5 at the midpoint; the first half accelerates
        /// and the second mirrors it.
        /// </summary>
        private static double EaseInOut(double progress, double power)
        {
            progress = Clamp(progress, 0, 1);

            if (progress < 0.5)
                return 0.5 * Math.Pow(progress * 2.0, power);

            return 1.0 - (0.5 * Math.Pow((1.0 - progress) * 2.0, power));
        }

        /// <summary>
        /// Estimates the highest speed along the eased curve by splitting the duration into 180
        /// equal steps and dividing each chord length by the step; chords are never longer than the
        /// arc they span, and the result depends on the easing settings as well as the duration.
        /// </summary>
        private static double EstimatePeakSpeed(
            Point start,
            Point controlPoint1,
            Point controlPoint2,
            Point end,
            double durationSeconds,
            MouseTrajectorySettings settings)
        {
            if (durationSeconds <= Epsilon)
                return 0;

            const int sampleCount = 180;
            double maximumSpeed = 0;

            Point previous = EvaluateBezier(
                start,
                controlPoint1,
                controlPoint2,
                end,
                EvaluateMotionProgress(0, durationSeconds, settings));

            double sampleStep = durationSeconds / sampleCount;

            for (int index = 1; index <= sampleCount; index++)
            {
                double elapsedSeconds = index * sampleStep;
                double normalizedTime = EvaluateMotionProgress(
                    elapsedSeconds,
                    durationSeconds,
                    settings);

                Point current = EvaluateBezier(
                    start,
                    controlPoint1,
                    controlPoint2,
                    end,
                    normalizedTime);

                Vector delta = current - previous;
                // Speed in position units per second, directly comparable with NormalSpeed and
                // MaxSpeed.
                double speed = delta.Length / sampleStep;

                if (speed > maximumSpeed)
                    maximumSpeed = speed;

                previous = current;
            }

            return maximumSpeed;
        }

        /// <summary>
        /// Cubic Bezier in Bernstein form: t = 0 gives p0, t = 1 gives p3, and p1 and p2 pull the
        /// curve toward them without being passed through.
        /// </summary>
        private static Point EvaluateBezier(
            Point p0,
            Point p1,
            Point p2,
            Point p3,
            double t)
        {
            double u = 1.0 - t;
            double tt = t * t;
            double uu = u * u;
            double uuu = uu * u;
            double ttt = tt * t;

            double x =
                (uuu * p0.X) +
                (3 * uu * t * p1.X) +
                (3 * u * tt * p2.X) +
                (ttt * p3.X);

            double y =
                (uuu * p0.Y) +
                (3 * uu * t * p1.Y) +
                (3 * u * tt * p2.Y) +
                (ttt * p3.Y);

            return new Point(x, y);
        }

        /// <summary>
        /// When minimum exceeds maximum, minimum is returned.
        /// </summary>
        private static double Clamp(double value, double minimum, double maximum)
        {
            return Math.Max(minimum, Math.Min(maximum, value));
        }
    }
}
