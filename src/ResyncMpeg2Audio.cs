/*
 * Command-line entry point that picks a mode by the input's extension. For an MPEG2 file it loads
 * frame and audio timings, cuts them into sequences and fits each sequence's audio start in
 * parallel. It then writes an AviSynth script of audio Trims. For a Premiere project it pairs
 * linked audio and video clips from the same media, fits the audio against that file's timings and
 * shifts each audio clip's in point. Expected problems arrive as TellUserException and become a
 * short message, while anything else is printed as a bug report, each with its own exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace ResyncMpeg2Audio
{
    static class Program
    {
        /// <summary>
        /// Set once from the arguments in Main before Core runs; both modes read them from here.
        /// </summary>
        static string InputFilename, OutputFilename;

        /* example usage:
         * ResyncMpeg2Audio.exe input.mpg output.avs
         * ResyncMpeg2Audio.exe input.prproj output.prproj
         */

        static int Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;

            // Prints the major version padded to three digits, e.g. major 7 shows as v007.
            Console.WriteLine(string.Format("ResyncMpeg2Audio v{0:000}", Assembly.GetEntryAssembly().GetName().Version.Major));
            Console.WriteLine(Assembly.GetEntryAssembly().GetCustomAttributes(false).OfType<AssemblyCopyrightAttribute>().Single().Copyright);
            Console.WriteLine();
            // Exit codes are 1 for bad arguments, 2 for a missing input, 3 for an error reported
            // to the user, 4 for an unexpected exception and 0 for success.
            if (args.Length != 2)
            {
                PrintUsage("Wrong number of arguments");
                return 1;
            }
            InputFilename = args[0];
            OutputFilename = args[1];
            if (!File.Exists(InputFilename))
            {
                PrintUsage("Input file doesn't exist: " + InputFilename);
                return 2;
            }
            try
            {
                Core();
            }
            catch (TellUserException e)
            {
                Console.WriteLine("Error:");
                Console.WriteLine("    " + e.Message);
                return 3;
            }
            catch (Exception e)
            {
                Console.WriteLine();
                Console.WriteLine("Sorry, you have just encountered a bug in this program. Please report");
                Console.WriteLine("the following information to the bugtracker, located at:");
                Console.WriteLine("    https://tracker.example/issues/new");
                Console.WriteLine();
                // Prints e and then each exception reached by following InnerException, with its
                // type, message and stack trace.
                foreach (var nested in e.SelectChain(ex => ex.InnerException))
                {
                    Console.WriteLine(nested.GetType() + ": " + nested.Message);
                    Console.WriteLine(nested.StackTrace);
                    Console.WriteLine();
                }
                return 4;
            }
            return 0;
        }

        static void PrintUsage(string error)
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("    ResyncMpeg2Audio.exe <input> <output>");
            Console.WriteLine();
            Console.WriteLine("    <input>");
            Console.WriteLine("        Input file: an MPEG2 container file OR a Premiere Pro project file (extension prproj).");
            Console.WriteLine();
            Console.WriteLine("    <output>");
            Console.WriteLine("        Output file: for MPEG2 input, an AviSynth script resynchronizing the audio to video. Otherwise, a new Premiere Pro project file.");
            Console.WriteLine();
            Console.WriteLine("Error:");
            Console.WriteLine("    " + error);
        }

        static void Core()
        {
            // The extension check ignores case through ToLower, and any other extension is handled
            // as MPEG2.
            if (InputFilename.ToLower().EndsWith(".prproj"))
                CorePremiere();
            else
                CoreMpeg2();
        }

        static void CoreMpeg2()
        {
            var syncinfo = new SyncInfo();
            syncinfo.LoadTimings(InputFilename);
            // Splits where the desync jumps by more than 0.3 s and folds any piece shorter than
            // 0.5 s into a neighbour.
            var seqs = syncinfo.CutSequences(0.3, 0.5);

            Console.WriteLine("Computing optimal resync...");
            // Each sequence writes only its own BestAudioStart and its own frames' desyncs, so the
            // fits run in parallel.
            Parallel.ForEach(seqs, seq => seq.FitAudio(5000));

            Console.WriteLine("Writing output...");
            // The Trim end is inclusive: the frame count times samples per frame, minus one. For
            // example, 250 frames at 25 fps with 48000 Hz audio span 480000 samples, giving
            // Trim(s, s + 479999). The trailing comment lists the frame range, the duration and
            // the 95% RMS desync before and after.
            var sequencespart = seqs.Select(seq => string.Format(
                    "a.Trim({0}, {1}) /* {2}..{3} ({4:#,0} sec), {5:#,0.0}ms -> {6:#,0.0}ms */",
                    (int)Math.Round(seq.BestAudioStart), (int)Math.Round(seq.BestAudioStart + seq.Frames.Count * syncinfo.AudioRate / syncinfo.VideoRate - 1),
                    seq.Frames.First().Index, seq.Frames.Last().Index,
                    seq.Frames.Count / syncinfo.VideoRate,
                    Fit.RMS(seq.Frames, 0.95, f => f.DesyncOrig) * 1000,
                    Fit.RMS(seq.Frames, 0.95, f => f.DesyncNew) * 1000
                ));
            // The blank clip's fps equals the audio rate, one video frame per audio sample, so the
            // Trim numbers count samples. The pieces are joined with ++ across line continuations.
            var script = string.Format("a = AudioDub(BlankClip(fps={0}, length=Ceil(a.AudioLengthF / a.AudioRate * {0}), width=80, height=60), a)", syncinfo.AudioRate)
                + "\r\n/* legend: video frame from..to (segment duration in seconds), RMS desync of best 95% frames before and after resync */\r\na = "
                + string.Join("\\\r\n++ ", sequencespart);

            try
            {
                using (var sw = new StreamWriter(OutputFilename))
                    sw.WriteLine(script);
            }
            catch (Exception e)
            {
                // Reports a write failure as a user error with the system message appended, so
                // Main returns 3 rather than printing a bug report.
                throw new TellUserException(string.Format("Couldn't write to the output file ({0}). Perhaps the directory doesn't exist or the name contains invalid characters?", OutputFilename)
                    + "\r\n" + e.Message);
            }

            // The stats come after FitAudio because they read DesyncNew, which only the fit fills.
            syncinfo.PrintStats();
            Console.WriteLine();
            Console.WriteLine("Enjoy!");
        }

        static void CorePremiere()
        {
            var project = new PremFile();
            project.Load(InputFilename);
            // Keeps links of exactly one audio and one video track item that come from the same
            // media file and have both in and out points set.
            var links = project.Objects.OfType<PremLink>().Where(l => l.TrackItems.Count == 2 && l.TrackItems.Any(t => t is PremAudioClipTrackItem) && l.TrackItems.Any(t => t is PremVideoClipTrackItem))
                .Select(l => new { audio = l.TrackItems.OfType<PremAudioClipTrackItem>().First(), video = l.TrackItems.OfType<PremVideoClipTrackItem>().First() })
                .Where(l => l.audio.MediaSource != null && l.video.MediaSource != null && l.audio.MediaSource.Media.ActualMediaFilePath == l.video.MediaSource.Media.ActualMediaFilePath && l.video.SubClip.Clip.InPoint != null && l.audio.SubClip.Clip.InPoint != null && l.video.SubClip.Clip.OutPoint != null && l.audio.SubClip.Clip.OutPoint != null)
                .ToList();

            // Decodes each distinct media file once. A file that fails to load maps to null, and
            // its links are skipped below.
            var medias = links.Select(l => l.video.MediaSource.Media.ActualMediaFilePath).Distinct().ToDictionary(file => file, file =>
                {
                    try
                    {
                        var si = new SyncInfo();
                        si.LoadTimings(file);
                        return si;
                    }
                    catch { return null; }
                });
            
            var infos = links.Select(l =>
            {
                // Dividing a tick position by the clip's FrameRate gives a frame number, just as
                // Second divided by it gives frames per second.
                var frameIn = l.video.SubClip.Clip.InPoint.Value / l.video.SubClip.Clip.FrameRate;
                var frameOut = l.video.SubClip.Clip.OutPoint.Value / l.video.SubClip.Clip.FrameRate;
                var file = medias.GetOrDefault(l.video.MediaSource.Media.ActualMediaFilePath);
                if (file == null)
                    return null;
                var seq = new Sequence
                {
                    AudioRate = (double) PremFile.Second / l.audio.SubClip.Clip.FrameRate,
                    VideoRate = (double) PremFile.Second / l.video.SubClip.Clip.FrameRate,
                };
                // Links whose rates differ from those decoded from the file are dropped, since
                // their frame and sample numbers would not line up.
                if (seq.VideoRate != file.VideoRate)
                    return null;
                if (seq.AudioRate != file.AudioRate)
                    return null;
                // Takes the file's frames from frame in up to, but not including, frame out.
                seq.Frames = file.VideoFrames.Where(f => f.Index >= frameIn && f.Index < frameOut).ToList();
                return new { audio = l.audio, video = l.video, file, seq };
            })
            .Where(info => info != null)
            .ToList();
            Parallel.ForEach(infos, info => info.seq.FitAudio(5000));

            foreach (var info in infos)
            {
                // Keeps the clip's length and moves only its start. The fitted start sample times
                // the audio FrameRate gives ticks, and the old duration is then added back.
                var duration = info.audio.SubClip.Clip.OutPoint.Value - info.audio.SubClip.Clip.InPoint.Value;
                info.audio.SubClip.Clip.InPoint = info.audio.SubClip.Clip.FrameRate * (long)Math.Round(info.seq.BestAudioStart);
                info.audio.SubClip.Clip.OutPoint = info.audio.SubClip.Clip.InPoint + duration;
            }

            project.Save(OutputFilename);
        }
    }

    /// <summary>
    /// Marks errors whose message is meant for the user; Main prints only the message and returns
    /// 3.
    /// </summary>
    sealed class TellUserException : Exception
    {
        public TellUserException(string message) : base(message) { }
    }
}
