/*
 * Turns ffmpeg codec ids into display labels through two pattern switches, where a second string
 * can split one id into several labels; any id that no arm matches comes back unchanged.
 */
namespace TvVideoCheckerWPF.Core;

/// <summary>Human-friendlier names for the codec ids ffmpeg reports. 'vp6f' etc. say nothing to a viewer.</summary>
public static class CodecDisplay
{
    /// <summary>
    /// The FourCC is only consulted for mpeg4 and is upper-cased for matching, so "xvid" gives
    /// "Xvid" and an empty tag gives "MPEG-4 Part 2", while any other tag keeps its own casing,
    /// e.g. "3ivx" gives "MPEG-4 (3ivx)".
    /// </summary>
    public static string Video(string codec, string fourcc = "") => codec switch
    {
        "h264" => "H.264", "hevc" => "H.265/HEVC", "av1" => "AV1", "vp9" => "VP9", "vp8" => "VP8",
        "mpeg4" => fourcc.ToUpperInvariant() switch { "XVID" => "Xvid", "DX50" or "DIVX" => "DivX 5", "FMP4" => "MPEG-4 (FFmpeg)", "" => "MPEG-4 Part 2", _ => $"MPEG-4 ({fourcc})" },
        "msmpeg4v3" => "DivX 3", "msmpeg4v2" or "msmpeg4v1" => "MS MPEG-4", "mpeg2video" => "MPEG-2", "mpeg1video" => "MPEG-1",
        "wmv1" or "wmv2" or "wmv3" => "WMV", "vc1" => "VC-1", "mjpeg" => "Motion JPEG", "rv30" or "rv40" => "RealVideo",
        "flv1" => "Sorenson/FLV", "h263" => "H.263", "theora" => "Theora",
        _ => codec,
    };

    /// <summary>
    /// DTS profile tests run in order, so "DTS-HD MA" wins over plain "HD"; the pcm_ and adpcm
    /// prefix arms fold whole families into one label, e.g. "pcm_s24le" gives "PCM".
    /// </summary>
    public static string Audio(string codec, string profile = "") => codec switch
    {
        "aac" => "AAC",
        "ac3" => "Dolby Digital", "eac3" => "Dolby Digital+", "truehd" => "Dolby TrueHD",
        "dts" => profile.Contains("MA") ? "DTS-HD MA" : profile.Contains("HRA") || profile.Contains("HD") ? "DTS-HD" : "DTS",
        "mp3" or "mp3float" => "MP3", "mp2" => "MP2", "flac" => "FLAC", "opus" => "Opus", "vorbis" => "Vorbis",
        "alac" => "ALAC",
        "wmav1" or "wmav2" => "WMA", "wmapro" => "WMA Pro",
        _ when codec.StartsWith("pcm_") => "PCM", _ when codec.StartsWith("adpcm") => "ADPCM",
        _ => codec,
    };
}
