using System.IO;
using System.IO.Pipes;
using System.Text;

namespace TvVideoCheckerWPF;

/// <summary>
/// One running copy: a later launch hands its folder to the first copy over a named pipe and exits.
/// UI-free, so both sides can run in one process.
/// </summary>
internal static class SingleInstance
{
    // Per user, and CurrentUserOnly below keeps other users' processes off the pipe.
    static readonly string Name = "TvVideoChecker-" + Environment.UserName;
    const int ConnectTimeoutMs = 3000;

    /// <summary>Held for the process lifetime; the first copy is the one that created it.</summary>
    static Mutex? _mutex;

    /// <summary>The folder to check from the command line ("Open with"): a folder as it is, a file gives
    /// its folder, nothing usable gives null.</summary>
    internal static string? ParseFolder(string[] args)
    {
        foreach (var a in args)
        {
            if (Directory.Exists(a)) return a;
            if (File.Exists(a)) return Path.GetDirectoryName(Path.GetFullPath(a));
        }
        return null;
    }

    /// <summary>True for the first running copy only.</summary>
    internal static bool TryBecomePrimary()
    {
        _mutex = new Mutex(true, @"Local\" + Name, out bool created);
        return created;
    }

    /// <summary>Hands the folder (or nothing, to only bring the window forward) to the running copy;
    /// false when it can't be reached.</summary>
    internal static bool SendToPrimary(string? folder)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(ConnectTimeoutMs);
            var bytes = Encoding.UTF8.GetBytes(folder ?? "");
            pipe.Write(bytes);
            pipe.Flush();
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>For the primary's lifetime, each folder that a later copy sends reaches
    /// <paramref name="onFolder"/> ("" when it sent none).</summary>
    internal static void StartServer(Action<string> onFolder)
    {
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync();
                try
                {
                    using var reader = new StreamReader(pipe, Encoding.UTF8);
                    onFolder(await reader.ReadToEndAsync());
                }
                catch (IOException) { /* the other copy went away mid-message: wait for the next */ }
            }
        });
    }
}
