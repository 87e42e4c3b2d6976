/*
 * Unit tests that build sync data and fit points by hand. One checks that frames are split into
 * sequences at audio jumps, with short runs joined to a neighbour. The other checks that a
 * regression with outlier rejection recovers a line despite one bad point.
 */
using System.Linq;
using Xunit;

namespace ResyncMpeg2Audio.Tests
{
    public class SyncInfoTests
    {
        /// <summary>
        /// 100 frames at 25 fps with 48 kHz audio; from each jump on, the audio is half a second
        /// early, then back in sync at the next jump.
        /// </summary>
        [Theory]
        [InlineData(new int[0], new[] { 100 })]
        [InlineData(new[] { 60 }, new[] { 60, 40 })]
        [InlineData(new[] { 50, 55 }, new[] { 55, 45 })]
        [InlineData(new[] { 5, 50 }, new[] { 50, 50 })]
        public void CutSequencesSplitsAtJumpsAndJoinsShortOnes(int[] jumps, int[] expectedLengths)
        {
            // A frame's ideal sample is shifted by 24000 (0.5 s) whenever an odd number of jumps
            // lie at or before it. With jumps {5, 50}, frames 5–49 are shifted, and the 5-frame
            // run 0–4 is joined into the next one, giving lengths 50 and 50.
            var info = new SyncInfo
            {
                VideoRate = 25,
                AudioRate = 48000,
                VideoFrames = Enumerable.Range(0, 100).Select(i => new VideoFrame
                {
                    Index = i,
                    IdealAudioSample = i * 1920 + (jumps.Count(j => j <= i) % 2) * 24000,
                }).ToList(),
            };
            var seqs = info.CutSequences(0.3, 0.5);
            Assert.Equal(expectedLengths, seqs.Select(s => s.Frames.Count));
            Assert.Equal(Enumerable.Range(0, 100), seqs.SelectMany(s => s.Frames).Select(f => f.Index));
            Assert.All(seqs, s => Assert.Equal(25, s.VideoRate));
        }

        [Fact]
        public void RegressOutliersDiscardsAnOutlier()
        {
            // Fifty points lie on slope 1920 with offset 1000, and point 20 is pushed 50000 off.
            // The fit must still give offset 1000 to six places and deactivate only that point.
            var points = Enumerable.Range(0, 50).Select(i => new FitPt { X = i, Y = 1920 * i + 1000 }).ToList();
            points[20].Y += 50000;
            double slope, offset;
            Fit.RegressOutliers(points, 1920, 1920 / 5000.0, out slope, out offset);
            Assert.Equal(1000, offset, 6);
            Assert.False(points[20].Active);
            Assert.Equal(49, points.Count(p => p.Active));
        }
    }
}
