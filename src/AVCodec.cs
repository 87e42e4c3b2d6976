/*
 * Wraps a native codec pointer and reads its id and media type from the marshaled struct; ToString
 * strips the enum prefixes, so an audio MP2 codec prints "AVCodec: audio/mp2".
 */
using System;
using Tao.FFmpeg;

namespace ResyncMpeg2Audio
{
    public class AVCodec : AVBase<FFmpeg.AVCodec>
    {
        public AVCodec(IntPtr codec)
        {
            Ptr = codec;
        }

        public FFmpeg.CodecID Id { get { return Raw.id; } }

        public FFmpeg.CodecType Type { get { return Raw.type; } }

        public override string ToString()
        {
            return string.Format("AVCodec: {0}/{1}",
                Type.ToString().ToLower().Replace("codec_type_", ""),
                Id.ToString().ToLower().Replace("codec_id_", ""));
        }
    }
}
