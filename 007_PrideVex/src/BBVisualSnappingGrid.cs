/*
 * Snaps a point to nearby guide lines within a threshold. Each target compares the point's X with
 * its vertical lines and its Y with its horizontal lines, then fills vline or hline.
 * BBVisualSnappingGrid asks its targets in the order they were added. Since each target skips an
 * axis that is already set, the first match per axis wins, and callers can pre-set an axis to keep
 * it from snapping.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace PrideVex
{
    public class BBVisualSnappingObject
    {
        /// <summary>
        /// The base target matches nothing. Each subclass returns true only when it sets an axis.
        /// </summary>
        public virtual bool Snap(Point pnt, double snapThreshold, ref double? vline, ref double? hline)
        {
            return false;
        }
    }

    public class BBVisualSnappingHLine : BBVisualSnappingObject
    {
        public BBVisualSnappingHLine(double line)
        {
            Line = line;
        }

        public double Line { get; private set; }

        public override bool Snap(Point pnt, double snapThreshold, ref double? vline, ref double? hline)
        {
            // The distance test is inclusive, so a point exactly snapThreshold away still snaps.
            if (!hline.HasValue && Math.Abs(Line - pnt.Y) <= snapThreshold)
            {
                hline = Line;
                return true;
            }
            return false;
        }
    }

    public class BBVisualSnappingVLine : BBVisualSnappingObject
    {
        public BBVisualSnappingVLine(double line)
        {
            Line = line;
        }

        public double Line { get; private set; }

        public override bool Snap(Point pnt, double snapThreshold, ref double? vline, ref double? hline)
        {
            if (!vline.HasValue && Math.Abs(Line - pnt.X) <= snapThreshold)
            {
                vline = Line;
                return true;
            }
            return false;
        }
    }

    public class BBVisualSnappingRect : BBVisualSnappingObject
    {
        public BBVisualSnappingRect(Rect rect)
        {
            Rect = rect;
        }

        public Rect Rect { get; private set; }

        /// <summary>
        /// Only one coordinate per axis is compared, so a point beyond the rectangle's extent still
        /// snaps to its edge lines. Left is tried before Right and Top before Bottom, so when both
        /// edges are in range the first one wins.
        /// </summary>
        public override bool Snap(Point pnt, double snapThreshold, ref double? vline, ref double? hline)
        {
            bool ret = false;
            if (!vline.HasValue)
            {
                if (Math.Abs(Rect.Left - pnt.X) <= snapThreshold)
                {
                    vline = Rect.Left;
                    ret = true;
                }
            }
            if (!vline.HasValue)
            {
                if (Math.Abs(Rect.Right - pnt.X) <= snapThreshold)
                {
                    vline = Rect.Right;
                    ret = true;
                }
            }
            if (!hline.HasValue)
            {
                if (Math.Abs(Rect.Top - pnt.Y) <= snapThreshold)
                {
                    hline = Rect.Top;
                    ret = true;
                }
            }
            if (!hline.HasValue)
            {
                if (Math.Abs(Rect.Bottom - pnt.Y) <= snapThreshold)
                {
                    hline = Rect.Bottom;
                    ret = true;
                }
            }
            return ret;
        }
    }

    public class BBVisualSnappingGrid
    {
        private List<BBVisualSnappingObject> snapsList = new List<BBVisualSnappingObject>();

        public void ResetSnaps()
        {
            snapsList.Clear();
        }
        public void AddSnap(BBVisualSnappingObject snap)
        {
            snapsList.Add(snap);
        }
        /// <summary>
        /// Example: point (103, 50), threshold 5, and a vertical line at 100 added before a
        /// rectangle with Left 102. The line sets vline to 100 and the rectangle's Left is skipped,
        /// so only the line is returned.
        /// </summary>
        public BBVisualSnappingObject[] GetLines(Point pnt, double snapThreshold, ref double? vline, ref double? hline)
        {
            List<BBVisualSnappingObject> ret = new List<BBVisualSnappingObject>();
            foreach (BBVisualSnappingObject o in snapsList)
            {
                if (o.Snap(pnt, snapThreshold, ref vline, ref hline))
                {
                    ret.Add(o);
                }
            }
            return ret.ToArray();
        }
    }
}
