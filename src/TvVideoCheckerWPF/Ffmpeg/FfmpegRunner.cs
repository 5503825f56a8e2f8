using System.IO;
using System.Text;
using Evnevia.Shared;
using TvVideoCheckerWPF.Core;

namespace TvVideoCheckerWPF.Ffmpeg;

/// <summary>Finds ffmpeg and runs it: the probe of each checked file and the fix runs.</summary>
public static class FfmpegRunner
{
    /// <summary>How much of a file the probe decodes: enough for the MPEG-4 picture info, the packed
    /// B-frame warning and early decoder errors, without decoding a whole film.</summary>
    const string ProbeSeconds = "15";
    /// <summary>How far before the end the second probe run starts reading, to meet a cut-off end.</summary>
    const string TailSeconds = "-5";
    static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(60);

    /// <summary>ffmpeg.exe next to the program first, else ffmpeg on PATH; null when neither exists.</summary>
    public static string? FindFfmpeg()
    {
        var local = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        if (File.Exists(local)) return local;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var name in new[] { "ffmpeg.exe", "ffmpeg" })
            {
                var candidate = Path.Combine(dir.Trim('"'), name);
                if (File.Exists(candidate)) return candidate;
            }
        return null;
    }

    /// <summary>Runs ffmpeg: each stdout line goes to <paramref name="progressLine"/> (the -progress pipe:1
    /// lines), each stderr line to <paramref name="stderrLine"/> as it arrives. Cancelling stops ffmpeg
    /// and throws OperationCanceledException.</summary>
    /// <returns>The whole stderr and the exit code.</returns>
    public static async Task<(string stderr, int exitCode)> RunAsync(string ffmpeg, IReadOnlyList<string> args,
        Action<string> progressLine, Action<string>? stderrLine, CancellationToken ct)
    {
        var stderr = new StringBuilder();
        var code = await FfmpegMedia.RunLinesAsync(ffmpeg, args, progressLine, l =>
        {
            stderr.AppendLine(l);
            stderrLine?.Invoke(l);
        }, ct).ConfigureAwait(false);
        return (stderr.ToString(), code);
    }

    /// <summary>Probes one file: decodes its start at the debug log level for <see cref="MediaInfo.Parse"/>,
    /// then reads its last seconds, where a cut-off file shows. Sets what the log alone can't tell.</summary>
    public static async Task<MediaInfo> ProbeAsync(string? ffmpeg, string path, CancellationToken ct)
    {
        ffmpeg ??= FindFfmpeg() ?? throw new FileNotFoundException("ffmpeg");
        var head = new StringBuilder();
        var tail = new StringBuilder();
        // -debug pict prints the MPEG-4 picture info (quarter-pel, GMC warping points) that Parse reads.
        bool timedOut = await RunWithLimitAsync(ffmpeg, ["-hide_banner", "-nostdin", "-loglevel", "debug", "-debug", "pict",
            "-i", path, "-t", ProbeSeconds, "-f", "null", "-"], head, ct);
        var mi = MediaInfo.Parse(path, head.ToString());
        if (!mi.OpenFailed)
            timedOut |= await RunWithLimitAsync(ffmpeg, ["-hide_banner", "-nostdin", "-sseof", TailSeconds,
                "-i", path, "-c", "copy", "-f", "null", "-"], tail, ct);

        var log = head.Append(tail).ToString();
        mi.ProbeTimedOut = timedOut;
        // A cut AVI says so when it opens, a cut MKV when its end is read, and an MP4 whose index sat at
        // the end can't be opened at all.
        mi.Truncated = log.Contains("File is truncated") || log.Contains("File ended prematurely")
            || log.Contains("moov atom not found");
        try { mi.SizeBytes = new FileInfo(path).Length; } catch (IOException) { }
        mi.DriveFormat = DriveFormatOf(path);
        return mi;
    }

    // Collects the log into the builder as it comes, so a run stopped at the time limit still leaves
    // what it printed. True when the limit stopped it.
    static async Task<bool> RunWithLimitAsync(string ffmpeg, List<string> args, StringBuilder log, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(ProbeTimeout);
        try
        {
            await FfmpegMedia.RunLinesAsync(ffmpeg, args, null, l => log.AppendLine(l), limit.Token).ConfigureAwait(false);
            return false;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return true; }
    }

    /// <summary>The file system of the drive that holds the path (NTFS, FAT32, exFAT …); "" when it can't be read.</summary>
    public static string DriveFormatOf(string path)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).DriveFormat; }
        catch (Exception) { return ""; }
    }
}
