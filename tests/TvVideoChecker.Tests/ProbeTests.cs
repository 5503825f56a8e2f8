/*
 * These tests cover the check job. ffmpeg probes a file, and the Analyzer then judges the
 * resulting MediaInfo against a TV profile. Files are generated and sometimes cut in half to check
 * how truncation is detected, both when a file opens and when only its end is read.
 * MediaInfo.Parse is also fed hand-written ffmpeg log text for features the test ffmpeg cannot
 * produce. The probe cache is checked to serve a hit only for the same path, size, write time and
 * ffmpeg build.
 */
namespace TvVideoChecker.Tests;

/// <summary>The check job: ffmpeg's probe of each file, its cache, and the analysis for a TV.</summary>
public class ProbeTests : ClipTests
{
    [Fact]
    public async Task CheckedAviProbesItsStreamsAndIsJudgedPerTv()
    {
        var avi = MakeAvi();

        // The lg-2022 profile accepts AVI with MPEG-4 video and MP3 audio, so the probed file
        // raises no issues.
        var lg = await CheckAsync(avi, "lg-2022");
        var mi = lg.Media;
        Assert.Equal("avi", mi.Container);
        Assert.Equal(("mpeg4", 320, 240, 25.0), (mi.MainVideo!.Codec, mi.MainVideo.Width, mi.MainVideo.Height, mi.MainVideo.Fps));
        Assert.Equal("mp3", Assert.Single(mi.Audio).Codec);
        Assert.Equal(new FileInfo(avi).Length, mi.SizeBytes);
        Assert.False(mi.Truncated || mi.DecodeErrors || mi.ProbeTimedOut);
        Assert.Empty(lg.Issues);

        // The same probe result is analyzed again for another profile without re-probing. There,
        // the container and the video codec are both refused, so the plan needs a full re-encode.
        var universal = Analyzer.Analyze(mi, TvProfiles.ById("universal"));
        Assert.Equal(["container", "vcodec"], universal.Issues.Select(i => i.Code).Order());
        Assert.Equal(FixKind.Reencode, universal.Plan.Kind);
    }

    [Theory]
    [InlineData("avi")] // ffmpeg says so as the file opens
    [InlineData("mkv")] // only reading the last seconds shows it
    public async Task FileCutInHalfComesOutTruncated(string container)
    {
        var clip = container == "avi" ? MakeAvi()
            // Longer than the probe decodes, so only the read of its end meets the cut.
            : Make("long.mkv", "-f lavfi -i testsrc=size=160x120:rate=10 -t 40 -c:v libx264 -preset ultrafast -pix_fmt yuv420p");

        // The same profile is used for both containers, so the only difference in the outcome
        // comes from the cut.
        var a = await CheckAsync(CutInHalf(clip), "lg-2022");

        Assert.True(a.Media.Truncated);
        Assert.Contains(a.Issues, i => i.Code == "truncated");
    }

    [Fact]
    public async Task CutMp4WithItsIndexAtTheEndCannotOpen()
    {
        // ffmpeg writes an MP4's index (the moov atom) after the media by default. Cutting the
        // file in half therefore removes the index, and the file cannot be opened at all.
        var mp4 = Make("end-index.mp4", "-f lavfi -i testsrc=size=320x240:rate=25 -t 2 -c:v libx264 -preset ultrafast -pix_fmt yuv420p");

        var a = await CheckAsync(CutInHalf(mp4), "lg-2022");

        // The open failure is the only issue reported, and no plan can repair a file that won't
        // open.
        Assert.Equal("open_truncated", Assert.Single(a.Issues).Code);
        Assert.False(a.Plan.CanFix);
    }

    [Fact]
    public async Task QuarterPelMpeg4IsSeen()
    {
        // "-flags +qpel" makes the MPEG-4 encoder use quarter-pixel motion. The analysis then
        // reports it as a Problem.
        var qpel = Make("qpel.avi", "-f lavfi -i testsrc=size=320x240:rate=25 -t 1 -c:v mpeg4 -vtag XVID -flags +qpel");

        var a = await CheckAsync(qpel, "universal");

        Assert.True(a.Media.Mpeg4Qpel);
        Assert.False(a.Media.Mpeg4Gmc);
        Assert.Contains(a.Issues, i => i.Code == "qpel" && i.Severity == Severity.Problem);
    }

    [Fact]
    public void ParseReadsWhatCannotBeMadeHere()
    {
        // This is a shared AVI header in ffmpeg's text output. Each case appends a different log
        // line or side-data block, to test the flags that Parse reads from them.
        const string input = "Input #0, avi, from 'x.avi':\n  Duration: 00:00:10.00, start: 0.000000, bitrate: 900 kb/s\n"
            + "  Stream #0:0: Video: mpeg4 (Advanced Simple Profile) (XVID / 0x44495658), yuv420p, 640x480, 25 fps, 25 tbr\n";
        var gmc = MediaInfo.Parse("x.avi", input
            + "[mpeg4 @ 0x1] qp:4 fc:1,1 S size:0 pro:1 alt:0 top:0 hpel part:0 resync:0 w:2 a:0 rnd:0 vot:0 dc:0\n");
        var packed = MediaInfo.Parse("x.avi", input + "[mpeg4 @ 0x1] Video uses a non-standard and wasteful way to store B-frames ('packed B-frames').\n");
        var dv = MediaInfo.Parse("x.mkv", "Input #0, matroska,webm, from 'x.mkv':\n"
            + "  Stream #0:0: Video: hevc (Main 10), yuv420p10le(tv, bt2020nc/bt2020/smpte2084), 3840x2160, 23.98 fps\n"
            + "    Side data:\n      DOVI configuration record: version: 1.0, profile: 8, level: 6\n");

        Assert.True(gmc.Mpeg4Gmc);
        Assert.False(gmc.Mpeg4Qpel);
        Assert.True(packed.PackedBFrames);
        Assert.True(dv.MainVideo!.IsDolbyVision);
    }

    [Fact]
    public async Task CacheServesAnUnchangedFileOfTheSameFfmpegOnly()
    {
        var avi = MakeAvi();
        var mi = await FfmpegRunner.ProbeAsync(Ffmpeg, avi, CancellationToken.None);
        var file = Path.Combine(Dir, "cache", "probe-cache.json");
        // Entries are tagged with the ffmpeg build that made them.
        var engine = ProbeCache.EngineOf(Ffmpeg);
        var written = File.GetLastWriteTimeUtc(avi);
        var cache = new ProbeCache(engine);
        // An entry is keyed by path, size and last write time, so a change to either size or time
        // misses.
        cache.Put(avi, mi.SizeBytes, written, mi);
        cache.Save(file);

        var loaded = ProbeCache.Load(file, engine);
        Assert.True(loaded.TryGet(avi, mi.SizeBytes, written, out var hit));
        Assert.Equal(mi.VideoSummary, hit!.VideoSummary);
        Assert.False(loaded.TryGet(avi, mi.SizeBytes + 1, written, out _));
        // A cache saved by a different build loads as empty, so no entry from another ffmpeg is
        // reused.
        Assert.Equal(0, ProbeCache.Load(file, engine + "-other build").Count);
    }
}
