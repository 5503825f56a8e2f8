namespace TvVideoCheckerWPF.Core;

public sealed record Issue(string Code, Severity Severity, FixKind Fix, params string[] Args);

/// <summary>
/// Analyzer fills this plan. While Kind is None, the other fields keep their defaults.
/// </summary>
public sealed class FixPlan
{
    public FixKind Kind;                             // None → nothing to fix
    public VideoAction Video;
    public string TargetContainer = "mkv";           // what the output file becomes
    public readonly List<(AudioStream Stream, AudioAction Action)> Audio = new();
    public readonly List<(SubtitleStream Stream, SubAction Action)> Subtitles = new();
    public readonly List<SidecarSubtitle> Sidecars = new(); // loose .srt/.sub files to mux in
    /// <summary>
    /// Width and height are set together, and only when the source exceeds them.
    /// </summary>
    public int ScaleMaxWidth, ScaleMaxHeight;         // 0 = no scaling
    public double FpsMax;                             // 0 = no cap
    public bool Truncated;                           // the original file was cut short
    public bool CanFix => Kind != FixKind.None;
    // Anything that is not MP4 comes out as MKV, so the extension must not claim .mp4.
    public string TargetExtension => TargetContainer == "mp4" ? ".mp4" : ".mkv";
}

public sealed class Analysis
{
    public required MediaInfo Media { get; init; }
    public required TvProfile Profile { get; init; }
    public List<Issue> Issues { get; } = [];
    public FixPlan Plan { get; } = new();
    /// <summary>
    /// Taking Max gives the worst issue, so Severity must be declared from mildest to worst.
    /// </summary>
    public Severity Status => Issues.Count == 0 ? Severity.Ok : Issues.Max(i => i.Severity);
}
