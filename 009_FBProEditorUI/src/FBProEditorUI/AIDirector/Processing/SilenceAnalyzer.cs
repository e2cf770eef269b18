/*
 * Proposes silence cuts from sentence timings in milliseconds: one before the first sentence, one
 * in each gap between consecutive sentences and one after the last. Each gap longer than the
 * threshold is shrunk by the padding on both sides. The cuts are then sorted and normalized so
 * that no tiny kept segments remain.
 */
using System;
using System.Collections.Generic;
using PrideVex.Social;
using FBProEditorUI.AIDirector.Contracts;

namespace FBProEditorUI.AIDirector.Processing
{
    public class SilenceAnalysisResult
    {
        public List<CutEvent> Cuts { get; set; }
    }

    public class SilenceAnalyzer
    {
        /// <summary>
        /// With no sentences the result holds an empty list, so Cuts is never null.
        /// </summary>
        public SilenceAnalysisResult Analyze(TranscribeSentence[] sentences, uint sourceDurationMs)
        {
            var cuts = new List<CutEvent>();
            if (sentences == null || sentences.Length == 0)
            {
                return new SilenceAnalysisResult { Cuts = cuts };
            }

            // The leading and trailing cuts skip the minimum-confidence check that inter-sentence
            // gaps must pass.
            TryAddCut(cuts, 0, sentences[0].start, sentences[0].confidence);

            for (int i = 0; i < sentences.Length - 1; i++)
            {
                TranscribeSentence current = sentences[i];
                TranscribeSentence next = sentences[i + 1];
                // A gap's confidence comes from the sentence before it.
                TryAddInterSentenceCut(cuts, current.end, next.start, current.confidence);
            }

            TranscribeSentence last = sentences[sentences.Length - 1];
            TryAddCut(cuts, last.end, sourceDurationMs, last.confidence);

            cuts.Sort((a, b) => a.SourceStartMs.CompareTo(b.SourceStartMs));
            cuts = CutNormalizer.Normalize(cuts, sourceDurationMs);

            return new SilenceAnalysisResult { Cuts = cuts };
        }

        private static void TryAddInterSentenceCut(List<CutEvent> cuts, uint gapStart, uint gapEnd, double precedingConfidence)
        {
            // Overlapping or touching sentences leave no gap.
            if (gapEnd <= gapStart)
            {
                return;
            }
            uint gapMs = gapEnd - gapStart;
            if (gapMs <= AiDirectorConstants.SilenceCutThresholdMs)
            {
                return;
            }
            if (precedingConfidence < AiDirectorConstants.SilenceCutMinConfidence)
            {
                return;
            }
            TryAddCut(cuts, gapStart, gapEnd, precedingConfidence);
        }

        private static void TryAddCut(List<CutEvent> cuts, uint gapStart, uint gapEnd, double confidence)
        {
            if (gapEnd <= gapStart)
            {
                return;
            }
            if (gapEnd - gapStart <= AiDirectorConstants.SilenceCutThresholdMs)
            {
                return;
            }

            // The threshold is tested on the raw gap, and padding is applied afterwards. For
            // example, a gap from 1000 to 4000 with padding P becomes a cut from 1000+P to 4000−P.
            uint cutStart = gapStart + AiDirectorConstants.CutPaddingMs;
            uint cutEnd = gapEnd - AiDirectorConstants.CutPaddingMs;
            // Padding can consume a short gap entirely. What remains must also reach
            // MinCutDurationMs.
            if (cutEnd <= cutStart)
            {
                return;
            }
            if (cutEnd - cutStart < AiDirectorConstants.MinCutDurationMs)
            {
                return;
            }

            cuts.Add(new CutEvent { SourceStartMs = cutStart, SourceEndMs = cutEnd, Confidence = confidence });
        }
    }
}
