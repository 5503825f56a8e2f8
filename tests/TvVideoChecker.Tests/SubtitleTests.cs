/*
 * These tests cover external subtitles. Sidecars.Find matches .srt files to a video by base name
 * and detects whether each file is UTF-8, UTF-16 or a legacy code page. SubtitleFixer then either
 * rewrites a misnamed or legacy-encoded file in place under the video's name, in UTF-8, or copies
 * chosen sidecars beside an output using the output's stem. The code-page provider is registered
 * once, before any test, so that 1250 and 1252 can be used.
 */
using System.Text;

namespace TvVideoChecker.Tests;

/// <summary>External subtitles: found beside their video, judged by name and encoding, and fixed.</summary>
public class SubtitleTests : ClipTests
{
    /// <summary>
    /// The text uses letters outside ASCII, so reading it with the wrong encoding would change
    /// them.
    /// </summary>
    const string Slovak = "1\n00:00:01,000 --> 00:00:03,000\nŠťastný kôň žerie ďatelinu a čučoriedky.\n";

    /// <summary>
    /// On .NET (Core), code pages such as 1250 and 1252 are only available after this provider is
    /// registered.
    /// </summary>
    static SubtitleTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    string Write(string name, string text, Encoding encoding)
    {
        var path = Path.Combine(Dir, name);
        File.WriteAllText(path, text, encoding);
        return path;
    }

    [Fact]
    public async Task MisnamedOldCodePageSubtitleIsRewrittenUnderTheVideosName()
    {
        var avi = MakeAvi();
        // The name doesn't match the video's, and the encoding is the legacy Central European code
        // page, so both a naming issue and an encoding issue are expected.
        var loose = Write("titulky.srt", Slovak, Encoding.GetEncoding(1250));

        var a = await CheckAsync(avi, "lg-2022");
        var sub = Assert.Single(a.Media.ExternalSubs);
        Assert.Equal((false, SubEncoding.Legacy, 1250), (sub.NameMatches, sub.Encoding, sub.CodePage));
        Assert.Equal(FixKind.Subtitles, a.Plan.Kind);
        Assert.Equal(["sub_encoding", "sub_name"], a.Issues.Select(i => i.Code).Order());

        // The rewrite goes to Movie.srt in UTF-8, and the original file is kept beside it with a
        // ".bak" suffix.
        var written = SubtitleFixer.FixInPlace(avi, a.Plan.Sidecars);

        var fresh = Sidecars.Find(avi, Directory.GetFiles(Dir));
        Assert.Equal(Path.Combine(Dir, "Movie.srt"), Assert.Single(written));
        Assert.Equal((true, SubEncoding.Utf8), (Assert.Single(fresh).NameMatches, fresh[0].Encoding));
        Assert.Equal(Slovak, File.ReadAllText(written[0], Encoding.UTF8));
        Assert.True(File.Exists(loose + ".bak"));
        // With the rescanned sidecars, the same media passes the same profile with no issues.
        a.Media.ExternalSubs = fresh;
        Assert.Empty(Analyzer.Analyze(a.Media, a.Profile).Issues);
    }

    [Fact]
    public void SubtitlesBelongByNameAndAreReadByTheirEncoding()
    {
        var movie = Path.Combine(Dir, "Movie.mkv");
        var other = Path.Combine(Dir, "Other.mkv");
        var czech = Write("Movie.cz.srt", Slovak, Encoding.UTF8);
        var western = Write("Movie.fr.srt", "1\n00:00:01,000 --> 00:00:02,000\nÇa été déjà très bien, garçon.\n", Encoding.GetEncoding(1252));
        var utf16 = Write("Movie.en.srt", Slovak, Encoding.Unicode);
        // "loose.srt" has no language part and doesn't share a stem with either video.
        Write("loose.srt", Slovak, Encoding.UTF8);

        var subs = Sidecars.Find(movie, [movie, other, czech, western, utf16, Path.Combine(Dir, "loose.srt")])
            .ToDictionary(s => s.FileName);

        // With two videos in the folder, the loose subtitle is nobody's.
        Assert.Equal(["Movie.cz.srt", "Movie.en.srt", "Movie.fr.srt"], subs.Keys.Order());
        Assert.All(subs.Values, s => Assert.True(s.NameMatches));
        Assert.Equal(SubEncoding.Utf8, subs["Movie.cz.srt"].Encoding);
        Assert.Equal(SubEncoding.Utf16, subs["Movie.en.srt"].Encoding);
        Assert.Equal((SubEncoding.Legacy, 1252), (subs["Movie.fr.srt"].Encoding, subs["Movie.fr.srt"].CodePage));

        var output = Path.Combine(Dir, "out", "Movie (TV).mkv");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // Each copy puts its language part after the output's stem, so "Movie.en.srt" becomes
        // "Movie (TV).en.srt".
        var copies = SubtitleFixer.CopyForOutput(output, [subs["Movie.cz.srt"], subs["Movie.en.srt"]]);
        Assert.Equal([Path.Combine(Dir, "out", "Movie (TV).cz.srt"), Path.Combine(Dir, "out", "Movie (TV).en.srt")], copies);
        // The copy made from the UTF-16 source reads back correctly as UTF-8, so copying
        // re-encodes the text.
        Assert.Equal(Slovak, File.ReadAllText(copies[1], Encoding.UTF8));
    }
}
