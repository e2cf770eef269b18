/*
 * Tests that ease-in-out curves sample from 0 to 1 and back, and that the mouse trajectory
 * generator turns timed input points into one point per frame. It also checks that the generator
 * rejects input whose timestamps go backwards.
 */
using System.Collections.Generic;
using System.Linq;
using FBEditorWrappersAndHelpers;
using MouseUtilities;
using Xunit;

namespace FBEditorWrappersAndHelpers.Tests
{
    public class EaseInOutCurveTests
    {
        [Theory]
        [InlineData(TEaseInOutCurve.TCurveType.InCubic, 0.125)]
        [InlineData(TEaseInOutCurve.TCurveType.OutCubic, 0.875)]
        [InlineData(TEaseInOutCurve.TCurveType.tcLinear, 0.5)]
        [InlineData(TEaseInOutCurve.TCurveType.tcSinus, 0.5)]
        public void CurveRunsFromZeroToOne(TEaseInOutCurve.TCurveType type, double middle)
        {
            // With 3 samples the middle x is 0.5. For InCubic that gives 0.5³ = 0.125 and for
            // OutCubic 1 − 0.125 = 0.875. Values are rounded to 9 decimals so that floating-point
            // error does not break the equality.
            double[] y = TEaseInOutCurve.GetCurve(type, 3, false).Select(p => System.Math.Round(p.Item2, 9)).ToArray();
            // The inverse flag must give 1 − y at each sample, so the expected values are simply
            // mirrored.
            double[] inverse = TEaseInOutCurve.GetCurve(type, 3, true).Select(p => System.Math.Round(p.Item2, 9)).ToArray();

            Assert.Equal(new[] { 0.0, middle, 1.0 }, y);
            Assert.Equal(new[] { 1.0, 1 - middle, 0.0 }, inverse);
            Assert.Equal(new[] { 0.0, 0.5, 1.0 }, TEaseInOutCurve.GetCurve(type, 3, false).Select(p => p.Item1).ToArray());
        }
    }

    public class MouseTrajectoryGeneratorTests
    {
        [Theory]
        [InlineData(MouseTrajectoryEasingMode.FullDuration, MouseTrajectorySpeedAlgorithm.FixedSpeed)]
        [InlineData(MouseTrajectoryEasingMode.FullDuration, MouseTrajectorySpeedAlgorithm.VariableSpeed)]
        [InlineData(MouseTrajectoryEasingMode.TimedWindows, MouseTrajectorySpeedAlgorithm.FixedSpeed)]
        [InlineData(MouseTrajectoryEasingMode.TimedWindows, MouseTrajectorySpeedAlgorithm.VariableSpeed)]
        public void PathGoesFromStartToEndOneFrameAtATime(MouseTrajectoryEasingMode easing, MouseTrajectorySpeedAlgorithm speed)
        {
            // Every combination of easing mode and speed algorithm is run over the same defaults,
            // so only these two settings differ between cases.
            MouseTrajectorySettings settings = MouseTrajectorySettings.CreateUsefulDefaults();
            settings.EasingMode = easing;
            settings.SpeedAlgorithm = speed;
            List<MouseTrajectoryInputPoint> input = new List<MouseTrajectoryInputPoint>
            {
                new MouseTrajectoryInputPoint { X = 10, Y = 20, TimestampSeconds = 0 },
                new MouseTrajectoryInputPoint { X = 510, Y = 320, TimestampSeconds = 1, IsClick = true }
            };

            // The two input points are 1 s apart, and the asserts expect 31 frames (indices 0 to
            // 30) that include both endpoints.
            List<MouseTrajectoryPoint> path = MouseTrajectoryGenerator.GenerateTrajectory(input, settings);

            Assert.Equal(31, path.Count);
            Assert.Equal(Enumerable.Range(0, 31), path.Select(p => p.FrameIndex));
            // Whatever the easing, the first and last frames must match the input points to 6
            // decimals.
            Assert.Equal(10, path[0].X, 6);
            Assert.Equal(20, path[0].Y, 6);
            Assert.Equal(510, path[30].X, 6);
            Assert.Equal(320, path[30].Y, 6);
            // Only the last frame, which matches the clicked input point, may carry a click.
            Assert.Equal(new[] { 30 }, path.Where(p => p.Click).Select(p => p.FrameIndex));
            // Zip pairs each point with the one before it, so every pair must show a strictly
            // later timestamp.
            Assert.All(path.Skip(1).Zip(path, (b, a) => b.TimestampSeconds > a.TimestampSeconds), Assert.True);
        }

        [Fact]
        public void UnsortedInputIsRejected()
        {
            List<MouseTrajectoryInputPoint> input = new List<MouseTrajectoryInputPoint>
            {
                new MouseTrajectoryInputPoint { X = 0, Y = 0, TimestampSeconds = 1 },
                new MouseTrajectoryInputPoint { X = 5, Y = 5, TimestampSeconds = 0 }
            };

            Assert.Throws<System.ArgumentException>(() => MouseTrajectoryGenerator.GenerateTrajectory(input, MouseTrajectorySettings.CreateUsefulDefaults()));
        }
    }
}
