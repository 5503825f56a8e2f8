/*
 * These tests run the Pro job end to end: they probe a generated clip, take the plan the analysis
 * chose for a TV profile, run ffmpeg with the arguments that plan builds, and probe the written
 * file again. FixAndRecheckAsync is the shared path. It names the output in the test folder, runs
 * ffmpeg, copies any sidecar subtitles next to the output, then requires that the output raises no
 * issue needing action and that its length matches the source. Other tests cover output naming and
 * placement, and check that cancelling a run ends the ffmpeg process.
 */
using System.Diagnostics;
using System.Text;

namespace TvVideoChecker.Tests;

/// <summary>The Pro fix job, called directly behind the Pro gate: ffmpeg writes the "… (TV)" file, which
/// is then re-probed and checked the way MainWindow.FixAsync does.</summary>
public class FixTests : ClipTests
{
    async Task<MediaInfo> FixAndRecheckAsync(Analysis a)
    {
        // The output goes straight into the test folder rather than into a mirrored subfolder, and
        // it takes the extension of the plan's target container.
        var output = FfmpegArgs.OutputPath(a.Media.Path, Dir, a.Plan.TargetExtension);
        // The line callback discards ffmpeg's progress output, so only the returned stderr and
        // exit code are examined.
        var (stderr, code) = await FfmpegRunner.RunAsync(Ffmpeg, FfmpegArgs.Fix(a.Media, a.Plan, output, 80), _ => { }, null, CancellationToken.None);
        // Any nonzero exit fails the test, with ffmpeg's stderr as the failure message.
        Assert.True(code == 0, stderr);
        // Sidecars are copied only after ffmpeg succeeds, so they land beside a file that exists.
        if (a.Plan.Sidecars.Count > 0) SubtitleFixer.CopyForOutput(output, a.Plan.Sidecars);

        // The output is checked against the same profile as the source, so any remaining problem
        // is judged by the same TV's rules.
        var after = await CheckAsync(output, a.Profile.Id);
        // Issues may still be reported, but none may call for further action.
        Assert.All(after.Issues, i => Assert.Equal(FixKind.None, i.Fix));
        // This catches an output that ffmpeg cut short or stretched compared with the source.
        Assert.False(OriginalCleanup.LengthDiffers(a.Media, after.Media));
        return after.Media;
    }

    [Fact]
    public async Task AviIsRewrappedForATvWithoutAviWithItsSubtitleMuxedIn()
    {
        var avi = MakeAvi();
        Sidecars.Find(avi, []); // registers the code pages
        // The subtitle shares the video's base name, so it is matched to it, and its Czech text is
        // written in code page 1250 rather than UTF-8.
        File.WriteAllText(Path.ChangeExtension(avi, ".srt"), "1\n00:00:00,500 --> 00:00:02,000\nŽluťoučký kůň\n", Encoding.GetEncoding(1250));
        var a = await CheckAsync(avi, "chromecast");
        // Because the Chromecast profile doesn't take AVI, the plan keeps the video stream as it
        // is and only moves it into an MKV.
        Assert.Equal((FixKind.Remux, VideoAction.Copy, "mkv"), (a.Plan.Kind, a.Plan.Video, a.Plan.TargetContainer));

        var fixedFile = await FixAndRecheckAsync(a);

        // The video is still mpeg4, which shows the stream was copied and not re-encoded.
        Assert.Equal("mpeg4", fixedFile.MainVideo!.Codec);
        Assert.Equal("subrip", Assert.Single(fixedFile.Subtitles).Codec);
        var muxed = new StringBuilder();
        // The muxed subtitle stream is dumped back to SRT on stdout, and each line is collected,
        // to prove the accented text survived the mux.
        await FfmpegRunner.RunAsync(Ffmpeg, ["-v", "error", "-i", fixedFile.Path, "-map", "0:s", "-f", "srt", "-"],
            l => muxed.AppendLine(l), null, CancellationToken.None);
        Assert.Contains("Žluťoučký kůň", muxed.ToString());
    }

    [Fact]
    public async Task DtsIsConvertedForATvWithoutDts()
    {
        // ffmpeg's DTS encoder ("dca") is experimental, so it needs "-strict -2" before it will
        // encode.
        var mkv = Make("dts.mkv", "-f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=sample_rate=48000 -ac 2 -t 2 "
            + "-c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a dca -strict -2");
        // For this profile only the audio needs changing, so the plan's kind is Audio.
        var a = await CheckAsync(mkv, "samsung-2020");
        Assert.Equal(FixKind.Audio, a.Plan.Kind);

        var fixedFile = await FixAndRecheckAsync(a);

        Assert.Equal("aac", Assert.Single(fixedFile.Audio).Codec);
    }

    [Fact]
    public async Task TooLargeAndTooFastVideoIsReencodedScaledDown()
    {
        // A 2048x1152 clip at 50 fps exceeds both the universal profile's 1920x1080 frame limit
        // and its 30 fps limit.
        var big = Make("big.mkv", "-f lavfi -i testsrc=size=2048x1152:rate=50 -t 2 -c:v libx264 -preset ultrafast -pix_fmt yuv420p");
        var a = await CheckAsync(big, "universal");
        Assert.Equal((FixKind.Reencode, 1920, 1080, 30.0), (a.Plan.Kind, a.Plan.ScaleMaxWidth, a.Plan.ScaleMaxHeight, a.Plan.FpsMax));

        var v = (await FixAndRecheckAsync(a)).MainVideo!;

        // 2048x1152 and 1920x1080 are both 16:9, so scaling to fit the limits gives exactly
        // 1920x1080. The frame rate drops from 50 to 30.
        Assert.Equal(("h264", 1920, 1080, 30.0, 8), (v.Codec, v.Width, v.Height, v.Fps, v.BitDepth));
    }

    [Fact]
    public void OutputsAreNamedAndPlacedByTheRules()
    {
        var root = Path.Combine(Dir, "Films");
        var input = Path.Combine(root, "Kids", "Movie.avi");
        // The output name is the input's stem plus " (TV)", with the new extension, placed in the
        // directory that is passed in.
        var output = FfmpegArgs.OutputPath(input, Path.Combine(Dir, "out"), ".mkv");

        Assert.Equal(Path.Combine(Dir, "out", "Movie (TV).mkv"), output);
        // Under a root, the input's subfolder path ("Kids") is recreated below the output
        // directory.
        Assert.Equal(Path.Combine(Dir, "out", "Kids"), FfmpegArgs.OutputDir(input, root, Path.Combine(Dir, "out")));
        Assert.Equal(Path.Combine(Dir, "out"), FfmpegArgs.OutputDir(input, null, Path.Combine(Dir, "out")));
        // An input outside the given root and an output directory given as a relative path are
        // both rejected.
        Assert.Throws<ArgumentException>(() => FfmpegArgs.OutputDir(input, Path.Combine(Dir, "Other"), Path.Combine(Dir, "out")));
        Assert.Throws<ArgumentException>(() => FfmpegArgs.OutputDir(input, root, "relative"));

        Assert.True(FixedOutputs.IsTvOutput(output));
        Assert.False(FixedOutputs.IsTvOutput(input));
        Assert.Equal(output, FixedOutputs.FindFor(input, [input, output]));
        // The same input, seen as an output, has no output of its own, even when a doubled "(TV)
        // (TV)" file is present.
        Assert.Null(FixedOutputs.FindFor(output, [input, output, Path.Combine(Dir, "out", "Movie (TV) (TV).mkv")]));
    }

    [Fact]
    public async Task CancelledRunStopsFfmpeg()
    {
        // The token cancels on its own after one second.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        var clock = Stopwatch.StartNew();

        // With -re, ffmpeg reads at real-time speed, and testsrc has no end, so only cancellation
        // can stop this run.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => FfmpegRunner.RunAsync(Ffmpeg,
            ["-hide_banner", "-re", "-f", "lavfi", "-i", "testsrc", "-f", "null", "-"], _ => { }, null, cts.Token));

        // RunAsync returns only once ffmpeg has exited; left running, this endless input never ends.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20));
    }
}
