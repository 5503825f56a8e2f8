using System.IO;
using System.Text;

namespace TvVideoCheckerWPF.Core;

/// <summary>An external text subtitle file that belongs to a video.</summary>
/// <param name="Tag">What follows the video's name, e.g. ".cz" in "Movie.cz.srt"; empty when the name
/// is the video's alone or doesn't match it at all.</param>
/// <param name="CodePage">The guessed code page of a Legacy file; 0 otherwise.</param>
public sealed record SidecarSubtitle(string Path, bool NameMatches, SubEncoding Encoding, int CodePage, string Tag)
{
    public string FileName => System.IO.Path.GetFileName(Path);
}

/// <summary>Finds the external subtitles of a video and judges their name and text encoding.</summary>
public static class Sidecars
{
    // .NET Core knows only Unicode and a few Latin code pages until this provider is registered.
    static Sidecars() => System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    static readonly string[] SubtitleExtensions = [".srt", ".ass", ".ssa", ".sub"];

    // Letters of Czech and Slovak, and of the Western languages. A legacy file is read both ways and
    // the code page whose reading yields more letters of its own languages wins; letters that both
    // share, like á or é, count on both sides and cancel out.
    const string CentralLetters = "áäčďéěíĺľňóôŕřšťúůýžÁÄČĎÉĚÍĹĽŇÓÔŔŘŠŤÚŮÝŽ";
    const string WesternLetters = "àáâãäåæçèéêëìíîïñòóôõöøùúûüýÿßœÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏÑÒÓÔÕÖØÙÚÛÜÝŒ";

    /// <summary>The external text subtitles in <paramref name="filesOfItsFolder"/> that belong to the
    /// video. A name matches when it is the video's name, optionally followed by a language or tag part.
    /// A subtitle named after no video of the folder belongs to the folder's only video, unmatched; with
    /// several videos it is left alone.</summary>
    public static List<SidecarSubtitle> Find(string videoPath, IEnumerable<string> filesOfItsFolder)
    {
        var files = filesOfItsFolder.ToList();
        var videos = files.Where(f => MediaInfo.VideoExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
            .Select(Path.GetFileNameWithoutExtension).ToList();
        var own = Path.GetFileNameWithoutExtension(videoPath);
        var found = new List<SidecarSubtitle>();
        foreach (var file in files)
        {
            if (!SubtitleExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)) continue;
            var name = Path.GetFileNameWithoutExtension(file);
            // The longest matching video name owns the file: "Movie.Extended.srt" is Movie.Extended's, not Movie's.
            var owner = videos.Where(v => NameMatches(name, v)).OrderByDescending(v => v!.Length).FirstOrDefault();
            bool matches = owner != null;
            if (matches ? !owner!.Equals(own, StringComparison.OrdinalIgnoreCase) : videos.Count != 1) continue;
            byte[] bytes;
            try { bytes = File.ReadAllBytes(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            // A VobSub .sub is binary MPEG data; only text subtitles can be converted or renamed here.
            if (Array.IndexOf(bytes, (byte)0) >= 0 && !HasUtf16Bom(bytes)) continue;
            var (encoding, codePage) = Detect(bytes);
            found.Add(new SidecarSubtitle(file, matches, encoding, codePage, matches ? name[own.Length..] : ""));
        }
        return found;
    }

    static bool NameMatches(string subtitleName, string? videoName) =>
        videoName != null && subtitleName.StartsWith(videoName, StringComparison.OrdinalIgnoreCase)
        && (subtitleName.Length == videoName.Length || subtitleName[videoName.Length] == '.');

    static bool HasUtf16Bom(byte[] b) => b.Length >= 2 && (b[0] == 0xFF && b[1] == 0xFE || b[0] == 0xFE && b[1] == 0xFF);

    static (SubEncoding, int) Detect(byte[] bytes)
    {
        if (HasUtf16Bom(bytes)) return (SubEncoding.Utf16, 0);
        try
        {
            // Plain ASCII is valid UTF-8 too, and a UTF-8 BOM decodes like any other character.
            new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
            return (SubEncoding.Utf8, 0);
        }
        catch (DecoderFallbackException) { }
        int central = Score(System.Text.Encoding.GetEncoding(1250).GetString(bytes), CentralLetters);
        int western = Score(System.Text.Encoding.GetEncoding(1252).GetString(bytes), WesternLetters);
        return (SubEncoding.Legacy, central > western ? 1250 : 1252);
    }

    static int Score(string text, string letters) => text.Count(letters.Contains);

    /// <summary>The text that reads the file as its detected encoding.</summary>
    internal static string ReadText(SidecarSubtitle s) => s.Encoding == SubEncoding.Legacy
        ? File.ReadAllText(s.Path, System.Text.Encoding.GetEncoding(s.CodePage))
        : File.ReadAllText(s.Path); // detects the UTF-8 and UTF-16 BOMs

    /// <summary>The name that the subtitle issue shows, e.g. "Windows-1250".</summary>
    public static string CodePageName(int codePage) => $"Windows-{codePage}";
}
