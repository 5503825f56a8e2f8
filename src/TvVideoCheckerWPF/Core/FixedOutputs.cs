using System.IO;

namespace TvVideoCheckerWPF.Core;

/// <summary>Pairs an original with the "… (TV)" file that a fix wrote for it.</summary>
public static class FixedOutputs
{
    /// <summary>What a fix appends to the original's name (FfmpegArgs.OutputPath).</summary>
    public const string Suffix = " (TV)";

    public static bool IsTvOutput(string path) =>
        Path.GetFileNameWithoutExtension(path).EndsWith(Suffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The fixed output of <paramref name="original"/> among <paramref name="files"/>, or null.
    /// An output is never taken for an original, so it has no output of its own.</summary>
    public static string? FindFor(string original, IEnumerable<string> files)
    {
        if (IsTvOutput(original)) return null;
        var name = Path.GetFileNameWithoutExtension(original) + Suffix;
        // A fix writes .mkv or .mp4 (FixPlan.TargetExtension).
        return files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase)
            && Path.GetExtension(f).ToLowerInvariant() is ".mkv" or ".mp4");
    }
}
