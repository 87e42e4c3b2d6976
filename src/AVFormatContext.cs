/*
 * Opens a media file, probes its streams, and wraps each one with its index; packets are then read
 * in file order. ReadPacket either allocates a new packet on each call or refills one the caller
 * keeps, and it signals end of file with null or false. Dispose tears down the streams' codec
 * contexts before closing the input.
 */
using System;
using System.Collections.Generic;
using Tao.FFmpeg;

namespace ResyncMpeg2Audio
{
    public class AVFormatContext : AVBase<FFmpeg.AVFormatContext>, IDisposable
    {
        public AVFormatContext(string filename)
        {
            IntPtr ctx;
            if (FFmpeg.av_open_input_file(out ctx, filename, IntPtr.Zero, 0, IntPtr.Zero) < 0)
                throw new FFException();

            // Ptr is not set yet, so Dispose could not reach this context; the file opened above
            // is closed here before throwing.
            if (FFmpeg.av_find_stream_info(ctx) < 0)
            {
                FFmpeg.av_close_input_file(ctx);
                throw new FFException();
            }

            Ptr = ctx;

            var streamlist = new List<AVStream>();
            for (var i = 0; i < Raw.nb_streams; i++)
                streamlist.Add(new AVStream(Raw.streams[i], i));
            Streams = streamlist.AsReadOnly();
        }

        public IList<AVStream> Streams { get; private set; }

        /// <summary>
        /// Raw is a snapshot taken when Ptr was set, so it is refreshed to see the read position
        /// after later reads.
        /// </summary>
        public long Position { get { PtrChanged(); return Raw.pb.pos; } }

        public AVPacket ReadPacket()
        {
            var packet = new AVPacket();
            var result = FFmpeg.av_read_frame(Ptr, packet.Ptr);
            // On any failure, end of file included, the new packet is freed here because the
            // caller never receives it.
            if (result < 0)
                packet.Dispose();
            if (result == -5)    // EOF
                return null;
            if (result < 0)
                throw new FFException();
            // Refreshes the packet's snapshot so that PTS, DTS and StreamIndex reflect this read.
            packet.PtrChanged();
            return packet;
        }

        /// <summary>
        /// Reuses the caller's packet buffer instead of allocating one per read, freeing the data of
        /// the read before; returns false at end of file.
        /// </summary>
        public bool ReadPacket(AVPacket packet)
        {
            FFmpeg.av_free_packet(packet.Ptr);
            var result = FFmpeg.av_read_frame(Ptr, packet.Ptr);
            if (result == -5)    // EOF
                return false;
            if (result < 0)
                throw new FFException();
            packet.PtrChanged();
            return true;
        }

        public void Dispose()
        {
            if (Streams != null)
                foreach (var stream in Streams)
                    stream.Dispose();

            Streams = null;
            FFmpeg.av_close_input_file(Ptr);
        }

        public override string ToString()
        {
            return string.Format("AVFormatContext: {0} streams", Streams.Count);
        }
    }
}
