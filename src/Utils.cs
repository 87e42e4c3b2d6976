/*
 * Turns a file's packet timestamps into per-frame audio targets and fits the audio against them.
 * SyncInfo.LoadTimings reads every packet with FFmpeg, stamps video frames and audio chunks in
 * milliseconds and gives each frame the sample that plays at its timestamp. CutSequences then
 * splits the frames into Sequence objects. Sequence.FitAudio finds where each sequence's audio
 * should start and fills both desync fields, so it must run before PrintStats and the RMS figures
 * that read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tao.FFmpeg;

namespace ResyncMpeg2Audio
{
    /// <summary>
    /// Ordering by Stamp lets List.Sort put the frames in timestamp order.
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
        /// <summary>
        /// Counts the per-channel samples decoded before this chunk, which makes it the file-wide
        /// index of the chunk's first sample.
        /// </summary>
        public int FirstSampleIndex;
    }

    class VideoFrame : Stamped
    {
        public int Index;
        /// <summary>
        /// Index of the audio sample that plays at this frame's timestamp, counted from the start
        /// of the decoded audio.
        /// </summary>
        public long IdealAudioSample;
        public double DesyncOrig, DesyncNew;
    }

    sealed class Sequence
    {
        public List<VideoFrame> Frames;
        /// <summary>
        /// The fitted sample at which this sequence's audio should begin, filled by FitAudio.
        /// </summary>
        public double BestAudioStart;
        public double VideoRate, AudioRate;

        public void FitAudio(double workHard)
        {
            // X is the frame's position within this sequence, not its file Index, so the fitted
            // offset is the sample for the sequence's first frame.
            var points = Frames.Select((pt, index) => new FitPt { X = index, Y = pt.IdealAudioSample }).ToList();
            double thisFrameDuration;
            // The slope is fixed at samples per frame, so only the offset is fitted. The stop
            // limit is that figure over workHard, e.g. 48000 / 25 / 5000 = 0.384.
            Fit.RegressOutliers(points, AudioRate / VideoRate, AudioRate / VideoRate / workHard, out thisFrameDuration, out BestAudioStart);
            computeDesync();
        }

        private void computeDesync()
        {
            for (int i = 0; i < Frames.Count; i++)
            {
                // Both desyncs are in seconds. The original desync compares the frame's place in
                // the file, as the script counts frames, with the sample that plays at its timestamp.
                Frames[i].DesyncOrig = Frames[i].Index / VideoRate - Frames[i].IdealAudioSample / AudioRate;
                // Takes the sample the resynced audio plays at frame i, stepping a steady
                // samples-per-frame from BestAudioStart, minus the ideal sample, and converts the
                // difference to seconds.
                Frames[i].DesyncNew = (BestAudioStart + i * AudioRate / VideoRate - Frames[i].IdealAudioSample) / AudioRate;
            }
        }
    }

    /// <summary>
    /// The timings of a file's video frames and audio chunks, in milliseconds of its 90 kHz clock.
    /// </summary>
    sealed class SyncInfo
    {
        public double VideoRate, AudioRate;
        public List<VideoFrame> VideoFrames;
        private long _audioSampleCount;

        public void LoadTimings(string filename)
        {
            var chunks = new List<AudioChunk>();
            VideoFrames = new List<VideoFrame>();
            try
            {
                using (var file = new AVFormatContext(filename))
                using (var packet = new AVPacket())
                {
                    var video = file.Streams.FirstOrDefault(s => s.IsVideoStream);
                    var audio = file.Streams.FirstOrDefault(s => s.IsAudioStream);
                    if (video == null || audio == null)
                        throw new TellUserException("The file has no video or no audio stream: " + filename);
                    VideoRate = video.FrameRate;
                    AudioRate = audio.SampleRate;
                    audio.CodecContext.OpenDecoder();
                    _audioSampleCount = 0;
                    // Audio chunks are decoded as they arrive, so their per-channel sample counts
                    // add up to running sample indices.
                    while (file.ReadPacket(packet))
                    {
                        if (packet.StreamIndex == video.Index)
                            VideoFrames.Add(new VideoFrame { Stamp = packet.PTS / 90.0 });
                        else if (packet.StreamIndex == audio.Index)
                        {
                            var chunk = new AudioChunk { Stamp = packet.PTS / 90.0, FirstSampleIndex = (int) _audioSampleCount };
                            // Dividing the decoded length by the channel count gives samples per
                            // channel, the unit AudioRate is in.
                            chunk.SampleCount = audio.CodecContext.DecodeAudio(packet).Length / audio.CodecContext.Channels;
                            _audioSampleCount += chunk.SampleCount;
                            chunks.Add(chunk);
                        }
                    }
                }
            }
            catch (FFException)
            {
                throw new TellUserException("FFmpeg couldn't read the file: " + filename);
            }

            // Packets come in decode order; frames are numbered in display order.
            VideoFrames.Sort();
            // c only moves forward. With the frames sorted by time, it ends on the last chunk
            // starting at or before each frame, or stays on the first chunk for frames before any
            // audio.
            var c = 0;
            for (var i = 0; i < VideoFrames.Count; i++)
            {
                var frame = VideoFrames[i];
                frame.Index = i;
                while (c + 1 < chunks.Count && chunks[c + 1].Stamp <= frame.Stamp)
                    c++;
                // For example, a chunk stamped 1000 ms that starts at sample 48000 and a frame at
                // 1010 ms with 48000 Hz audio give 48000 + 480 = 48480.
                frame.IdealAudioSample = chunks[c].FirstSampleIndex + (long) Math.Round((frame.Stamp - chunks[c].Stamp) / 1000 * AudioRate);
            }
        }

        /// <summary>
        /// Starts a new sequence where the desync jumps by more than maxJump seconds; a sequence
        /// shorter than minLength seconds joins the one before it, or the one after it when first.
        /// </summary>
        public List<Sequence> CutSequences(double maxJump, double minLength)
        {
            var seqs = new List<Sequence>();
            double lastDesync = 0;
            foreach (var frame in VideoFrames)
            {
                // The same measure as DesyncOrig: the frame's position in seconds by count, minus
                // the time of its ideal sample.
                var desync = frame.Index / VideoRate - frame.IdealAudioSample / AudioRate;
                // Compares with the previous frame, not the sequence start, so slow drift stays in
                // one sequence and only a sudden jump cuts it.
                if (seqs.Count == 0 || Math.Abs(desync - lastDesync) > maxJump)
                    seqs.Add(new Sequence { Frames = new List<VideoFrame>(), VideoRate = VideoRate, AudioRate = AudioRate });
                seqs.Last().Frames.Add(frame);
                lastDesync = desync;
            }

            // Stops once one sequence is left. After a merge, i is not advanced. A short first
            // piece merges into the next sequence, which becomes seqs[0] and is checked again. A
            // piece merged backward hands index i to the one after it. At 25 fps, a 0.5 s minimum
            // merges pieces of 12 frames or fewer.
            for (var i = 0; i < seqs.Count && seqs.Count > 1; )
            {
                if (seqs[i].Frames.Count / VideoRate >= minLength)
                    i++;
                else
                {
                    if (i == 0)
                        seqs[1].Frames.InsertRange(0, seqs[0].Frames);
                    else
                        seqs[i - 1].Frames.AddRange(seqs[i].Frames);
                    seqs.RemoveAt(i);
                }
            }
            return seqs;
        }

        public void PrintStats()
        {
            Console.WriteLine();
            Console.WriteLine("Video: {0:#,0} frames, {1:#,0.0} sec at {2} fps", VideoFrames.Count, VideoFrames.Count / VideoRate, VideoRate);
            Console.WriteLine("Audio: {0:#,0} samples, {1:#,0.0} sec at {2} Hz", _audioSampleCount, _audioSampleCount / AudioRate, AudioRate);
            // The after figure needs DesyncNew on every frame, which holds once FitAudio has run
            // on sequences that cover all frames.
            Console.WriteLine("RMS desync: {0:#,0.0}ms before resync, {1:#,0.0}ms after",
                Fit.RMS(VideoFrames, f => f.DesyncOrig) * 1000, Fit.RMS(VideoFrames, f => f.DesyncNew) * 1000);
        }
    }
}
