/*
 * Wraps a stream's native codec context: it finds and opens a decoder for the context's codec id,
 * then decodes packets into buffers it owns and reuses. Video output stays in one native frame,
 * while audio goes into a fixed managed buffer and is copied out, sized to what the decoder wrote.
 * Opened codecs are recorded so that Dispose can close them, and Dispose also frees the frame.
 */
using System;
using System.Collections.Generic;
using Tao.FFmpeg;

namespace ResyncMpeg2Audio
{
    public class AVCodecContext : AVBase<FFmpeg.AVCodecContext>, IDisposable
    {
        private readonly List<AVCodec> _openedCodecs = new List<AVCodec>();
        private AVFrame _frame = new AVFrame();
        /// <summary>
        /// Each audio decode call is told it may fill all 96000 samples, which is 192000 bytes.
        /// </summary>
        private readonly short[] _audiobuf = new short[96000];

        public AVCodecContext(IntPtr codecContext)
        {
            Ptr = codecContext;
        }

        public FFmpeg.CodecID Id { get { return Raw.codec_id; } }

        public FFmpeg.CodecType Type { get { return Raw.codec_type; } }

        public int Channels { get { return Raw.channels; } }

        public string Description { get { return Type.ToString().ToLower().Replace("codec_type_", "") + "/" + Id.ToString().ToLower().Replace("codec_id_", ""); } }

        public override string ToString()
        {
            return "AVCodecContext: " + Description;
        }

        public AVCodec FindDecoder()
        {
            var codec = FFmpeg.avcodec_find_decoder(Id);
            if (codec == IntPtr.Zero)
                throw new FFException();
            return new AVCodec(codec);
        }

        public AVCodec OpenCodec(AVCodec codec)
        {
            if (FFmpeg.avcodec_open(Ptr, codec.Ptr) < 0)
                throw new FFException();
            _openedCodecs.Add(codec);
            return codec;
        }

        public AVCodec OpenDecoder()
        {
            return OpenCodec(FindDecoder());
        }

        public void Dispose()
        {
            foreach (var codec in _openedCodecs)
                FFmpeg.avcodec_close(Ptr);
            _openedCodecs.Clear();

            if (_frame != null)
                _frame.Dispose();
            _frame = null;
        }

        public bool DecodeVideo(AVPacket packet)
        {
            int complete = 0;
            if (FFmpeg.avcodec_decode_video(Ptr, _frame.Ptr, ref complete, packet.Raw.data, packet.Raw.size) < 0)
                throw new FFException();
            // A nonzero flag means a whole picture now sits in _frame; false means the decoder
            // needs more packets first.
            return complete != 0;
        }

        public short[] DecodeAudio(AVPacket packet)
        {
            // Goes in as the buffer size in bytes and comes back as the bytes written, so 4608
            // bytes gives a 2304-sample result.
            int bytes = sizeof(short) * _audiobuf.Length;
            using (var audioPinned = _audiobuf.Pin())
            {
                // Only a packet consumed whole is accepted: a shorter count or a negative error
                // code both throw.
                if (FFmpeg.avcodec_decode_audio2(Ptr, (IntPtr) audioPinned, ref bytes, packet.Raw.data, packet.Raw.size) != packet.Raw.size)
                    throw new NotImplementedException("The case when a packet got decoded partially is not currently handled.");

                var result = new short[bytes / sizeof(short)];
                Array.Copy(audioPinned.Object, result, result.Length);
                return result;
            }
        }
    }
}
