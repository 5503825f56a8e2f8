using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Evnevia.Shared;

public sealed class FfmpegException(string message) : Exception(message);

/// <summary>ffmpeg/ffprobe process and output parsing. UI-agnostic: errors are thrown, cancellation is via CancellationToken, progress is IProgress&lt;double&gt;.</summary>
public static class FfmpegMedia
{
    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

    /// <summary>Shared probe: video/audio streams, dimensions, rotation, color, creation_time. Throws TimeoutException.</summary>
    public static VideoInfo Probe(string ffmpeg, string path, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        foreach (var a in new[] { "-hide_banner", "-nostdin", "-i", path })
            psi.ArgumentList.Add(a);

        // A bare -i with no output makes ffmpeg print the stream info to stderr, so the exit code
        // is not checked.
        using var proc = Process.Start(psi)!;
        var errT = proc.StandardError.ReadToEndAsync(ct);
        // Drains stdout so a full pipe cannot stall the process.
        proc.StandardOutput.ReadToEndAsync(ct);
        // After 20 s the whole process tree is killed.
        if (!proc.WaitForExit(20000))
        {
            try { proc.Kill(true); } catch { /* noop */ }
            throw new TimeoutException("ffmpeg probe timeout");
        }
        return ParseProbe(errT.GetAwaiter().GetResult());
    }

    public static VideoInfo ParseProbe(string text)
    {
        TimeSpan dur = default;
        var dm = Regex.Match(text, @"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
        if (dm.Success)
            dur = TimeSpan.FromMilliseconds(Math.Round((
                int.Parse(dm.Groups[1].Value, CI) * 3600 +
                int.Parse(dm.Groups[2].Value, CI) * 60 +
                double.Parse(dm.Groups[3].Value, CI)) * 1000));

        int w = 0, h = 0; double fps = 0; string codec = ""; string? transfer = null;
        var vm = Regex.Match(text, @"Stream #\d+:\d+[^\n]*?: Video: ([^\n]+)");
        if (vm.Success)
        {
            var d = vm.Groups[1].Value;
            codec = Regex.Match(d, @"^(\w+)").Groups[1].Value.ToLowerInvariant();
            var dim = Regex.Match(d, @"\b(\d{2,5})x(\d{2,5})\b");
            if (dim.Success) { w = int.Parse(dim.Groups[1].Value, CI); h = int.Parse(dim.Groups[2].Value, CI); }
            var f = Regex.Match(d, @"([\d.]+) fps");
            if (f.Success) fps = double.Parse(f.Groups[1].Value, CI);
            // sar pixel aspect, tv/pc range, progressive/interlaced order skipped
            var t = Regex.Match(d, @"\b\w*(?:yuv|nv12|p010|gbr|rgb|gray)\w*\((?:(?:tv|pc), )?(?!progressive|top|bottom|(?:tv|pc)\b)([\w-]+)(?:/([\w-]+)/([\w-]+))?[,)]");
            if (t.Success)
                // e.g. yuv420p10le(tv, bt2020nc/bt2020/smpte2084) -> the third entry is the transfer, else the single entry
                transfer = t.Groups[3].Success ? t.Groups[3].Value : t.Groups[1].Value;
        }

        var rot = Regex.Match(text, @"rotation of (-?[\d.]+) degrees", RegexOptions.IgnoreCase);
        // A 90 or 270 degree rotation, either sign, swaps the size; 1920x1080 with -90 becomes
        // 1080x1920.
        if (rot.Success && Math.Abs((int)Math.Round(double.Parse(rot.Groups[1].Value, CI))) % 180 == 90)
            (w, h) = (h, w);

        DateTime? created = null;
        var cm = Regex.Match(text, @"creation_time\s*:\s*([^\s;]+)");
        // Read as UTC, then shown in local time; an unparseable value leaves Created null.
        if (cm.Success && DateTime.TryParse(cm.Groups[1].Value, CI,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var cu))
            created = DateTime.SpecifyKind(cu, DateTimeKind.Utc).ToLocalTime();

        return new VideoInfo
        {
            Duration = dur, Width = w, Height = h, Fps = fps, Codec = codec,
            Transfer = transfer,
            Hdr = transfer is "arib-std-b67" or "smpte2084",
            HasAudio = Regex.IsMatch(text, @"Stream #\d+:\d+[^\n]*?: Audio:"),
            Created = created,
        };
    }

    /// <summary>HDR->SDR tone-map filter chain. range=tv for encode (broadcast), pc for preview (full).</summary>
    public static string ToneMapFilter(VideoInfo info, string range = "tv")
    {
        // Any transfer other than smpte2084 is treated as HLG input.
        var tin = info.Transfer == "smpte2084" ? "smpte2084" : "arib-std-b67";
        return "zscale=tin=" + tin + ":t=linear:npl=100,format=gbrpf32le,"
             + "zscale=p=bt709,tonemap=tonemap=hable:desat=0,"
             + "zscale=t=bt709:m=bt709:r=" + range;
    }

    /// <summary>
    /// Writes ffmpeg output to a temp file then moves it onto output (atomic). The output container comes from
    /// output's extension; -f must not be in args. Deletes the temp file on non-zero exit / error.
    /// progress 0..1 (by -totalSeconds out_time_us).
    /// </summary>
    public static async Task RunToFileAsync(
        string ffmpeg, IReadOnlyList<string> args, string output, double totalSeconds,
        IProgress<double>? progress, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(output))!;
        Directory.CreateDirectory(dir);
        var ext = Path.GetExtension(output);
        // The dot-prefixed name is unique per run, e.g. ".clip.<8 hex>.part.mp4"; keeping the real
        // extension lets ffmpeg pick the container.
        var temp = Path.Combine(dir, "." + Path.GetFileNameWithoutExtension(output) + "."
                                     + Guid.NewGuid().ToString("N")[..8] + ".part" + ext);
        try
        {
            // Args must hold "{OUT}" where the output path goes.
            var full = args.Select(a => a == "{OUT}" ? temp : a).ToList();
            await RunAsync(ffmpeg, full, totalSeconds, progress, ct);
            if (!File.Exists(temp) || new FileInfo(temp).Length == 0)
                throw new FfmpegException("ffmpeg: empty output");
            // Reached only after a zero exit and a non-empty file, so output is never replaced by
            // a failed encode.
            File.Move(temp, output, overwrite: true);
            progress?.Report(1);
        }
        finally
        {
            // After a successful move the temp file is gone, so this only removes leftovers from
            // failures.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { /* noop */ }
        }
    }

    /// <summary>ffmpeg start -> -progress pipe:1 parsing -> WaitForExit. Throws FfmpegException on non-zero, kill on cancel.</summary>
    public static async Task RunAsync(
        string ffmpeg, IReadOnlyList<string> args, double totalSeconds,
        IProgress<double>? progress, CancellationToken ct)
    {
        var errTail = new Queue<string>();
        var exitCode = await RunLinesAsync(ffmpeg, args, line =>
        {
            if (totalSeconds > 0 && line.StartsWith("out_time_us=", StringComparison.Ordinal)
                && long.TryParse(line.AsSpan(12), NumberStyles.Integer, CI, out var us) && us >= 0)
                progress?.Report(Math.Min(1.0, us / 1_000_000.0 / totalSeconds));
        }, l =>
        {
            lock (errTail)
            {
                errTail.Enqueue(l);
                // Only the last 12 stderr lines are kept for the error message.
                if (errTail.Count > 12) errTail.Dequeue();
            }
        }, ct).ConfigureAwait(false);
        if (exitCode != 0)
            throw new FfmpegException(LastError(errTail));
    }

    /// <summary>ffmpeg start -> each stdout and stderr line to its callback -> WaitForExit; returns the exit
    /// code. Kills the process tree on cancel and then throws OperationCanceledException.</summary>
    public static async Task<int> RunLinesAsync(
        string ffmpeg, IReadOnlyList<string> args, Action<string>? stdoutLine,
        Action<string>? stderrLine, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        ct.ThrowIfCancellationRequested();
        using var proc = Process.Start(psi)!;
        // ffmpeg runs at below-normal priority so the machine stays responsive.
        try { proc.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { /* noop */ }
        // On cancel the process tree is killed, stdout closes and the read loop below ends.
        using var reg = ct.Register(() => { try { proc.Kill(true); } catch { /* noop */ } });

        var errCollect = Task.Run(async () =>
        {
            string? l;
            while ((l = await proc.StandardError.ReadLineAsync()) != null)
                stderrLine?.Invoke(l);
        });

        string? line;
        while ((line = await proc.StandardOutput.ReadLineAsync()) != null)
            stdoutLine?.Invoke(line);
        // Not cancellable, so the exit is still awaited after a kill.
        await proc.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        await errCollect.ConfigureAwait(false);

        // Checked before the exit code so a cancel surfaces as cancellation, not as a failure.
        ct.ThrowIfCancellationRequested();
        return proc.ExitCode;
    }

    /// <summary>ffmpeg stderr: after noise filtering, the last line is usually the real cause (avoid "error While decoding" noise).</summary>
    public static string LastError(IEnumerable<string> lines)
    {
        // Indented detail lines, "[tag]" prefixes and the generic "Conversion failed" line are
        // dropped; nothing left gives "ffmpeg".
        var l = lines.Where(x => !string.IsNullOrWhiteSpace(x) && !x.StartsWith("  ", StringComparison.Ordinal))
                     .Select(x => Regex.Replace(x, @"^\[[^\]]+\]\s*", "").Trim())
                     .Where(x => x.Length > 0 && !x.StartsWith("Conversion failed", StringComparison.OrdinalIgnoreCase))
                     .ToList();
        return l.Count > 0 ? l[^1] : "ffmpeg";
    }

    /// <summary>One frame (at -ss) scaled to fit [maxW x maxH], BGRA raw byte[] (width/height = decoded size, 0 on failure). HDR is tone-mapped to SDR in preview too.</summary>
    public static byte[]? Frame(string ffmpeg, string path, VideoInfo? info, TimeSpan at, int maxW, int maxH,
        out int width, out int height)
    {
        height = width = 0;
        int ow, oh;
        if (info is { Width: > 0, Height: > 0 })
        {
            // Scale by the frame's own ratio: assuming 16:9 would be wrong at 4:3.
            var f = Math.Min(1.0, Math.Min((double)maxW / info.Width, (double)maxH / info.Height));
            // "& ~1" rounds down to an even number, with a minimum of 2.
            ow = Math.Max(2, (int)Math.Round(info.Width * f) & ~1);
            oh = Math.Max(2, (int)Math.Round(info.Height * f) & ~1);
        }
        // Without a size 16:9 is assumed, fitted to both the width and the height of the box.
        else { ow = Math.Min(maxW, maxH * 16 / 9) & ~1; oh = ow * 9 / 16 & ~1; }
        var filter = new List<string> { $"scale={ow}:{oh}" };
        // Tone-mapping runs after scaling, and before the bgra conversion.
        if (info is { Hdr: true }) filter.Add(ToneMapFilter(info, "pc"));
        filter.Add("format=bgra");
        var psi = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in new[] {
            "-hide_banner", "-nostdin", "-loglevel", "error",
            "-ss", Math.Max(0, at.TotalSeconds).ToString("0.###", CI),
            "-i", path, "-frames:v", "1",
            "-vf", string.Join(",", filter),
            "-f", "rawvideo", "pipe:1" })
            psi.ArgumentList.Add(a);
        try
        {
            using var proc = Process.Start(psi)!;
            proc.StandardError.ReadToEndAsync(); // drain noise so the pipe doesn't block
            using var mem = new MemoryStream();
            var copy = proc.StandardOutput.BaseStream.CopyToAsync(mem);
            if (!copy.Wait(20000)) { try { proc.Kill(true); } catch { /* noop */ } return null; }
            proc.WaitForExit(5000);
            // A complete frame is exactly 4 bytes per pixel, e.g. 640x360 is 921600 bytes;
            // anything else counts as failure.
            if (mem.Length != (long)ow * oh * 4) return null;
            width = ow; height = oh;
            return mem.ToArray();
        }
        catch { return null; }
    }
}
