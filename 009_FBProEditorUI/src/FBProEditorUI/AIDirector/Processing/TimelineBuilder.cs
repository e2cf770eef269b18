/*
 * Converts cuts into kept source ranges laid end to end on an output timeline. It returns the
 * output length, the kept segments in output time and a function that maps source time to output
 * time. For example, with a 10000 ms source and cuts 2000–3000 and 6000–8000, the kept ranges
 * 0–2000, 3000–6000 and 8000–10000 start at 0, 2000 and 5000, giving 7000 ms of output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FBProEditorUI.AIDirector.Contracts;

namespace FBProEditorUI.AIDirector.Processing
{
    public class TimelineBuilderResult
    {
        public uint OutputDurationMs { get; set; }

        /// <summary>Maps a source-recording timestamp to its timestamp in the cut (output) timeline.</summary>
        public Func<uint, uint> SourceToTimeline { get; set; }

        /// <summary>The kept (non-cut) source regions, in timeline order.</summary>
        public IReadOnlyList<TimelineSegment> Segments { get; set; }
    }

    public class TimelineBuilder
    {
        public TimelineBuilderResult Build(List<CutEvent> cuts, uint sourceDurationMs)
        {
            // Kept ranges are collected between the sorted cuts. Cuts may overlap; an overlapping
            // cut's start falls before the source cursor, so no range is added, and the cursor
            // never moves backward.
            List<CutEvent> ordered = (cuts ?? new List<CutEvent>()).OrderBy(c => c.SourceStartMs).ToList();

            var keptRanges = new List<KeptRange>();
            uint timelineCursor = 0;
            uint sourceCursor = 0;
            foreach (CutEvent cut in ordered)
            {
                TryAddRange(keptRanges, ref timelineCursor, sourceCursor, cut.SourceStartMs);
                // Keeping the maximum end means a cut nested inside an earlier one cannot pull the
                // cursor back. With cuts 2000–5000 and 4000–6000, the cursor goes to 5000 and then
                // to 6000.
                sourceCursor = Math.Max(sourceCursor, cut.SourceEndMs);
            }
            TryAddRange(keptRanges, ref timelineCursor, sourceCursor, sourceDurationMs);

            uint outputDurationMs = timelineCursor;
            // The mapping function captures these arrays, so adding or removing items from the cut
            // list afterwards does not change it.
            KeptRange[] rangeSnapshot = keptRanges.ToArray();
            CutEvent[] cutSnapshot = ordered.ToArray();

            // A segment has the same length in output time as in source time.
            var segments = rangeSnapshot
                .Select(r => new TimelineSegment { TimelineStartMs = r.TimelineStart, TimelineEndMs = r.TimelineStart + (r.SourceEnd - r.SourceStart) })
                .ToList();

            return new TimelineBuilderResult
            {
                OutputDurationMs = outputDurationMs,
                SourceToTimeline = sourceMs => MapSourceToTimeline(sourceMs, rangeSnapshot, cutSnapshot, sourceDurationMs, outputDurationMs),
                Segments = segments
            };
        }

        private static void TryAddRange(List<KeptRange> ranges, ref uint timelineCursor, uint sourceStart, uint sourceEnd)
        {
            if (sourceEnd <= sourceStart)
            {
                return;
            }
            ranges.Add(new KeptRange { SourceStart = sourceStart, SourceEnd = sourceEnd, TimelineStart = timelineCursor });
            timelineCursor += sourceEnd - sourceStart;
        }

        private static uint MapSourceToTimeline(uint sourceMs, KeptRange[] ranges, CutEvent[] cuts, uint sourceDurationMs, uint outputDurationMs)
        {
            // Times at or past the source end clamp to the output end.
            if (sourceMs >= sourceDurationMs)
            {
                return outputDurationMs;
            }

            foreach (KeptRange r in ranges)
            {
                // Both bounds are inclusive, so a point where two ranges would meet resolves to
                // the earlier range, which gives the same output time. In the example, source 4500
                // maps to 2000 + 1500 = 3500.
                if (sourceMs >= r.SourceStart && sourceMs <= r.SourceEnd)
                {
                    return r.TimelineStart + (sourceMs - r.SourceStart);
                }
            }

            // Falls inside a cut - snap to the first kept point after the cut.
            foreach (CutEvent cut in cuts)
            {
                if (sourceMs >= cut.SourceStartMs && sourceMs <= cut.SourceEndMs)
                {
                    // In the example, source 2500 falls in the cut 2000–3000 and snaps to 2000,
                    // where the range starting at 3000 begins.
                    return TimelineStartOfNextRange(cut, ranges, outputDurationMs);
                }
            }

            // A time that lies in no range and no cut falls back to the output end.
            return outputDurationMs;
        }

        private static uint TimelineStartOfNextRange(CutEvent cut, KeptRange[] ranges, uint outputDurationMs)
        {
            foreach (KeptRange r in ranges)
            {
                // Ranges are in source order, so the first one starting at or after the cut's end
                // is the next kept point. If none exists, the output end is returned.
                if (r.SourceStart >= cut.SourceEndMs)
                {
                    return r.TimelineStart;
                }
            }
            return outputDurationMs;
        }

        /// <summary>
        /// A kept source range together with the output time at which it begins.
        /// </summary>
        private sealed class KeptRange
        {
            public uint SourceStart { get; set; }
            public uint SourceEnd { get; set; }
            public uint TimelineStart { get; set; }
        }
    }
}
