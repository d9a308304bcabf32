// Stand-in for the outside library Galreren.Utilities (not served by any registry): only the members FenneVel calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galreren.Utilities.Maths
{
    public static class ErrorPropagation
    {
        /// <summary>
        /// Squared tolerance of the product a * b, given the tolerances of a and b and their
        /// correlation coefficient.
        /// </summary>
        public static double ProductSquareTolerance(double a, double b, double toleranceA, double toleranceB, double correlation)
        {
            return b * b * toleranceA * toleranceA + a * a * toleranceB * toleranceB
                   + 2.0 * a * b * correlation * toleranceA * toleranceB;
        }
    }

    public static class GeometricProgression
    {
        /// <summary>
        /// Number of terms, possibly fractional, of firstTerm, firstTerm * ratio, ... whose sum is sum.
        /// </summary>
        public static double CalcTermsCountRegular(double firstTerm, double ratio, double sum)
        {
            if (Math.Abs(ratio - 1.0) < 1e-12)
                return sum / firstTerm;
            return Math.Log(1.0 + sum * (ratio - 1.0) / firstTerm) / Math.Log(ratio);
        }

        /// <summary>
        /// The term reached after n steps: firstTerm * ratio^n.
        /// </summary>
        public static double CalcTerm(double firstTerm, double n, double ratio) => firstTerm * Math.Pow(ratio, n);

        /// <summary>
        /// Divides [start, end] (of the given length) with steps that grow by ratio from
        /// startSpacing at the start and from endSpacing at the end, each at most maxSpacing.
        /// Returns (abscissa, step) of every division point, both ends excluded.
        /// </summary>
        public static (double, double)[] DivideWithMaximum(double startSpacing, double endSpacing, double maxSpacing, double ratio,
                                                           double length, double start, double end, bool forceEven)
        {
            var fromStart = new List<double>();
            var fromEnd = new List<double>();
            double nextStart = Math.Min(startSpacing, maxSpacing), nextEnd = Math.Min(endSpacing, maxSpacing);
            double remaining = length;
            while (true)
            {
                bool takeStart = nextStart <= nextEnd;
                double step = takeStart ? nextStart : nextEnd;
                if (step <= 0 || step > remaining)
                    break;
                remaining -= step;
                if (takeStart) { fromStart.Add(step); nextStart = Math.Min(nextStart * ratio, maxSpacing); }
                else { fromEnd.Add(step); nextEnd = Math.Min(nextEnd * ratio, maxSpacing); }
            }

            var steps = fromStart.Concat(Enumerable.Reverse(fromEnd)).ToList();
            // What is left is kept as a step of its own when it is not much shorter than its
            // neighbours; otherwise the other steps are stretched over it.
            if (steps.Count == 0 || remaining >= 0.5 * Math.Min(nextStart, nextEnd))
                steps.Insert(fromStart.Count, remaining);
            if (forceEven && steps.Count % 2 == 1)
            {
                int largest = steps.IndexOf(steps.Max());
                steps[largest] /= 2.0;
                steps.Insert(largest, steps[largest]);
            }

            double scale = (end - start) / steps.Sum();
            var result = new (double, double)[steps.Count - 1];
            double abscissa = start;
            for (int i = 0; i < result.Length; i++)
            {
                abscissa += steps[i] * scale;
                result[i] = (abscissa, steps[i] * scale);
            }
            return result;
        }
    }
}
