using System.IO;
using System.Text;

namespace TvVideoCheckerWPF.Core;

/// <summary>Rewrites external subtitles so that a TV loads them: UTF-8 text named after the video.</summary>
public static class SubtitleFixer
{
    // With the BOM a TV can't mistake the file for an old code page.
    static readonly Encoding Utf8Bom = new UTF8Encoding(true);

    /// <summary>Writes each subtitle that is misnamed or not UTF-8 in UTF-8 under the video's name,
    /// keeping its language or tag part; the original stays as .bak. The video is not touched.</summary>
    /// <returns>The written paths.</returns>
    public static List<string> FixInPlace(string videoPath, IEnumerable<SidecarSubtitle> sidecars)
    {
        var written = new List<string>();
        foreach (var s in sidecars)
        {
            if (s.NameMatches && s.Encoding == SubEncoding.Utf8) continue; // nothing to mend
            var text = Sidecars.ReadText(s);
            // An existing file may be another subtitle that the user keeps; only this one's own name is reused.
            var target = TargetFor(videoPath, s, t => File.Exists(t) && !t.Equals(s.Path, StringComparison.OrdinalIgnoreCase));
            File.Move(s.Path, s.Path + ".bak", overwrite: true);
            File.WriteAllText(target, text, Utf8Bom);
            written.Add(target);
        }
        return written;
    }

    /// <summary>A UTF-8 copy of each subtitle next to the fixed file, named after it.</summary>
    /// <returns>The written paths.</returns>
    public static List<string> CopyForOutput(string outputPath, IEnumerable<SidecarSubtitle> sidecars)
    {
        var written = new List<string>();
        foreach (var s in sidecars)
        {
            // The fixed file itself was just overwritten, so are the copies of an earlier fix.
            var target = TargetFor(outputPath, s, written.Contains);
            File.WriteAllText(target, Sidecars.ReadText(s), Utf8Bom);
            written.Add(target);
        }
        return written;
    }

    // "<video name><tag><extension>" beside the video. A taken name gets a number, so two loose
    // subtitles of one video don't overwrite each other.
    static string TargetFor(string videoPath, SidecarSubtitle s, Func<string, bool> taken)
    {
        var stem = Path.Combine(Path.GetDirectoryName(videoPath)!, Path.GetFileNameWithoutExtension(videoPath) + s.Tag);
        var ext = Path.GetExtension(s.Path);
        var target = stem + ext;
        for (int n = 2; taken(target); n++) target = $"{stem}.{n}{ext}";
        return target;
    }
}
