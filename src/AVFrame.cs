/*
 * Owns one native frame, allocated on construction and freed by Dispose; AVCodecContext decodes
 * every video packet into it.
 */
using System;
using Tao.FFmpeg;

namespace ResyncMpeg2Audio
{
    public class AVFrame : IDisposable
    {
        public IntPtr Ptr { get; private set; }

        public AVFrame()
        {
            Ptr = FFmpeg.avcodec_alloc_frame();
        }

        public void Dispose()
        {
            FFmpeg.av_free(Ptr);
        }
    }
}
