/*
 * Holds the TV capability tables the checker compares files against. TvProfiles builds every
 * profile once, when the class is first used, and exposes them as a fixed list with lookup by id.
 * The LG, Samsung and Android TV families come from factory methods that start from shared codec
 * arrays and switch AV1, DTS, AVI acceptance and the bitrate cap by parameter. The other profiles
 * are written out in full. Each TvProfile answers container and codec questions from two maps. Its
 * other properties rate features or cap resolution, frame rate, channels and bitrate.
 */
namespace TvVideoCheckerWPF.Core;

/// <summary>
/// Three-level rating used by every feature property of TvProfile; the factories derive some
/// ratings from others, e.g. DtsHd becomes No whenever Dts is No and Risk otherwise.
/// </summary>
public enum Support { Yes, Risk, No }

// Capabilities of one TV model or brand: the video and audio codecs that play in each container, plus caps and feature support.
public sealed class TvProfile
{
    /// <summary>
    /// ById matches this with exact string equality and takes the first hit, so a repeated id would
    /// leave the later profile unreachable by lookup.
    /// </summary>
    public required string Id { get; init; }
    public required string Brand { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Keys are container names looked up with the dictionary's default, case-sensitive comparer;
    /// values are codec sets that ignore case when built through S. A container mapped to an empty
    /// set counts as unsupported in SupportsContainer.
    /// </summary>
    public required Dictionary<string, HashSet<string>> VideoByContainer { get; init; }
    public required Dictionary<string, HashSet<string>> AudioByContainer { get; init; }
    /// <summary>
    /// The defaults below apply to every profile that doesn't override them; the factories and
    /// inline profiles set only selected features.
    /// </summary>
    public Support Hevc10Bit { get; init; } = Support.Yes;
    public string Examples { get; init; } = "";

    // Video caps
    public int MaxWidth { get; init; } = 3840;
    public int MaxHeight { get; init; } = 2160;
    /// <summary>
    /// Both frame-rate caps default to 60; only the universal profile sets them to 30.
    /// </summary>
    public double MaxFps4K { get; init; } = 60;
    public double MaxFps { get; init; } = 60;
    // AVI caps
    public int MaxAviWidth { get; init; } = 1920;
    public int MaxAviHeight { get; init; } = 1080;
    public Support H264Hi10 { get; init; } = Support.No; // 10-bit AVC

    public Support Hdr { get; init; } = Support.Yes;
    public Support DolbyVision { get; init; } = Support.Risk;
    public Support Dts { get; init; } = Support.Yes;
    public Support DtsHd { get; init; } = Support.Risk;
    public Support TrueHd { get; init; } = Support.Risk;
    public Support Mpeg4Gmc { get; init; } = Support.No;    // DivX/Xvid with GMC
    public Support Mpeg4Qpel { get; init; } = Support.Risk; // qpel
    public Support PackedBFrames { get; init; } = Support.Risk; // "packed bitstream"
    public Support ImageSubtitles { get; init; } = Support.Risk; // PGS / VobSub / DVB

    /// <summary>
    /// Eight channels by default; the universal profile lowers this to 6.
    /// </summary>
    public int MaxAudioChannels { get; init; } = 8; // 7.1
    public int MaxBitrateMbps { get; init; } = 80;
    public string PreferredContainer { get; init; } = "mkv";
    /// <summary>
    /// Every profile here keeps the "ac3" default.
    /// </summary>
    public string FallbackAudioMultichannel { get; init; } = "ac3";

    /// <summary>
    /// E.g. "LG — 2022 – 2025 (webOS 22+)"; ToString returns the same text, so any string
    /// conversion shows it.
    /// </summary>
    public string DisplayName => $"{Brand} — {Name}";
    public override string ToString() => DisplayName;

    /// <summary>
    /// True only when the container key exists and its set is non-empty; with avi set to false,
    /// AndroidTv stores empty AVI sets, so Chromecast reports AVI as unsupported.
    /// </summary>
    public bool SupportsContainer(string c) => VideoByContainer.TryGetValue(c, out var s) && s.Count > 0;
    /// <summary>
    /// A missing container gives false rather than throwing, as in AudioOk.
    /// </summary>
    public bool VideoOk(string container, string codec) => VideoByContainer.TryGetValue(container, out var s) && s.Contains(codec);
    public bool AudioOk(string container, string codec)
    {
        if (!AudioByContainer.TryGetValue(container, out var s)) return false;
        // Every pcm_ variant, e.g. pcm_s16le, matches the single "pcm" entry; the prefix checks
        // are case-sensitive, so only lowercase names are folded, while the final lookup ignores
        // case.
        if (codec.StartsWith("pcm_")) return s.Contains("pcm");
        // adpcm variants such as adpcm_ima_wav match "adpcm"; they never reach here through the
        // pcm_ test because they don't start with "pcm_".
        if (codec.StartsWith("adpcm")) return s.Contains("adpcm");
        // The tables list only "mp3", so this decoder name is mapped onto it before the lookup.
        if (codec == "mp3float") codec = "mp3";
        return s.Contains(codec);
    }
}

public static class TvProfiles
{
    /// <summary>
    /// Shared base codec lists; the factories and some inline profiles extend them with spread
    /// syntax rather than changing them.
    /// </summary>
    private static readonly string[] ModernVideo = ["h264", "hevc", "mpeg2video", "mpeg4", "vp9"];
    private static readonly string[] ModernAudio = ["aac", "ac3", "eac3", "mp3", "mp2", "pcm", "flac"];
    /// <summary>
    /// Builds a case-insensitive set; repeated names collapse into one entry.
    /// </summary>
    private static HashSet<string> S(params string[] x) => new(x, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Built once during static initialisation; list order matters because ById falls back to the
    /// first entry.
    /// </summary>
    public static readonly IReadOnlyList<TvProfile> All = Build();
    /// <summary>
    /// An unknown or mistyped id, e.g. "lg-2030", silently yields All[0], the lg-2022 profile,
    /// instead of null.
    /// </summary>
    public static TvProfile ById(string id) => All.FirstOrDefault(p => p.Id == id) ?? All[0];

    private static List<TvProfile> Build()
    {
        // Profiles are added in the order shown, so "lg-2022" ends up first and is the ById
        // fallback.
        var list = new List<TvProfile>();
        // --- LG (webOS) ---
        list.Add(Lg("lg-2022", "2022 – 2025 (webOS 22+)", "C2, C3, C4, C5, G2–G5, B4, QNED80…", av1: true, dts: Support.Yes));
        // Dts No drops "dts" from the AVI, MKV and TS audio sets and makes DtsHd No as well.
        list.Add(Lg("lg-2020", "2020 – 2021 (webOS 5 – 6)", "CX, GX, BX, C1, G1, A1, NANO8x…", av1: true, dts: Support.No));
        // The 50 here overrides the factory's default bitrate cap of 80.
        list.Add(Lg("lg-2016", "2016 – 2019 (webOS 3 – 4.5)", "B6, C7, C8, C9, E9, UK/UM…", av1: false, dts: Support.Yes, mbps: 50));
        // --- Samsung (Tizen) ---
        list.Add(Samsung("samsung-2020", "2020 – 2025 (Tizen)", "TU, AU, BU, CU, DU, Q60–Q90, S90C/D, The Frame…", av1: true));
        // With av1 false, AV1 is left out of the MKV, MP4 and WebM video sets.
        list.Add(Samsung("samsung-2016", "2016 – 2019 (Tizen)", "KU, MU, NU, RU, Q6FN–Q9FN…", av1: false, mbps: 50));
        // --- Android TV brands ---
        list.Add(AndroidTv("sony", "Sony", "Bravia (Google / Android TV)", "XR A80L/A95L, X90L, Bravia 7/8/9…", Support.Yes));
        list.Add(AndroidTv("philips", "Philips", "Google / Android TV", "OLED 7xx/8xx/9xx, PUS 8xxx…", Support.Yes));
        // Risk still adds "dts" to the MKV audio set, because the factory removes it only for No;
        // DtsHd becomes Risk.
        list.Add(AndroidTv("tcl", "TCL / Hisense", "Google / Android TV", "TCL C7xx/C8xx, P7xx, Hisense A6/A7 Android…", Support.Risk));
        // avi false gives empty AVI video and audio sets, so SupportsContainer("avi") is false for
        // this profile.
        list.Add(AndroidTv("chromecast", "Google", "Chromecast / Google TV Streamer", "Chromecast GTV 4K/HD, TV Streamer", Support.No, avi: false));
        // --- VIDAA (Hisense) ---
        list.Add(new TvProfile
        {
            Id = "vidaa", Brand = "Hisense", Name = "VIDAA OS",
            Examples = "A6K, E7K, U7/U8, A85 VIDAA…",
            VideoByContainer = new() { ["avi"] = S("mpeg4", "h264", "mjpeg"), ["mkv"] = S([.. ModernVideo, "av1"]), ["mp4"] = S("h264", "hevc", "mpeg4", "av1"),
                ["ts"] = S("h264", "hevc", "mpeg2video"), ["mpg"] = S("mpeg1video", "mpeg2video"), ["webm"] = S("vp8", "vp9", "av1") },
            AudioByContainer = new() { ["avi"] = S("mp3", "ac3", "pcm"), ["mkv"] = S([.. ModernAudio, "vorbis", "opus", "dts"]), ["mp4"] = S("aac", "ac3", "eac3", "mp3"),
                ["ts"] = S("aac", "ac3", "eac3", "mp2"), ["mpg"] = S("mp2", "ac3"), ["webm"] = S("vorbis", "opus") },
            Dts = Support.Risk, DtsHd = Support.Risk, TrueHd = Support.No, Mpeg4Gmc = Support.No, Mpeg4Qpel = Support.Risk,
            DolbyVision = Support.Risk
        });
        // --- Panasonic (2019+ "my Home Screen") ---
        list.Add(new TvProfile
        {
            Id = "panasonic", Brand = "Panasonic", Name = "2019 – 2023 (my Home Screen)",
            Examples = "GZ/HZ/JZ/LZ/MZ OLED, LX/JX…",
            VideoByContainer = new() { ["avi"] = S("mpeg4", "h264", "mjpeg"), ["mkv"] = S(ModernVideo), ["mp4"] = S("h264", "hevc", "mpeg4"),
                ["ts"] = S("h264", "hevc", "mpeg2video"), ["mpg"] = S("mpeg1video", "mpeg2video"), ["wmv"] = S("vc1", "wmv3") },
            AudioByContainer = new() { ["avi"] = S("mp3", "ac3", "pcm", "aac"),
                ["mkv"] = S("aac", "ac3", "eac3", "mp3", "mp2", "pcm", "flac", "vorbis", "dts"), ["mp4"] = S("aac", "ac3", "eac3", "mp3"),
                ["ts"] = S("aac", "ac3", "eac3", "mp2", "dts"), ["mpg"] = S("mp2", "ac3", "pcm"), ["wmv"] = S("wmav2", "wmapro") },
            Dts = Support.Yes, DtsHd = Support.Risk, TrueHd = Support.No, Mpeg4Gmc = Support.Risk, Mpeg4Qpel = Support.Risk,
            DolbyVision = Support.Yes
        });
        // --- Amazon Fire TV ---
        list.Add(new TvProfile
        {
            Id = "firetv", Brand = "Amazon", Name = "Fire TV / Fire TV Stick",
            Examples = "Fire TV Stick 4K (Max), Cube, Omni…",
            VideoByContainer = new() { ["mkv"] = S("h264", "hevc", "vp9", "av1", "mpeg2video"), ["mp4"] = S("h264", "hevc", "vp9", "av1"),
                ["ts"] = S("h264", "hevc", "mpeg2video"), ["webm"] = S("vp8", "vp9", "av1"), ["avi"] = S("h264", "mpeg4") },
            AudioByContainer = new() { ["mkv"] = S("aac", "ac3", "eac3", "mp3", "flac", "opus", "vorbis", "pcm"),
                ["mp4"] = S("aac", "ac3", "eac3", "mp3", "flac"), ["ts"] = S("aac", "ac3", "eac3", "mp2"),
                ["webm"] = S("vorbis", "opus"), ["avi"] = S("mp3", "ac3") },
            Dts = Support.Risk, DtsHd = Support.Risk, TrueHd = Support.Risk, Mpeg4Gmc = Support.No, Mpeg4Qpel = Support.No,
            PackedBFrames = Support.No, ImageSubtitles = Support.Yes, DolbyVision = Support.Risk, MaxBitrateMbps = 60
        });
        // --- Universal: maximum compatibility, 1080p H.264 ---
        list.Add(new TvProfile
        {
            Id = "universal", Brand = "Universal", Name = "Any TV (maximum compatibility, 1080p H.264)",
            Examples = "Older or unknown TVs, projectors, hotel TVs",
            VideoByContainer = new() { ["mp4"] = S("h264"), ["mkv"] = S("h264") },
            AudioByContainer = new() { ["mp4"] = S("aac", "ac3", "mp3"), ["mkv"] = S("aac", "ac3", "mp3") },
            MaxWidth = 1920, MaxHeight = 1080, MaxFps = 30, MaxFps4K = 30, MaxBitrateMbps = 20,
            Hevc10Bit = Support.No, Hdr = Support.No, DolbyVision = Support.No, Dts = Support.No, DtsHd = Support.No,
            TrueHd = Support.No, Mpeg4Gmc = Support.No, Mpeg4Qpel = Support.No, PackedBFrames = Support.No,
            ImageSubtitles = Support.No, MaxAudioChannels = 6, PreferredContainer = "mp4"
        });
        // The list is handed back as IReadOnlyList through All, so callers can read the profiles
        // but not add to the list through that type.
        return list;
    }

    // ============== LG webOS ==============
    // AV1 only where av1 is set; DTS in AVI/MKV/TS only where dts is not No.
    internal static TvProfile Lg(string id, string name, string ex, bool av1, Support dts, int mbps = 80) => new()
    {
        Id = id, Brand = "LG", Name = name, Examples = ex,
        VideoByContainer = new() {
            ["avi"] = S("mpeg4", "h264", "mjpeg"),
            ["mkv"] = S([.. ModernVideo, .. (av1 ? new[] { "av1" } : Array.Empty<string>())]),
            ["mp4"] = S(av1 ? new[] { "h264", "hevc", "mpeg4", "av1" } : new[] { "h264", "hevc", "mpeg4" }),
            ["ts"] = S("h264", "hevc", "mpeg2video"), ["mpg"] = S("mpeg1video", "mpeg2video"), ["wmv"] = S("vc1", "wmv3"),
            ["webm"] = S(av1 ? new[] { "vp8", "vp9", "av1" } : new[] { "vp8", "vp9" }), ["flv"] = S("h264"), ["3gp"] = S("h264", "mpeg4", "h263")
        },
        AudioByContainer = new() {
            ["avi"] = dts == Support.No ? S("mp3", "mp2", "ac3", "pcm", "adpcm") : S("mp3", "mp2", "ac3", "pcm", "adpcm", "dts"),
            ["mkv"] = S([.. ModernAudio, "vorbis", "opus", .. (dts == Support.No ? Array.Empty<string>() : new[] { "dts" })]),
            ["mp4"] = S("aac", "ac3", "eac3", "mp3", "alac", "flac"),
            ["ts"] = S(dts == Support.No ? new[] { "aac", "ac3", "eac3", "mp2", "mp3" } : new[] { "aac", "ac3", "eac3", "mp2", "mp3", "dts" }),
            ["mpg"] = S("mp2", "ac3", "pcm", "mp3"), ["wmv"] = S("wmav2", "wmapro", "wmav1"),
            ["webm"] = S("vorbis", "opus"), ["flv"] = S("aac", "mp3"), ["3gp"] = S("aac", "amr_nb")
        },
        Dts = dts, DtsHd = dts == Support.No ? Support.No : Support.Risk, TrueHd = Support.Risk, Mpeg4Gmc = Support.No, Mpeg4Qpel = Support.Risk,
        DolbyVision = Support.Yes, Hdr = Support.Yes, MaxBitrateMbps = mbps
    };

    // ============== Samsung Tizen ==============
    // AV1 only where av1 is set; no DTS / DTS-HD / TrueHD.
    internal static TvProfile Samsung(string id, string name, string ex, bool av1, int mbps = 80) => new()
    {
        Id = id, Brand = "Samsung", Name = name, Examples = ex,
        VideoByContainer = new() {
            ["avi"] = S("mpeg4", "msmpeg4v3", "msmpeg4v2", "h264", "mjpeg", "wmv3", "vc1"),
            ["mkv"] = S(av1 ? [.. ModernVideo, "av1", "msmpeg4v3", "vc1"] : [.. ModernVideo, "msmpeg4v3", "vc1"]),
            ["mp4"] = S(av1 ? new[] { "h264", "hevc", "mpeg4", "av1", "vp9" } : new[] { "h264", "hevc", "mpeg4", "vp9" }),
            ["ts"] = S("h264", "hevc", "mpeg2video", "vc1"), ["mpg"] = S("mpeg1video", "mpeg2video"), ["wmv"] = S("vc1", "wmv3", "wmv2", "wmv1"),
            ["webm"] = S(av1 ? new[] { "vp8", "vp9", "av1" } : new[] { "vp8", "vp9" }),
            ["flv"] = S("h264", "flv1"), ["3gp"] = S("h264", "mpeg4", "h263")
        },
        AudioByContainer = new() {
            ["avi"] = S("mp3", "mp2", "ac3", "eac3", "pcm", "adpcm", "aac", "wmav2"),
            ["mkv"] = S([.. ModernAudio, "vorbis", "opus"]),
            ["mp4"] = S("aac", "ac3", "eac3", "mp3", "flac"),
            ["ts"] = S("aac", "ac3", "eac3", "mp2", "mp3"),
            ["mpg"] = S("mp2", "ac3", "pcm", "mp3"), ["wmv"] = S("wmav2", "wmapro", "wmav1"),
            ["webm"] = S("vorbis", "opus"), ["flv"] = S("aac", "mp3"), ["3gp"] = S("aac", "amr_nb")
        },
        Dts = Support.No, DtsHd = Support.No, TrueHd = Support.No, Mpeg4Gmc = Support.Risk, Mpeg4Qpel = Support.Risk,
        PackedBFrames = Support.Yes, DolbyVision = Support.No, Hdr = Support.Yes, MaxBitrateMbps = mbps
    };

    // Sony / Philips / TCL / Chromecast (Android-TV-style grid; avi=false → no AVI acceptance)
    internal static TvProfile AndroidTv(string id, string brand, string name, string ex, Support dts, bool avi = true) => new()
    {
        Id = id, Brand = brand, Name = name, Examples = ex,
        VideoByContainer = new() {
            ["avi"] = avi ? S("mpeg4", "h264", "mjpeg") : S(),
            ["mkv"] = S([.. ModernVideo, "av1", "vp8"]),
            ["mp4"] = S("h264", "hevc", "mpeg4", "av1", "vp9"),
            ["ts"] = S("h264", "hevc", "mpeg2video"), ["mpg"] = S("mpeg1video", "mpeg2video"), ["webm"] = S("vp8", "vp9", "av1"), ["3gp"] = S("h264", "mpeg4", "h263")
        },
        AudioByContainer = new() {
            ["avi"] = avi ? S("mp3", "mp2", "ac3", "pcm") : S(),
            ["mkv"] = S([.. ModernAudio, "vorbis", "opus", .. (dts == Support.No ? Array.Empty<string>() : new[] { "dts" })]),
            ["mp4"] = S("aac", "ac3", "eac3", "mp3", "flac", "opus"),
            ["ts"] = S("aac", "ac3", "eac3", "mp2", "mp3"),
            ["mpg"] = S("mp2", "ac3", "pcm"), ["webm"] = S("vorbis", "opus"), ["3gp"] = S("aac", "amr_nb")
        },
        Dts = dts, DtsHd = dts == Support.No ? Support.No : Support.Risk, TrueHd = Support.Risk, Mpeg4Gmc = Support.Risk, Mpeg4Qpel = Support.Risk,
        PackedBFrames = Support.Risk, ImageSubtitles = Support.Yes, DolbyVision = Support.Risk
    };
}
