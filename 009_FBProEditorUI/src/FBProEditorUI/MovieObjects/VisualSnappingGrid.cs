/*
 * Finds guide lines near a point for snapping. Each axis is searched separately, and the first
 * line in array order within the snap distance is returned, or null if none is close enough. Both
 * arrays must be set before GetLines is called.
 */
using System;
using System.IO.Compression;
using System.Runtime.Remoting.Lifetime;
using System.Windows;
using System.Windows.Threading;

namespace FBProEditorUI.MovieObjects
{
    public class VisualSnappingGrid
    {
        public double[] VerticalLines;
        public double[] HorizontalLines;

        public void GetLines(Point pnt, double snap, out double? vline, out double? hline)
        {
            vline = null;
            hline = null;

            foreach (var x in VerticalLines)
            {
                // The match is by order, not by distance. With snap 5 and lines {0, 100, 103}, X
                // 102 matches 100, not the nearer 103.
                if (Math.Abs(x-pnt.X) <= snap)
                {
                    vline = x;
                    break;
                }
            }
            foreach (var y in HorizontalLines)
            {
                if (Math.Abs(y-pnt.Y) <= snap)
                {
                    hline = y;
                    break;
                }
            }
        }
    }
}
