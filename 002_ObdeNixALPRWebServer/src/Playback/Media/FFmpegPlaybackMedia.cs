/*
 * Serves playback media for a run of recordings by driving ffmpeg and ffprobe and reading the MP4
 * boxes they produce. OpenRun probes the first file, then Remux copies every file through the
 * concat demuxer into fragmented-MP4 HLS in a fresh temporary folder and derives the segment
 * timeline, tick rate, bitrate and codec configuration from the init and segment boxes. BuildInit
 * and BuildSegment return the copied files for the original quality; for other qualities they
 * encode one segment on demand, keep it in the run folder under a per-file lock, limit concurrent
 * encodes through a WorkGate, and shift its tfdt times onto the copied timeline. The RunHandle
 * owns the folder and deletes it on Dispose, after which calls fail with run_closed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ObdeNix.ALPR.WebServer.Helpers;
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using ObdeNix.ALPR.WebServer.Playback.Domain;
using ObdeNix.ALPR.WebServer.Playback.Util;

namespace ObdeNix.ALPR.WebServer.Playback.Media
{
    /// <summary>
    /// Playback media over ffmpeg and ffprobe. A run is remuxed once, without re-encoding, into
    /// fragmented-MP4 HLS segments; every other quality is re-encoded with libx264 a segment at a
    /// time, on request, onto the same segment boundaries and timeline.
    /// </summary>
    public sealed class FFmpegPlaybackMedia : IPlaybackMedia
    {
        /// <summary>Environment variable holding the number of concurrent encodes (default 2, clamped to 1..8).</summary>
        public const string SlotsVariable = "PLAYBACK_TRANSCODE_SLOTS";

        /// <summary>
        /// The target segment length passed to -hls_time; when copying, ffmpeg can only cut at
        /// keyframes, so segments may run longer.
        /// </summary>
        private const string SegmentSeconds = "4";
        /// <summary>
        /// A sentinel below any segment index; Transcode maps it to segment 0 through Math.Max and
        /// adds -frames:v 1.
        /// </summary>
        private const int InitOnly = -1;
        /// <summary>
        /// The wait handed to the gate's Run for each encode.
        /// </summary>
        private static readonly TimeSpan SlotWait = TimeSpan.FromSeconds(20);

        /// <summary>The boxes walked into, with the bytes to skip before their children.</summary>
        private static readonly Dictionary<string, int> Containers = new Dictionary<string, int>
        {
            { "moov", 0 }, { "trak", 0 }, { "mdia", 0 }, { "minf", 0 }, { "stbl", 0 }, { "mvex", 0 }, { "moof", 0 }, { "traf", 0 },
            { "stsd", 8 }, { "avc1", 78 }, { "hvc1", 78 }, { "hev1", 78 }
        };

        /// <summary>
        /// The gate's capacity is read from PLAYBACK_TRANSCODE_SLOTS, with 2 as the fallback.
        /// </summary>
        private readonly WorkGate _gate = new WorkGate(WorkGate.CapacityFromEnvironment(SlotsVariable, 2));
        /// <summary>
        /// Lazy, so the ffmpeg -encoders check runs on the first read of SupportsTranscode and its
        /// result is kept for every later call.
        /// </summary>
        private readonly Lazy<bool> _supportsTranscode = new Lazy<bool>(DetectLibx264);

        public bool SupportsTranscode => _supportsTranscode.Value;

        /// <summary>
        /// A non-zero ffprobe exit, or a missing executable (Win32Exception), gives null instead of
        /// an exception.
        /// </summary>
        public MediaProbe Probe(string path)
        {
            string output;
            try
            {
                output = MediaProcess.Run("ffprobe", new[] { "-v", "error", "-show_entries", "stream=codec_type,codec_name,width,height", "-of", "compact=p=0", path });
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception)
            {
                return null;
            }

            // One line per stream, fields in ffprobe's order: "codec_name=h264|codec_type=video|width=640|height=360".
            foreach (string line in output.Split('\n'))
            {
                // Non-video streams are skipped; the first video stream alone decides the result.
                if (!line.Contains("|codec_type=video|")) continue;
                // Only h264 and hevc match, so a first video stream of another codec gives null
                // rather than a search of later streams; width and height allow up to six digits.
                Match match = Regex.Match(line, "^codec_name=(h264|hevc)\\|.*\\|width=(\\d{1,6})\\|height=(\\d{1,6})");
                if (!match.Success) return null;
                // HasAudio looks at the whole output, so any audio stream in the file counts.
                return new MediaProbe
                {
                    Codec = match.Groups[1].Value,
                    Width = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture),
                    Height = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture),
                    HasAudio = output.Contains("|codec_type=audio")
                };
            }
            // Output without a video stream line also gives null.
            return null;
        }

        public IMediaRunHandle OpenRun(IList<MediaRunFile> files, out MediaRun run)
        {
            // The codec and size come from the first file alone, so an empty list cannot be
            // opened.
            if (files == null || files.Count == 0) throw new InvalidOperationException("no_files");
            MediaProbe probe = Probe(files[0].Path);
            if (probe == null) throw new InvalidOperationException("probe_failed");

            // A GUID under the temp directory gives each run its own folder, which the handle
            // creates at once.
            var handle = new RunHandle(Path.Combine(Path.GetTempPath(), "alpr-playback-" + Guid.NewGuid().ToString("N")));
            try
            {
                Remux(handle, files, probe);
            }
            catch
            {
                // Disposing here deletes the half-made folder, and the bare throw keeps the
                // original exception and its code.
                handle.Dispose();
                throw;
            }
            // run is set only after a successful remux, from what Remux stored on the handle.
            run = handle.Run;
            return handle;
        }

        public byte[] BuildInit(IMediaRunHandle handle, string quality)
        {
            RunHandle run = Open(handle);
            TranscodeTarget target = TargetFor(run, quality);
            // The original quality returns the copied init's bytes unchanged.
            if (target == null) return ReadRunFile(run, run.InitPath);
            // Other qualities encode the InitOnly output and keep only its boxes before the first
            // moof.
            return Split(Encode(run, InitOnly, quality, target), true);
        }

        public byte[] BuildSegment(IMediaRunHandle handle, int segmentIndex, string quality)
        {
            RunHandle run = Open(handle);
            TranscodeTarget target = TargetFor(run, quality);
            // The index is checked after the quality, so an unknown quality is reported before a
            // bad index.
            if (segmentIndex < 0 || segmentIndex >= run.SegmentPaths.Count) throw new InvalidOperationException("segment_not_found");
            if (target == null) return ReadRunFile(run, run.SegmentPaths[segmentIndex]);

            // The fragment is the encoded file's moof and following boxes, without the closing
            // mfra.
            byte[] fragment = Split(Encode(run, segmentIndex, quality, target), false);
            // One offset for every tfdt, so the first lines up with the copied segment's start.
            List<Box> tfdts = Walk(fragment).FindAll(b => b.Path == "moof/traf/tfdt");
            // A copied segment starting at 360000 ticks and an encode whose first tfdt is 0 give
            // an offset of 360000, added to every tfdt in the fragment.
            long offset = run.Run.Segments[segmentIndex].StartTicks - DecodeTime(fragment, tfdts[0]);
            foreach (Box tfdt in tfdts)
            {
                long value = DecodeTime(fragment, tfdt) + offset;
                // A version 1 tfdt holds a 64-bit time and a version 0 one 32 bits, so a shifted
                // value that is negative or too large for its field fails as transcode_failed.
                bool wide = fragment[tfdt.Payload] == 1;
                if (value < 0 || (!wide && value > uint.MaxValue)) throw new InvalidOperationException("transcode_failed");
                // Writes the value big-endian from its last byte backwards, shifting it 8 bits per
                // byte; the +4 skips the box's version and flags.
                for (int i = wide ? 7 : 3; i >= 0; --i, value >>= 8) fragment[tfdt.Payload + 4 + i] = (byte)value;
            }
            return fragment;
        }

        private static bool DetectLibx264()
        {
            try
            {
                string encoders = MediaProcess.Run("ffmpeg", new[] { "-hide_banner", "-encoders" });
                // Matches a line of ffmpeg's encoder list whose flags column starts with V (video)
                // and whose name is libx264; Multiline lets ^ match at each line.
                return Regex.IsMatch(encoders, "^\\s*V\\S*\\s+libx264\\s", RegexOptions.Multiline);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception)
            {
                return false;
            }
        }

        private static RunHandle Open(IMediaRunHandle handle)
        {
            var run = handle as RunHandle;
            // A handle of another type, or one already disposed, is refused as run_closed.
            if (run == null || run.Disposed) throw new InvalidOperationException("run_closed");
            return run;
        }

        /// <summary>Null for the copied original; a quality the ladder does not offer throws.</summary>
        private TranscodeTarget TargetFor(RunHandle run, string quality)
        {
            // The original quality skips the ladder and needs no encoder.
            if (quality == QualityLadder.Original) return null;
            MediaRun media = run.Run;
            // The ladder is consulted with the run's codec, size and measured bitrate; null means
            // it does not offer that quality for this run.
            TranscodeTarget target = TranscodeTargets.Resolve(quality, media.Codec, media.Width, media.Height, media.BitrateBps);
            if (target == null) throw new InvalidOperationException("quality_unavailable");
            // Checked after the ladder, so an unoffered quality reports quality_unavailable even
            // where libx264 is missing.
            if (!SupportsTranscode) throw new InvalidOperationException("transcode_unavailable");
            return target;
        }

        private static byte[] ReadRunFile(RunHandle run, string path)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Read errors after Dispose, when the folder is gone, are reported as run_closed;
                // other read errors as read_failed.
                throw new InvalidOperationException(run.Disposed ? "run_closed" : "read_failed");
            }
        }

        private static void Remux(RunHandle handle, IList<MediaRunFile> files, MediaProbe probe)
        {
            // The concat list and the HLS playlist both live in the run's own folder.
            string list = Path.Combine(handle.Folder, "list.ffconcat");
            string playlist = Path.Combine(handle.Folder, "index.m3u8");
            var text = new StringBuilder("ffconcat version 1.0\n");
            foreach (MediaRunFile file in files)
            {
                // Inside single quotes a quote is written '\''.
                text.Append("file '").Append(Path.GetFullPath(file.Path).Replace("'", "'\\''")).Append("'\n");
            }
            // Audio is dropped and video copied; "-hls_list_size 0" keeps every segment in the
            // playlist, and the segments are named seg0.m4s, seg1.m4s and so on beside init.mp4.
            var args = new[]
            {
                "-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-f", "concat", "-safe", "0", "-i", list,
                // Safari only plays HEVC tagged hvc1 (not hev1), which is also the name CodecString gives it.
                "-map", "0:v:0", "-c", "copy", "-an", "-tag:v", probe.Codec == "hevc" ? "hvc1" : "avc1",
                "-f", "hls", "-hls_time", SegmentSeconds, "-hls_list_size", "0", "-hls_playlist_type", "vod",
                "-hls_segment_type", "fmp4", "-hls_fmp4_init_filename", "init.mp4",
                "-hls_segment_filename", Path.Combine(handle.Folder, "seg%d.m4s"), playlist
            };
            try
            {
                File.WriteAllText(list, text.ToString());
                MediaProcess.Run("ffmpeg", args);
                handle.InitPath = Path.Combine(handle.Folder, "init.mp4");
                var paths = new List<string>();
                // Every non-empty line of the playlist that is not a "#" tag names a segment file,
                // in play order.
                foreach (string raw in File.ReadAllLines(playlist))
                {
                    string line = raw.Trim();
                    if (line.Length > 0 && line[0] != '#') paths.Add(Path.Combine(handle.Folder, line));
                }

                byte[] init = File.ReadAllBytes(handle.InitPath);
                List<Box> boxes = Walk(init);
                // mdhd carries the track's timescale, the avcC or hvcC box inside the sample entry
                // the codec configuration, and trex the default sample duration.
                Box mdhd = boxes.Find(b => b.Path == "moov/trak/mdia/mdhd");
                Box config = boxes.Find(b => b.Path.StartsWith("moov/trak/mdia/minf/stbl/stsd/", StringComparison.Ordinal) && (b.Path.EndsWith("/avcC", StringComparison.Ordinal) || b.Path.EndsWith("/hvcC", StringComparison.Ordinal)));
                Box trex = boxes.Find(b => b.Path == "moov/mvex/trex");
                // A playlist without segments, or an init lacking the timescale or configuration
                // box, fails the remux.
                if (paths.Count == 0 || mdhd == null || config == null) throw new InvalidOperationException("remux_failed");
                // A version 1 mdhd has 64-bit creation and modification times, putting the
                // timescale 20 bytes into the payload instead of 12.
                int tickRate = (int)ReadUInt32(init, mdhd.Payload + (init[mdhd.Payload] == 1 ? 20 : 12));
                // The configuration box's payload is copied out whole as the run's extradata.
                byte[] extradata = new byte[config.End - config.Payload];
                Array.Copy(init, config.Payload, extradata, 0, extradata.Length);

                var segments = new List<MediaSegment>();
                long bytes = 0, total = 0;
                byte[] head = null;
                // All segment sizes are summed for the bitrate, while only the first 64 KiB of
                // each but the last are read for its tfdt.
                for (int i = 0; i < paths.Count; ++i)
                {
                    bytes += new FileInfo(paths[i]).Length;
                    // The last segment is read whole, for its sample durations below.
                    head = i + 1 < paths.Count ? ReadHead(paths[i]) : File.ReadAllBytes(paths[i]);
                    Box tfdt = Walk(head).Find(b => b.Path == "moof/traf/tfdt");
                    if (tfdt == null) throw new InvalidOperationException("remux_failed");
                    // Each segment's start is its first tfdt, in the track's ticks.
                    segments.Add(new MediaSegment { Index = i, StartTicks = DecodeTime(head, tfdt) });
                }
                for (int i = 0; i < segments.Count; ++i)
                {
                    // The playlist's last EXTINF can be far off at variable frame rates, so the last
                    // segment is measured from its own samples.
                    segments[i].DurationTicks = i + 1 < segments.Count
                        ? segments[i + 1].StartTicks - segments[i].StartTicks
                        : SampleTicks(head, trex == null ? 0 : ReadUInt32(init, trex.Payload + 12));
                    // A zero or negative duration, as from two segments with the same start, fails
                    // the remux.
                    if (segments[i].DurationTicks <= 0) throw new InvalidOperationException("remux_failed");
                    total += segments[i].DurationTicks;
                }

                handle.SegmentPaths = paths;
                // The bitrate is total bits over total seconds: 6,000,000 bytes at a 90000 tick
                // rate over 1,800,000 ticks (20 s) gives 48,000,000 × 90000 / 1,800,000 =
                // 2,400,000 bps.
                handle.Run = new MediaRun
                {
                    Codec = probe.Codec,
                    Width = probe.Width,
                    Height = probe.Height,
                    TickRate = tickRate,
                    TotalTicks = total,
                    BitrateBps = (long)(bytes * 8.0 * tickRate / total),
                    FirstWallSec = files[0].WallStartSec,
                    Extradata = extradata,
                    Segments = segments
                };
            }
            catch (Exception ex) when (IsFailure(ex, "remux_failed"))
            {
                // IsFailure turns file, process and malformed-box errors into remux_failed, and a
                // remux_failed thrown above passes through unchanged.
                throw new InvalidOperationException("remux_failed");
            }
        }

        /// <summary>
        /// Encodes one copied segment, behind the run's init, at the target; InitOnly encodes just
        /// segment 0's first frame, which gives the same init as every full encode. Each output is
        /// kept in the run's folder and made once.
        /// </summary>
        private byte[] Encode(RunHandle run, int index, string quality, TranscodeTarget target)
        {
            // For segment 3 the output is "q" + quality + "-3.mp4", and for InitOnly "q" + quality
            // + "-init.mp4", in the run folder.
            string name = index == InitOnly ? "init" : index.ToString(CultureInfo.InvariantCulture);
            string output = Path.Combine(run.Folder, "q" + quality + "-" + name + ".mp4");
            // The lock is per output file, so concurrent requests for the same encode wait and
            // then read the one result, while different outputs proceed side by side up to the
            // gate's limit.
            lock (run.LockFor(output))
            {
                // The gate is entered only when the file is missing, so a cached encode is read
                // without waiting for a slot.
                if (!File.Exists(output)) _gate.Run(SlotWait, () => Transcode(run, index, target, output));
                return ReadRunFile(run, output);
            }
        }

        private static bool Transcode(RunHandle run, int index, TranscodeTarget target, string output)
        {
            // The concat protocol reads the init and the segment as one file.
            string input = "concat:" + run.InitPath + "|" + run.SegmentPaths[Math.Max(index, 0)];
            // ffmpeg writes to a ".part" file that is moved into place only after checks pass, so
            // an existing output is always complete.
            string partial = output + ".part";
            string tickRate = run.Run.TickRate.ToString(CultureInfo.InvariantCulture);
            string bitrate = target.BitrateBps.ToString(CultureInfo.InvariantCulture);
            // The ladder's width gives the advertised RESOLUTION; -2 keeps the aspect if it is unusable.
            string width = target.Width > 0 && target.Width % 2 == 0 ? target.Width.ToString(CultureInfo.InvariantCulture) : "-2";
            // The level and the encoder time base are fixed, not derived from each segment's own
            // frame rate, so every encode has the same SPS and the one init fits them all.
            string level = ((target.Width + 15) / 16) * ((target.Height + 15) / 16) <= 8192 ? "4.1" : "5.1";
            // The level counts 16×16 macroblocks against level 4.1's frame-size limit of 8192:
            // 1920×1080 gives 120 × 68 = 8160 and 4.1, 2560×1440 gives 160 × 90 = 14400 and 5.1.
            // Passthrough keeps the source timestamps, no B-frames and an unreachable GOP with
            // scene cuts off leave the first frame as the only keyframe, and the movflags make a
            // fragmented MP4 with an empty moov and offsets based on each moof.
            var args = new List<string>
            {
                "-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-i", input, "-map", "0:v:0", "-an",
                "-vf", "scale=" + width + ":" + target.Height.ToString(CultureInfo.InvariantCulture),
                "-fps_mode", "passthrough", "-enc_time_base:v", "1/" + tickRate,
                "-c:v", "libx264", "-preset", "veryfast", "-bf", "0", "-g", "100000", "-sc_threshold", "0", "-level:v", level,
                "-b:v", bitrate, "-maxrate", bitrate, "-bufsize", (2L * target.BitrateBps).ToString(CultureInfo.InvariantCulture),
                "-pix_fmt", "yuv420p", "-video_track_timescale", tickRate,
                "-f", "mp4", "-movflags", "frag_keyframe+empty_moov+default_base_moof", partial
            };
            // -frames:v 1 goes just before the last argument, the output path, since ffmpeg
            // applies output options that precede it.
            if (index == InitOnly) args.InsertRange(args.Count - 1, new[] { "-frames:v", "1" });
            try
            {
                MediaProcess.Run("ffmpeg", args);
                byte[] encoded = File.ReadAllBytes(partial);
                // The encode counts as valid only if its init yields a codec string and the file
                // holds a tfdt.
                if (CodecString.FromInit(Split(encoded, true)) == null || Walk(encoded).Find(b => b.Path == "moof/traf/tfdt") == null)
                {
                    throw new InvalidOperationException("transcode_failed");
                }
                // The move happens only after validation, so a failed encode leaves no output and
                // the next request tries again.
                File.Move(partial, output);
                return true;
            }
            catch (Exception ex) when (IsFailure(ex, "transcode_failed"))
            {
                // An encode failing after Dispose reports run_closed, since the folder it worked
                // in has gone.
                throw new InvalidOperationException(run.Disposed ? "run_closed" : "transcode_failed");
            }
            finally
            {
                try
                {
                    // After a successful move the partial file is gone and this delete does
                    // nothing; other delete errors are ignored.
                    File.Delete(partial);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>The init is every top-level box before the first moof; the fragment every one from there on but the closing mfra.</summary>
        private static byte[] Split(byte[] file, bool init)
        {
            // Top-level boxes are those whose path has no "/".
            List<Box> boxes = Walk(file).FindAll(b => b.Path.IndexOf('/') < 0);
            int first = boxes.FindIndex(b => b.Path == "moof");
            // No moof, or a moof as the very first box, leaves no init to split off, which fails
            // as transcode_failed.
            if (first <= 0) throw new InvalidOperationException("transcode_failed");
            var part = new MemoryStream();
            // The init takes the boxes [0, first) and the fragment [first, count), with mfra
            // skipped in either.
            for (int i = init ? 0 : first; i < (init ? first : boxes.Count); ++i)
            {
                if (boxes[i].Path != "mfra") part.Write(file, boxes[i].Start, boxes[i].End - boxes[i].Start);
            }
            return part.ToArray();
        }

        /// <summary>The sum of a segment's sample durations, from its trun boxes or their defaults (one video track).</summary>
        private static long SampleTicks(byte[] segment, long duration)
        {
            // duration starts as trex's default and is replaced by a tfhd's own default when its
            // flags carry one.
            long total = 0;
            foreach (Box box in Walk(segment))
            {
                // For boxes in the traf, the first word is version and flags together; only its
                // low flag bits are tested below.
                uint flags = box.Path.StartsWith("moof/traf/", StringComparison.Ordinal) ? ReadUInt32(segment, box.Payload) : 0;
                // The tfhd payload is version and flags, then the track id, then an 8-byte base
                // data offset (0x1) and a 4-byte description index (0x2) when present, before the
                // default duration.
                if (box.Path == "moof/traf/tfhd" && (flags & 0x8) != 0)
                {
                    // After the track id: base data offset (0x1), description index (0x2), default duration (0x8).
                    duration = ReadUInt32(segment, box.Payload + 8 + ((flags & 0x1) != 0 ? 8 : 0) + ((flags & 0x2) != 0 ? 4 : 0));
                }
                if (box.Path != "moof/traf/trun") continue;
                // A trun's sample count follows its version and flags.
                long count = ReadUInt32(segment, box.Payload + 4);
                // Without per-sample durations (0x100) every sample takes the default: 100 samples
                // at 3000 ticks add 300000.
                if ((flags & 0x100) == 0)
                {
                    total += count * duration;
                    continue;
                }
                // Each sample: duration, then size (0x200), flags (0x400) and composition offset (0x800) when present.
                int pos = box.Payload + 8 + ((flags & 0x1) != 0 ? 4 : 0) + ((flags & 0x4) != 0 ? 4 : 0);
                // With flags 0x301 each sample is a duration and a size, a stride of 8 bytes.
                int stride = 4 + ((flags & 0x200) != 0 ? 4 : 0) + ((flags & 0x400) != 0 ? 4 : 0) + ((flags & 0x800) != 0 ? 4 : 0);
                for (long i = 0; i < count; ++i, pos += stride) total += ReadUInt32(segment, pos);
            }
            return total;
        }

        /// <summary>
        /// A version 1 tfdt holds a 64-bit decode time, a version 0 one 32 bits, both after the
        /// 4-byte version and flags.
        /// </summary>
        private static long DecodeTime(byte[] data, Box tfdt) =>
            data[tfdt.Payload] == 1 ? (long)ReadUInt64(data, tfdt.Payload + 4) : ReadUInt32(data, tfdt.Payload + 4);

        /// <summary>A segment's first 64 KiB, which hold its moof's tfdt: they come before the sample tables and data.</summary>
        private static byte[] ReadHead(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                // Files under 64 KiB are read whole; ReadExactly fills the array or throws.
                byte[] head = new byte[(int)Math.Min(stream.Length, 1 << 16)];
                stream.ReadExactly(head);
                return head;
            }
        }

        private static List<Box> Walk(byte[] data)
        {
            var boxes = new List<Box>();
            Walk(data, 0, data.Length, "", boxes);
            return boxes;
        }

        /// <summary>
        /// Adds the boxes in [start, end), and those inside the Containers, each named by its path
        /// such as "moof/traf/tfdt". A box running past end (a partial read) is cut there.
        /// </summary>
        private static void Walk(byte[] data, int start, int end, string parent, List<Box> boxes)
        {
            // A box needs 8 bytes for its size and type, so a shorter tail ends the walk.
            for (int pos = start; pos + 8 <= end; )
            {
                long size = ReadUInt32(data, pos);
                int header = 8;
                // A size of 1 means a 64-bit size follows the type, and a size of 0 means the box
                // runs to the end of the range.
                if (size == 1 && pos + 16 <= end)
                {
                    size = (long)ReadUInt64(data, pos + 8);
                    header = 16;
                }
                else if (size == 0)
                {
                    size = end - pos;
                }
                // A size smaller than its own header would never advance the position, so the walk
                // stops there.
                if (size < header) return;
                string type = Encoding.ASCII.GetString(data, pos + 4, 4);
                // Start is the header, Payload follows it, and End is clamped to the range for
                // partial reads.
                var box = new Box { Path = parent + type, Start = pos, Payload = pos + header, End = (int)Math.Min(pos + size, end) };
                boxes.Add(box);
                int skip;
                // Children start after the container's fixed fields: 8 bytes of version, flags and
                // entry count in stsd, and 78 bytes of visual sample entry fields in avc1, hvc1
                // and hev1.
                if (Containers.TryGetValue(type, out skip)) Walk(data, box.Payload + skip, box.End, box.Path + "/", boxes);
                // A box reaching or passing the range's end is the last one at this level.
                if (pos + size >= end) return;
                pos += (int)size;
            }
        }

        /// <summary>
        /// Box fields are big-endian, the first byte being the most significant.
        /// </summary>
        private static uint ReadUInt32(byte[] data, int offset) =>
            (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);

        /// <summary>
        /// The high 32 bits come first, as in the 64-bit box sizes and times.
        /// </summary>
        private static ulong ReadUInt64(byte[] data, int offset) => (ulong)ReadUInt32(data, offset) << 32 | ReadUInt32(data, offset + 4);

        /// <summary>File, process and malformed-output errors, which become the given code; the code itself passes through.</summary>
        private static bool IsFailure(Exception ex, string code) =>
            ex is IOException || ex is UnauthorizedAccessException || ex is Win32Exception || ex is IndexOutOfRangeException
            || (ex is InvalidOperationException && ex.Message != code);

        /// <summary>
        /// Offsets are into the byte array the box was walked in; End is exclusive.
        /// </summary>
        private sealed class Box
        {
            public string Path;
            public int Start;
            public int Payload;
            public int End;
        }

        /// <summary>An opened run: the temporary folder it was remuxed into, deleted on Dispose.</summary>
        private sealed class RunHandle : IMediaRunHandle
        {
            public readonly string Folder;
            public string InitPath;
            /// <summary>
            /// Segment paths in play order, indexed by the segment numbers given to BuildSegment.
            /// </summary>
            public IList<string> SegmentPaths;
            /// <summary>
            /// Set by Remux once the timeline is complete; BuildInit and BuildSegment read it.
            /// </summary>
            public MediaRun Run;

            /// <summary>
            /// One lock object per output path, made on first request and kept while the handle
            /// lives.
            /// </summary>
            private readonly ConcurrentDictionary<string, object> _locks = new ConcurrentDictionary<string, object>();
            private int _disposed;

            public RunHandle(string folder)
            {
                Folder = folder;
                Directory.CreateDirectory(folder);
            }

            public bool Disposed => Volatile.Read(ref _disposed) != 0;

            /// <summary>
            /// GetOrAdd hands every caller for the same path the same object, so Encode's lock
            /// serialises them.
            /// </summary>
            public object LockFor(string path) => _locks.GetOrAdd(path, p => new object());

            public void Dispose()
            {
                // Only the first Dispose passes the exchange, so the folder is deleted once even
                // with concurrent calls.
                if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
                try
                {
                    // Deletes the folder with everything in it; delete errors are ignored.
                    Directory.Delete(Folder, true);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
