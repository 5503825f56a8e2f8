using System.Globalization;
using System.IO;

namespace TvVideoCheckerWPF.Core;

// TURN A PROBE RESULT INTO VERDICT + FIX PLAN
public static class Analyzer
{
    static Severity Sev(Support s) => s switch { Support.Risk => Severity.Risk, Support.No => Severity.Problem, _ => Severity.Ok };

    public static Analysis Analyze(MediaInfo mi, TvProfile p)
    {
        var a = new Analysis { Media = mi, Profile = p };
        var iss = a.Issues;
        void Add(string code, Severity s, FixKind fix, params string[] args)
        {
            if (s == Severity.Ok) return;
            iss.Add(new Issue(code, s, fix, args));
        }
        // A cut file counts as a FAT32 cut only when the drive is FAT32 and the reported size
        // reaches this threshold.
        bool mayBeTruncated = mi.Truncated && mi.DriveFormat.Equals("FAT32", StringComparison.OrdinalIgnoreCase)
            && mi.SizeBytes >= 4227858431L;
        // If the file could not be opened, nothing else can be judged, so the plan stays at None.
        if (mi.OpenFailed) { Add(mayBeTruncated ? "truncated_fat32" : mi.Truncated ? "open_truncated" : "open_failed", Severity.Problem, FixKind.None); return a; }
        var v = mi.MainVideo;
        if (v == null) { Add("no_video", Severity.Problem, FixKind.None); return a; }

        string cont = mi.Container;
        bool containerOk = p.SupportsContainer(cont);
        bool reEncVideo = false;                      // video must be re-encoded
        bool remux = false;                           // container-level fix

        // FAT32 can't hold a file near 4 GB, so a copy cut off there was cut by the file system,
        // not by a disk or cable fault.
        if (mi.Truncated)
        {
            // A cut-short AVI is a Problem, while other containers only count as a Risk.
            Add(mayBeTruncated ? "truncated_fat32" : "truncated", cont == "avi" ? Severity.Problem : Severity.Risk, FixKind.Remux);
            remux = true;
        }

        if (!containerOk)
        {
            Add("container", Severity.Problem, FixKind.Remux, ContainerName(cont));
            remux = true;
        }

        // A repack can move the stream into any of these three containers, so the codec only
        // forces a re-encode when none of them accepts it.
        if (!new[] { p.PreferredContainer, "mkv", "mp4" }.Any(t => p.VideoOk(t, v.Codec)))
        {
            // Not usable anywhere we'd accept — re-encode to what the profile likes.
            Add("vcodec", Severity.Problem, FixKind.Reencode, CodecDisplay.Video(v.Codec, v.FourCC));
            reEncVideo = true;
        }
        else if (containerOk && !p.VideoOk(cont, v.Codec))
        {
            // Usable as a codec, just not inside THIS container — a repack fixes it.
            Add("vcodec_container", Severity.Problem, FixKind.Remux, CodecDisplay.Video(v.Codec, v.FourCC), ContainerName(cont));
            remux = true;
        }

        if (v.Width > p.MaxWidth || v.Height > p.MaxHeight)
        {
            Add("resolution", Severity.Problem, FixKind.Reencode, $"{v.Width}×{v.Height}", $"{p.MaxWidth}×{p.MaxHeight}");
            reEncVideo = true;
        }
        else if (cont == "avi" && (v.Width > p.MaxAviWidth || v.Height > p.MaxAviHeight))
        {
            // AVI has its own, lower resolution cap.
            Add("avi_resolution", Severity.Risk, FixKind.Remux, $"{v.Width}×{v.Height}");
            remux = true;
        }

        // Anything taller than 1080 lines is held to the 4K frame-rate cap.
        double maxFps = v.Height > 1080 ? p.MaxFps4K : p.MaxFps;
        // The 0.5 tolerance lets rounding pass. For example, 30.4 fps against a cap of 30 is fine,
        // but 31 is flagged.
        if (v.Fps > maxFps + 0.5) { Add("fps", Severity.Risk, FixKind.Reencode, v.Fps.ToString("0.##", CultureInfo.InvariantCulture), maxFps.ToString("0", CultureInfo.InvariantCulture)); reEncVideo = true; }

        // Average bitrate above the profile's cap.
        double mbps = mi.AverageMbps;
        // The bitrate is reported only. FixKind.None keeps it out of the plan.
        if (mbps > p.MaxBitrateMbps)
            Add("bitrate", Severity.Risk, FixKind.None, mbps.ToString("0", CultureInfo.InvariantCulture), p.MaxBitrateMbps.ToString(CultureInfo.InvariantCulture));

        // 10-bit HEVC
        if (v.Codec == "hevc" && v.BitDepth > 8 && p.Hevc10Bit != Support.Yes) { Add("hevc10", Sev(p.Hevc10Bit), FixKind.Reencode); reEncVideo = true; }
        // 10-bit / 4:2:2 / 4:4:4 AVC
        if (v.Codec == "h264" && (v.BitDepth > 8 || v.Profile.Contains("High 10") || v.Profile.Contains("4:2:2") || v.Profile.Contains("4:4:4")))
        {
            // Add drops Ok severities, so this is recorded only when the profile lacks full
            // support.
            Add("h264_hi10", Sev(p.H264Hi10), FixKind.Reencode, v.Profile);
            if (p.H264Hi10 != Support.Yes) reEncVideo = true;
        }
        // HDR / Dolby Vision
        if (v.IsDolbyVision && p.DolbyVision != Support.Yes) Add("dolby_vision", Severity.Risk, FixKind.None);
        else if (v.IsHdr && p.Hdr != Support.Yes) Add("hdr", Severity.Risk, FixKind.None);

        // MPEG-4 ASP features: global motion compensation and quarter-pel.
        if (v.Codec == "mpeg4")
        {
            if (mi.Mpeg4Gmc) { Add("gmc", Sev(p.Mpeg4Gmc), FixKind.Reencode); if (p.Mpeg4Gmc != Support.Yes) reEncVideo = true; }
            if (mi.Mpeg4Qpel) { Add("qpel", Sev(p.Mpeg4Qpel), FixKind.Reencode); if (p.Mpeg4Qpel != Support.Yes) reEncVideo = true; }
        }

        // Packed B-frames in MPEG-4 ASP.
        bool packedReencodeWorthIt = false;
        if (mi.PackedBFrames && v.Codec == "mpeg4" && p.PackedBFrames != Support.Yes)
        {
            Add("packed", Sev(p.PackedBFrames), FixKind.Remux);
            remux = true;
            // The packed-frame fix is a repack that also unpacks the B-frames (CopyUnpackBFrames),
            // unless a full re-encode wins.
            packedReencodeWorthIt = true;
        }

        // Non-interleaved AVI — contents fine, index sloppy.
        if (cont == "avi" && mi.NonInterleaved)
        {
            Add("interleave", Severity.Risk, FixKind.Remux);
            remux = true;
        }

        // Decode errors are reported only; there is nothing to fix.
        if (mi.DecodeErrors) Add("decode_errors", Severity.Risk, FixKind.None);

        // Decide the target container: keep ours if usable, else the profile's preferred one.
        string target = cont is "mkv" or "mp4" && containerOk ? cont : p.PreferredContainer;
        // Even after the container choice, the video must still fit the chosen target. If neither
        // MKV nor MP4 takes it, the video is compressed.
        if (!reEncVideo && !p.VideoOk(target, v.Codec))
        {
            string? fit = new[] { "mkv", "mp4" }.FirstOrDefault(t => p.VideoOk(t, v.Codec));
            if (fit is not null) target = fit;          // a container that can carry the stream as is
            else reEncVideo = true;                     // no container takes it — compress
        }
        // A re-encode needs a target that can hold H.264.
        if (reEncVideo && !p.VideoOk(target, "h264")) target = p.PreferredContainer;

        var audPlan = new List<(AudioStream, AudioAction)>();
        int audioProblems = 0;                    // how many streams needed any attention at all
        var forced = new HashSet<AudioStream>();  // audio the target can HOLD but will not play
        foreach (var aus in mi.Audio)
        {
            // The issue is judged against the source container, while copying is judged against
            // the target. A stream can fail here and still be copied.
            string? aerr = AudioProblem(p, cont, aus, out var asev);
            // Whether this stream can be copied into the target untouched.
            bool audOk = AudioProblem(p, target, aus, out _) == null;
            if (aerr != null)
            {
                audioProblems++;
                // A stream that fits the target is fixed by the repack; otherwise it gets converted.
                Add(aerr, asev, audOk ? FixKind.Remux : FixKind.Audio, CodecDisplay.Audio(aus.Codec, aus.Profile), aus.Channels.ToString());

                if (audOk) remux = true;
            }
            // DTS out of an AVI is converted even where the target could carry it.
            if (audOk && cont == "avi" && aus.Codec == "dts") forced.Add(aus);
            // DTS that is forced out of an AVI goes through PickAudioTarget even though the target
            // could hold it.
            audPlan.Add((aus, audOk && !forced.Contains(aus) ? AudioAction.Copy : PickAudioTarget(p, target, aus)));
        }
        // When only some audio tracks fail, the file still plays on the others: downgrade to Risk.
        if (audioProblems > 0 && audioProblems < mi.Audio.Count)
            for (int n = 0; n < iss.Count; n++)
            {
                string code = iss[n].Code;
                // Only Problem-level audio codec issues are downgraded. The "_some" suffix changes
                // the code, so the message lookup needs those variants.
                if ((code == "acodec" || code == "dts" || code == "truehd") && iss[n].Severity == Severity.Problem)
                    iss[n] = iss[n] with { Severity = Severity.Risk, Code = iss[n].Code + "_some" };
            }
        // Silent video — nothing to fix
        if (mi.Audio.Count == 0) Add("no_audio", Severity.Risk, FixKind.None);
        // AVI with more than one audio stream.
        if (cont == "avi" && mi.Audio.Count > 1) { Add("avi_multiaudio", Severity.Risk, FixKind.Remux, mi.Audio.Count.ToString()); remux = true; }

        // Image subtitles in an MKV target may not show on the TV.
        if (mi.Subtitles.Any(s => s.IsImage) && p.ImageSubtitles != Support.Yes && target == "mkv")
            Add("image_subs", Severity.Risk, FixKind.None);

        // External .srt/.sub with a name that doesn't match the video, or in a legacy encoding.
        var looseSubs = mi.ExternalSubs.Where(x => !x.NameMatches).ToList();
        if (looseSubs.Count > 0)
            Add("sub_name", Severity.Risk, FixKind.Subtitles, looseSubs[0].FileName, Path.GetFileName(mi.Path));
        var legacySubs = mi.ExternalSubs.Where(x => x.Encoding == SubEncoding.Legacy).ToList();
        if (legacySubs.Count > 0)
            Add("sub_encoding", Severity.Risk, FixKind.Subtitles, legacySubs[0].FileName, Sidecars.CodePageName(legacySubs[0].CodePage));
        bool sidecarFixable = looseSubs.Count > 0 || legacySubs.Count > 0;

        // Precedence runs Reencode > Audio > Remux > Subtitles. Forced DTS conversions do not on
        // their own raise the plan to Audio.
        a.Plan.Kind = reEncVideo ? FixKind.Reencode
                    : audPlan.Any(x => x.Item2 != AudioAction.Copy && !forced.Contains(x.Item1)) ? FixKind.Audio
                    : remux      ? FixKind.Remux
                    : sidecarFixable ? FixKind.Subtitles
                    : FixKind.None;
        // With nothing to fix, the plan keeps its defaults and has no stream lists.
        if (a.Plan.Kind == FixKind.None) return a;

        a.Plan.Sidecars.AddRange(mi.ExternalSubs);     // muxed into the output
        a.Plan.Truncated = mi.Truncated;
        // A subtitles-only plan keeps the default container and lists no video, audio or embedded
        // subtitle actions.
        if (a.Plan.Kind == FixKind.Subtitles) return a; // nothing else applies

        a.Plan.TargetContainer = target;
        a.Plan.Video = reEncVideo ? VideoAction.Reencode : packedReencodeWorthIt ? VideoAction.CopyUnpackBFrames : VideoAction.Copy;
        if (reEncVideo)
        {
            // Compress to the target container's own resolution cap, not the profile's base cap:
            // an AVI that stays AVI keeps inside AVI limits.
            int outW = Math.Min(p.MaxWidth, cont == "avi" && target == "avi" ? p.MaxAviWidth : p.MaxWidth);
            int outH = Math.Min(p.MaxHeight, cont == "avi" && target == "avi" ? p.MaxAviHeight : p.MaxHeight);
            // The plan scales only when the source exceeds the cap. Otherwise the size fields stay
            // 0, meaning no scaling.
            if (v.Width > outW || v.Height > outH) { a.Plan.ScaleMaxWidth = outW; a.Plan.ScaleMaxHeight = outH; }
            // This uses the same 0.5 tolerance as detection, so the cap is set only when the fps
            // issue fired.
            if (v.Fps > maxFps + 0.5) a.Plan.FpsMax = maxFps;
        }
        a.Plan.Audio.AddRange(audPlan);
        foreach (var s in mi.Subtitles)
        {
            // MKV keeps every subtitle. Other targets convert text subtitles to mov_text and drop image
            // subtitles.
            if (target == "mkv") a.Plan.Subtitles.Add((s, SubAction.Copy));
            else a.Plan.Subtitles.Add((s, TextSubs.Contains(s.Codec) ? SubAction.ToMovText : SubAction.Drop));
        }
        return a;
    }

    /// <summary>
    /// Matching is case-insensitive. Any codec not listed here is dropped outside MKV.
    /// </summary>
    static readonly HashSet<string> TextSubs = new(StringComparer.OrdinalIgnoreCase) { "subrip", "srt", "ass", "ssa", "mov_text", "webvtt", "text" };

    // What's wrong with this audio stream for this target, if anything.
    static string? AudioProblem(TvProfile p, string c, AudioStream s, out Severity sev)
    {
        sev = Severity.Ok;
        if (s.Codec == "dts")
        {
            // A DTS profile naming HD, MA or X is judged by DtsHd support, and all other DTS by
            // Dts support.
            Support r = s.Profile.Contains("HD") || s.Profile.Contains("MA") || s.Profile.Contains("X") ? p.DtsHd : p.Dts;
            if (r != Support.Yes) { sev = Sev(r); return "dts"; }
            // Playable DTS, but not inside this container.
            if (!p.AudioOk(c, "dts") && p.SupportsContainer(c)) { sev = Severity.Problem; return "acodec"; }
            return null;
        }
        // TrueHD is judged only by profile support, with no container or channel check.
        if (s.Codec == "truehd") { if (p.TrueHd != Support.Yes) { sev = Sev(p.TrueHd); return "truehd"; } return null; }
        // The container can hold the audio but the TV can't play it there.
        if (p.SupportsContainer(c) && !p.AudioOk(c, s.Codec))
        { sev = Severity.Problem; return "acodec"; }
        // Unsupported container: the codec must fit the preferred container or MKV.
        if (!p.SupportsContainer(c) && !p.AudioOk(p.PreferredContainer, s.Codec) && !p.AudioOk("mkv", s.Codec))
        { sev = Severity.Problem; return "acodec"; }
        // The channel limit is checked only after every codec check passes, and it never applies
        // to DTS or TrueHD.
        if (s.Channels > p.MaxAudioChannels) { sev = Severity.Risk; return "channels"; }
        return null;
    }

    // Which codec to convert an unusable audio stream TO.
    static AudioAction PickAudioTarget(TvProfile p, string target, AudioStream s)
    {
        // Streams with more than two channels go to AC-3 when the target plays the profile's
        // multichannel fallback. Everything else prefers AAC.
        if (s.Channels > 2 && p.AudioOk(target, p.FallbackAudioMultichannel)) return AudioAction.ToAc3;
        if (p.AudioOk(target, "aac")) return AudioAction.ToAac;
        return AudioAction.ToAc3;   // AAC not playable in the target → AC-3
    }

    // Container display names.
    public static string ContainerName(string c) => c switch
    {
        "avi" => "AVI", "mkv" => "MKV", "mp4" => "MP4/MOV", "ts" => "TS/M2TS",
        "mpg" => "MPEG-PS", "wmv" => "WMV/ASF", "webm" => "WebM", "flv" => "FLV",
        "3gp" => "3GP", "rm" => "RealMedia", "ogg" => "OGM",
        // Unknown containers are shown upper-cased.
        var u => u.ToUpperInvariant(),
    };
}
