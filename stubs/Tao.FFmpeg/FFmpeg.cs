// Stand-in for Tao.FFmpeg, which no package registry serves. It holds only the members that
// ResyncMpeg2Audio's wrapper calls, in the shape of that old API, and hands the real demuxing and
// decoding on to the system's FFmpeg 5.1 libraries (Debian's libavformat59, libavcodec59,
// libavutil57) through P/Invoke. The public structs are this stand-in's own layouts, filled from
// the libraries' structs; the Native* structs declare the libraries' leading fields, up to those
// read, as Debian's 5.1 headers lay them out.
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

// The Native* structs are only ever filled by marshalling from the libraries.
#pragma warning disable 0649

namespace Tao.FFmpeg
{
    public static class FFmpeg
    {
        private const int MAX_STREAMS = 100;
        private const int AVERROR_EOF = -541478725;

        /// <summary>FFmpeg's AVMediaType values.</summary>
        public enum CodecType
        {
            CODEC_TYPE_UNKNOWN = -1,
            CODEC_TYPE_VIDEO,
            CODEC_TYPE_AUDIO,
            CODEC_TYPE_DATA,
            CODEC_TYPE_SUBTITLE,
            CODEC_TYPE_ATTACHMENT,
        }

        /// <summary>FFmpeg's AVCodecID values; other ids keep their number.</summary>
        public enum CodecID
        {
            CODEC_ID_NONE,
            CODEC_ID_MPEG1VIDEO,
            CODEC_ID_MPEG2VIDEO,
            CODEC_ID_H264 = 27,
            CODEC_ID_MP2 = 0x15000,
            CODEC_ID_MP3,
            CODEC_ID_AAC,
            CODEC_ID_AC3,
        }

        public struct AVRational
        {
            public int num, den;
        }

        public struct ByteIOContext
        {
            public long pos;
        }

        public struct AVFormatContext
        {
            public int nb_streams;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_STREAMS)]
            public IntPtr[] streams;
            public ByteIOContext pb;
        }

        public struct AVStream
        {
            public IntPtr codec;
            public AVRational r_frame_rate;
        }

        public struct AVCodecContext
        {
            public CodecType codec_type;
            public CodecID codec_id;
            public int channels, sample_rate;
        }

        /// <summary>The library's own AVCodec, read in place: its leading fields.</summary>
        public struct AVCodec
        {
            public IntPtr name, long_name;
            public CodecType type;
            public CodecID id;
        }

        public struct AVPacket
        {
            public long pts, dts;
            public IntPtr data;
            public int size, stream_index;
        }

        private struct NativeFormatContext
        {
            public IntPtr av_class, iformat, oformat, priv_data, pb;
            public int ctx_flags, nb_streams;
            public IntPtr streams;
        }

        private struct NativeIOContext
        {
            public IntPtr av_class, buffer;
            public int buffer_size;
            public IntPtr buf_ptr, buf_end, opaque, read_packet, write_packet, seek;
            public long pos;
        }

        private struct NativePacket
        {
            public IntPtr buf;
            public long pts, dts;
            public IntPtr data;
            public int size, stream_index, flags;
            public IntPtr side_data;
            public int side_data_elems;
            public long duration, pos;
            public IntPtr opaque, opaque_ref;
            public AVRational time_base;
        }

        private struct NativeStream
        {
            public int index, id;
            public IntPtr priv_data;
            public AVRational time_base;
            public long start_time, duration, nb_frames;
            public int disposition, discard;
            public AVRational sample_aspect_ratio;
            public IntPtr metadata;
            public AVRational avg_frame_rate;
            public NativePacket attached_pic;
            public IntPtr side_data;
            public int nb_side_data, event_flags;
            public AVRational r_frame_rate;
            public IntPtr codecpar;
        }

        private struct NativeCodecParameters
        {
            public CodecType codec_type;
            public CodecID codec_id;
            public uint codec_tag;
            public IntPtr extradata;
            public int extradata_size, format;
            public long bit_rate;
            public int bits_per_coded_sample, bits_per_raw_sample, profile, level, width, height;
            public AVRational sample_aspect_ratio;
            public int field_order, color_range, color_primaries, color_trc, color_space, chroma_location, video_delay;
            public ulong channel_layout;
            public int channels, sample_rate;
        }

        private struct NativeFrame
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public IntPtr[] data;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public int[] linesize;
            public IntPtr extended_data;
            public int width, height, nb_samples, format;
        }

        /// <summary>An open file: the library's context and the streams.</summary>
        private sealed class Input
        {
            public IntPtr Native;
            public IntPtr[] Streams;
        }

        private static readonly ConcurrentDictionary<IntPtr, Input> Inputs = new ConcurrentDictionary<IntPtr, Input>();
        /// <summary>This stand-in's AVCodecContext blocks and the library's contexts behind them.</summary>
        private static readonly ConcurrentDictionary<IntPtr, IntPtr> CodecContexts = new ConcurrentDictionary<IntPtr, IntPtr>();
        /// <summary>The caller's packets and the library's packets that hold their data.</summary>
        private static readonly ConcurrentDictionary<IntPtr, IntPtr> Packets = new ConcurrentDictionary<IntPtr, IntPtr>();

        /// <summary>FFmpeg 5.1 registers its formats and codecs by itself.</summary>
        public static void av_register_all()
        {
        }

        /// <summary>
        /// The stub ignores buf_size and ap. The old library's call used a non-zero buf_size to
        /// force the I/O buffer size, and ap to pass format parameters.
        /// </summary>
        public static int av_open_input_file(out IntPtr ic_ptr, string filename, IntPtr fmt, int buf_size, IntPtr ap)
        {
            ic_ptr = IntPtr.Zero;
            var native = IntPtr.Zero;
            var ret = Lib.avformat_open_input(ref native, filename, fmt, IntPtr.Zero);
            if (ret < 0)
                return ret;
            ic_ptr = Alloc(new AVFormatContext { streams = new IntPtr[MAX_STREAMS] });
            Inputs[ic_ptr] = new Input { Native = native, Streams = new IntPtr[0] };
            return 0;
        }

        /// <summary>Probes the file, then gives each stream a stand-in AVStream and AVCodecContext.</summary>
        public static int av_find_stream_info(IntPtr ic)
        {
            var input = Inputs[ic];
            var ret = Lib.avformat_find_stream_info(input.Native, IntPtr.Zero);
            if (ret < 0)
                return ret;
            var format = Read<NativeFormatContext>(input.Native);
            input.Streams = new IntPtr[Math.Min(format.nb_streams, MAX_STREAMS)];
            for (var i = 0; i < input.Streams.Length; i++)
            {
                var stream = Read<NativeStream>(Marshal.ReadIntPtr(format.streams, i * IntPtr.Size));
                var par = Read<NativeCodecParameters>(stream.codecpar);
                var codec = Lib.avcodec_alloc_context3(IntPtr.Zero);
                Lib.avcodec_parameters_to_context(codec, stream.codecpar);
                var ctx = Alloc(new AVCodecContext { codec_type = par.codec_type, codec_id = par.codec_id, channels = par.channels, sample_rate = par.sample_rate });
                CodecContexts[ctx] = codec;
                input.Streams[i] = Alloc(new AVStream { codec = ctx, r_frame_rate = stream.r_frame_rate });
            }
            WriteFormatContext(ic, input);
            return ret;
        }

        /// <summary>
        /// Fills the caller's packet, whose data stays allocated until av_free_packet. Returns -5
        /// at end of file.
        /// </summary>
        public static int av_read_frame(IntPtr s, IntPtr pkt)
        {
            var input = Inputs[s];
            var native = Lib.av_packet_alloc();
            var ret = Lib.av_read_frame(input.Native, native);
            if (ret < 0)
            {
                Lib.av_packet_free(ref native);
                return ret == AVERROR_EOF ? -5 : ret;
            }
            Packets[pkt] = native;
            var packet = Read<NativePacket>(native);
            Marshal.StructureToPtr(new AVPacket { pts = packet.pts, dts = packet.dts, data = packet.data, size = packet.size, stream_index = packet.stream_index }, pkt, false);
            WriteFormatContext(s, input);
            return 0;
        }

        /// <summary>Frees the data that a read gave the packet; the packet itself stays.</summary>
        public static void av_free_packet(IntPtr pkt)
        {
            IntPtr native;
            if (Packets.TryRemove(pkt, out native))
                Lib.av_packet_free(ref native);
        }

        public static void av_close_input_file(IntPtr s)
        {
            Input input;
            if (!Inputs.TryRemove(s, out input))
                return;
            foreach (var stream in input.Streams)
            {
                var ctx = Read<AVStream>(stream).codec;
                IntPtr codec;
                CodecContexts.TryRemove(ctx, out codec);
                Lib.avcodec_free_context(ref codec);
                Marshal.FreeHGlobal(ctx);
                Marshal.FreeHGlobal(stream);
            }
            Lib.avformat_close_input(ref input.Native);
            Marshal.FreeHGlobal(s);
        }

        public static IntPtr avcodec_find_decoder(CodecID id)
        {
            return Lib.avcodec_find_decoder(id);
        }

        public static int avcodec_open(IntPtr avctx, IntPtr codec)
        {
            return Lib.avcodec_open2(CodecContexts[avctx], codec, IntPtr.Zero);
        }

        public static int avcodec_close(IntPtr avctx)
        {
            return Lib.avcodec_close(CodecContexts[avctx]);
        }

        public static IntPtr avcodec_alloc_frame()
        {
            return Lib.av_frame_alloc();
        }

        /// <summary>Frees a frame from avcodec_alloc_frame, the one thing the wrapper frees here.</summary>
        public static void av_free(IntPtr ptr)
        {
            // The library's av_free releases any block from av_malloc. This one always calls
            // av_frame_free, so whatever pointer comes in is handled as a frame.
            Lib.av_frame_free(ref ptr);
        }

        /// <summary>Decodes into the picture; got_picture_ptr is set when a whole picture came out.</summary>
        public static int avcodec_decode_video(IntPtr avctx, IntPtr picture, ref int got_picture_ptr, IntPtr buf, int buf_size)
        {
            var codec = CodecContexts[avctx];
            var ret = SendPacket(codec, buf, buf_size);
            got_picture_ptr = ret >= 0 && Lib.avcodec_receive_frame(codec, picture) >= 0 ? 1 : 0;
            // Success reports the whole buf_size as consumed. The old library's decode call
            // returned the number of bytes it actually used, which could be fewer.
            return ret < 0 ? ret : buf_size;
        }

        /// <summary>
        /// Decodes the packet into interleaved signed 16-bit samples, whatever the decoder's sample
        /// format. frame_size_ptr is the capacity in bytes on entry and the bytes made on return.
        /// </summary>
        public static int avcodec_decode_audio2(IntPtr avctx, IntPtr samples, ref int frame_size_ptr, IntPtr buf, int buf_size)
        {
            var codec = CodecContexts[avctx];
            var ret = SendPacket(codec, buf, buf_size);
            var channels = Read<AVCodecContext>(avctx).channels;
            var frame = Lib.av_frame_alloc();
            var bytes = 0;
            while (ret >= 0 && Lib.avcodec_receive_frame(codec, frame) >= 0)
            {
                var f = Read<NativeFrame>(frame);
                var planar = Lib.av_sample_fmt_is_planar(f.format) != 0;
                var packed = Lib.av_get_packed_sample_fmt(f.format);
                var width = Lib.av_get_bytes_per_sample(f.format);
                if (bytes + 2 * f.nb_samples * channels > frame_size_ptr)
                    ret = -1;
                else
                    for (var i = 0; i < f.nb_samples; i++)
                        for (var c = 0; c < channels; c++, bytes += 2)
                        {
                            var plane = Marshal.ReadIntPtr(f.extended_data, planar ? c * IntPtr.Size : 0);
                            Marshal.WriteInt16(samples, bytes, ToS16(plane + width * (planar ? i : i * channels + c), packed));
                        }
            }
            Lib.av_frame_free(ref frame);
            frame_size_ptr = bytes;
            // As in the video call, success reports all of buf_size as used, rather than the bytes
            // the decoder consumed.
            return ret < 0 ? ret : buf_size;
        }

        private static short ToS16(IntPtr sample, int packedFormat)
        {
            switch (packedFormat)
            {
                case 0: // AV_SAMPLE_FMT_U8
                    return (short) ((Marshal.ReadByte(sample) - 128) << 8);
                case 1: // AV_SAMPLE_FMT_S16
                    return Marshal.ReadInt16(sample);
                case 2: // AV_SAMPLE_FMT_S32
                    return (short) (Marshal.ReadInt32(sample) >> 16);
                case 3: // AV_SAMPLE_FMT_FLT
                    return ClipToS16(BitConverter.Int32BitsToSingle(Marshal.ReadInt32(sample)));
                case 4: // AV_SAMPLE_FMT_DBL
                    return ClipToS16(BitConverter.Int64BitsToDouble(Marshal.ReadInt64(sample)));
                default: // AV_SAMPLE_FMT_S64
                    return (short) (Marshal.ReadInt64(sample) >> 48);
            }
        }

        private static short ClipToS16(double value)
        {
            return (short) Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(value * 32768)));
        }

        /// <summary>Sends the data to the decoder in a packet that does not own it.</summary>
        private static int SendPacket(IntPtr codec, IntPtr data, int size)
        {
            var pkt = Lib.av_packet_alloc();
            var packet = Read<NativePacket>(pkt);
            packet.data = data;
            packet.size = size;
            Marshal.StructureToPtr(packet, pkt, false);
            var ret = Lib.avcodec_send_packet(codec, pkt);
            Lib.av_packet_free(ref pkt);
            return ret;
        }

        private static void WriteFormatContext(IntPtr ic, Input input)
        {
            var value = Read<AVFormatContext>(ic);
            value.nb_streams = input.Streams.Length;
            Array.Copy(input.Streams, value.streams, input.Streams.Length);
            var pb = Read<NativeFormatContext>(input.Native).pb;
            value.pb.pos = pb == IntPtr.Zero ? 0 : Read<NativeIOContext>(pb).pos;
            Marshal.StructureToPtr(value, ic, false);
        }

        private static IntPtr Alloc<T>(T value)
        {
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
            Marshal.StructureToPtr(value, ptr, false);
            return ptr;
        }

        private static T Read<T>(IntPtr ptr)
        {
            return (T) Marshal.PtrToStructure(ptr, typeof(T));
        }

        private static class Lib
        {
            private const string Format = "libavformat.so.59", Codec = "libavcodec.so.59", Util = "libavutil.so.57";

            [DllImport(Format)] public static extern int avformat_open_input(ref IntPtr ps, string url, IntPtr fmt, IntPtr options);
            [DllImport(Format)] public static extern int avformat_find_stream_info(IntPtr ic, IntPtr options);
            [DllImport(Format)] public static extern int av_read_frame(IntPtr s, IntPtr pkt);
            [DllImport(Format)] public static extern void avformat_close_input(ref IntPtr s);
            [DllImport(Codec)] public static extern IntPtr avcodec_find_decoder(CodecID id);
            [DllImport(Codec)] public static extern IntPtr avcodec_alloc_context3(IntPtr codec);
            [DllImport(Codec)] public static extern int avcodec_parameters_to_context(IntPtr codec, IntPtr par);
            [DllImport(Codec)] public static extern int avcodec_open2(IntPtr avctx, IntPtr codec, IntPtr options);
            [DllImport(Codec)] public static extern int avcodec_close(IntPtr avctx);
            [DllImport(Codec)] public static extern void avcodec_free_context(ref IntPtr avctx);
            [DllImport(Codec)] public static extern int avcodec_send_packet(IntPtr avctx, IntPtr avpkt);
            [DllImport(Codec)] public static extern int avcodec_receive_frame(IntPtr avctx, IntPtr frame);
            [DllImport(Codec)] public static extern IntPtr av_packet_alloc();
            [DllImport(Codec)] public static extern void av_packet_free(ref IntPtr pkt);
            [DllImport(Util)] public static extern IntPtr av_frame_alloc();
            [DllImport(Util)] public static extern void av_frame_free(ref IntPtr frame);
            [DllImport(Util)] public static extern int av_sample_fmt_is_planar(int sample_fmt);
            [DllImport(Util)] public static extern int av_get_packed_sample_fmt(int sample_fmt);
            [DllImport(Util)] public static extern int av_get_bytes_per_sample(int sample_fmt);
        }
    }
}
