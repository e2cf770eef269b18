/*
 * Math helpers: an iterative factorial and a recursive generator that lists every k-element subset
 * of indices 0..n-1 in ascending, lexicographic order.
 */
using System.Collections.Generic;

namespace FBEditorWrappersAndHelpers
{
    class TUtilities
    {
        /// <summary>
        /// Multiplies 2 through lValue, so any lValue of 1 or less, negatives included, returns 1;
        /// results fit in a long only up to 20!.
        /// </summary>
        public long Factorial(long lValue)
        {
            long lResult = 1;

            for (long lIndex = 2; lIndex <= lValue; lIndex++)
            {
                lResult *= lIndex;
            }

            return lResult;
        }

        /// <summary>
        /// Helper recursive function to get command combinations
        /// </summary>
        public static void GetCombination(
            int iElemensCount,
            int iCurrentIndex,
            int iCurrentSample,
            int iSamples,
            int[] aCombination,
            List<int[]> listCombinations)
        {
            if (iCurrentSample == iSamples)
            {
                // One sample has been filled => Add it to a list
                listCombinations.Add((int[])aCombination.Clone());
                return;
            }

            // Each slot takes an index above the previous one, so 4 elements and 2 samples yield
            // [0,1],[0,2],[0,3],[1,2],[1,3],[2,3].
            for (int iIndex = iCurrentIndex; iIndex < iElemensCount; iIndex++)
            {
                aCombination[iCurrentSample] = iIndex;
                GetCombination(iElemensCount, iIndex + 1, iCurrentSample + 1, iSamples, aCombination, listCombinations);
            }
        }

        /// <summary>
        /// Get all combinations of elements from array
        /// </summary>
        public static List<int[]> GetCombinations(int iElemensCount, int iSamples)
        {
            List<int[]> listCombinations = new List<int[]>();
            // One buffer is shared by every recursion level, hence the clone per finished sample;
            // iSamples of 0 gives one empty array.
            int[] aCombination = new int[iSamples];

            GetCombination(iElemensCount, 0, 0, iSamples, aCombination, listCombinations);

            return listCombinations;
        }
    }
}
