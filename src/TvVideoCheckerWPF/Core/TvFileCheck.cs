using System.IO;

namespace TvVideoCheckerWPF.Core;

public enum FixKind { None, Remux, Audio, Reencode, Subtitles }
public enum AudioAction { Copy, ToAc3, ToAac }
public enum VideoAction { Copy, CopyUnpackBFrames, Reencode }
public enum SubEncoding { Utf8, Utf16, Legacy }
public enum SubAction { Copy, ToMovText, Drop }
public enum Severity { Ok, Risk, Problem }

public static class OriginalCleanup
{
    // The original of a repaired file may go to the recycle bin. This requires BOTH files to open cleanly with a decoded duration, and
    // the lengths must match. The original of a file that needs fixing often shows its duration by estimation, and a comparison against
    // an estimate can look "fixed" when the output is actually shorter. Subtitle work keeps the original, because the extracted tracks
    // hold that content.
    public static bool MayRecycle(MediaInfo original, FixPlan plan, MediaInfo fixedInfo, bool resultOk, long outputBytes)
    {
        // A failed result or a plan of kind None never qualifies.
        if (!resultOk || (plan.Kind is (FixKind.None or FixKind.Subtitles))) return false;
        if (plan.Truncated || original.Truncated) return false;
        if (outputBytes <= 0 || fixedInfo.OpenFailed || fixedInfo.DecodeErrors || fixedInfo.ProbeTimedOut) return false;
        // Needed separately: LengthDiffers returns false when either duration is zero or negative,
        // which would read as matching lengths and allow recycling.
        if (original.Duration <= TimeSpan.Zero || fixedInfo.Duration <= TimeSpan.Zero) return false;
        return !LengthDiffers(original, fixedInfo);
    }

    // Duration mismatch between two read-ins: >1 % (at least 2 s)
    public static bool LengthDiffers(MediaInfo original, MediaInfo fixedInfo)
    {
        if (original.Duration <= TimeSpan.Zero || fixedInfo.Duration <= TimeSpan.Zero) return false;
        // Example: a 600 s original tolerates max(2, 6) = 6 s, so 593 s counts as different. Below
        // 200 s the 2 s floor applies.
        return Math.Abs((fixedInfo.Duration - original.Duration).TotalSeconds) > Math.Max(2.0, original.Duration.TotalSeconds * 0.01);
    }
}

public static class RecycleBin
{
    // Sends the given existing files to the Windows recycle bin, so backups stay restorable. Files on network or removable drives are
    // simply kept. The list of files that left their place is returned. Nothing is EVER deleted permanently.
    public static bool IsAvailableFor(string path)
    {
        // UNC roots, non-fixed drive types and paths that throw while resolving all return false.
        try { var root = Path.GetPathRoot(Path.GetFullPath(path)); return !string.IsNullOrEmpty(root) && !root.StartsWith(@"\\") && new DriveInfo(root).DriveType == DriveType.Fixed; }
        catch { return false; }
    }

    public static List<string> Send(IReadOnlyCollection<string> paths, IntPtr owner)
    {
        var existing = paths.Where(p => File.Exists(p) && IsAvailableFor(p)).ToList();
        if (existing.Count == 0) return [];
        // pFrom must end in two nulls: the Join, the trailing \0 and the marshalled string
        // terminator supply them. FOF_ALLOWUNDO is what routes the delete to the recycle bin.
        var op = new SHFILEOPSTRUCT
        {
            hwnd = owner, wFunc = FO_DELETE,
            pFrom = string.Join("\0", existing) + "\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_WANTNUKEWARNING
        };
        SHFileOperation(ref op);
        // The return code is ignored. Only files no longer present count as sent, so a cancelled
        // or partial run reports just the files that are gone.
        return existing.Where(p => !File.Exists(p)).ToList();
    }

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);
    private const uint FO_DELETE = 3; private const ushort FOF_SILENT = 0x0004, FOF_NOCONFIRMATION = 0x0010, FOF_ALLOWUNDO = 0x0040, FOF_WANTNUKEWARNING = 0x4000;
    /// <summary>
    /// Layout must match the native Unicode struct. fFlags is 16-bit and fAnyOperationsAborted is a
    /// 4-byte BOOL.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd; public uint wFunc; public string pFrom; public string pTo; public ushort fFlags;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings; public string lpszProgressTitle;
    }
}
