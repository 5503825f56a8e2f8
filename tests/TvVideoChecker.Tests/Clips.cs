using System.Diagnostics;

namespace TvVideoChecker.Tests;

/// <summary>A temporary folder per test class, and small clips that ffmpeg makes in it.</summary>
public abstract class ClipTests : IDisposable
{
    protected static readonly string Ffmpeg = FfmpegRunner.FindFfmpeg() ?? throw new InvalidOperationException("ffmpeg is not on PATH");
    protected readonly string Dir = Directory.CreateTempSubdirectory("tvck-").FullName;

    public void Dispose() => Directory.Delete(Dir, recursive: true);

    /// <summary>Runs ffmpeg with the arguments, writing <paramref name="name"/> in the folder.</summary>
    protected string Make(string name, string args)
    {
        var path = Path.Combine(Dir, name);
        using var p = Process.Start(new ProcessStartInfo(Ffmpeg, $"-hide_banner -nostdin -loglevel error -y {args} \"{path}\"")
            { RedirectStandardError = true })!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
        return path;
    }

    /// <summary>An MPEG-4 (Xvid) + MP3 AVI of 4 s, 320×240 at 25 fps.</summary>
    protected string MakeAvi(string name = "Movie.avi") => Make(name,
        "-f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=sample_rate=44100 -t 4 -c:v mpeg4 -vtag XVID -c:a libmp3lame");

    /// <summary>A copy of the first half of the file, as an interrupted copy leaves it.</summary>
    protected string CutInHalf(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var cut = Path.Combine(Dir, "cut-" + Path.GetFileName(path));
        File.WriteAllBytes(cut, bytes[..(bytes.Length / 2)]);
        return cut;
    }

    /// <summary>Probes and analyses one file the way the check (MainWindow.ScanAsync) does.</summary>
    protected static async Task<Analysis> CheckAsync(string path, string profileId)
    {
        var mi = await FfmpegRunner.ProbeAsync(Ffmpeg, path, CancellationToken.None);
        mi.ExternalSubs = Sidecars.Find(path, Directory.GetFiles(Path.GetDirectoryName(path)!));
        return Analyzer.Analyze(mi, TvProfiles.ById(profileId));
    }
}
