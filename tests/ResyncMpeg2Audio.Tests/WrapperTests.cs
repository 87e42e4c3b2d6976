/*
 * Opens the plain test file through the wrapper and reads every packet. The test checks stream
 * properties and per-stream timestamp order, and how much video and audio decodes. A missing file
 * must throw the wrapper's exception.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ResyncMpeg2Audio.Tests
{
    public class WrapperTests
    {
        [Fact]
        public void ReadsAndDecodesEveryPacket()
        {
            using (var file = new AVFormatContext(Media.Plain))
            {
                var opened = file.Position;
                var video = file.Streams.Single(s => s.IsVideoStream);
                var audio = file.Streams.Single(s => s.IsAudioStream);
                Assert.Equal(25, video.FrameRate);
                Assert.Equal("video/mpeg2video", video.CodecContext.Description);
                Assert.Equal(48000, audio.SampleRate);
                Assert.Equal("audio/mp2", audio.CodecContext.Description);
                Assert.Equal(1, audio.CodecContext.Channels);
                video.CodecContext.OpenDecoder();
                audio.CodecContext.OpenDecoder();

                var lastPts = new Dictionary<int, long>();
                int pictures = 0, audioPackets = 0;
                AVPacket packet;
                while ((packet = file.ReadPacket()) != null)
                    using (packet)
                    {
                        // Timestamps must strictly increase within each stream. The first packet
                        // of a stream compares against long.MinValue.
                        Assert.True(packet.PTS > lastPts.GetValueOrDefault(packet.StreamIndex, long.MinValue));
                        lastPts[packet.StreamIndex] = packet.PTS;
                        if (packet.StreamIndex == video.Index && video.CodecContext.DecodeVideo(packet))
                            pictures++;
                        if (packet.StreamIndex == audio.Index)
                        {
                            // Each mono mp2 packet decodes to exactly 1152 samples.
                            Assert.Equal(1152, audio.CodecContext.DecodeAudio(packet).Length);
                            audioPackets++;
                        }
                    }
                // 4 s at 25 fps is 100 pictures, but the last one may stay in the decoder, so 99
                // is also accepted.
                Assert.InRange(pictures, 99, 100);
                // 4 s × 48000 / 1152 ≈ 166.7, so the packet count falls between 166 and 168.
                Assert.InRange(audioPackets, 166, 168);
                Assert.True(file.Position > opened);
            }
        }

        [Fact]
        public void MissingFileThrowsFFException()
        {
            Assert.Throws<FFException>(() => new AVFormatContext(Path.Combine(Media.Dir, "missing.mpg")));
        }
    }
}
