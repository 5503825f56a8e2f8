namespace Evnevia.Shared;

/// <summary>Paths of the Windows programs that the apps start, resolved so that no program of the same
/// name on PATH or in the working folder is started instead.</summary>
static class SafeShell
{
    internal static string ExplorerPath =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
}
