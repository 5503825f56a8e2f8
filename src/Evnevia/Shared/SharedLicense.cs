using System.IO;
using System.Text;

namespace Evnevia.Shared;

/// <summary>Where a licence key is kept: a small text file, written by the key dialog and removed on
/// deactivation. Whether a key unlocks anything is decided by the app's own verify function alone.</summary>
static class SharedLicense
{
    /// <summary>True only when a key stored at <paramref name="licensePath"/>, or at
    /// <paramref name="sharedPath"/> (the All-Access key kept for all the maker's apps; null for none),
    /// passes <paramref name="verify"/>. No file or an unreadable one gives false.</summary>
    internal static bool IsUnlocked(string licensePath, Func<string, bool> verify, string? sharedPath) =>
        new[] { licensePath, sharedPath }.Any(p => p != null && ReadKey(p) is { } key && verify(key));

    /// <summary>The stored key; null when there is none or it can't be read.</summary>
    internal static string? ReadKey(string licensePath)
    {
        try { return File.Exists(licensePath) ? File.ReadAllText(licensePath, Encoding.UTF8).Trim() : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Stores the key; throws when the file can't be written.</summary>
    internal static void Store(string licensePath, string key)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(licensePath))!);
        File.WriteAllText(licensePath, key.Trim(), Encoding.UTF8);
    }

    /// <summary>Removes the stored key; throws when the file can't be deleted.</summary>
    internal static void Remove(string licensePath)
    {
        if (File.Exists(licensePath)) File.Delete(licensePath);
    }
}
