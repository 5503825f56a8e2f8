namespace Evnevia.Shared;

/// <param name="Transfer">Color transfer (smpte2084 / arib-std-b67) — HDR test.</param>
public sealed record VideoInfo
{
    /// <summary>
    /// Zero when the probe output has no Duration line.
    /// </summary>
    public TimeSpan Duration { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public double Fps { get; init; }
    public string Codec { get; init; } = "";
    public bool Hdr { get; init; }
    public string? Transfer { get; init; }
    public bool HasAudio { get; init; }
    /// <summary>creation_time from container metadata (Local); SMB mtime can be destroyed.</summary>
    public DateTime? Created { get; init; }

    /// <summary>
    /// An empty codec shows "?"; any other unknown name is upper-cased, e.g. "vp9" becomes "VP9".
    /// </summary>
    public string CodecName => Codec switch
    {
        "hevc" => "HEVC (H.265)",
        "h264" => "H.264",
        "prores" => "ProRes",
        "av1" => "AV1",
        "" => "?",
        _ => Codec.ToUpperInvariant(),
    };
}
