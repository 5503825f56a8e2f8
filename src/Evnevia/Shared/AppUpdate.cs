using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Evnevia.Shared;

/// <summary>
/// Update check + applying.
///
/// Input is always <c>version.json</c> on the web — no version numbers hard-coded in URL.
/// The installer is downloaded from our site, its signature verified, and it is started
/// elevated and silent; it waits for this process to exit.
/// </summary>
internal sealed class AppUpdate
{
    /// <summary>
    /// There is no client-wide timeout. Limits are set per call instead: 10 seconds for
    /// version.json and a 60-second stall cap on the response headers and on each read while
    /// downloading.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// 1 GiB (1L &lt;&lt; 30 = 1,073,741,824 bytes). It is checked against Content-Length up front
    /// and again against the bytes actually read.
    /// </summary>
    private const long MaxBytes = 1L << 30;

    private readonly Window _owner;
    private readonly string _dataDir;
    private readonly string _siteUrl;
    private readonly string _installerName;
    private readonly string _currentVersion;
    private readonly Func<string> _lang;
    private readonly FrameworkElement _banner;
    private readonly TextBlock _msg;
    private readonly TextBlock _action;
    private readonly CheckBox _chkAuto;

    private State _state = State.None;
    private string? _latest;
    private int _percent;
    private string? _updatePath;
    private FileStream? _updateLock;
    private Task? _download;
    private bool _launched;
    private bool _silent;

    /// <summary>Reads <c>version.json</c> on <paramref name="siteUrl"/> and manages banner UI.</summary>
    internal AppUpdate(Window owner, string siteUrl, string installerName, string currentVersion, string licensePath,
                       Func<string> currentLang,
                       FrameworkElement banner, TextBlock lblMsg, TextBlock lblAction)
    {
        _owner = owner;
        // Trailing slashes are dropped so URLs built as _siteUrl + "/…" get exactly one separator.
        _siteUrl = siteUrl.TrimEnd('/');
        _installerName = installerName;
        _currentVersion = currentVersion;
        // The auto-update flag file lives next to the license file. Only a null directory falls
        // back to the temp folder.
        _dataDir = Path.GetDirectoryName(licensePath) ?? Path.GetTempPath();
        _lang = currentLang;
        _banner = banner;
        _msg = lblMsg;
        _action = lblAction;

        // Checkbox next to the action link:
        // check the box = download new versions in the background and install them on exit.
        // The toggle changes only what happens *after* a new version is found.
        _chkAuto = new CheckBox
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0),
            Foreground = lblMsg.Foreground,
            Cursor = System.Windows.Input.Cursors.Hand,
            IsChecked = AutoEnabled,
            Template = BannerCheckTemplate(),
            Background = Brushes.Transparent
        };
        // If a found version is not yet downloaded, or it was declined or failed, checking the box
        // starts the download right away. In Downloading, Verifying or Ready it only stores the
        // setting.
        _chkAuto.Checked += (_, _) =>
        {
            AutoEnabled = true;
            if (_state is State.Available or State.Declined or State.Failed)
                _download = DownloadAsync();
        };
        _chkAuto.Unchecked += (_, _) => AutoEnabled = false;

        // The checkbox goes right after the action label. If that label's parent is not a Panel,
        // the checkbox is never shown.
        if (lblAction.Parent is Panel parent)
            parent.Children.Insert(parent.Children.IndexOf(lblAction) + 1, _chkAuto);

        // Without a running Application there is no exit hook, so nothing installs on close.
        if (Application.Current is not null)
            Application.Current.Exit += (_, _) => InstallOnExit();

        // Runs on every construction, before any download of this run.
        CleanOldDownloads();
    }

    private string AutoFlag => Path.Combine(_dataDir, "auto-update");

    /// <summary>
    /// When on, a new version is downloaded and signature-verified silently and
    /// installed when the app exits.
    /// </summary>
    internal bool AutoEnabled
    {
        // The setting is only whether the flag file exists; its content is never read. Any I/O
        // error reads as off.
        get { try { return File.Exists(AutoFlag); } catch { return false; } }
        set
        {
            try
            {
                // Write and delete failures are swallowed, so the toggle may not survive a
                // restart.
                if (value) { Directory.CreateDirectory(_dataDir); File.WriteAllText(AutoFlag, "1"); }
                else if (File.Exists(AutoFlag)) File.Delete(AutoFlag);
            }
            catch { }
        }
    }

    /// <summary>Asks the web for the current version and displays/downloads the update if there is one.</summary>
    internal async Task CheckAsync()
    {
        try
        {
            // version.json is a tiny static web file; if the network hangs,
            // the banner simply never appears.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var body = await Http.GetStringAsync(_siteUrl + "/version.json", cts.Token);
            // Only the first "version" string value in the body is used. There is no JSON parsing,
            // so a missing or non-string value ends the check quietly.
            var latest = Regex.Match(body, @"""version""\s*:\s*""([^""]+)""");
            if (!latest.Success) return;

            var latestVersion = latest.Groups[1].Value.Trim();
            // Equal, older or unparseable versions end the check with no banner.
            if (!IsNewer(latestVersion, _currentVersion)) return;
            _latest = latestVersion;

            if (AutoEnabled)
            {
                // Silent until something goes wrong — a popup in the user's face is
                // what the toggle exists to avoid. A verify or network failure still
                // raises the banner via Render.
                _silent = true;
                // _latest must be set before this call, or DownloadAsync returns at once.
                _download = DownloadAsync();
            }
            else
            {
                _state = State.Available;
                Render();
            }
        }
        catch (OperationCanceledException) { /* banner stays hidden */ }
        catch (Exception) { /* no network — no banner */ }
    }

    /// <summary>
    /// Both sides must parse as System.Version, so a leading "v" makes the result false. Missing
    /// parts count as lower: 1.2.0 is newer than 1.2, and 1.10 is newer than 1.9.
    /// </summary>
    internal static bool IsNewer(string latest, string current) =>
        Version.TryParse(latest, out var a) && Version.TryParse(current, out var b) && a > b;

    // ---- banner UI ------------------------------------------------------

    internal async void OnActionClick()
    {
        // the click releases the toggle the last unattended download was launched under
        _silent = false;
        switch (_state)
        {
            case State.Available or State.Ready or State.Declined:
                if (_updatePath is null)
                {
                    // Reuses a download already running, from the checkbox or the automatic path,
                    // instead of starting a second one into another folder.
                    _download ??= DownloadAsync();
                    await _download;
                    _download = null;
                    // Only a verified download reaches InstallNow. DownloadAsync has already
                    // rendered any failure.
                    if (_state != State.Ready) return;
                }
                InstallNow();
                break;
            case State.Failed:
                ProKeyDialog.OpenUrl(_siteUrl);
                break;
        }
    }

    /// <summary>
    /// The banner redraws itself on background events. A language change has to go through
    /// it, or the label and the checkbox caption keep the previous language until the next
    /// background event.
    /// </summary>
    internal void Relabel() => Render();

    private async Task DownloadAsync()
    {
        // Without a found version nothing starts, and the state stays as it was.
        if (_latest is null) return;
        _state = State.Downloading;
        _percent = 0;
        Render();
        try
        {
            // A fresh GUID folder per attempt lets FileMode.CreateNew succeed on retries, even
            // while an earlier file is still locked.
            var dir = Path.Combine(DownloadRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, _installerName);

            // Installer name comes from the app — version.json doesn't redirect user's machine anywhere
            // else, domain check still applies after redirect.
            var url = $"{_siteUrl}/{Uri.EscapeDataString(_installerName)}";
            if (!IsEvneviaUrl(url)) throw new InvalidOperationException("not a evnevia.com URL");

            // The stall cap starts before the request, so a server that never answers fails too.
            using var stall = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stall.Token))
            {
                resp.EnsureSuccessStatusCode();
                // RequestMessage.RequestUri holds the final URI after HttpClient followed
                // redirects, so this catches a redirect off the domain.
                if (!IsEvneviaUrl(resp.RequestMessage?.RequestUri?.AbsoluteUri))
                    throw new InvalidOperationException("redirected away");
                var total = resp.Content.Headers.ContentLength;
                // A null Content-Length passes here; the running total below still caps the size.
                if (total > MaxBytes) throw new InvalidDataException("too large");

                await using var src = await resp.Content.ReadAsStreamAsync();
                await using var dst = new FileStream(path, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 81920, useAsync: true);
                var buf = new byte[81920];
                long done = 0;
                while (true)
                {
                    // progress is per read: without a cap, a download that stops sending forever shows no error
                    stall.CancelAfter(TimeSpan.FromSeconds(60));
                    var n = await src.ReadAsync(buf, stall.Token);
                    if (n <= 0) break;
                    done += n;
                    if (done > MaxBytes) throw new InvalidDataException("too large");
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    // Percent of Content-Length: 40,000,000 of 80,000,000 bytes gives 50. Without
                    // a length it stays 0. Render runs only when the whole percent changes, so
                    // about 100 redraws at most.
                    var pct = total > 0 ? (int)(done * 100 / total.Value) : 0;
                    if (pct != _percent) { _percent = pct; Render(); }
                }
            }

            _state = State.Verifying;
            Render();

            // Hold the file open through verify and install, so its content can't be
            // swapped after the signature check.
            // A lock left by an earlier download (declined or failed launch) is released first.
            _updateLock?.Dispose();
            _updateLock = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The check runs off the UI thread. FileShare.Read on the held lock still lets the
            // verifier and the installer open the file for reading.
            if (!await Task.Run(() => InstallerSignature.IsSignedByEvnevia(path)))
            {
                _updateLock.Dispose();
                _updateLock = null;
                try { File.Delete(path); } catch { }
                throw new InvalidDataException("bad signature");
            }

            // _updatePath is set only after a passed signature check, and Launch does nothing
            // without it.
            _updatePath = path;
            _state = State.Ready;
        }
        catch (Exception)
        {
            // Any failure, including size, redirect, stall or signature, ends in Failed, whose
            // action opens the website.
            _state = State.Failed;
        }
        Render();
    }

    private void InstallNow()
    {
        if (!Launch(relaunch: true)) { Render(); return; }  // canceled UAC (or starting fails) — stay in current process
        _owner.Close();
    }

    /// <summary>After closing the app, a pending update applies silently.</summary>
    private void InstallOnExit()
    {
        // On exit, installs only a verified download, only while the toggle is still on, and not
        // if the installer was already started.
        if (_launched || _state != State.Ready || !AutoEnabled) return;
        Launch(relaunch: false);
    }

    /// <summary>
    /// Starts the downloaded installer elevated and silent. It waits for this process
    /// to exit on its own — we're not waiting for the installer.
    /// </summary>
    private bool Launch(bool relaunch)
    {
        // A second call never starts another installer; once launched it just reports true again.
        if (_updatePath is null || _launched) return _launched;

        _state = State.WaitingForUac;
        Render();

        // WAITPID carries this process's id so the installer can wait for it to exit. RELAUNCH is
        // added only when the user chose to install now.
        var args = $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-"
                   + $" /CLOSEAPPLICATIONS /WAITPID={Environment.ProcessId}"
                   + (relaunch ? " /RELAUNCH=1" : "");
        try
        {
            // UseShellExecute is required for the "runas" verb, which raises the elevation prompt.
            var psi = new ProcessStartInfo(_updatePath, args) { UseShellExecute = true, Verb = "runas" };
            using var p = Process.Start(psi);
            _launched = p is not null;
            _state = _launched ? State.Ready : State.Failed;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 is the Windows cancel code raised when the user dismisses the elevation prompt.
            // Declined keeps the downloaded file and offers a retry.
            _state = State.Declined;
        }
        catch
        {
            _state = State.Failed;
        }
        return _launched;
    }

    private void Render()
    {
        // Background continuations may call this off the UI thread, so it reposts itself to the
        // window's dispatcher instead of touching controls.
        if (!_owner.Dispatcher.CheckAccess())
        {
            _owner.Dispatcher.BeginInvoke(Render);
            return;
        }
        // Strings are looked up on every render, so a language change shows at the next call.
        var tr = Texts(_lang);
        var v = _latest ?? "";
        var (msg, actionText) = _state switch
        {
            State.Available => (string.Format(tr("up_avail"), v), tr("up_now")),
            State.Downloading => (string.Format(tr("up_dl"), v, _percent), (string?)null),
            State.Verifying => (tr("up_verify"), (string?)null),
            State.Ready => (string.Format(AutoEnabled ? tr("up_ready_auto") : tr("up_ready"), v),
                             tr("up_restart")),
            State.WaitingForUac => (tr("up_uac"), (string?)null),
            State.Declined => (tr("up_declined"), tr("up_retry")),
            State.Failed => (tr("up_failed"), tr("up_web")),
            _ => ("", (string?)null)
        };
        // Silent download: no banner while downloading and verifying.
        if (_state == State.None || (_silent && _state is State.Downloading or State.Verifying)) return;
        _msg.Text = msg;
        _action.Text = actionText ?? "";
        _action.Visibility = actionText is null ? Visibility.Collapsed : Visibility.Visible;
        _chkAuto.Content = tr("up_auto");
        _chkAuto.ToolTip = tr("up_auto_tip");
        // Re-syncs the box with the flag file, whose write may have failed.
        _chkAuto.IsChecked = AutoEnabled;
        _banner.Visibility = Visibility.Visible;
    }

    // ---- checkbox template ----------------------------------------------

    /// <summary>
    /// Checkbox whose box stays <b>transparent</b> until checked, then fills with a
    /// <b>translucent white</b> + a checkmark.
    /// </summary>
    private static ControlTemplate BannerCheckTemplate()
    {
        var root = new FrameworkElementFactory(typeof(StackPanel), "root");
        root.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        root.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // A transparent brush, unlike no brush, is hit-testable, so a click in the gap between box
        // and caption still toggles the box.
        root.SetValue(Panel.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));

        var box = new FrameworkElementFactory(typeof(Border), "box");
        box.SetValue(FrameworkElement.WidthProperty, 15.0);
        box.SetValue(FrameworkElement.HeightProperty, 15.0);
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        box.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
        box.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.ForegroundProperty));
        box.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        box.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var mark = new FrameworkElementFactory(typeof(TextBlock), "mark");
        mark.SetValue(TextBlock.TextProperty, "✓");
        mark.SetValue(TextBlock.FontSizeProperty, 11.0);
        mark.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        mark.SetValue(TextBlock.ForegroundProperty, new TemplateBindingExtension(Control.ForegroundProperty));
        mark.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        mark.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The negative top margin lifts the glyph by 2 inside the 15-unit box.
        mark.SetValue(FrameworkElement.MarginProperty, new Thickness(0, -2, 0, 0));
        mark.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        box.AppendChild(mark);

        root.AppendChild(box);

        var label = new FrameworkElementFactory(typeof(ContentPresenter));
        label.SetValue(FrameworkElement.MarginProperty, new Thickness(7, 0, 0, 0));
        label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        root.AppendChild(label);

        var template = new ControlTemplate(typeof(CheckBox)) { VisualTree = root };

        var checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        checkedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "mark"));
        // Alpha 0x38 is 56 of 255, so about 22 % opaque white.
        checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty,
            new SolidColorBrush(Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF)), "box"));

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85, "root"));

        var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "box"));

        template.Triggers.Add(checkedTrigger);
        template.Triggers.Add(hover);
        template.Triggers.Add(focus);
        return template;
    }

    // ---- networking utils -----------------------------------------------

    /// <summary>
    /// Only our site (and its subdomains) via https://.
    /// Keeps a compromised/tampered response from directing the download wherever it wants.
    /// </summary>
    internal static bool IsEvneviaUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps
        && (u.Host.Equals("evnevia.com", StringComparison.OrdinalIgnoreCase)
            || u.Host.EndsWith(".evnevia.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>Temp where we download the update. Cleaned only on the next run.</summary>
    private static string DownloadRoot =>
        Path.Combine(Path.GetTempPath(), "Evnevia", "Updates");

    /// <summary>
    /// Drop leftovers of earlier downloads: per-guid folders older than an hour.
    /// A folder that can't be deleted (still in use, no access) is skipped.
    /// </summary>
    private static void CleanOldDownloads()
    {
        try
        {
            if (!Directory.Exists(DownloadRoot)) return;
            foreach (var dir in Directory.GetDirectories(DownloadRoot))
            {
                try
                {
                    // Only folders created over an hour ago are removed; a 30-minute-old folder
                    // stays until a later run.
                    if (Directory.GetCreationTimeUtc(dir) < DateTime.UtcNow.AddHours(-1))
                        Directory.Delete(dir, true);
                }
                catch { }
            }
        }
        catch { }
    }

    // ---- localization (4 languages) -------------------------------------

    /// <summary>
    /// Update-banner strings follow the app's current language, not the OS locale
    /// ("cs" maps to the "cz" table). Fallback chain: current language → en → raw key.
    /// </summary>
    internal static Func<string, string> Texts(Func<string> currentLang) =>
        key =>
        {
            var lang = currentLang();
            // For example, "fr" has no table and reads English, and a key missing from English
            // shows as the key itself.
            if (lang == "cs") lang = "cz";
            if (T.TryGetValue(lang, out var table) && table.TryGetValue(key, out var s)) return s;
            return T["en"].TryGetValue(key, out var en) ? en : key;
        };

    private static readonly Dictionary<string, Dictionary<string, string>> T = new()
    {
        ["sk"] = new()
        {
            ["up_avail"] = "↑ Dostupná nová verzia v{0} —",
            ["up_now"] = "Aktualizovať teraz",
            ["up_auto"] = "Aktualizovať automaticky",
            ["up_auto_tip"] = "Nové verzie sa stiahnu na pozadí a nainštalujú po zatvorení appky. Windows sa raz opýta na povolenie.",
            ["up_dl"] = "Sťahujem verziu v{0}… {1} %",
            ["up_verify"] = "Overujem podpis inštalátora…",
            ["up_ready"] = "Verzia v{0} je pripravená —",
            ["up_ready_auto"] = "Verzia v{0} sa nainštaluje po zatvorení appky —",
            ["up_restart"] = "Reštartovať a nainštalovať",
            ["up_uac"] = "Potvrďte inštaláciu v okne Windows…",
            ["up_declined"] = "Inštalácia bola zrušená —",
            ["up_retry"] = "Skúsiť znova",
            ["up_failed"] = "Aktualizáciu sa nepodarilo stiahnuť —",
            ["up_web"] = "Stiahnuť z webu ↗",
        },
        ["en"] = new()
        {
            ["up_avail"] = "↑ New version v{0} available —",
            ["up_now"] = "Update now",
            ["up_auto"] = "Update automatically",
            ["up_auto_tip"] = "New versions download in the background and install when you close the app. Windows asks for permission once.",
            ["up_dl"] = "Downloading v{0}… {1} %",
            ["up_verify"] = "Checking the installer signature…",
            ["up_ready"] = "Version v{0} is ready —",
            ["up_ready_auto"] = "Version v{0} installs when you close the app —",
            ["up_restart"] = "Restart and install",
            ["up_uac"] = "Confirm the installation in the Windows prompt…",
            ["up_declined"] = "Installation cancelled —",
            ["up_retry"] = "Try again",
            ["up_failed"] = "The update could not be downloaded —",
            ["up_web"] = "Download from the website ↗",
        },
        ["cz"] = new()
        {
            ["up_avail"] = "↑ Dostupná nová verze v{0} —",
            ["up_now"] = "Aktualizovat nyní",
            ["up_auto"] = "Aktualizovat automaticky",
            ["up_auto_tip"] = "Nové verze se stáhnou na pozadí a nainstalují po zavření aplikace. Windows se jednou zeptá na povolení.",
            ["up_dl"] = "Stahuji verzi v{0}… {1} %",
            ["up_verify"] = "Ověřuji podpis instalátoru…",
            ["up_ready"] = "Verze v{0} je připravena —",
            ["up_ready_auto"] = "Verze v{0} se nainstaluje po zavření aplikace —",
            ["up_restart"] = "Restartovat a nainstalovat",
            ["up_uac"] = "Potvrďte instalaci v okně Windows…",
            ["up_declined"] = "Instalace byla zrušena —",
            ["up_retry"] = "Zkusit znovu",
            ["up_failed"] = "Aktualizaci se nepodařilo stáhnout —",
            ["up_web"] = "Stáhnout z webu ↗",
        },
        ["de"] = new()
        {
            ["up_avail"] = "↑ Neue Version v{0} verfügbar —",
            ["up_now"] = "Jetzt aktualisieren",
            ["up_auto"] = "Automatisch aktualisieren",
            ["up_auto_tip"] = "Neue Versionen werden im Hintergrund geladen und beim Schließen der App installiert. Windows fragt einmal nach der Erlaubnis.",
            ["up_dl"] = "Lade v{0}… {1} %",
            ["up_verify"] = "Prüfe die Signatur des Installers…",
            ["up_ready"] = "Version v{0} ist bereit —",
            ["up_ready_auto"] = "Version v{0} wird beim Schließen der App installiert —",
            ["up_restart"] = "Neu starten und installieren",
            ["up_uac"] = "Bitte die Installation im Windows-Fenster bestätigen…",
            ["up_declined"] = "Installation abgebrochen —",
            ["up_retry"] = "Erneut versuchen",
            ["up_failed"] = "Das Update konnte nicht geladen werden —",
            ["up_web"] = "Von der Website laden ↗",
        },
    };

    /// <summary>
    /// Only None keeps the banner hidden. Every other state draws it, except Downloading and
    /// Verifying during a silent download.
    /// </summary>
    private enum State
    {
        None,
        Available,
        Downloading,
        Verifying,
        Ready,
        WaitingForUac,
        Declined,
        Failed,
    }

}
