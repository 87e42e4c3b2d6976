/*
 * Wraps one native stream together with its index and a codec context built from the stream's
 * codec pointer, and classifies the stream as audio or video by that context's type.
 */
using System;
using Tao.FFmpeg;

namespace ResyncMpeg2Audio
{
    public class AVStream : AVBase<FFmpeg.AVStream>, IDisposable
    {
        /// <summary>
        /// Index stays -1 unless one is given; AVFormatContext passes each stream's position.
        /// </summary>
        public AVStream(IntPtr stream, int index = -1)
        {
            Ptr = stream;
            Index = index;
            CodecContext = new AVCodecContext(Raw.codec);
        }

        public int Index { get; private set; }

        public AVCodecContext CodecContext { get; private set; }

        /// <summary>
        /// Plain double division: 30000/1001 gives about 29.97, and a zero denominator gives
        /// infinity or NaN instead of an exception.
        /// </summary>
        public double FrameRate { get { return (double) Raw.r_frame_rate.num / Raw.r_frame_rate.den; } }

        public double SampleRate { get { return CodecContext.Raw.sample_rate; } }

        public bool IsAudioStream { get { return CodecContext.Type == FFmpeg.CodecType.CODEC_TYPE_AUDIO; } }

        public bool IsVideoStream { get { return CodecContext.Type == FFmpeg.CodecType.CODEC_TYPE_VIDEO; } }

        public void Dispose()
        {
            if (CodecContext != null)
                CodecContext.Dispose();
            CodecContext = null;
        }

        public override string ToString()
        {
            return string.Format("AVStream: {0}", CodecContext);
        }
    }
}
