using System;
using System.Runtime.InteropServices;
using Tao.FFmpeg;

namespace ResyncMpeg2Audio
{
    /// <summary>
    /// The packet struct lives in zeroed unmanaged memory owned by this object; Dispose frees it and
    /// the data of the last read.
    /// </summary>
    public class AVPacket : AVBase<FFmpeg.AVPacket>, IDisposable
    {
        public AVPacket()
        {
            Ptr = Ut.AllocHGlobalZeroed(Marshal.SizeOf(typeof(FFmpeg.AVPacket)));
        }

        public long PTS { get { return Raw.pts; } }
        public long DTS { get { return Raw.dts; } }
        public int StreamIndex { get { return Raw.stream_index; } }

        public void Dispose()
        {
            FFmpeg.av_free_packet(Ptr);
            Marshal.FreeHGlobal(Ptr);
        }
    }
}
