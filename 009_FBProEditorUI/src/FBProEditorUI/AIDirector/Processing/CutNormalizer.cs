using System;
using System.Collections.Generic;
using System.Linq;
using FBProEditorUI.AIDirector.Contracts;

namespace FBProEditorUI.AIDirector.Processing
{
    /// <summary>
    /// Normalization repeats one fix per pass, because removing or merging a cut can create a new
    /// tiny kept segment next to it.
    /// </summary>
    internal static class CutNormalizer
    {
        /// <summary>
        /// Orders the proposed cuts and ensures no kept segment becomes shorter than 1000 ms, by extending a cut
        /// that leaves only its padding at the start/end of the recording to that edge, removing a cut that
        /// leaves another tiny kept segment there, or merging two cuts that leave a tiny kept segment between them.
        /// </summary>
        public static List<CutEvent> Normalize(List<CutEvent> cuts, uint sourceDurationMs)
        {
            if (cuts == null || cuts.Count == 0)
            {
                return new List<CutEvent>();
            }

            // The input list is sorted, but the CutEvent objects are shared with the caller, so a
            // merge changes the caller's objects too.
            List<CutEvent> ordered = cuts.OrderBy(c => c.SourceStartMs).ToList();
            bool changed = true;
            while (changed)
            {
                changed = TryFixOneTinyKeptSegment(ordered, sourceDurationMs);
            }

            // Drops any empty or inverted cuts that remain after merging.
            return ordered.Where(c => c.SourceEndMs > c.SourceStartMs).ToList();
        }

        private static bool TryFixOneTinyKeptSegment(List<CutEvent> cuts, uint sourceDurationMs)
        {
            if (cuts.Count == 0)
            {
                return false;
            }

            // Leading kept segment only exists when the first cut doesn't begin exactly at the start of the source,
            // and the tiny segment sits between the source start and the first cut.
            uint leadingKeptMs = cuts[0].SourceStartMs;
            // A first cut starting at 0 leaves no leading segment. A lead-in cut starting at 80 leaves
            // only its padding, so that cut is extended to begin at the source start. A first cut
            // starting at 400 leaves a 400 ms segment, so that cut is removed and the source start is kept.
            if (leadingKeptMs > 0 && leadingKeptMs < AiDirectorConstants.MinKeptSegmentDurationMs)
            {
                if (leadingKeptMs <= AiDirectorConstants.CutPaddingMs)
                {
                    cuts[0].SourceStartMs = 0;
                }
                else
                {
                    cuts.RemoveAt(0);
                }
                return true;
            }

            int lastIndex = cuts.Count - 1;
            // This relies on the last cut ending at or before sourceDurationMs; a later end would
            // make the uint subtraction wrap around.
            uint trailingKeptMs = sourceDurationMs - cuts[lastIndex].SourceEndMs;
            if (trailingKeptMs > 0 && trailingKeptMs < AiDirectorConstants.MinKeptSegmentDurationMs)
            {
                if (trailingKeptMs <= AiDirectorConstants.CutPaddingMs)
                {
                    cuts[lastIndex].SourceEndMs = sourceDurationMs;
                }
                else
                {
                    cuts.RemoveAt(lastIndex);
                }
                return true;
            }

            // Kept gap between two consecutive cuts: merge those cuts leaving no gap at all.
            for (int i = 0; i < cuts.Count - 1; i++)
            {
                // This relies on the cuts being sorted and not overlapping; an overlap would make
                // the uint subtraction wrap to a huge value, and that pair would be skipped.
                uint keptMs = cuts[i + 1].SourceStartMs - cuts[i].SourceEndMs;
                if (keptMs > 0 && keptMs < AiDirectorConstants.MinKeptSegmentDurationMs)
                {
                    cuts[i].SourceEndMs = cuts[i + 1].SourceEndMs;
                    // The merged cut keeps the lower of the two confidences.
                    cuts[i].Confidence = Math.Min(cuts[i].Confidence, cuts[i + 1].Confidence);
                    cuts.RemoveAt(i + 1);
                    return true;
                }
            }

            return false;
        }
    }
}
