using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;

using FBTypesCore;
using FBv5UtilitiesCore;
using FBEditorCore;
using BBLogLibraryCore;


namespace FBEditorWrappersAndHelpers
{
    /// <summary>
    /// An easy in out curve Hlper class.
    /// </summary>
    public class TEaseInOutCurve
    {

        /// <summary>
        /// InCubic gives x^3 and OutCubic gives 1 - (1 - x)^3.
        /// </summary>
        public enum TCurveType
        {
            InCubic,
            OutCubic,
            tcLinear,
            tcSinus
        };

        public TEaseInOutCurve()
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {

            }
        }

        /// <summary>
        /// Calculate the Y value of the curve at x.
        /// </summary>
        /// <param name="CurveType">TCurveType</param>
        /// <param name="x">The X point of the easy in easy out curve ranging [0...1]</param>
        /// <param name="bInverse">Inverse the result value so: retrun 1-y instad of retur y</param>
        private static double CalcValue(TCurveType CurveType, double x, bool bInverse)
        {
            double fRet;

            double fEaseInValue = 0.0;

            switch (CurveType)
            {
                case TCurveType.InCubic:
                    fEaseInValue = x * x * x;
                    break;

                case TCurveType.OutCubic:
                    fEaseInValue = 1.0 - Math.Pow(1.0 - x, 3);
                    break;

                case TCurveType.tcLinear:
                    fEaseInValue = x;
                    break;

                case TCurveType.tcSinus:
                    fEaseInValue = (1.0 - Math.Cos(Math.PI * x)) / 2.0;
                    break;

                default:
                    throw new Exception(string.Format("Unknown CurveType {0}", CurveType));
            }

            // Inverse mirrors vertically, so the curve falls from 1 to 0 instead of rising.
            if (bInverse)
            {
                fRet = 1.0 - fEaseInValue;
            }
            else
            {
                fRet = fEaseInValue;
            }

                  

            return fRet;
        }

        /// <param name="CurveType">TCurveType : cubic</param>
        /// <param name="iPointsCount">The number of points to divide the curve</param>
        /// <param name="bInverse">Inverse the results values</param>
        public static Tuple<double, double>[] GetCurve(TCurveType CurveType, int iPointsCount, bool bInverse = false )
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                List<Tuple<double, double>> CurvePointsList = new List<Tuple<double, double>>();

                // iPointsCount must be at least 2. A value of 1 divides by zero and gives an
                // infinite step, and 0 or less leaves the list empty, so the last-element write
                // fails.
                double fSegmetsLength = 1.0 / (iPointsCount-1);

                for (int i = 0; i < iPointsCount; i++)
                {
                    Tuple<double, double> newPoint = new Tuple<double, double>(fSegmetsLength * i, TEaseInOutCurve.CalcValue(CurveType, fSegmetsLength * i, bInverse));

                    CurvePointsList.Add(newPoint);
                }
                // Forces the final x to exactly 1.0 in case floating-point steps land short; y is
                // left as computed.
                CurvePointsList[CurvePointsList.Count - 1] = Tuple.Create(1.0, CurvePointsList[CurvePointsList.Count - 1].Item2);


                return CurvePointsList.ToArray();

            }
        }



    };

    
}
