/*
 * Finds long horizontal and vertical runs of edge pixels in a bitmap, then lets callers snap a row
 * or column position to a nearby run. The constructor builds everything at once: it copies the
 * pixels out, marks each pixel as an edge when it differs enough from its left or upper neighbour,
 * and groups consecutive edge pixels into spans per row and per column. The two public lookups
 * share one search that walks rows or columns around a position in an order set by the alignment
 * and returns the first one whose spans overlap a given range.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace FBRecorderWPFTest
{
    public class VertHoriLinesOnBitmap
    {
        /// <summary>
        /// Indexed by column and by row respectively; an entry stays null when that column or row
        /// holds no span of at least the minimum length.
        /// </summary>
        private VHLine[][] vertLines, horiLines;

        public VertHoriLinesOnBitmap(Bitmap sourceBitmap, byte threshold, int minLineLength)
        {
            GenerateFromBitmap(sourceBitmap, threshold, minLineLength);
        }


        private void GenerateFromBitmap(Bitmap sourceBitmap, byte threshold, int minLineLength)
        {
            int w = sourceBitmap.Width;
            int h = sourceBitmap.Height;
            BitmapData bd =
                sourceBitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly,
                    PixelFormat.Format32bppArgb);
            int stride = bd.Stride;
            int bytesPerPixel = 1;
            // The copy uses the stride, so it includes any row padding; pixel offsets below are
            // computed as row times stride plus column times four.
            byte[] data = new byte[stride * bd.Height];
            bool[] edgeFlags = new bool[w * h];

            Marshal.Copy(bd.Scan0, data, 0, data.Length);
            sourceBitmap.UnlockBits(bd);

            int curBase = 0;
            int channelR, channelG, channelB = 0;
            bool isEdge = false;

            // Starting at 1 keeps the left and upper neighbour reads in bounds, so row 0 and
            // column 0 are never marked as edges.
            for (int i = 1; i < h; i++)
            {
                for (int j = 1; j < w; j++)
                {
                    curBase = i * stride + j * 4;

                    // Each of the first three bytes of the pixel is compared with the same byte of
                    // the pixel to its left; with bytesPerPixel at 1 the division leaves the
                    // difference unchanged.
                    channelR = Math.Abs(data[curBase - 4] - data[curBase]) / bytesPerPixel;
                    curBase++;
                    channelG = Math.Abs(data[curBase - 4] - data[curBase]) / bytesPerPixel;
                    curBase++;
                    channelB = Math.Abs(data[curBase - 4] - data[curBase]) / bytesPerPixel;

                    if (channelR + channelG + channelB > threshold)
                    {
                        isEdge = true;
                    }
                    else
                    {
                        // Steps back to the first byte so the same three bytes are compared with
                        // the pixel one row above; this is only checked when the left comparison
                        // did not reach the threshold.
                        curBase -= 2;
                        channelR = Math.Abs(data[curBase - stride] - data[curBase]);
                        curBase++;
                        channelG = Math.Abs(data[curBase - stride] - data[curBase]);
                        curBase++;
                        channelB = Math.Abs(data[curBase - stride] - data[curBase]);

                        if (channelR + channelG + channelB > threshold)
                        {
                            isEdge = true;
                        }
                        else
                        {
                            isEdge = false;
                        }
                    }
                    edgeFlags[j + i * w] = isEdge;
                }
            }


            horiLines = new VHLine[h][];

            for (int j = 0; j < h; j++)
            {
                List<VHLine> line = new List<VHLine>();
                // A begin equal to the width means no span is open; the check below only ever
                // lowers it, so it keeps the first edge column of the current run.
                int begin = w;

                for (int i = 0; i < w; i++)
                {
                    if (edgeFlags[i + w * j])
                    {
                        if (begin > i)
                        {
                            begin = i;
                        }
                    }
                    else
                    {
                        // The run covers columns begin to i-1, so its length is i minus begin.
                        // With a minimum of 3 and edges at columns 2, 3 and 4 followed by a
                        // non-edge at 5, the length is 3 and the span is Begin 2, End 4. With no
                        // open run the difference is negative and nothing is added.
                        if ((i - begin) >= minLineLength)
                        {
                            line.Add(
                                new VHLine()
                                {
                                    Begin = begin,
                                    End = i - 1,
                                });
                        }
                        begin = w;
                    }
                }

                // Closes a run that reaches the last column, since the loop only stores spans when
                // it meets a non-edge pixel.
                if ((w - begin) >= minLineLength)
                {
                    line.Add(
                        new VHLine()
                        {
                            Begin = begin,
                            End = w - 1,
                        });
                }

                if (line.Count > 0)
                {
                    horiLines[j] = line.ToArray();
                }
            }


            // Same grouping as for rows, but walking down each column.
            vertLines = new VHLine[w][];

            for (int i = 0; i < w; i++)
            {
                List<VHLine> line = new List<VHLine>();
                int begin = h;

                for (int j = 0; j < h; j++)
                {
                    if (edgeFlags[i + w * j])
                    {
                        if (begin > j)
                        {
                            begin = j;
                        }
                    }
                    else
                    {
                        if ((j - begin) >= minLineLength)
                        {
                            line.Add(
                                new VHLine()
                                {
                                    Begin = begin,
                                    End = j - 1,
                                });
                        }
                        begin = h;
                    }
                }

                if ((h - begin) >= minLineLength)
                {
                    line.Add(
                        new VHLine()
                        {
                            Begin = begin,
                            End = h - 1,
                        });
                }

                if (line.Count > 0)
                {
                    vertLines[i] = line.ToArray();
                }
            }
        }

        public int GetVerticalLine(int pos, int start, int end, VertHoriLinesAlign align, int areaSize, out bool found)
        {
            return GetLine(vertLines, pos, start, end, align, areaSize, out found);
        }


        public int GetHorizontalLine(int pos, int start, int end, VertHoriLinesAlign align, int areaSize, out bool found)
        {
            return GetLine(horiLines, pos, start, end, align, areaSize, out found);
        }


        private int GetLine(VHLine[][] lines, int pos, int start, int end, VertHoriLinesAlign align, int areaSize, out bool found)
        {
            // A position outside the array skips the search and returns the position unchanged
            // with found false.
            if ((pos >= 0) && (pos < lines.Length))
            {
                found = true;

                // Tries 2*areaSize-1 candidates. For areaSize 3, Start gives offsets -2, -1, 0, 1,
                // 2; End gives 2, 1, 0, -1, -2; Nearest gives 0, -1, 1, -2, 2. An areaSize of 0
                // tries nothing.
                for (int i = 1; i < areaSize * 2; i++)
                {
                    int newPos = pos;
                    switch (align)
                    {
                        case VertHoriLinesAlign.Start:
                            newPos -= areaSize - i;
                            break;
                        case VertHoriLinesAlign.End:
                            newPos += areaSize - i;
                            break;
                        case VertHoriLinesAlign.Nearest:
                            if (i > 1)
                            {
                                newPos += ((i % 2) == 0 ? -(i / 2) : (i / 2));
                            }
                            break;
                    }

                    // Clamping means candidates beyond the edges repeat the first or last index
                    // instead of failing.
                    int newIdx = Math.Min(Math.Max(0, newPos), lines.Length - 1);

                    if (lines[newIdx] != null)
                    {
                        foreach (VHLine line in lines[newIdx])
                        {
                            // The first candidate, in search order, holding any overlapping span
                            // wins, so the alignment decides which side of the position is
                            // preferred.
                            if (line.Intersects(start, end))
                            {
                                return newIdx;
                            }
                        }
                    }
                }
            }

            found = false;
            return pos;
        }


        class VHLine
        {
            public int Begin, End;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public bool Intersects(int begin, int end)
            {
                // The comparison is strict, so ranges that share only one end point, or a span
                // whose Begin equals its End, never count as overlapping.
                return Math.Max(this.Begin, begin) < Math.Min(this.End, end);
            }
        }
    }
}
