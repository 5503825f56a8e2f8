/*
 * These tests cover startup: how the folder to check is chosen from the command-line arguments,
 * and how a second launch passes its folder to the running copy through SingleInstance's server
 * instead of starting its own window.
 */
namespace TvVideoChecker.Tests;

/// <summary>The app's start: the folder from the command line, and one running copy.</summary>
public class StartTests : ClipTests
{
    [Fact]
    public void CommandLineGivesTheFolderToCheck()
    {
        var file = Path.Combine(Dir, "Movie.avi");
        File.WriteAllText(file, "");

        // A folder is taken as it is, and a file gives its containing folder. A missing path and a
        // flag give null.
        Assert.Equal(Dir, TvVideoCheckerWPF.SingleInstance.ParseFolder([Dir]));
        Assert.Equal(Dir, TvVideoCheckerWPF.SingleInstance.ParseFolder([file]));
        Assert.Null(TvVideoCheckerWPF.SingleInstance.ParseFolder([Path.Combine(Dir, "missing"), "--flag"]));
    }

    [Fact]
    public async Task FolderOfASecondCopyReachesTheFirst()
    {
        // No server is listening yet, so sending fails.
        Assert.False(TvVideoCheckerWPF.SingleInstance.SendToPrimary(Dir)); // no copy runs yet

        var received = new TaskCompletionSource<string>();
        // The server hands each folder it receives to the callback, and the callback completes the
        // task the test awaits.
        TvVideoCheckerWPF.SingleInstance.StartServer(folder => received.TrySetResult(folder));

        Assert.True(TvVideoCheckerWPF.SingleInstance.SendToPrimary(Dir));
        // The wait is bounded so that a message that never arrives fails the test instead of
        // hanging it.
        Assert.Equal(Dir, await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
