/*
 * Fits a straight line Y = slope·X + offset by least squares, optionally with the slope fixed, and
 * prunes outliers. RegressOutliers calls Regress repeatedly and scores each active point by its
 * squared residual in FitPt.Error. It then switches off the worst points through the shared Active
 * flag, which Regress skips on the next pass. The RMS helpers reduce per-frame desync values to
 * one figure, optionally over only the values nearest zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ResyncMpeg2Audio
{
    class FitPt
    {
        /// <summary>
        /// RegressOutliers fills Error with the squared residual of the latest fit, not the signed
        /// one.
        /// </summary>
        public double X, Y, Error;
        public bool Active = true;
    }

    static class Fit
    {
        /// <summary>
        /// Discards at most 20% of the points, in batches of Ceiling(Count·0.2/15) with a refit
        /// before each batch. For example, 300 points allow 60 discards in batches of 4. Stops
        /// early once the spread of squared residuals is under stdevLimit.
        /// </summary>
        public static void RegressOutliers(List<FitPt> points, double? knownSlope, double stdevLimit, out double slope, out double offset)
        {
            slope = offset = 0;
            const double maxOutliers = 0.2;
            int discarded = 0;
            while (discarded < points.Count * maxOutliers)
            {
                Regress(points, knownSlope, out slope, out offset);
                int count = 0;
                double errorMean = 0, errorM2 = 0;
                foreach (var pt in points)
                {
                    if (!pt.Active)
                        continue;
                    count++;
                    pt.Error = slope * pt.X + offset - pt.Y;
                    pt.Error = pt.Error * pt.Error;
                    var delta = pt.Error - errorMean;
                    errorMean += delta / count;
                    // Welford's running update; errorM2/count below is the population variance of
                    // the squared residuals.
                    errorM2 += delta * (pt.Error - errorMean);
                }
                var errorStdev = Math.Sqrt(errorM2 / count);
                if (errorStdev < stdevLimit)
                    return;
                int discardThisIter = (int)Math.Ceiling(points.Count * maxOutliers / 15.0);
                for (int i = 0; i < discardThisIter && discarded < points.Count * maxOutliers; discarded++, i++)
                {
                    FitPt worst = null;
                    foreach (var pt in points)
                        if (pt.Active)
                            if ((worst == null) || (pt.Error > worst.Error))
                                worst = pt;
                    if (i == 0 && worst.Error < errorStdev * 0.5) // we're done, no need to discard more, the R^2 won't improve
                        return;
                    worst.Active = false;
                }
            }
        }

        /// <summary>
        /// The means are running averages. A free slope is the covariance over the variance of X,
        /// and the offset puts the line through the mean point.
        /// </summary>
        public static void Regress(List<FitPt> points, double? knownSlope, out double slope, out double offset)
        {
            int count = 0;
            double avgX = 0, avgY = 0;
            foreach (var pt in points)
            {
                if (!pt.Active)
                    continue;
                count++;
                avgX += (pt.X - avgX) / count;
                avgY += (pt.Y - avgY) / count;
            }

            double sumPr = 0, sumU = 0;
            if (knownSlope == null)
            {
                foreach (var pt in points)
                    if (pt.Active)
                    {
                        sumPr += (pt.X - avgX) * (pt.Y - avgY);
                        sumU += Math.Pow(pt.X - avgX, 2);
                    }
                slope = sumPr / sumU;
            }
            else
                slope = knownSlope.Value;
            offset = avgY - slope * avgX;
        }

        public static double RMS(List<VideoFrame> frames, Func<VideoFrame, double> value)
        {
            return Math.Sqrt(frames.Select(value).Average(v => v * v));
        }

        /// <summary>
        /// Keeps only the given fraction of values with the smallest magnitude, e.g. 95 of 100
        /// frames for best = 0.95, so a few wild frames don't dominate.
        /// </summary>
        public static double RMS(List<VideoFrame> frames, double best, Func<VideoFrame, double> value)
        {
            return Math.Sqrt(frames.Select(value).OrderBy(v => Math.Abs(v)).Take((int)(best * frames.Count)).Average(v => v * v));
        }
    }
}
