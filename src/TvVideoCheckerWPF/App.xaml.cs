using System.Windows;
using Evnevia.Shared;

namespace TvVideoCheckerWPF;

public partial class App : Application
{
    /// <summary>
    /// Installed in the constructor so crashes during startup are logged too.
    /// </summary>
    public App() => CrashLog.Install(this, "TV Video Checker");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var folder = SingleInstance.ParseFolder(e.Args);
        // Second launch: forward its folder to the already-running instance -> exit (first launch becomes primary and keeps running)
        if (!SingleInstance.TryBecomePrimary() && SingleInstance.SendToPrimary(folder))
        {
            Shutdown();
            return;
        }

        // Also reached when forwarding to the primary fails, so this copy opens its own window.
        var main = new MainWindow(folder);
        MainWindow = main;
        main.Show();
    }
}
