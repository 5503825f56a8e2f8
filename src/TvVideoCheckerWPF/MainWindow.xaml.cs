/*
 * Main window: it scans a folder for video files, probes and analyzes each one for the selected TV
 * profile, and keeps settings, language, theme, licence state and drive notifications. The
 * constructor ties the filtered collection view to PassesFilter, loads the language and settings
 * before ApplyLanguage labels everything, and on Loaded starts the single-instance server and an
 * optional start-folder scan. ScanAsync is the main data path: it lists files, probes them in
 * parallel through a persistent cache, then marks items whose repaired copy already exists. Scans
 * and repairs share _busy through SetBusy and _cts for cancelling.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TvVideoCheckerWPF.Core;

namespace TvVideoCheckerWPF;

public partial class MainWindow : Window
{
    private const string AppVersion = "1.1.3";
    private const string WebUrl = "https://tvchecker.example";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    private const string BuyProUrl = "https://buy.stripe.com/YOUR_PAYMENT_LINK";

    // Color palette
    private static readonly Brush BrOk = Frozen("#16A34A");
    private static readonly Brush BrRisk = Frozen("#D97706");
    private static readonly Brush BrProblem = Frozen("#DC2626");
    private static readonly Brush BrPending = Frozen("#94A3B8");
    private static readonly Brush BrBusy = Frozen("#0891B2");
    private static readonly Brush BrError = Frozen("#9F1239");
    private static readonly Brush BrNoFix = Frozen("#64748B");
    /// <summary>
    /// PlanBrush colors the planned-output part of the disk bars while the plan fits the free
    /// space.
    /// </summary>
    private static readonly Brush PlanBrush = Frozen("#F59E0B");

    // Feature keys shown in the upsell dialog
    private static readonly string[] UpsellFeatureKeys = { "upf_fix", "upf_lossless", "upf_reencode", "upf_batch", "upf_settings" };

    /// <summary>
    /// ScanAsync's semaphore lets at most three probes run at once.
    /// </summary>
    private const int MaxParallelProbes = 3;

    // ---- State -----------------------------------------------------------
    private bool _isDark;
    /// <summary>
    /// True while a scan or repair runs. Only SetBusy assigns it, and it blocks new scans, drops
    /// and repairs.
    /// </summary>
    private bool _busy;
    private Evnevia.Shared.AppUpdate? _appUpdate;
    /// <summary>
    /// Token source of the running scan or repair, and null when idle. The cancel button and window
    /// closing cancel it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private System.Windows.Media.Animation.Storyboard? _scanStoryboard;
    /// <summary>
    /// While true, SaveSettings does nothing, so control changes made by code during loading or
    /// relabeling do not overwrite the settings file.
    /// </summary>
    private bool _loadingSettings;
    /// <summary>
    /// Falls back to the first profile when no item with a string tag is selected.
    /// </summary>
    private TvProfile Profile =>
        cboProfile.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: string id } ? TvProfiles.ById(id) : TvProfiles.All[0];

    private static string AppDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TvVideoChecker");
    private static string SettingsPath => Path.Combine(AppDataDir, "settings.dat");
    private static string LangPath => Path.Combine(AppDataDir, "language.dat");
    private static string ProbeCachePath => Path.Combine(AppDataDir, "probe-cache.json");
    /// <summary>
    /// Looks up the key in the current language, then in English, and finally returns the key
    /// itself, so a missing translation shows up as its key.
    /// </summary>
    private string T(string key)
    {
        if (Strings.TR.TryGetValue(_lang, out var t) && t.TryGetValue(key, out var v)) return v;
        return Strings.TR["en"].TryGetValue(key, out var fb) ? fb : key;
    }
    /// <summary>
    /// string.Format throws FormatException when the template's placeholders do not match the
    /// arguments; IssueText catches that case.
    /// </summary>
    private string T(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, T(key), args);

    // Short display name of a format group
    private string FormatShortName(string id) => id switch { "other" => T("fmt_other_short"), "webm" => "WebM", _ => id.ToUpperInvariant() };

    /// <summary>
    /// Ids of the enabled format groups. It starts with every group, matching the check boxes that
    /// BuildFormatChecks creates ticked.
    /// </summary>
    private readonly HashSet<string> _formats = new(MediaInfo.FormatGroups.Select(g => g.Id));
    /// <summary>
    /// The only values LoadLanguage accepts from the saved language file.
    /// </summary>
    private static string[] LangCodes => ["sk", "en", "cz", "de"];
    private string _lang = "sk";
    private string _filter = "all";
    public ObservableCollection<FileItem> Items { get; } = new();
    private readonly string _licensePath = Path.Combine(AppDataDir, "license.dat");

    // ---- USB drive plugged in ----
    private string? _usbDrive;
    /// <summary>
    /// _usbDrive and _usbName keep the last arrived volume until its banner is used or closed.
    /// </summary>
    private string _usbName = "";
    /// <summary>
    /// Root of the last started scan, null before the first. It is the base for output folders and
    /// disk info.
    /// </summary>
    private string? _scanRoot;
    private readonly Dictionary<string, System.Windows.Media.Imaging.BitmapSource> _previewCache = new();
    /// <summary>
    /// These three values are written by UpdateCounts and read by UpdateDiskLabel.
    /// </summary>
    private long _selectedBytes;
    private long _plannedBytes;
    private int _selectedCount;
    private (string Name, long Free, long Total)? _srcDisk;
    private (string Name, long Free, long Total)? _outDisk;
    /// <summary>
    /// Generation counter that lets only the latest RefreshDiskInfo call apply its result.
    /// </summary>
    private int _diskGen;

    // ---- Preview frame from the video ----
    private int _previewSeq;
    /// <summary>
    /// Set by LoadPreview and read by UpdatePreviewVisibility together with the panel height.
    /// </summary>
    private bool _previewWanted;

    private readonly ICollectionView _view;
    // Controls that open the upsell in the Free version
    private (FrameworkElement, string)[] _lockedZones = Array.Empty<(FrameworkElement, string)>();

    public MainWindow(string? startFolder = null)
    {
        InitializeComponent();
        // The footer button gets delegates for the licence check, the current language and opening
        // the upsell.
        Evnevia.Shared.ProPromo.AttachFooterButton(proCard, btnFooterPro, Color.FromRgb(8, 145, 178),
            () => LicenseValidator.IsProUnlocked(_licensePath), () => _lang, () => ShowUpsell(null));
        InitLockedZones();
        // The view and its filter are set before anything in the constructor refreshes them,
        // because UpdateCounts, ShowDetail and the profile handler use _view.
        _view = CollectionViewSource.GetDefaultView(Items);
        _view.Filter = o => o is FileItem i && PassesFilter(i);
        listFiles.ItemsSource = _view;
        // The language is loaded first. ApplyLanguage runs after LoadSettings, so it can relabel
        // the output choices while keeping the index that LoadSettings selected.
        _lang = LoadLanguage();
        PopulateProfiles();
        BuildFormatChecks();
        LoadSettings();
        ApplyLanguage();
        lblVersion.Text = "v" + AppVersion;
        UpdateProUI();
        UpdateCounts();
        ShowDetail(null);
        RefreshDiskInfo();
        // The disk info follows the source box only until a scan sets _scanRoot.
        txtSource.LostFocus += (_, _) => { if (_scanRoot == null) RefreshDiskInfo(); };
        txtOutFolder.LostFocus += (_, _) => RefreshDiskInfo();

        // Checks online for a newer version and shows the banner.
        _ = CheckForUpdateAsync();

        // Folders passed by another instance, then the start folder.
        Loaded += (_, _) =>
        {
            // Folders from other instances are passed to the dispatcher, so the server callback
            // can come from any thread.
            SingleInstance.StartServer(folder => Dispatcher.BeginInvoke(new Action(() => AcceptExternalFolder(folder))));
            // Without ffmpeg the start folder is not scanned.
            if (!EnsureFfmpeg()) return;
            if (startFolder != null)
                AcceptExternalFolder(startFolder);
        };
    }

    // Accepts a folder passed by another instance (e.g. a second 'Open with' run).
    // While busy, the folder is only put into the source box.
    private void AcceptExternalFolder(string folder)
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Brings the window to the front (Topmost off again at once).
        Topmost = true;
        Topmost = false;
        // An empty or missing folder only brings the window forward.
        if (folder.Length == 0 || !Directory.Exists(folder)) return;
        if (_busy) { txtSource.Text = folder; lblStatus.Text = T("busy_queued", folder); return; }
        txtSource.Text = folder;
        BtnScan_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Sets every visible text from the current language, then repaints rows, counts and the detail
    /// panel. It runs at startup and after each language change.
    /// </summary>
    private void ApplyLanguage()
    {
        // Header + source
        lblSubtitle.Text = T("subtitle");
        lblSourceLabel.Text = T("src");
        btnBrowseSource.Content = T("browse");

        // Display settings
        lblProfileLabel.Text = T("profile");
        lblFormatsTitle.Text = T("fmt_title");
        btnFmtAll.Content = T("fmt_all_btn");
        btnFmtAvi.Content = T("fmt_avi_btn");
        // Only the "other" format box gets a translated label; the rest keep their group label.
        foreach (System.Windows.Controls.CheckBox c in pnlFormats.Children)
            if ((string)c.Tag! == "other") c.Content = T("fmt_other");
        UpdateFormatsButton();
        lblDSubsK.Text = T("d_subs");
        lblOutLabel.Text = T("out_label");
        lblQuality.Text = T("quality");
        sliderQuality.ToolTip = T("quality_hint");
        lblQuality.ToolTip = T("quality_hint");

        // Tabs and buttons
        btnScan.Content = T("scan");
        btnCancel.Content = T("cancel");
        btnExport.Content = T("export");
        btnDonate.Content = T("donate");
        lblEmpty.Text = T("empty");
        btnSelectProblems.Content = T("sel_problems");
        btnDeselectAll.Content = T("deselect");

        // Details
        lblDetailEmpty.Text = T("detail_empty");
        lblDVideoK.Text = T("d_video");
        lblDAudioK.Text = T("d_audio");
        lblDContK.Text = T("d_cont");

        // Repair
        lblFixTitle.Text = T("fix_title");
        btnFixOne.Content = T("btn_fix_one");
        btnOptions.Content = T("opt_btn") + "  ▾";
        lblOptionsTitle.Text = T("opt_title");
        lblRecycleHint.Text = T("opt_recycle_hint");
        lblUsb.Text = T("opt_usb");
        lblUsbHint.Text = T("opt_usb_hint");
        lblShutdown.Text = T("opt_shutdown");
        chkShutdown.ToolTip = T("opt_shutdown_tip");
        btnUsbScan.Content = T("usb_scan");
        // A pending USB banner is relabeled in the new language.
        if (_usbDrive != null) ShowUsbBanner(_usbDrive);
        // The tooltips reuse the button texts without their emoji.
        btnPlay.ToolTip = T("btn_play").Replace("▶", "").Trim();
        btnShowFile.ToolTip = T("btn_show").Replace("📂", "").Trim();

        // Output options (indexes 0/1 stay, they are saved)
        int outMode = Math.Max(0, cboOutput.SelectedIndex);
        // Clearing the items resets the selection and raises the output combo's selection handler;
        // the flag stops that handler's SaveSettings from writing a wrong output mode.
        _loadingSettings = true;
        cboOutput.Items.Clear();
        cboOutput.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = T("out_next") });
        cboOutput.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = T("out_folder") });
        cboOutput.SelectedIndex = outMode;
        _loadingSettings = false;

        // The generic "universal" TV profile is relabeled in the selected language
        RelabelUniversalProfile();

        // Repaint with the new language
        UpdateLangButtons();
        UpdateProUI();
        // Status texts are stored on the items as translated strings, so each row is rebuilt.
        foreach (var i in Items) RefreshItem(i);
        UpdateCounts();
        ShowDetail(listFiles.SelectedItem as FileItem);

        _appUpdate?.Relabel();
    }

    private void UpdateLangButtons()
    {
        var accent = BrBusy;
        var unsel = (Brush)Application.Current.Resources["ThemeSubtitle"];
        var border = (Brush)Application.Current.Resources["ThemeBorder"];
        foreach (var (btn, tag) in new[] { (btnLangSK, "sk"), (btnLangEN, "en"), (btnLangCZ, "cz"), (btnLangDE, "de") })
        {
            bool sel = tag == _lang;
            btn.Background = sel ? accent : Brushes.Transparent;
            btn.Foreground = sel ? Brushes.White : unsel;
            btn.BorderBrush = sel ? accent : border;
            btn.FontWeight = sel ? FontWeights.Bold : FontWeights.Normal;
        }
    }

    private void BtnLang_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the language code. Writing the file may fail silently; the choice
        // still applies for this session.
        if (sender is not System.Windows.Controls.Button b || (string?)b.Tag is not { } code) return;
        _lang = code;
        try
        {
            Directory.CreateDirectory(AppDataDir);
            File.WriteAllText(LangPath, _lang, Encoding.UTF8);
        }
        catch { }
        ApplyLanguage();
    }

    /// <summary>
    /// A saved code is used only when it is one of LangCodes. Otherwise the UI culture decides:
    /// Czech "cs" maps to the app's "cz", and any unknown language to English.
    /// </summary>
    private static string LoadLanguage()
    {
        try
        {
            if (File.Exists(LangPath))
            {
                var saved = File.ReadAllText(LangPath).Trim();
                if (Array.IndexOf(LangCodes, saved) >= 0) return saved;
            }
        }
        catch { }

        return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant() switch
        {
            "de" => "de",
            "cs" => "cz",
            "sk" => "sk",
            _ => "en",
        };
    }

    // ---- Profile + display options ------------------------------------
    private void PopulateProfiles()
    {
        cboProfile.Items.Clear();
        // The profile id goes into each item's Tag, which the Profile property reads back.
        foreach (var p in TvProfiles.All)
            cboProfile.Items.Add(new System.Windows.Controls.ComboBoxItem { Tag = p.Id, Content = p.DisplayName, ToolTip = p.Examples });
        cboProfile.SelectedIndex = 0;
    }

    // The "universal" profile gets a label in the selected language
    private void RelabelUniversalProfile()
    {
        // The universal profile is relabeled and loses its example tooltip.
        foreach (System.Windows.Controls.ComboBoxItem it in cboProfile.Items)
            if ((string?)it.Tag == "universal") { it.Content = T("brand_universal") + " — " + T("prof_universal"); it.ToolTip = null; }
    }

    private void CboProfile_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var p = Profile;
        // No example text is shown for the universal profile or for profiles without examples.
        if (lblProfileExamples != null)
            lblProfileExamples.Text = p.Id == "universal" || p.Examples.Length == 0 ? "" : p.Examples;

        // Analysis depends on profile - recalculate without repeating ffprobe.
        if (!IsLoaded && !_loadingSettings) return;
        // Analysis is recomputed from the stored media without probing again. Items being repaired
        // or already fixed keep their analysis, and ticks are removed from items that can no
        // longer be fixed.
        foreach (var it in Items)
        {
            if (it.Media == null || it.State is ItemState.Fixing or ItemState.Fixed) continue;
            it.Analysis = Analyzer.Analyze(it.Media, p);
            it.FoundSeverity = it.Analysis.Status;
            if (!it.CanFix) it.IsChecked = false;
            RefreshItem(it);
        }
        _view.Refresh();
        UpdateCounts();
        ShowDetail(listFiles.SelectedItem as FileItem);
        // Saves only outside LoadSettings, which selects the profile itself.
        if (!_loadingSettings) SaveSettings();
    }

    /// <summary>
    /// Reads key=value lines. The first '=' splits each line, so values may contain '='. Lines
    /// without a key are skipped, and a later duplicate key wins.
    /// </summary>
    private void LoadSettings()
    {
        _loadingSettings = true;
        try
        {
            if (!File.Exists(SettingsPath)) return;
            var kv = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(SettingsPath))
            {
                int i = line.IndexOf('=');
                if (i > 0) kv[line[..i]] = line[(i + 1)..];
            }

            // The dark theme is applied before the other values are loaded.
            if (kv.TryGetValue("dark", out var dark) && dark == "1") { _isDark = true; ApplyTheme(); }
            if (kv.TryGetValue("src", out var src)) txtSource.Text = src;

            if (kv.TryGetValue("profile", out var prof))
                foreach (System.Windows.Controls.ComboBoxItem it in cboProfile.Items)
                    if ((string?)it.Tag == prof) cboProfile.SelectedItem = it;

            if (kv.TryGetValue("fmts", out var fmts))
            {
                // Unknown format ids are dropped. If none remain, the default of all formats
                // stays.
                var ids = fmts.Split(',', StringSplitOptions.RemoveEmptyEntries).Where(id => MediaInfo.FormatGroups.Any(g => g.Id == id)).ToList();
                if (ids.Count > 0) SetFormats(ids);
            }
            // A saved folder that starts like a network path is ignored.
            if (kv.TryGetValue("outdir", out var outDir) && !outDir.StartsWith(@"\\") && !outDir.StartsWith("//"))
                txtOutFolder.Text = outDir;
            if (kv.TryGetValue("outmode", out var om) && int.TryParse(om, out var outMode) && outMode is 0 or 1)
            {
                // Two placeholder items let the saved index be selected now. ApplyLanguage later
                // replaces them with labeled items and keeps the index.
                cboOutput.Items.Add(new System.Windows.Controls.ComboBoxItem());
                cboOutput.Items.Add(new System.Windows.Controls.ComboBoxItem());
                cboOutput.SelectedIndex = outMode;
            }
            // A saved quality is used only in the range 50 to 100.
            if (kv.TryGetValue("q", out var q) && int.TryParse(q, out var qv) && qv >= 50 && qv <= 100) sliderQuality.Value = qv;
            // The USB option is on unless the saved value is exactly "0".
            if (kv.TryGetValue("usb", out var usb)) chkUsb.IsChecked = usb != "0";
            if (kv.TryGetValue("trash", out var bin)) chkRecycle.IsChecked = bin == "1" && IsPro;   // Recycle Bin is a Pro option
        }
        catch { }
        finally
        {
            // The finally block also runs when there is no settings file, so the flag is always
            // cleared and the quality label matches the slider.
            _loadingSettings = false;
            lblQualityValue.Text = ((int)sliderQuality.Value).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Writes the whole file each time in the format LoadSettings reads. An output index of -1 is
    /// stored as 0, and any I/O error is swallowed.
    /// </summary>
    private void SaveSettings()
    {
        if (_loadingSettings) return;
        try
        {
            Directory.CreateDirectory(AppDataDir);
            File.WriteAllLines(SettingsPath, new[]
            {
                "dark=" + (_isDark ? "1" : "0"),
                "src=" + txtSource.Text.Trim(),
                "profile=" + Profile.Id,
                "fmts=" + string.Join(",", MediaInfo.FormatGroups.Where(g => _formats.Contains(g.Id)).Select(g => g.Id)),
                "outmode=" + Math.Max(0, cboOutput.SelectedIndex),
                "outdir=" + txtOutFolder.Text.Trim(),
                "q=" + ((int)sliderQuality.Value),
                "usb=" + (chkUsb.IsChecked == true ? "1" : "0"),
                "trash=" + (chkRecycle.IsChecked == true ? "1" : "0"),
            }, Encoding.UTF8);
        }
        catch { }
    }

    private void BuildFormatChecks()
    {
        foreach (var (id, label, _) in MediaInfo.FormatGroups)
        {
            // One ticked box per format group, matching the initial _formats. The tooltip lists
            // the group's extensions.
            var cb = new System.Windows.Controls.CheckBox
            {
                Style = (Style)FindResource("NiceCheck"),
                Tag = id,
                Content = label,
                IsChecked = true,
                FontSize = 11.5,
                Margin = new Thickness(0, 0, 0, 7),
                ToolTip = string.Join("  ", MediaInfo.FormatGroups.First(g => g.Id == id).Extensions),
            };
            // The foreground follows the theme through a resource reference.
            cb.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "ThemeText");
            cb.Click += FormatCheck_Click;
            pnlFormats.Children.Add(cb);
        }
    }

    private void SetFormats(IEnumerable<string> ids)
    {
        // Replaces the enabled set and syncs every box to it, using the group id stored in each
        // box's Tag.
        _formats.Clear();
        foreach (var id in ids) _formats.Add(id);
        foreach (System.Windows.Controls.CheckBox cb in pnlFormats.Children)
            cb.IsChecked = _formats.Contains((string)cb.Tag!);
        UpdateFormatsButton();
    }

    private void FormatCheck_Click(object sender, RoutedEventArgs e)
    {
        var cb = (System.Windows.Controls.CheckBox)sender;
        var id = (string)cb.Tag!;
        // Unticking the last enabled format ticks the box again, so this handler cannot leave
        // _formats empty.
        if (cb.IsChecked == true) _formats.Add(id);
        else if (_formats.Count > 1) _formats.Remove(id);
        else cb.IsChecked = true;   // not allowed to turn off all
        UpdateFormatsButton();
        SaveSettings();
    }

    private void BtnFormats_Click(object sender, RoutedEventArgs e) => popFormats.IsOpen = !popFormats.IsOpen;
    private void BtnOptions_Click(object sender, RoutedEventArgs e) => popOptions.IsOpen = !popOptions.IsOpen;
    /// <summary>
    /// Option changes are saved, and the detail panel is redrawn because its repair text mentions
    /// the Recycle Bin option.
    /// </summary>
    private void Option_Click(object sender, RoutedEventArgs e) { SaveSettings(); ShowDetail(listFiles.SelectedItem as FileItem); }

    // ---- USB detection (WM_DEVICECHANGE) -------------------------------
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The hook is added once the native window handle exists, so drive-arrival messages reach
        // WndProc.
        HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle)?.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // For a device-arrival broadcast, the header's device type at offset 4 must be the volume
        // type. The unit mask at offset 12 then has one bit per drive letter, bit 0 for A. A mask
        // of 0x10 calls OnDriveArrived for E:\.
        const int WM_DEVICECHANGE = 0x0219, DBT_DEVICEARRIVAL = 0x8000, DBT_DEVTYP_VOLUME = 2;
        if (msg == WM_DEVICECHANGE && wParam.ToInt32() == DBT_DEVICEARRIVAL && lParam != IntPtr.Zero
            && Marshal.ReadInt32(lParam, 4) == DBT_DEVTYP_VOLUME)
        {
            var mask = (uint)Marshal.ReadInt32(lParam, 12);
            for (int b = 0; b < 26; b++)
                if ((mask & (1u << b)) != 0) OnDriveArrived($"{(char)('A' + b)}:\\");
        }
        // handled is left false, so the window's normal processing still sees every message.
        return IntPtr.Zero;
    }

    // A new volume is not always ready at once, so it is polled up to 10 times, 0.5 s apart.
    private async void OnDriveArrived(string root)
    {
        // Nothing happens unless the USB option is ticked.
        if (chkUsb.IsChecked != true) return;
        string? name = null;
        for (int attempt = 0; attempt < 10 && name == null; attempt++)
        {
            name = await Task.Run(() =>
            {
                try
                {
                    var d = new DriveInfo(root);
                    // Only removable or network drives get a name, such as "E: Backup (29.8 GB)".
                    // Other drive types and errors give null.
                    if (!d.IsReady || d.DriveType is not (DriveType.Removable or DriveType.Network)) return null;
                    var lbl = d.VolumeLabel ?? "";
                    return root.TrimEnd('\\') + (lbl.Length > 0 ? " " + lbl : "") + " (" + FormatSize(d.TotalSize) + ")";
                }
                catch { return null; }
            });
            // After a failed attempt the loop waits before trying again. A drive still without a
            // name after ten attempts is ignored.
            if (name == null) await Task.Delay(500);
        }
        if (name == null) return;
        _usbDrive = root;
        _usbName = name;
        ShowUsbBanner(root);
    }

    private void ShowUsbBanner(string root)
    {
        lblUsbMsg.Text = T("usb_msg", _usbName.Length > 0 ? _usbName : root);
        usbBanner.Visibility = Visibility.Visible;
    }

    private void BtnUsbScan_Click(object sender, RoutedEventArgs e)
    {
        var root = _usbDrive;
        // The banner is used up whether or not a scan starts.
        usbBanner.Visibility = Visibility.Collapsed;
        _usbDrive = null;
        if (root == null) return;
        // While busy, the drive is only placed in the source box and the status says so.
        if (_busy) { txtSource.Text = root; lblStatus.Text = T("busy_queued", root); return; }
        txtSource.Text = root;
        BtnScan_Click(sender, e);
    }

    private void BtnUsbClose_Click(object sender, RoutedEventArgs e)
    {
        usbBanner.Visibility = Visibility.Collapsed;
        _usbDrive = null;
    }

    private void BtnFmtAll_Click(object sender, RoutedEventArgs e)
    { SetFormats(MediaInfo.FormatGroups.Select(g => g.Id)); SaveSettings(); }

    private void BtnFmtAvi_Click(object sender, RoutedEventArgs e)
    { SetFormats(new[] { "avi" }); SaveSettings(); }

    private void UpdateFormatsButton()
    {
        if (btnFormats == null) return;
        int total = MediaInfo.FormatGroups.Length;
        // Chosen groups keep the order of MediaInfo.FormatGroups, so the button lists them in a
        // fixed order.
        var chosen = MediaInfo.FormatGroups.Where(g => _formats.Contains(g.Id)).ToList();
        // Up to three formats are named, more are shown as a count
        string list = chosen.Count == total ? T("fmt_all")
            : chosen.Count <= 3 ? string.Join(", ", chosen.Select(g => FormatShortName(g.Id)))
            : T("fmt_n", chosen.Count, total);
        btnFormats.Content = T("fmt_btn") + ": " + list + "  ▾";
    }

    private void CboOutput_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The folder box appears only in custom-folder mode. The disk info is read again because
        // the output drive may have changed.
        gridOutFolder.Visibility = cboOutput.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        SaveSettings();
        RefreshDiskInfo();
    }

    private void SliderQuality_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The handler can fire while the XAML is still loading, before the label exists.
        if (lblQualityValue == null) return;
        lblQualityValue.Text = ((int)sliderQuality.Value).ToString(CultureInfo.InvariantCulture);
        SaveSettings();
        // The counts are refreshed because the planned output size depends on the quality.
        UpdateCounts();
    }

    // ---- Theme ---------------------------------------------------------------
    private void ApplyTheme()
    {
        // Replaces the first merged dictionary, so the theme dictionary has to sit at index 0.
        // Elements bound through resource references pick up the new brushes.
        Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = new Uri(_isDark ? "Themes/DarkTheme.xaml" : "Themes/LightTheme.xaml", UriKind.Relative)
        };
    }

    private void BtnTheme_Click(object sender, RoutedEventArgs e)
    {
        _isDark = !_isDark;
        ApplyTheme();
        UpdateLangButtons();     // colors are set manually
        UpdateFilterButtons();
        SaveSettings();
    }

    // ---- Update check ----------------------------------------------------
    private async Task CheckForUpdateAsync()
    {
        // The update helper is created once and keeps the banner controls for later relabeling.
        if (_appUpdate == null)
        {
            _appUpdate = new Evnevia.Shared.AppUpdate(this, WebUrl, "TVVideoChecker-Setup.exe", AppVersion,
                _licensePath, () => _lang, bannerPanel, lblBannerMsg, lblBannerDownload);
        }
        await _appUpdate.CheckAsync();
    }

    private void BtnBannerClose_Click(object sender, RoutedEventArgs e) => bannerPanel.Visibility = Visibility.Collapsed;
    private void BannerDownload_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => _appUpdate?.OnActionClick();

    // FFmpeg ------------------------------------------------------------
    private string? Ffmpeg => FfmpegRunner.FindFfmpeg();

    /// <summary>
    /// The ffmpeg property searches again each time it is read. When ffmpeg is missing, the user
    /// may open the web page, and false tells the caller to stop.
    /// </summary>
    private bool EnsureFfmpeg()
    {
        if (Ffmpeg != null) return true;
        if (System.Windows.MessageBox.Show(T("ffmpeg_missing"), T("t_err"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            OpenUrl(WebUrl);
        return false;
    }

    // ---- Pro -------------------------------------------------------------
    private bool IsPro => LicenseValidator.IsProUnlocked(_licensePath);

    private void UpdateProUI()
    {
        bool pro = IsPro;
        // The promo card is hidden for Pro users and after it was closed.
        proCard.Visibility = pro || Evnevia.Shared.ProPromo.IsHidden(_licensePath) ? Visibility.Collapsed : Visibility.Visible;
        proActiveCard.Visibility = pro ? Visibility.Visible : Visibility.Collapsed;
        // Pro-only controls are disabled for Free users. Their clicks are caught by the
        // locked-zone handler instead.
        sliderQuality.IsEnabled = pro;
        cboOutput.IsEnabled = pro;
        txtOutFolder.IsEnabled = pro;
        btnBrowseOut.IsEnabled = pro;
        chkRecycle.IsEnabled = pro;
        chkShutdown.IsEnabled = pro;
        // Free users cannot keep the Recycle Bin or shutdown options ticked, even if they were
        // saved.
        if (!pro)
        {
            chkRecycle.IsChecked = false;
            chkShutdown.IsChecked = false;
        }

        lblRecycle.Text = T("opt_recycle") + (pro ? "" : "  🔒");
        lblShutdown.Text = T("opt_shutdown") + (pro ? "" : "  🔒");
        // Locked labels get the lock tint through a resource reference, so they also follow theme
        // changes.
        var labelTint = pro ? "ThemeText2" : "ThemeProLock";
        lblQuality.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, labelTint);
        lblOutLabel.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, labelTint);
        lblQuality.Text = T("quality") + (pro ? "" : "  🔒");
        lblOutLabel.Text = T("out_label") + (pro ? "" : "  🔒");
        tbProCardTitle.Text = T("pro_card_title");
        tbProFeat1.Text = T("pro_feat_1");
        tbProFeat2.Text = T("pro_feat_2");
        tbProFeat3.Text = T("pro_feat_3");
        btnBuyPro.Content = T("buy_pro");
        btnHaveKey.Content = T("have_key");
        tbProActiveTitle.Text = T("pro_active_title");
        tbProActiveSub.Text = T("pro_active_sub");
        btnManageLicense.Content = Evnevia.Shared.LicenseInfoDialog.ButtonText(_lang);
        Evnevia.Shared.ProPromo.StyleCloseButton(btnProCardClose, _lang);
        Evnevia.Shared.ProPromo.SyncFooterButton(btnFooterPro);
        UpdateCounts();      // 'Repair selected' label depends on Pro
    }

    private void BtnBuyPro_Click(object sender, RoutedEventArgs e) => ShowUpsell(null);

    private void BtnHaveKey_Click(object sender, RoutedEventArgs e)
    {
        // The licence state is read before the dialog, so a first activation can be detected.
        bool wasPro = IsPro;
        var dlg = new LicenseDialog(_licensePath, T, BuyProUrl) { Owner = this };
        // Only a confirmed dialog refreshes the Pro UI.
        if (dlg.ShowDialog() != true) return;
        UpdateProUI();
        // On first activation the quality jumps to 100%
        if (!wasPro && IsPro)
        {
            sliderQuality.Value = 100;
            SaveSettings();
        }
    }

    private void BtnManageLicense_Click(object sender, RoutedEventArgs e)
    {
        // The dialog gets the key check and cache-reset delegates. The UI is redrawn only when it
        // reports a change.
        bool changed = new Evnevia.Shared.LicenseInfoDialog("TV Video Checker", Color.FromRgb(8, 145, 178), _licensePath,
            () => _lang, LicenseValidator.VerifyKey, LicenseValidator.InvalidateCache) { Owner = this }.ShowDialog() == true;
        if (changed) UpdateProUI();
    }

    // ---- Scan --------------------------------------------------------
    private void TxtSource_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    { if (e.Key == System.Windows.Input.Key.Enter) BtnScan_Click(sender, e); }

    private void BtnBrowseSource_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog();
        // The dialog starts in the current source folder when that folder exists, and a picked
        // folder is scanned at once.
        if (Directory.Exists(txtSource.Text)) dlg.InitialDirectory = txtSource.Text;
        if (dlg.ShowDialog() != true) return;
        txtSource.Text = dlg.FolderName;
        SaveSettings();
        BtnScan_Click(sender, e);
    }

    private async void BtnScan_Click(object sender, RoutedEventArgs e)
    {
        // Scanning is refused while busy, for a missing folder and without ffmpeg.
        if (_busy) return;
        var root = txtSource.Text.Trim();
        if (root.Length == 0 || !Directory.Exists(root))
        {
            System.Windows.MessageBox.Show(T("err_src"), T("t_err"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!EnsureFfmpeg()) return;
        SaveSettings();
        // Exceptions from ScanAsync go to the status bar instead of escaping the async void
        // handler.
        try { await ScanAsync(root); }
        catch (Exception ex) { lblStatus.Text = ex.Message; }
    }

    // Finds the video files under root, probes them in parallel (cached) and analyzes them for the selected TV.
    private async Task ScanAsync(string root)
    {
        // _scanRoot is set before the disk refresh, so the source bar shows the scanned drive.
        _scanRoot = root;
        RefreshDiskInfo();
        var cts = new CancellationTokenSource();
        _cts = cts;
        SetBusy(true);
        ShowScanProgress();
        Items.Clear();
        // All items are new and none are fixed yet, so a Fixed tab would be empty; the filter goes
        // back to all.
        if (_filter == "fixed")
        {
            _filter = "all";
            _view.Refresh();
        }
        ShowDetail(null);
        UpdateCounts();

        // Extensions of the enabled groups, compared without regard to case, so ".MKV" matches
        // ".mkv".
        var exts = new HashSet<string>(MediaInfo.FormatGroups.Where(g => _formats.Contains(g.Id)).SelectMany(g => g.Extensions),
            StringComparer.OrdinalIgnoreCase);
        // Directory listings shared by the parallel probes and the pairing pass, so each folder is
        // listed once per scan.
        var dirFiles = new ConcurrentDictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        void Finish(string msg)
        {
            HideScanProgress();
            SetBusy(false);
            progressBar.Value = 0;
            lblStatus.Text = msg;
            _cts = null;
        }

        List<FileItem> found;
        try
        {
            found = await Task.Run(() =>
            {
                // Inaccessible folders are skipped silently. Hidden, system and reparse-point
                // entries are left out, so junctions and symbolic links are not followed.
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
                };
                var list = new List<FileItem>();
                foreach (var f in Directory.EnumerateFiles(root, "*", options))
                {
                    // A cancel is checked for each file while walking the folders.
                    cts.Token.ThrowIfCancellationRequested();
                    if (!exts.Contains(Path.GetExtension(f))) continue;
                    long size = 0;
                    try { size = new FileInfo(f).Length; } catch { }
                    // Files under 65536 bytes are skipped, including files whose size could not be
                    // read, since their size stays 0.
                    if (size >= 65536)
                        list.Add(new FileItem { FullPath = f, DisplayName = RelativePath(root, f), SizeBytes = size });
                }
                // Sorted by relative path in the current culture, without regard to case.
                list.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));
                return list;
            }, cts.Token);
        }
        catch (Exception ex)
        {
            // A drive removed mid-walk must end the scan too, not leave the window busy.
            Finish(ex is OperationCanceledException ? T("cancelled") : ex.Message);
            return;
        }
        if (found.Count == 0)
        {
            Finish(T("err_none"));
            return;
        }

        foreach (var item in found)
        {
            // The handler only reacts to IsChecked, to keep the counts current when the user ticks
            // rows.
            item.PropertyChanged += Item_PropertyChanged;
            RefreshItem(item);
            Items.Add(item);
        }
        UpdateCounts();

        var ff = Ffmpeg;
        var profile = Profile;
        // The probe cache is loaded for the engine identity of the found ffmpeg.
        var cache = await Task.Run(() => ProbeCache.Load(ProbeCachePath, ProbeCache.EngineOf(ff)));
        int done = 0;
        progressBar.Maximum = found.Count;
        progressBar.Value = 0;
        lblStatus.Text = T("prog_scan", 0, found.Count);
        using var sem = new SemaphoreSlim(MaxParallelProbes);

        // All probe tasks start together, and each waits for a free slot. A cancel while waiting
        // returns at once: the item stays Pending, the progress count does not advance, and no
        // slot is released because none was taken.
        async Task ProbeOne(FileItem it)
        {
            try { await sem.WaitAsync(cts.Token); }
            catch (OperationCanceledException) { return; }
            try
            {
                // Continuations without ConfigureAwait resume on the UI thread, so this code can
                // update items and controls directly.
                it.State = ItemState.Checking;
                RefreshItem(it);
                var path = it.FullPath;
                var (media, analysis) = await Task.Run(async () =>
                {
                    // A size of -1 means the file could not be read; then the cache is neither
                    // used nor filled.
                    long size = -1;
                    DateTime written = default;
                    try
                    {
                        var fi = new FileInfo(path);
                        size = fi.Length;
                        written = fi.LastWriteTimeUtc;
                    }
                    catch { }
                    MediaInfo mi;
                    // A cache hit needs the same path, size and last write time. The drive format
                    // is read again even for cached entries.
                    if (size >= 0 && cache.TryGet(path, size, written, out var cached))
                    {
                        mi = cached;
                        mi.DriveFormat = FfmpegRunner.DriveFormatOf(path);
                    }
                    else
                    {
                        mi = await FfmpegRunner.ProbeAsync(ff, path, cts.Token).ConfigureAwait(false);
                        if (size >= 0) cache.Put(path, size, written, mi);
                    }
                    // External subtitles are matched against the shared listing of the file's
                    // folder.
                    mi.ExternalSubs = Sidecars.Find(path, dirFiles.GetOrAdd(Path.GetDirectoryName(path)!, ListDir));
                    return (mi, Analyzer.Analyze(mi, profile));
                }, cts.Token);
                it.Media = media;
                it.Analysis = analysis;
                it.FoundSeverity = it.Analysis.Status;
                // FoundSeverity keeps the severity found by the scan, so a row under repair stays
                // in its tab.
                it.State = ItemState.Done;
            }
            catch (OperationCanceledException) { it.State = ItemState.Pending; }
            catch (Exception ex)
            {
                // A failed probe leaves the item without analysis, and the exception text becomes
                // its result message.
                it.State = ItemState.Error;
                it.ResultMessage = ex.Message;
            }
            finally { sem.Release(); }

            RefreshItem(it);
            // done is raised atomically. n is this call's count, which the bar and status text
            // show.
            int n = Interlocked.Increment(ref done);
            progressBar.Value = n;
            lblStatus.Text = T("prog_scan", n, found.Count);
            UpdateCounts();
            if (listFiles.SelectedItem == it) ShowDetail(it);
        }

        await Task.WhenAll(found.Select(ProbeOne).ToList());
        // The already-fixed pass runs only for a scan that was not cancelled.
        if (!cts.IsCancellationRequested)
        {
            lblStatus.Text = T("prog_pairs");
            await MarkAlreadyFixedAsync(found, dirFiles, cache, ff, profile, cts.Token);
        }
        if (!cts.IsCancellationRequested)
            cache.PruneUnder(root, found.Select(i => i.FullPath));
        // The cache is saved even after a cancel. Save errors are ignored.
        await Task.Run(() => { try { cache.Save(ProbeCachePath); } catch { } });
        _view.Refresh();
        Finish(cts.IsCancellationRequested ? T("cancelled") : T("prog_scan_done", found.Count));
        // When nothing is selected, the first fixable problem is picked, then any problem, then
        // the first item.
        if (listFiles.SelectedItem == null)
            listFiles.SelectedItem = Items.FirstOrDefault(i => i.Severity == Severity.Problem && i.CanFix)
                ?? Items.FirstOrDefault(i => i.Severity == Severity.Problem) ?? Items.FirstOrDefault();
    }

    // Files with problems whose repaired copy already exists (next to them or in the output folder) are shown as fixed.
    private async Task MarkAlreadyFixedAsync(List<FileItem> found, ConcurrentDictionary<string, string[]> dirFiles,
        ProbeCache cache, string? ff, TvProfile profile, CancellationToken ct)
    {
        // byPath lets a repaired copy that was itself found by the scan reuse its analysis without
        // another probe.
        var byPath = found.ToDictionary(i => i.FullPath, StringComparer.OrdinalIgnoreCase);
        // Candidates are probed items with issues that are not themselves TV outputs.
        var candidates = found.Where(i => i.State == ItemState.Done && i.Analysis is { Issues.Count: > 0 }
                                          && !FixedOutputs.IsTvOutput(i.FullPath)).ToList();
        if (candidates.Count == 0) return;

        // The output folders are worked out on the UI thread before Task.Run, because OutputDirFor
        // reads WPF controls.
        var outDirs = candidates.Select(i => (Item: i, OutDir: cboOutput.SelectedIndex == 1 ? OutputDirFor(i) : null)).ToList();
        var pairs = await Task.Run(() =>
        {
            var result = new List<(FileItem Item, string Output)>();
            foreach (var (item, outDir) in outDirs)
            {
                if (ct.IsCancellationRequested) break;
                var dir = Path.GetDirectoryName(item.FullPath)!;
                IEnumerable<string> files = dirFiles.GetOrAdd(dir, ListDir);
                // The output folder is listed as well, but only when it differs from the file's
                // own folder.
                if (outDir != null && !string.Equals(outDir, dir, StringComparison.OrdinalIgnoreCase))
                    files = files.Concat(dirFiles.GetOrAdd(outDir, ListDir));
                var output = FixedOutputs.FindFor(item.FullPath, files);
                if (output != null) result.Add((item, output));
            }
            return result;
        }, ct).ConfigureAwait(true);

        foreach (var (it, output) in pairs)
        {
            if (ct.IsCancellationRequested) return;
            Analysis? analysis = null;
            MediaInfo? media = null;
            if (byPath.TryGetValue(output, out var other))
            {
                analysis = other.Analysis;
                media = other.Media;
            }
            // Outputs outside the scan are probed through the cache, just like scanned files.
            if (analysis == null || media == null)
            {
                // A failed probe of one output skips that item, while a cancel ends the whole
                // pass.
                try
                {
                    (analysis, media) = await Task.Run(async () =>
                    {
                        var fi = new FileInfo(output);
                        if (!cache.TryGet(output, fi.Length, fi.LastWriteTimeUtc, out var mi))
                        {
                            mi = await FfmpegRunner.ProbeAsync(ff, output, ct).ConfigureAwait(false);
                            cache.Put(output, fi.Length, fi.LastWriteTimeUtc, mi);
                        }
                        mi.ExternalSubs = Sidecars.Find(output, ListDir(Path.GetDirectoryName(output)!));
                        return (Analyzer.Analyze(mi, profile), mi);
                    }, ct);
                }
                catch (OperationCanceledException) { return; }
                catch { continue; }
            }

            // The length check is the same one FixAsync uses: a copy with a different length is
            // not treated as a repair unless truncation was involved.
            if (!it.Media!.Truncated && !(it.Analysis?.Plan.Truncated ?? false) && OriginalCleanup.LengthDiffers(it.Media, media))
                continue;
            it.ResultPath = output;
            // Success follows the FixAsync rule: the copy is OK, or none of its remaining issues
            // can be fixed.
            it.ResultOk = analysis.Status == Severity.Ok || analysis.Issues.All(i => i.Fix == FixKind.None);
            it.ResultMessage = it.ResultOk ? T("res_earlier", Path.GetFileName(output))
                                           : T("res_still", string.Join(" ", analysis.Issues.Select(IssueText)));
            it.State = ItemState.Fixed;
            it.IsChecked = false;
            RefreshItem(it);
        }
        UpdateCounts();
    }

    private static string[] ListDir(string dir)
    {
        // Any error reading the folder gives an empty list.
        try { return Directory.GetFiles(dir); }
        catch { return Array.Empty<string>(); }
    }

    private static string RelativePath(string root, string full)
    {
        // For root D:\Videos, the file D:\Videos\Show\a.mkv gives Show\a.mkv. A file outside the
        // root gives just its name. The trailing separator is trimmed first, so D:\Videos\ works
        // too.
        root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return Path.GetFileName(full);
        return full[(root.Length + 1)..];
    }

    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsChecked") UpdateCounts();
    }

    private void RefreshItem(FileItem it)
    {
        // Fixing keeps its StatusText, because FixAsync writes the percentage there. An Error
        // without analysis shows a plain error. An Error with analysis shows its severity text in
        // the error color.
        switch (it.State)
        {
            case ItemState.Pending:
                it.StatusText = T("st_pending");
                it.StatusBrush = BrPending;
                break;
            case ItemState.Checking:
                it.StatusText = T("st_checking");
                it.StatusBrush = BrBusy;
                break;
            case ItemState.Fixing:
                it.StatusBrush = BrBusy;
                break;
            case ItemState.Fixed:
                it.StatusText = T("st_fixed");
                it.StatusBrush = it.ResultOk ? BrOk : BrRisk;
                break;
            case ItemState.Error when it.Analysis == null:
                it.StatusText = T("st_error");
                it.StatusBrush = BrError;
                break;
            default:
                var sev = it.Severity;
                it.StatusText = T(sev switch { Severity.Risk => "st_risk", Severity.Problem => "st_problem", _ => "st_ok" });
                it.StatusBrush = sev switch { Severity.Risk => BrRisk, Severity.Problem => BrProblem, _ => BrOk };
                if (it.State == ItemState.Error) it.StatusBrush = BrError;
                break;
        }

        // The no-fix marker is shown only for Done items that have issues but no possible fix.
        bool noFix = it.State == ItemState.Done && it.Analysis is { Issues.Count: > 0 } && !it.Analysis.Plan.CanFix;
        it.NoFixTip = noFix ? T("no_fix_tip") : null;
        it.NoFixText = noFix ? T("no_fix") : "";

        var m = it.Media;
        if (m == null)
        {
            it.SubLine = "";
            return;
        }
        // A file that could not be opened has no stream summary, so only its top issue is shown.
        var line = m.OpenFailed ? "" : m.VideoSummary + "  ·  " + m.AudioSummary;
        var top = it.Analysis?.Issues.OrderByDescending(i => i.Severity).FirstOrDefault();
        // A repaired item shows its output name instead of its top issue.
        if (it.State == ItemState.Fixed && it.ResultPath != null)
            line = T("res_ok", Path.GetFileName(it.ResultPath));
        else if (top != null)
            line += (line.Length > 0 ? "  —  " : "") + IssueText(top);
        it.SubLine = line;
    }

    private void BtnBrowseOut_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog();
        // A picked folder is saved and the disk info read again, because the output drive may have
        // changed.
        if (dlg.ShowDialog() == true)
        {
            txtOutFolder.Text = dlg.FolderName;
            SaveSettings();
            RefreshDiskInfo();
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the next SetBusy(true) enables it again.
        _cts?.Cancel();
        btnCancel.IsEnabled = false;
    }

    private void SetBusy(bool busy)
    {
        // Scan, repair, profile, format and export controls are locked while busy. Only cancel is
        // enabled.
        _busy = busy;
        btnScan.IsEnabled = !busy;
        btnFix.IsEnabled = !busy;
        btnCancel.IsEnabled = busy;
        btnBrowseSource.IsEnabled = !busy;
        cboProfile.IsEnabled = !busy;
        btnFormats.IsEnabled = !busy;
        btnExport.IsEnabled = !busy;
        btnFixOne.IsEnabled = !busy;
    }

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        // Export needs at least one item.
        if (Items.Count == 0) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = T("export_title"),
            Filter = "CSV (*.csv)|*.csv",
            FileName = $"tv-video-report-{DateTime.Now:yyyy-MM-dd}.csv",
        };
        if (dlg.ShowDialog() != true) return;

        var sb = new StringBuilder();
        // The first row holds the translated column names and the second row the TV profile. The
        // data rows follow, sorted by severity from worst to best, then by path.
        sb.AppendLine(string.Join(";", new[] { "csv_status", "csv_file", "csv_video", "csv_audio", "csv_issues", "csv_fix", "csv_size" }.Select(k => CsvCell(T(k)))));
        sb.AppendLine(CsvCell("TV: " + Profile.DisplayName));
        foreach (var it in Items.OrderByDescending(i => i.Severity).ThenBy(i => i.FullPath))
        {
            var a = it.Analysis;
            // Items with no fix get an empty fix cell. Kinds other than Remux, Audio and Subtitles
            // are written as re-encodes.
            var fix = a == null || !a.Plan.CanFix ? "" : T(a.Plan.Kind switch
            {
                FixKind.Remux => "kind_remux",
                FixKind.Audio => "kind_audio",
                FixKind.Subtitles => "kind_subs",
                _ => "kind_reencode",
            });
            // Cells are separated by ';'. The size is whole mebibytes written with the invariant
            // culture.
            sb.AppendLine(string.Join(";", new[]
            {
                CsvCell(it.StatusText), CsvCell(it.FullPath), CsvCell(it.Media?.VideoSummary ?? ""), CsvCell(it.Media?.AudioSummary ?? ""),
                CsvCell(a == null ? "" : string.Join(" | ", a.Issues.Select(IssueText))), CsvCell(fix),
                (it.SizeBytes / 1048576.0).ToString("0", CultureInfo.InvariantCulture),
            }));
        }
        try
        {
            // The file is written as UTF-8 with a byte order mark.
            File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
            lblStatus.Text = T("export_done", dlg.FileName);
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, T("t_err"), MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Wraps the text in quotes and doubles inner quotes: a"b becomes "a""b".
    /// </summary>
    internal static string CsvCell(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    private void BtnDonate_Click(object sender, RoutedEventArgs e) => OpenUrl("https://ko-fi.com/example");
    private void LblEvneviaLink_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => OpenUrl("https://maker.example");

    private static void OpenUrl(string url)
    {
        // The URL is opened through the shell. Any failure is ignored.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch (Exception) { }
    }

    private void Window_DragEnter(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, shown as a copy.
        e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (_busy) return;
        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        // The first dropped folder is used, or else the folder of the first dropped item.
        var root = paths.FirstOrDefault(Directory.Exists) ?? Path.GetDirectoryName(paths[0]);
        if (root == null) return;
        txtSource.Text = root;
        BtnScan_Click(sender, e);
    }

    /// <summary>
    /// Closing the window cancels a running scan or repair.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) => _cts?.Cancel();

    // ---- Indeterminate scan progress (moving bar, 1.4 s per pass) ----
    private void ShowScanProgress()
    {
        scanProgressHost.Visibility = Visibility.Visible;
        // The indicator slides from -130 to 1200 pixels and repeats until HideScanProgress stops
        // it.
        var anim = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = -130,
            To = 1200,
            Duration = TimeSpan.FromSeconds(1.4),
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
        };
        System.Windows.Media.Animation.Storyboard.SetTarget(anim, scanProgressIndicator);
        System.Windows.Media.Animation.Storyboard.SetTargetProperty(anim,
            new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.X)"));
        _scanStoryboard = new System.Windows.Media.Animation.Storyboard();
        _scanStoryboard.Children.Add(anim);
        _scanStoryboard.Begin();
    }

    private void HideScanProgress()
    {
        _scanStoryboard?.Stop();
        _scanStoryboard = null;
        scanProgressHost.Visibility = Visibility.Collapsed;
    }


    private void InitLockedZones()
    {
        // Each locked control has the feature key that its upsell nudge or dialog names.
        _lockedZones = new (FrameworkElement, string)[]
        {
            (sliderQuality, "upf_settings"),
            (lblQuality, "upf_settings"),
            (cboOutput, "upf_settings"),
            (lblOutLabel, "upf_settings"),
            (chkRecycle, "upf_settings"),
            (chkShutdown, "upf_batch"),
        };
        // Disabled controls get no clicks, so the window and the options popup catch them first
        PreviewMouseLeftButtonDown += LockedZone_PreviewMouseLeftButtonDown;
        // The popup content lives in its own window, so the window-level handler does not see
        // clicks inside it.
        popOptions.Child.PreviewMouseLeftButtonDown += LockedZone_PreviewMouseLeftButtonDown;
    }

    private void LockedZone_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Pro users get normal clicks.
        if (IsPro) return;
        var key = UpsellDialog.HitLockedZone(e, _lockedZones);
        if (key == null) return;     // click is not on a locked control
        e.Handled = true;
        ShowUpsell(key);
    }

    // With a feature key and the footer button visible only a nudge is shown, otherwise the upsell dialog
    private void ShowUpsell(string? featureKey)
    {
        if (featureKey != null && btnFooterPro.Visibility == Visibility.Visible)
        {
            Evnevia.Shared.ProPromo.Nudge(btnFooterPro, T(featureKey), _lang);
            return;
        }
        // The dialog gets the translated feature list, the highlighted feature and its key without
        // the "upf_" prefix. Any choice other than None opens the licence-key dialog.
        var result = UpsellDialog.Show(this, _lang, "TV Video Checker", "tv-video-checker", BuyProUrl,
            Array.ConvertAll(UpsellFeatureKeys, k => T(k)), featureKey == null ? null : T(featureKey),
            featureKey?.Replace("upf_", ""));
        if (result != UpsellDialog.Choice.None) BtnHaveKey_Click(this, new RoutedEventArgs());
    }
}
