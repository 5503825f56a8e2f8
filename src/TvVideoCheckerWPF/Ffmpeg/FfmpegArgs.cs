using System.Globalization;
using System.IO;
using TvVideoCheckerWPF.Core;

namespace TvVideoCheckerWPF.Ffmpeg;

/// <summary>The ffmpeg command line of a fix, and where its "… (TV)" file goes.</summary>
public static class FfmpegArgs
{
    /// <summary>The arguments that write <paramref name="output"/> as the plan says: the main video (no
    /// cover art), each audio stream and embedded subtitle by its action, and the external subtitles muxed
    /// in. Progress lines go to stdout; an existing output is overwritten.</summary>
    /// <param name="quality">50..100, mapped onto the H.264 encoder's CRF scale for a re-encode.</param>
    public static List<string> Fix(MediaInfo mi, FixPlan plan, string output, int quality)
    {
        bool mp4 = plan.TargetContainer == "mp4";
        // AVI packets often carry no timestamps, which MKV and MP4 need.
        var args = new List<string> { "-hide_banner", "-nostdin", "-y", "-fflags", "+genpts", "-i", mi.Path };
        foreach (var s in plan.Sidecars)
        {
            // ffmpeg reads subtitle text as UTF-8 unless told the old code page.
            if (s.Encoding == SubEncoding.Legacy) args.AddRange(["-sub_charenc", "CP" + s.CodePage]);
            args.AddRange(["-i", s.Path]);
        }

        args.AddRange(["-map", $"0:{mi.MainVideo!.Index}"]);
        switch (plan.Video)
        {
            case VideoAction.Copy:
                args.AddRange(["-c:v", "copy"]);
                break;
            case VideoAction.CopyUnpackBFrames:
                args.AddRange(["-c:v", "copy", "-bsf:v", "mpeg4_unpack_bframes"]);
                break;
            default:
                var filters = new List<string>();
                if (plan.ScaleMaxWidth > 0)
                    filters.Add($"scale={plan.ScaleMaxWidth}:{plan.ScaleMaxHeight}:force_original_aspect_ratio=decrease:force_divisible_by=2");
                if (plan.FpsMax > 0) filters.Add("fps=" + plan.FpsMax.ToString(CultureInfo.InvariantCulture));
                filters.Add("format=yuv420p"); // 8-bit 4:2:0, what every TV decodes
                // Quality 50 gives CRF 30, 80 gives 21.6 and 100 gives 16 (near lossless).
                var crf = 30 - (Math.Clamp(quality, 50, 100) - 50) * 14 / 50.0;
                args.AddRange(["-c:v", "libx264", "-preset", "medium", "-crf", crf.ToString("0.#", CultureInfo.InvariantCulture),
                    "-vf", string.Join(",", filters)]);
                break;
        }

        for (int i = 0; i < plan.Audio.Count; i++)
        {
            var (a, action) = plan.Audio[i];
            args.AddRange(["-map", $"0:{a.Index}", $"-c:a:{i}"]);
            switch (action)
            {
                case AudioAction.Copy:
                    args.Add("copy");
                    break;
                case AudioAction.ToAc3:
                    args.AddRange(["ac3", $"-b:a:{i}", a.Channels > 2 ? "640k" : "224k"]);
                    if (a.Channels > 6) args.AddRange([$"-ac:a:{i}", "6"]); // AC-3 carries 5.1 at most
                    break;
                default:
                    args.AddRange(["aac", $"-b:a:{i}", a.Channels > 2 ? "384k" : "192k"]);
                    break;
            }
        }

        int sub = 0;
        foreach (var (s, action) in plan.Subtitles)
        {
            if (action == SubAction.Drop) continue;
            // MKV holds no mov_text, so MP4 text subtitles going into MKV become SRT.
            var codec = action == SubAction.ToMovText ? "mov_text" : s.Codec == "mov_text" && !mp4 ? "srt" : "copy";
            args.AddRange(["-map", $"0:{s.Index}", $"-c:s:{sub++}", codec]);
        }
        for (int k = 0; k < plan.Sidecars.Count; k++)
        {
            var ext = Path.GetExtension(plan.Sidecars[k].Path).ToLowerInvariant();
            // Decoding them (no copy) is what applies -sub_charenc.
            var codec = mp4 ? "mov_text" : ext is ".ass" or ".ssa" ? "ass" : "srt";
            args.AddRange(["-map", $"{k + 1}:0", $"-c:s:{sub++}", codec]);
        }

        args.AddRange(["-progress", "pipe:1", "-nostats", "-f", mp4 ? "mp4" : "matroska", output]);
        return args;
    }

    /// <summary>For "to a custom folder": the input's folder relative to the checked root, mirrored under
    /// <paramref name="outFolder"/>. Throws ArgumentException for a path it can't place.</summary>
    public static string OutputDir(string input, string? scanRoot, string outFolder)
    {
        if (!Path.IsPathFullyQualified(outFolder))
            throw new ArgumentException("The output folder must be a full path.", nameof(outFolder));
        if (scanRoot == null) return outFolder;
        var relative = Path.GetRelativePath(scanRoot, Path.GetDirectoryName(input)!);
        if (relative == ".") return outFolder;
        if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar))
            throw new ArgumentException("The file lies outside the checked folder.", nameof(input));
        return Path.Combine(outFolder, relative);
    }

    /// <summary>The new "… (TV)" file in <paramref name="outDir"/>; the original is never touched.</summary>
    public static string OutputPath(string input, string outDir, string extension) =>
        Path.Combine(outDir, Path.GetFileNameWithoutExtension(input) + FixedOutputs.Suffix + extension);
}
