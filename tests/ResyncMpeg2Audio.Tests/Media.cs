using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ResyncMpeg2Audio.Tests
{
    /// <summary>
    /// Test input made with the ffmpeg command, and the built program run as a user runs it.
    /// </summary>
    static class Media
    {
        public static readonly string Dir = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "media")).FullName;
        private static readonly Lazy<string> _plain = new Lazy<string>(() => Make("x.mpg", 4, "", "-g 1"));
        private static readonly Lazy<string> _gapped = new Lazy<string>(() => Make("gap.mpg", 8, ",noise=alls=100:allf=t", "-bf 2 -af aselect='not(between(t,3,3.5))'"));

        /// <summary>4 s of 25 fps MPEG-2 video, intra frames only, with 48 kHz mp2 audio.</summary>
        public static string Plain { get { return _plain.Value; } }

        /// <summary>
        /// 8 s as above, with B-frames, and with the audio from 3 s to 3.5 s left out but its
        /// timestamps kept.
        /// </summary>
        public static string Gapped { get { return _gapped.Value; } }

        /// <summary>
        /// The pictures are large enough to start a PES packet each, so each carries its own PTS.
        /// </summary>
        private static string Make(string name, int seconds, string videoFilter, string options)
        {
            var file = Path.Combine(Dir, name);
            var exitCode = Run("ffmpeg", out _, string.Format(
                "-v error -y -f lavfi -i testsrc=duration={0}:size=160x120:rate=25{1} -f lavfi -i sine=sample_rate=48000:duration={0} {2} -q:v 1 -c:v mpeg2video -c:a mp2 -f vob {3}",
                seconds, videoFilter, options, file));
            Assert.Equal(0, exitCode);
            return file;
        }

        public static int RunProgram(out string output, params string[] args)
        {
            var dll = typeof(SyncInfo).Assembly.Location;
            return Run("dotnet", out output, "\"" + dll + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
        }

        private static int Run(string command, out string output, string arguments)
        {
            var start = new ProcessStartInfo(command, arguments) { RedirectStandardOutput = true, UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
