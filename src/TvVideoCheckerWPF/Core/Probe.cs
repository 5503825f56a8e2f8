/*
 * Reads the text that ffmpeg -i prints for one file and fills a MediaInfo with format, duration,
 * bitrate and one record per video, audio or subtitle stream. Parse walks the log line by line.
 * Duration, stream and Dolby Vision lines count only inside the Input #0 block. MPEG-4 feature
 * flags, interleave warnings, decode errors and open errors are scanned over the whole log. Stream
 * lines go to ParseStream, which uses the regex set plus ProfileOf and ChannelCount to split each
 * line into fields. The summary properties then turn the parsed records into display strings
 * through CodecDisplay.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TvVideoCheckerWPF.Core;

/// <summary>
/// One video track from a stream line; cover images land here too, flagged so MainVideo can skip
/// them.
/// </summary>
public sealed class VideoStream
{
    /// <summary>
    /// ffmpeg's stream number from "Stream #0:N", not the position in the Video list.
    /// </summary>
    public int Index;
    public string Codec = ""; // ffmpeg name: mpeg4, h264, hevc, mjpeg, png, ...
    public string Profile = ""; // e.g. MPEG-4 Part 2: "Advanced Simple Profile", "Simple Profile"
    public string FourCC = "";
    /// <summary>
    /// Both stay 0 when the stream line has no WxH token.
    /// </summary>
    public int Width, Height;
    /// <summary>
    /// 0 when neither an fps nor a tbr value is found.
    /// </summary>
    public double Fps;
    public string PixFmt = ""; // yuv420p, yuv420p10le, p010le
    /// <summary>
    /// IsHlg implies IsHdr; IsDolbyVision comes from a later side-data line, not from the stream
    /// line itself.
    /// </summary>
    public bool IsAttachedPicture, IsHdr, IsHlg, IsDolbyVision;

    /// <summary>
    /// Example: "yuv420p10le" gives 10, "yuv420p12le" gives 12, "p010le" gives 10 via "10le", and
    /// "yuv420p" gives 8.
    /// </summary>
    public int BitDepth => Regex.IsMatch(PixFmt, @"p1[0-6]") || PixFmt.Contains("10le") || PixFmt.Contains("12le")
        ? (PixFmt.Contains("12") ? 12 : 10) : 8;
}

/// <summary>
/// Channels falls back to 2 when the stream line carries no layout after the sample rate.
/// </summary>
public sealed class AudioStream
{
    public int Index;
    public string Codec = ""; // mp3, aac, ac3, dts, pcm_s16le ...
    public string Profile = "";
    public int Channels;
    /// <summary>
    /// Language code without its parentheses; empty when the stream line has none.
    /// </summary>
    public string Language = "";
}

public sealed class SubtitleStream
{
    public int Index;
    public string Codec = ""; // srt/ass/mov_text = text; hdmv_pgs_subtitle/dvd_subtitle = image
    public string Language = "";
    /// <summary>
    /// Only these four bitmap codecs count as image subtitles; any other codec, including an empty
    /// one, is treated as text.
    /// </summary>
    public bool IsImage => Codec is "hdmv_pgs_subtitle" or "dvd_subtitle" or "dvb_subtitle" or "xsub";
}

public sealed class MediaInfo
{
    public string Path = "";
    public string Container = ""; // from extension: avi, mkv, mp4, ts, mpg, wmv, webm, flv, 3gp, rm, ogg
    public string FormatName = ""; // as ffmpeg reports it
    /// <summary>
    /// Zero until the first Duration line inside the input block is parsed.
    /// </summary>
    public TimeSpan Duration;
    /// <summary>
    /// Parse never sets this; AverageMbps falls back on it when no bitrate was read.
    /// </summary>
    public long SizeBytes;
    /// <summary>
    /// Populate lets the JSON deserializer fill this readonly list in place, since it has no setter
    /// to assign a new one.
    /// </summary>
    [System.Text.Json.Serialization.JsonObjectCreationHandling(System.Text.Json.Serialization.JsonObjectCreationHandling.Populate)]
    public readonly List<VideoStream> Video = [];
    [System.Text.Json.Serialization.JsonObjectCreationHandling(System.Text.Json.Serialization.JsonObjectCreationHandling.Populate)]
    public readonly List<AudioStream> Audio = [];
    [System.Text.Json.Serialization.JsonObjectCreationHandling(System.Text.Json.Serialization.JsonObjectCreationHandling.Populate)]
    public readonly List<SubtitleStream> Subtitles = [];
    public int OtherStreams; // data/attachment count

    // Bitstream signatures that ffmpeg's mpeg4 decoder chokes on (unsupported-feature lines per file)
    public bool Mpeg4Gmc, Mpeg4Qpel, PackedBFrames;
    public bool NonInterleaved; // non-interleaved AVI (ffmpeg switched to NI mode or warned of poor interleaving)
    /// <summary>
    /// Set by any line that IsDecodeError accepts, anywhere in the log.
    /// </summary>
    public bool DecodeErrors;
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ProbeTimedOut;
    /// <summary>
    /// Set by an open-error line, or at the end of Parse when nothing at all was recognised.
    /// </summary>
    public bool OpenFailed;
    /// <summary>
    /// Keeps only the first matching error line, trimmed.
    /// </summary>
    public string? OpenError;
    [System.Text.Json.Serialization.JsonIgnore]
    public string DriveFormat = ""; // NTFS/FAT32/exFAT... from DriveInfo
    public double BitrateKbps; // container-level, from the Duration: line; 0 when unknown

    /// <summary>Average bitrate in Mb/s: the container bitrate when known, otherwise size over duration.</summary>
    public double AverageMbps => BitrateKbps > 0 ? BitrateKbps / 1000.0
        : (Duration.TotalSeconds > 1 && SizeBytes > 0 ? SizeBytes * 8.0 / Duration.TotalSeconds / 1e6 : 0);
    /// <summary>
    /// Not serialized, so a copy made through JSON always starts with an empty list.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<SidecarSubtitle> ExternalSubs = [];
    public bool Truncated;

    /// <summary>
    /// First video that isn't an attached picture, in stream order; null when there is none.
    /// </summary>
    public VideoStream? MainVideo => Video.FirstOrDefault(v => !v.IsAttachedPicture);
    /// <summary>
    /// Matching is case-insensitive through lowering, e.g. "Film.M2TS" gives "ts"; no extension or
    /// an unlisted one gives "other".
    /// </summary>
    public static string ContainerFromExtension(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".avi" or ".divx" or ".xvid" => "avi",
        ".mkv" or ".mk3d" => "mkv",
        ".mp4" or ".m4v" or ".mov" => "mp4",
        ".mts" or ".trp" or ".m2ts" or ".ts" or ".tp" => "ts",
        ".mpg" or ".vob" or ".m2v" or ".mpeg" => "mpg",
        ".wmv" or ".asf" => "wmv",
        ".webm" => "webm", ".flv" => "flv", ".3gp" => "3gp", ".rmvb" or ".rm" => "rm", ".ogv" or ".ogm" => "ogg",
        _ => "other",
    };

    // -------------------------------------------------------------- parsing

    public static readonly (string Id, string Label, string[] Extensions)[] FormatGroups =
    [
        ("avi",  "AVI / DivX / Xvid",  [".avi", ".divx", ".xvid"]),
        ("mkv",  "MKV",                [".mkv", ".mk3d"]),
        ("mp4",  "MP4 / MOV / M4V",    [".mp4", ".m4v", ".mov"]),
        ("ts",   "TS / M2TS / MTS",    [".ts", ".m2ts", ".mts", ".tp", ".trp"]),
        ("mpg",  "MPG / VOB (DVD)",    [".mpg", ".mpeg", ".vob", ".m2v"]),
        ("wmv",  "WMV",                [".wmv", ".asf"]),
        ("webm", "WebM",               [".webm"]),
        ("other", "", [".flv", ".3gp", ".rm", ".rmvb", ".ogv", ".ogm"]),
    ];

    /// <summary>
    /// Static fields initialize in textual order, so this has to stay below FormatGroups.
    /// </summary>
    public static readonly string[] VideoExtensions = FormatGroups.SelectMany(g => g.Extensions).ToArray();

    /// <summary>
    /// Captures the comma-joined format list, e.g. "matroska,webm" from "Input #0, matroska,webm,
    /// from".
    /// </summary>
    static readonly Regex RxInput = new(@"^Input #0, (?<fmt>[^,]+(?:,[^,\s]+)*), from", RegexOptions.Compiled);
    /// <summary>
    /// Hours can have more than two digits, and seconds keep their fraction.
    /// </summary>
    static readonly Regex RxDuration = new(@"Duration: (?<h>\d+):(?<m>\d{2}):(?<s>\d{2}(?:\.\d+)?)", RegexOptions.Compiled);
    /// <summary>
    /// "bitrate: N/A" fails the digit group and leaves BitrateKbps at 0.
    /// </summary>
    static readonly Regex RxBitrate = new(@"Duration: .*bitrate: (?<b>\d+) kb/s", RegexOptions.Compiled);
    /// <summary>
    /// Skips an optional "[0x…]" id, takes an optional "(eng)" tag, and hands everything after
    /// "Kind: " to ParseStream as rest.
    /// </summary>
    static readonly Regex RxStream = new(@"^\s*Stream #0:(?<idx>\d+)(?:\[[^\]]*\])?(?<lang>\([a-z]{2,3}\))?[^:]*: (?<kind>Video|Audio|Subtitle|Attachment|Data): (?<rest>.*)$", RegexOptions.Compiled);
    static readonly Regex RxCodec = new(@"^(?<codec>[a-z0-9_]+)", RegexOptions.Compiled);
    static readonly Regex RxParen = new(@"\((?<p>[^()]*)\)", RegexOptions.Compiled);
    /// <summary>
    /// Matches a tag such as "(XVID / 0x…)"; the slash exclusion keeps a longer group from
    /// swallowing it.
    /// </summary>
    static readonly Regex RxFourCC = new(@"\((?<cc>[^()/]{1,8}) / 0x[0-9A-Fa-f]+\)", RegexOptions.Compiled);
    /// <summary>
    /// The match must start at the beginning of rest or after ", ", so a hex tag like "0x…" isn't
    /// read as a size.
    /// </summary>
    static readonly Regex RxRes = new(@"(?:^|, )(?<w>\d{2,5})x(?<h>\d{2,5})(?:[ ,\[]|$)", RegexOptions.Compiled);
    static readonly Regex RxFps = new(@", (?<f>\d+(?:\.\d+)?) fps", RegexOptions.Compiled);
    /// <summary>
    /// The optional k means thousands, e.g. "90k tbr" gives 90000.
    /// </summary>
    static readonly Regex RxTbr = new(@", (?<f>\d+(?:\.\d+)?)(?<k>k)? tbr", RegexOptions.Compiled);
    /// <summary>
    /// The name ends at "(", "," or the end of rest, e.g. "yuv420p(tv, bt709)" gives "yuv420p".
    /// </summary>
    static readonly Regex RxPixFmt = new(@", (?<pf>(?:yuv|yuvj|nv|p0|gray|rgb|bgr|gbr)[a-z0-9]*)(?:\(|,|$)", RegexOptions.Compiled);
    /// <summary>
    /// Takes the text after the sample rate up to the next comma, e.g. "48000 Hz, 5.1(side)" gives
    /// "5.1(side)".
    /// </summary>
    static readonly Regex RxChannels = new(@"\d+ Hz, (?<ch>[^,]+)", RegexOptions.Compiled);
    /// <summary>
    /// A "q" pel mode sets Mpeg4Qpel, and any w: value above 0 sets Mpeg4Gmc.
    /// </summary>
    static readonly Regex RxPict = new(@" qp:\d+ .* (?<pel>[hq])pel .* w:(?<w>\d+) ", RegexOptions.Compiled);

    /// <param name="log">Full ffmpeg -hide_banner -i output for one file.</param>
    public static MediaInfo Parse(string path, string log)
    {
        var mi = new MediaInfo { Path = path, Container = ContainerFromExtension(path) };
        // Splitting on \n and trimming \r per line handles both Unix and Windows line endings.
        var lines = log.Split('\n');
        // Only true from the Input #0 header until an Output or Stream mapping header, so output
        // streams are never counted as input streams.
        var inInput = false;

        foreach (var raw in lines)
        {
            var line = raw.TrimEnd('\r');

            var mIn = RxInput.Match(line);
            if (mIn.Success)
            {
                mi.FormatName = mIn.Groups["fmt"].Value;
                inInput = true;
                continue;
            }
            if (line.StartsWith("Output #", StringComparison.Ordinal) || line.StartsWith("Stream mapping:", StringComparison.Ordinal))
                inInput = false;

            if (inInput)
            {
                var md = RxDuration.Match(line);
                // Later Duration lines are ignored once one has parsed; a "Duration: N/A" line
                // fails the regex and leaves Duration at zero.
                if (md.Success && mi.Duration == TimeSpan.Zero)
                {
                    // Example: "00:42:10.50" gives 42 min + 10.5 s = 2530.5 s; the invariant
                    // culture keeps the decimal point working under comma-decimal locales.
                    mi.Duration = TimeSpan.FromHours(int.Parse(md.Groups["h"].Value))
                                + TimeSpan.FromMinutes(int.Parse(md.Groups["m"].Value))
                                + TimeSpan.FromSeconds(double.Parse(md.Groups["s"].Value, CultureInfo.InvariantCulture));
                    var mb = RxBitrate.Match(line);
                    if (mb.Success) mi.BitrateKbps = double.Parse(mb.Groups["b"].Value, CultureInfo.InvariantCulture);
                }

                var ms = RxStream.Match(line);
                if (ms.Success)
                {
                    ParseStream(mi, ms);
                    // A stream line is fully handled here, so its text never reaches the flag and
                    // error checks below.
                    continue;
                }
                // The flag goes to the last video parsed so far, even if other streams were listed
                // in between.
                if (line.Contains("DOVI configuration record") && mi.Video.Count > 0)
                    mi.Video[^1].IsDolbyVision = true; // DOVI is reported as a side-data line under the stream
            }

            // MPEG-4 bitstream feature flags and decoder warnings are checked regardless of inInput.
            var mp = RxPict.Match(line);
            if (mp.Success)
            {
                // The flags only ever switch on, so one matching frame line is enough and an hpel
                // line changes nothing.
                if (mp.Groups["pel"].Value == "q") mi.Mpeg4Qpel = true;
                if (int.Parse(mp.Groups["w"].Value) > 0) mi.Mpeg4Gmc = true;
            }
            if (line.Contains("packed B-frames", StringComparison.OrdinalIgnoreCase)) mi.PackedBFrames = true;
            if (line.Contains("non-interleaved AVI", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Switching to NI mode", StringComparison.OrdinalIgnoreCase)
                || line.Contains("poor interleaving", StringComparison.OrdinalIgnoreCase))
                mi.NonInterleaved = true;

            if (IsDecodeError(line)) mi.DecodeErrors = true;

            if (IsOpenError(line, path))
            {
                mi.OpenFailed = true;
                // ??= keeps the first error line; later matches only confirm OpenFailed.
                mi.OpenError ??= line.Trim();
            }
        }
        // With no format header and no video or audio stream the file counts as failed even
        // without an error line, e.g. for an empty log.
        if (mi.FormatName.Length == 0 && mi.Video.Count == 0 && mi.Audio.Count == 0) mi.OpenFailed = true;
        return mi;
    }

    /// <summary>
    /// Appends one record to the list for the stream's kind; Attachment and Data streams only raise
    /// OtherStreams.
    /// </summary>
    static void ParseStream(MediaInfo mi, Match m)
    {
        var index = int.Parse(m.Groups["idx"].Value);
        var lang = m.Groups["lang"].Success ? m.Groups["lang"].Value.Trim('(', ')') : "";
        var rest = m.Groups["rest"].Value;
        var codecMatch = RxCodec.Match(rest);
        // Empty when rest doesn't start with a lowercase codec id.
        var codec = codecMatch.Success ? codecMatch.Groups["codec"].Value : "";
        // Computed for every kind but used only for video and audio.
        var profile = ProfileOf(rest);

        switch (m.Groups["kind"].Value)
        {
            case "Video":
            {
                var v = new VideoStream { Index = index, Codec = codec, Profile = profile };
                var mf = RxFourCC.Match(rest);
                if (mf.Success) v.FourCC = mf.Groups["cc"].Value.Trim();
                var mr = RxRes.Match(rest);
                if (mr.Success) { v.Width = int.Parse(mr.Groups["w"].Value); v.Height = int.Parse(mr.Groups["h"].Value); }
                var mfps = RxFps.Match(rest);
                // fps wins and tbr is only the fallback, e.g. "23.98 fps" gives 23.98, and a lone
                // "90k tbr" gives 90000.
                if (mfps.Success) v.Fps = double.Parse(mfps.Groups["f"].Value, CultureInfo.InvariantCulture);
                else { var mt = RxTbr.Match(rest); if (mt.Success) v.Fps = double.Parse(mt.Groups["f"].Value, CultureInfo.InvariantCulture) * (mt.Groups["k"].Success ? 1000 : 1); }
                var mpf = RxPixFmt.Match(rest);
                if (mpf.Success) v.PixFmt = mpf.Groups["pf"].Value;
                // arib-std-b67 is the HLG transfer and smpte2084 is PQ, so both mark HDR.
                v.IsHlg = rest.Contains("arib-std-b67");
                v.IsHdr = v.IsHlg || rest.Contains("smpte2084");
                // png and bmp always count as covers; mjpeg counts only outside AVI and with
                // "attached" in rest, so mjpeg in an AVI is always kept as real video.
                v.IsAttachedPicture = rest.Contains("(attached pic)") || codec is "png" or "bmp"
                    || (codec is "mjpeg" && mi.Container != "avi" && rest.Contains("attached"));
                mi.Video.Add(v);
                break;
            }
            case "Audio":
            {
                var a = new AudioStream { Index = index, Codec = codec, Language = lang, Profile = profile };
                var ma = RxChannels.Match(rest);
                a.Channels = ma.Success ? ChannelCount(ma.Groups["ch"].Value.Trim()) : 2;
                mi.Audio.Add(a);
                break;
            }
            case "Subtitle":
                mi.Subtitles.Add(new SubtitleStream { Index = index, Codec = codec, Language = lang });
                break;
            default:
                mi.OtherStreams++;
                break;
        }
    }

    /// <summary>First parenthesized group before the first top-level comma that holds an upper-case
    /// letter and isn't a FourCC tag; empty when there is none.</summary>
    internal static string ProfileOf(string rest)
    {
        // Only groups before the rest-of-line's first top-level comma count; later stream
        // metadata ("(und)", side-data bytes) must not count as a profile.
        int depth = 0, cut = rest.Length;
        // Depth tracking stops a comma inside "(tv, bt709)" from ending the scan. For "h264 (High)
        // (avc1 / 0x…), yuv420p…" the cut lands after the FourCC group and "(High)" is returned.
        for (int i = 0; i < rest.Length; i++)
        {
            if (rest[i] == '(') depth++;
            else if (rest[i] == ')') depth--;
            else if (rest[i] == ',' && depth == 0) { cut = i; break; }
        }
        foreach (Match m in RxParen.Matches(rest[..cut]))
        {
            var p = m.Groups["p"].Value;
            if (p.Contains(" / 0x")) continue;                 // QuickTime FourCC
            // Groups without an upper-case letter, such as "(und)", are skipped.
            if (p.Any(char.IsUpper)) return p;
        }
        // Also the result for text with no parentheses, e.g. "pcm_s16le".
        return "";
    }

    /// <summary>Layout name → channel count. Unknown layouts count as stereo.</summary>
    internal static int ChannelCount(string layout)
    {
        if (layout.StartsWith("mono")) return 1;
        if (layout.StartsWith("stereo") || layout.StartsWith("downmix")) return 2;
        // Sums the layout digits, e.g. "5.1(side)" gives 6 and "7.1" gives 8; mono and stereo are
        // checked first.
        var m = Regex.Match(layout, @"^(\d+)\.(\d+)");
        if (m.Success) return int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[2].Value);
        m = Regex.Match(layout, @"^(\d+) channels");
        if (m.Success) return int.Parse(m.Groups[1].Value);
        if (layout.StartsWith("quad")) return 4;
        if (layout.StartsWith("hexagonal")) return 6;
        if (layout.StartsWith("octagonal")) return 8;
        // Any other layout, including an empty one, counts as 2.
        return 2;
    }

    // Only decoder log lines ("[mpeg4 @ ...] error while decoding MB...") count;
    // CLI-level lines don't start with '['.
    static bool IsDecodeError(string line) => line.StartsWith("[")
        && (line.Contains("error while decoding", StringComparison.OrdinalIgnoreCase)
            || line.Contains("concealing", StringComparison.OrdinalIgnoreCase)
            || line.Contains("corrupt", StringComparison.OrdinalIgnoreCase)
            || line.Contains("Invalid NAL unit", StringComparison.OrdinalIgnoreCase)
            || line.Contains("ac-tex damaged", StringComparison.OrdinalIgnoreCase)
            || line.Contains("Error at MB", StringComparison.OrdinalIgnoreCase)
            || line.Contains("header damaged", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The first three messages count only when the line names this file; "moov atom not found" or
    /// a line starting with "Error opening input" count anywhere, because &amp;&amp; binds tighter
    /// than ||.
    /// </summary>
    static bool IsOpenError(string line, string path)
    {
        var fileName = System.IO.Path.GetFileName(path);
        return line.Contains(fileName) && (line.Contains("Invalid data found when processing input")
            || line.Contains("No such file") || line.Contains("Permission denied"))
            || line.Contains("moov atom not found") || line.StartsWith("Error opening input", StringComparison.Ordinal);
    }

    /// <summary>
    /// Example: hevc 3840×2160 yuv420p10le with smpte2084 gives "H.265/HEVC · 3840×2160 · 10-bit ·
    /// HDR". Dolby Vision replaces the HDR label instead of joining it, and the result is "—"
    /// without a main video.
    /// </summary>
    public string VideoSummary
    {
        get
        {
            var v = MainVideo;
            if (v is null) return "—";
            var s = new List<string> { CodecDisplay.Video(v.Codec, v.FourCC) };
            if (v.Width > 0) s.Add($"{v.Width}×{v.Height}");
            if (v.BitDepth > 8) s.Add($"{v.BitDepth}-bit");
            if (v.IsDolbyVision) s.Add("Dolby Vision");
            else if (v.IsHdr) s.Add("HDR");
            return string.Join(" · ", s);
        }
    }

    /// <summary>
    /// Identical labels collapse, e.g. two 6-channel ac3 tracks and one stereo aac give "Dolby
    /// Digital 5.1, AAC".
    /// </summary>
    public string AudioSummary => Audio.Count == 0 ? "—" : string.Join(", ", Audio.Select(a =>
        CodecDisplay.Audio(a.Codec, a.Profile) + (a.Channels > 2 ? " " + ChannelName(a.Channels) : "")).Distinct());

    /// <summary>
    /// Counts other than 6, 7 and 8 show as "Nch", e.g. 4 gives "4ch".
    /// </summary>
    static string ChannelName(int ch) => ch switch { 6 => "5.1", 8 => "7.1", 7 => "6.1", _ => ch + "ch" };
}
