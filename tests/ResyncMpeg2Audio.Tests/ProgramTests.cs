/*
 * Runs the built program as a separate process and checks its exit code, console text and written
 * files. Exit code 1 means wrong arguments, 2 a missing input, 3 an unwritable output or
 * unreadable input, and 0 success. The gapped file must yield a script with two trims that undo
 * its half-second audio gap. A small Premiere-style XML project must come back with only one audio
 * in-point moved.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace ResyncMpeg2Audio.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void WrongArgumentsAndMissingInputShowUsage()
        {
            string output;
            // With no arguments at all, the program must exit with 1 and print both the usage text
            // and the argument-count message.
            Assert.Equal(1, Media.RunProgram(out output));
            Assert.Contains("Usage:", output);
            Assert.Contains("Wrong number of arguments", output);

            var missing = Path.Combine(Media.Dir, "missing.mpg");
            Assert.Equal(2, Media.RunProgram(out output, missing, "out.avs"));
            Assert.Contains("Input file doesn't exist: " + missing, output);
        }

        [Fact]
        public void UnwritableOutputIsReportedToTheUser()
        {
            string output;
            // The folder does not exist, so the input is valid but writing fails, which must give
            // exit code 3 rather than a crash.
            Assert.Equal(3, Media.RunProgram(out output, Media.Plain, Path.Combine(Media.Dir, "no-such-folder", "x.avs")));
            Assert.Contains("Error:", output);
            Assert.Contains("Couldn't write to the output file", output);
        }

        [Fact]
        public void UnreadableMpegIsReportedToTheUser()
        {
            var text = Path.Combine(Media.Dir, "text.mpg");
            // A text file with an .mpg name cannot be demuxed, and the error text must name that
            // file.
            File.WriteAllText(text, "not a video");
            string output;
            Assert.Equal(3, Media.RunProgram(out output, text, Path.Combine(Media.Dir, "text.avs")));
            Assert.Contains("Error:", output);
            Assert.Contains(text, output);
        }

        [Fact]
        public void MpegWithAudioGapGivesTwoTrims()
        {
            var script = Path.Combine(Media.Dir, "gap.avs");
            string output;
            Assert.Equal(0, Media.RunProgram(out output, Media.Gapped, script));
            Assert.Contains("RMS desync", output);

            // Each trim line gives six numbers, in order: the two Trim arguments, the first and
            // last frame, and the two millisecond figures. Commas are stripped as thousands
            // separators before parsing.
            var trims = Regex.Matches(File.ReadAllText(script), @"a\.Trim\((-?\d+), (-?\d+)\) /\* (\d+)\.\.(\d+) \(\d+ sec\), ([\d,.]+)ms -> ([\d,.]+)ms")
                .Select(m => m.Groups.Cast<Group>().Skip(1).Select(g => double.Parse(g.Value.Replace(",", ""))).ToArray()).ToList();
            // Two trims mean one sequence before the 3–3.5 s hole and one after it.
            Assert.Equal(2, trims.Count);
            Assert.InRange(trims[0][0], -1000, 1000);
            Assert.Equal(trims[0][3] + 1, trims[1][2]);
            // At 48000 / 25 = 1920 samples per frame, first frame × 1920 is where the audio
            // ideally starts. Its distance from the Trim start must be about the 24000-sample (0.5
            // s) gap. For example, first frame 90 gives 172800, so the Trim start should lie near
            // 148800.
            Assert.InRange(trims[1][2] * 1920 - trims[1][0], 23000, 25000);
            // The second sequence's desync starts near the 500 ms gap and must end within 5 ms
            // after resyncing.
            Assert.InRange(trims[1][4], 400, 600);
            Assert.InRange(trims[1][5], 0, 5);
        }

        [Fact]
        public void PremiereProjectGetsResyncedAudioInPoints()
        {
            var input = Path.Combine(Media.Dir, "in.prproj");
            var result = Path.Combine(Media.Dir, "out.prproj");
            var project = new XDocument(new XElement("PremiereData", new XAttribute("Version", "3"),
                new XElement("Project", new XAttribute("ObjectID", "1")),
                LinkedClips(10, Media.Gapped),
                LinkedClips(20, Path.Combine(Media.Dir, "missing.mpg")),
                LinkedClips(30, Media.Gapped)));
            // Clip 35 is the video clip of the third link. Without its OutPoint, its linked audio
            // clip 36 is expected to keep its in-point.
            project.Root.Elements("VideoClip").Single(e => e.Attribute("ObjectID").Value == "35").Element("Clip").Element("OutPoint").Remove();
            project.Save(input);
            string output;
            Assert.Equal(0, Media.RunProgram(out output, input, result));

            var clips = XDocument.Load(result).Root.Elements().Where(e => e.Name.LocalName.EndsWith("Clip"))
                .ToDictionary(e => e.Attribute("ObjectID").Value, e => e.Element("Clip"));
            // The in-point must be a whole number of audio samples at 5292000 ticks each. Divided
            // out, it must sit about 24000 samples before sample 192000, which is frame 100 (4 s).
            var audioIn = long.Parse(clips["16"].Element("InPoint").Value);
            Assert.Equal(0, audioIn % 5292000);
            Assert.InRange(100 * 1920 - audioIn / 5292000, 23000, 25000);
            // The audio clip must keep its 4 s length, so the out-point moves with the in-point.
            Assert.Equal(PremFile.Second * 4, long.Parse(clips["16"].Element("OutPoint").Value) - audioIn);
            // Video clips are never moved. Clip 26 points at a missing file, and clip 36 is linked
            // to the video clip without an OutPoint, so both stay at 4 s.
            Assert.Equal((PremFile.Second * 4).ToString(), clips["15"].Element("InPoint").Value);
            Assert.Equal((PremFile.Second * 4).ToString(), clips["26"].Element("InPoint").Value);
            Assert.Equal((PremFile.Second * 4).ToString(), clips["36"].Element("InPoint").Value);
        }

        /// <summary>A link of a video and an audio clip, both from 4 s to 8 s of the file.</summary>
        private static object[] LinkedClips(int id, string file)
        {
            // Object ids are offsets from id: the link is id, track items +1/+2, subclips +3/+4,
            // clips +5/+6 and sources +7/+8. The media ties to the sources through "media"+id.
            XElement Ref(string name, int target) { return new XElement(name, new XAttribute("ObjectRef", id + target)); }
            XElement Item(string kind, int n) { return new XElement(kind + "ClipTrackItem", new XAttribute("ObjectID", id + n), new XElement("ClipTrackItem", new XElement("TrackItem"), Ref("SubClip", n + 2))); }
            XElement Clip(string kind, int n, long rate)
            {
                return new XElement(kind + "Clip", new XAttribute("ObjectID", id + n), new XElement("Clip", Ref("Source", n + 2),
                    new XElement("InPoint", PremFile.Second * 4), new XElement("OutPoint", PremFile.Second * 8), new XElement("FrameRate", rate)));
            }
            XElement Source(string kind, int n)
            {
                return new XElement(kind + "MediaSource", new XAttribute("ObjectID", id + n),
                    new XElement("MediaSource", new XElement("Content"), new XElement("Media", new XAttribute("ObjectURef", "media" + id))));
            }
            // References run Link → track items → subclips → clips → media sources → Media. The
            // rates agree because 5292000 × 48000 = 10160640000 × 25.
            return new object[]
            {
                new XElement("Link", new XAttribute("ObjectID", id), new XElement("TrackItemGroup", new XElement("TrackItems", Ref("TrackItem", 1), Ref("TrackItem", 2)))),
                Item("Video", 1), Item("Audio", 2),
                new XElement("SubClip", new XAttribute("ObjectID", id + 3), Ref("Clip", 5)),
                new XElement("SubClip", new XAttribute("ObjectID", id + 4), Ref("Clip", 6)),
                Clip("Video", 5, 10160640000), Clip("Audio", 6, 5292000),
                Source("Video", 7), Source("Audio", 8),
                new XElement("Media", new XAttribute("ObjectUID", "media" + id), new XElement("FilePath", file),
                    new XElement("ActualMediaFilePath", file), new XElement("RelativePath", Path.GetFileName(file))),
            };
        }
    }
}
