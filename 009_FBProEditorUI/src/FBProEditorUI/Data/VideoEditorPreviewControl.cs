/*
 * Small data types for the editor preview. They are an event payload carrying the displayed
 * frame's audio sample index, an aspect ratio that compares with a tolerance and can shrink a
 * resolution to fit the current monitor, and a command entry that pairs a function with a progress
 * flag.
 */
using System;
using BBLogLibraryCore;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using WinInterop = System.Windows.Interop;
using FBEditorCore;
using System.Windows.Interop;
using System.Runtime.CompilerServices;
using FBEditorWrappersAndHelpers;

namespace FBProEditorUI.Data
{
    public class FrameDisplayedEventArgs
    {
        public Int64 i64AudioSampleIndex;
    }

    public class VideoEditorAspectRatio
    {
        /// <summary>
        /// Ratios closer than this count as equal; for example, 16/9 ≈ 1.7778 equals 1.775.
        /// </summary>
        private static readonly double AspectRatioRound = 0.005;

        public double X;
        public double Y;
        public int DefaultWidth;
        public int DefaultHeight;

        public static bool AreRatiosEqual(double ratio1, double ratio2)
        {
            return Math.Abs(ratio1 - ratio2) < AspectRatioRound;
        }

        private static int MaxWidth
        {
            get
            {
                return (int)(MainWindow.CurrentMonitorStat.Bounds.Width * 1);
            }
        }
        private static int MaxHeight
        {
            get
            {
                return (int)(MainWindow.CurrentMonitorStat.Bounds.Height * 1);
            }
        }

        /// <summary>
        /// Scales a resolution that exceeds the monitor down to fit it, keeping the aspect ratio up
        /// to integer truncation, and returns whether it changed. For example, on a 1920x1080
        /// monitor, 3840x1600 (ratio 2.4) is clamped to 1920x1080; 1920 / 2.4 = 800 ≤ 1080, so the
        /// result is 1920x800.
        /// </summary>
        public static bool GetLimitedResolution(ref int Width, ref int Height)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, Width: {0}, Height: {1}", Width, Height);
            bool bModified = false;
            if (Width > MaxWidth || Height > MaxHeight)
            {
                double ratio = (double)Width / Height;
                Width = Math.Min(Width, MaxWidth);
                Height = Math.Min(Height, MaxHeight);
                if (Width / ratio <= MaxHeight)
                    Height = (int)(Width / ratio);
                else
                    Width = (int)(Height * ratio);
                bModified = true;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}, Width: {1}, Height: {2}", bModified, Width, Height);
            return bModified;
        }

        public double Value
        {
            get { return X / Y; }
        }

        public VideoEditorAspectRatio(double x, double y, int defaultWidth, int defaultHeight)
        {
            X = x;
            Y = y;
            DefaultWidth = defaultWidth;
            DefaultHeight = defaultHeight;
        }

        /// <summary>
        /// Compares ratio values with the tolerance, so 16:9 equals 1.7778. Other objects are
        /// converted to double, and any failed conversion gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is VideoEditorAspectRatio)
                return Equals((obj as VideoEditorAspectRatio).Value);
            try {
                return AreRatiosEqual(Convert.ToDouble(obj), Value);
            } catch
            {
            }
            return false;
        }

        /// <summary>
        /// Combines the hashes of X and Y with the constants 17 and 23. unchecked lets the integer
        /// arithmetic wrap instead of throwing on overflow.
        /// </summary>
        public override int GetHashCode()
        {
            return unchecked(17 * 23 + X.GetHashCode()) * 23 + Y.GetHashCode();
        }
    }

    public class CommandItem
    {
        public Func<bool> Func;
        public bool DoProgress;
    }
}
