namespace TvVideoCheckerWPF.Core;

// Time left for a batch, measured in media time processed rather than in files: the file in
// flight counts with its own progress, so long files don't throw the estimate around.
public sealed class BatchEta
{
    double _doneMedia, _currentMedia;

    /// <summary>
    /// Negative input counts as 0. Clearing the current progress stops the finished file from being
    /// counted twice.
    /// </summary>
    public void FinishFile(double mediaSeconds) { _doneMedia += Math.Max(0, mediaSeconds); _currentMedia = 0; }
    public void Progress(double mediaSecondsOfCurrent) => _currentMedia = Math.Max(0, mediaSecondsOfCurrent);

    // null until there is something honest to say: at least 20 seconds elapsed and at least
    // one second of media done.
    public TimeSpan? Remaining(TimeSpan elapsed, double remainingMedia)
    {
        double done = _doneMedia + _currentMedia;
        if (elapsed.TotalSeconds < 20 || done < 1) return null;
        double mediaPerSec = done / elapsed.TotalSeconds;
        // For example, 600 s of media done in 60 s gives 10 s of media per second, so 3000 s
        // remaining gives 300 s.
        return TimeSpan.FromSeconds(Math.Max(0, remainingMedia) / mediaPerSec);
    }

    public static string Format(TimeSpan t, string h, string min, string lessThanMinute)
    {
        if (t.TotalMinutes < 1) return lessThanMinute;
        // The time is rounded to whole minutes. For example, 89.6 min becomes 90 and shows as "≈ 1
        // h 30 min".
        int m = (int)Math.Round(t.TotalMinutes);
        int hh = m / 60, mm = m % 60;
        return hh <= 0 ? $"≈ {mm} {min}" : mm <= 0 ? $"≈ {hh} {h}" : $"≈ {hh} {h} {mm} {min}";
    }
}
