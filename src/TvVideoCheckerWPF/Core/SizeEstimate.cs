using TvVideoCheckerWPF.Ffmpeg;

namespace TvVideoCheckerWPF.Core;

/// <summary>Output size guess from the fix kind and the reencode quality setting. Rough by design.</summary>
public static class SizeEstimate
{
    /// <summary>Quality 50..100 maps linearly to 0.5..1.25 times the source size; a downscale shrinks it further.</summary>
    public static long OutputBytes(MediaInfo mi, FixPlan plan, long sourceBytes, int quality)
    {
        switch (plan.Kind)
        {
            case FixKind.Subtitles: return 0;
            case FixKind.Remux:
            case FixKind.Audio: return sourceBytes;
            case FixKind.Reencode:
                var q = Math.Clamp(quality, 50, 100);
                // Quality is clamped first, so 50 gives 0.5, 100 gives 1.25 and 80 gives 0.5 +
                // 0.75 × 30 / 50 = 0.95.
                var factor = 0.5 + 0.75 * (q - 50) / 50.0;
                var video = mi.MainVideo;
                if (plan.ScaleMaxWidth > 0 && video is { Width: > 0, Height: > 0 })
                {
                    // The tighter of the width and height ratios wins, capped at 1 so a target
                    // larger than the source never grows the estimate. For example, 1920 wide to
                    // 1280 gives r ≈ 0.667 and a factor of about 0.54.
                    var r = Math.Min(1.0, Math.Min((double)plan.ScaleMaxWidth / video.Width,
                        plan.ScaleMaxHeight > 0 ? (double)plan.ScaleMaxHeight / video.Height : 1));
                    factor *= Math.Pow(r * r, 0.75); // size scales with pixel count to the power 0.75
                }
                return (long)(sourceBytes * factor);
            default: return 0;
        }
    }
}
