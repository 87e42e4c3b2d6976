using System;
using System.Collections.Generic;
using System.Linq;
using Tao.FFmpeg;

namespace ResyncMpeg2Audio
{
    /// <summary>
    /// Orders by Stamp, which the text form shows as milliseconds.
    /// </summary>
    abstract class Stamped : IComparable<Stamped>
    {
        public double Stamp;

        public int CompareTo(Stamped other)
        {
            return Stamp.CompareTo(other.Stamp);
        }

        public override string ToString()
        {
            return string.Format("stamp {0:#,0}ms", Stamp);
        }
    }

    class AudioChunk : Stamped
    {
        public int SampleCount;
        public int FirstSampleIndex;
    }

    class VideoFrame : Stamped
    {
        public int Index;
        public long IdealAudioSample;
        public double DesyncOrig, DesyncNew;
    }

    sealed class Sequence
    {
        public List<VideoFrame> Frames;
        public double BestAudioStart;
        public double VideoRate, AudioRate;

        public void FitAudio(double workHard)
        {
            // X is the position within the sequence, not the frame's file index, so the offset is
            // the audio sample for the sequence's first frame.
            var points = Frames.Select((pt, index) => new FitPt { X = index, Y = pt.IdealAudioSample }).ToList();
            double thisFrameDuration;
            // The slope is fixed at samples per frame, so only the start is fitted. The limit
            // scales with it, e.g. 1920 / 5000 = 0.384 samples.
            Fit.RegressOutliers(points, AudioRate / VideoRate, AudioRate / VideoRate / workHard, out thisFrameDuration, out BestAudioStart);
            computeDesync();
        }

        private void computeDesync()
        {
            for (int i = 0; i < Frames.Count; i++)
            {
                // Both desyncs are in seconds. The original desync compares the frame's own
                // timestamp with its ideal sample.
                Frames[i].DesyncOrig = Frames[i].Index / VideoRate - Frames[i].IdealAudioSample / AudioRate;
                // The resynced sample is the fitted start plus whole frames of audio.
                Frames[i].DesyncNew = (BestAudioStart + i * AudioRate / VideoRate - Frames[i].IdealAudioSample) / AudioRate;
            }
        }
    }
}
