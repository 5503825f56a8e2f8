/*
 * Runs the file list and the detail panel: the tab filter, the counts on the tab buttons, the
 * disk-space bars, and the detail view with its preview frame. PassesFilter is the collection
 * view's predicate, and UpdateCounts applies the same state and severity rules so each tab's count
 * matches what it shows. RefreshDiskInfo reads drive data off the UI thread into _srcDisk and
 * _outDisk. UpdateDiskLabel draws them with the selected and planned byte totals that UpdateCounts
 * stores. ShowDetail fills the panel and starts LoadPreview, which caches frames by path and size.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TvVideoCheckerWPF.Core;

namespace TvVideoCheckerWPF;

public partial class MainWindow
{
    /// <summary>
    /// Parses a color string into a SolidColorBrush and freezes it, so the static palette brushes
    /// are read-only and can be shared.
    /// </summary>
    private static Brush Frozen(string hex)
    {
        var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        b.Freeze();
        return b;
    }

    // List filter by the selected tab.
    private bool PassesFilter(FileItem it) => _filter switch
    {
        "problem" => it.State is ItemState.Done or ItemState.Error && it.Severity == Severity.Problem && !IsUnfixable(it)
                     || it.State == ItemState.Fixing && it.FoundSeverity == Severity.Problem,
        // a file being repaired stays in the tab where it was found
        "risk" => it.State is ItemState.Done or ItemState.Error && it.Severity == Severity.Risk && !IsUnfixable(it)
                  || it.State == ItemState.Fixing && it.FoundSeverity == Severity.Risk,
        "nofix" => IsUnfixable(it),
        "ok" => it.State == ItemState.Done && it.Severity == Severity.Ok,
        "fixed" => it.State == ItemState.Fixed,
        _ => true,
    };

    // Has issues, but no repair is possible.
    private static bool IsUnfixable(FileItem it) =>
        it.State is ItemState.Done or ItemState.Error && it.Analysis is { Issues.Count: > 0 } && !it.Analysis.Plan.CanFix;

    private void BtnFilter_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the filter id that PassesFilter switches on. Refreshing the view
        // runs the predicate again on every item.
        if (sender is System.Windows.Controls.Button b && (string?)b.Tag is { } id)
        {
            _filter = id;
            _view.Refresh();
            UpdateFilterButtons();
        }
    }

    private void UpdateCounts()
    {
        // Does nothing until lblSummary exists, since the counts are written into named elements.
        if (lblSummary == null) return;
        int all = Items.Count;
        // Each count uses the same condition as its tab in PassesFilter, so a tab's number matches
        // the rows it shows, apart from items being repaired.
        int problems = Items.Count(i => i.State is ItemState.Done or ItemState.Error && i.Severity == Severity.Problem && !IsUnfixable(i));
        int risks = Items.Count(i => i.State is ItemState.Done or ItemState.Error && i.Severity == Severity.Risk && !IsUnfixable(i));
        int noFix = Items.Count(IsUnfixable);
        int ok = Items.Count(i => i.State == ItemState.Done && i.Severity == Severity.Ok);
        int fixedOk = Items.Count(i => i.State == ItemState.Fixed);

        // Selected means ticked and fixable. The source bytes and the estimated output bytes at
        // the current slider value go into fields that UpdateDiskLabel reads.
        var picked = Items.Where(i => i.IsChecked && i.CanFix).ToList();
        int sel = picked.Count;
        _selectedBytes = picked.Sum(i => i.SizeBytes);
        // Estimated output size of the selected files at the current quality
        int q = (int)sliderQuality.Value;
        _plannedBytes = picked.Sum(i => SizeEstimate.OutputBytes(i.Media, i.Analysis!.Plan, i.SizeBytes, q));
        _selectedCount = sel;

        // fixable counts items that have a plan and are not OK, whether ticked or not.
        int fixable = Items.Count(i => i.CanFix && i.Severity != Severity.Ok);

        btnFilterAll.Content = T("f_all", all);
        btnFilterProblem.Content = T("f_problem", problems);
        btnFilterRisk.Content = T("f_risk", risks);
        btnFilterNoFix.Content = T("f_nofix", noFix);
        btnFilterOk.Content = T("f_ok", ok);
        btnFilterFixed.Content = T("f_fixed", fixedOk);
        // The no-fix and fixed tabs are hidden while empty, except when that tab is active, so the
        // current tab never disappears under the user.
        btnFilterNoFix.Visibility = noFix > 0 || _filter == "nofix" ? Visibility.Visible : Visibility.Collapsed;
        btnFilterFixed.Visibility = fixedOk > 0 || _filter == "fixed" ? Visibility.Visible : Visibility.Collapsed;

        lblSummary.Text = all == 0 ? ""
            : T("summary", all, problems, risks, ok, sel, fixable)
              + (noFix > 0 ? T("sum_nofix", noFix) : "")
              + (fixedOk > 0 ? T("sum_fixed", fixedOk) : "");

        UpdateDiskLabel();
        btnFix.Content = T("fix_sel", sel) + (IsPro ? "" : "  🔒");
        emptyState.Visibility = all == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateFilterButtons();
    }

    /// <summary>
    /// The colors are set directly rather than through styles. The active tab gets its accent as
    /// background and border with white text; the others are transparent with theme brushes. The
    /// theme brushes are read on each call, so a theme change has to call this again.
    /// </summary>
    private void UpdateFilterButtons()
    {
        var unselBrush = (Brush)Application.Current.Resources["ThemeText2"];
        var border = (Brush)Application.Current.Resources["ThemeBorder"];
        foreach (var (btn, id, accent) in new[]
        {
            (btnFilterAll, "all", BrBusy),
            (btnFilterProblem, "problem", BrProblem),
            (btnFilterRisk, "risk", BrRisk),
            (btnFilterNoFix, "nofix", BrNoFix),
            (btnFilterOk, "ok", BrOk),
            (btnFilterFixed, "fixed", BrOk),
        })
        {
            bool sel = _filter == id;
            btn.Background = sel ? accent : Brushes.Transparent;
            btn.Foreground = sel ? Brushes.White : unselBrush;
            btn.BorderBrush = sel ? accent : border;
        }
    }

    // ---- Disk space -----------------------------------------------------
    private static string FormatSize(long b) =>
        b >= 1099511627776L ? $"{b / 1099511627776.0:0.0#} TB" :
        b >= 1073741824L ? $"{b / 1073741824.0:0.0} GB" : $"{b / 1048576.0:0} MB";

    /// <summary>
    /// Returns the name, free bytes and total bytes of the drive holding the path. It returns null
    /// for blank, relative or network paths, for drives that are not ready, and on any exception.
    /// The name loses its trailing backslash, so C:\ becomes C:.
    /// </summary>
    private static (string Name, long Free, long Total)? ReadDisk(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return null;
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\")) return null;   // network shares are skipped
            var d = new DriveInfo(root);
            if (!d.IsReady) return null;
            return (d.Name.TrimEnd('\\'), d.AvailableFreeSpace, d.TotalSize);
        }
        catch { return null; }
    }

    private async void RefreshDiskInfo()
    {
        if (diskRow == null) return;
        // Each call takes a new generation number. After the background read, only the latest call
        // writes its results, so a slow older read cannot overwrite newer data.
        int gen = ++_diskGen;
        // Before the first scan the source text box is used; after it, the scan root.
        var src = _scanRoot ?? txtSource.Text.Trim();
        // Only the custom-folder mode has a separate output path; otherwise output goes to the
        // source drive.
        var outPath = cboOutput.SelectedIndex == 1 ? txtOutFolder.Text.Trim() : src;
        // Both drives are read off the UI thread.
        var (s, o) = await Task.Run(() => (ReadDisk(src), ReadDisk(outPath)));
        if (gen != _diskGen) return;   // later request already started
        _srcDisk = s; _outDisk = o;
        UpdateDiskLabel();
    }

    private void UpdateDiskLabel()
    {
        if (diskRow == null) return;
        // Source and output count as the same disk when both are known and their names match
        // without regard to case.
        bool sameDisk = _srcDisk is { } s && _outDisk is { } o && string.Equals(s.Name, o.Name, StringComparison.OrdinalIgnoreCase);
        long planned = _plannedBytes;
        // The low-space warning needs a known output disk and a plan larger than its free space.
        bool lowFree = planned > 0 && _outDisk is { } outDisk && planned > outDisk.Free;

        // On the same disk (or without a known output disk) the planned output is shown on the source bar,
        // otherwise on a separate output bar.
        ShowDisk(_srcDisk, diskSrc, lblDiskSrcName, lblDiskSrcFree, barSrc, barSrcPlan, sameDisk || _outDisk == null ? planned : 0, "{0}");
        // A separate output bar appears only for a known output disk that differs from the source
        // disk.
        if (_outDisk != null && !sameDisk)
            ShowDisk(_outDisk, diskOut, lblDiskOutName, lblDiskOutFree, barOut, barOutPlan, planned, T("disk_out_name"));
        else diskOut.Visibility = Visibility.Collapsed;

        lblDiskLow.Text = lowFree ? T("disk_low", FormatSize(planned)) : "";
        lblDiskLow.Visibility = lowFree ? Visibility.Visible : Visibility.Collapsed;

        lblSelSize.Text = T("sel_size", _selectedCount, FormatSize(_selectedBytes), FormatSize(planned));
        selSizeChip.ToolTip = T("sel_size_tip");
        selSizeChip.Visibility = _selectedCount > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The disk row stays visible while the source disk is known or anything is selected.
        diskRow.Visibility = _srcDisk is not null || _selectedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // Bar of three parts: used, planned output, remaining free space.
    private void ShowDisk((string Name, long Free, long Total)? disk, FrameworkElement host, System.Windows.Controls.TextBlock name,
        System.Windows.Controls.TextBlock free, Grid bar, Border planPart, long plan, string nameFmt)
    {
        // The bar is hidden when the disk is unknown or reports no total size.
        if (disk is not { } d || d.Total <= 0) { host.Visibility = Visibility.Collapsed; return; }
        var (nm, f, t) = d;
        long used = t - f;
        long planShown = Math.Min(plan, f);   // if it doesn't fit, the plan part fills the free space and turns red
        // The three star widths are byte counts, so the grid splits the bar in proportion. A 1000
        // GB disk with 400 GB free and 100 GB planned gives 600 : 100 : 300.
        bar.ColumnDefinitions[0].Width = new GridLength(used, GridUnitType.Star);
        bar.ColumnDefinitions[1].Width = new GridLength(planShown, GridUnitType.Star);
        bar.ColumnDefinitions[2].Width = new GridLength(f - planShown, GridUnitType.Star);
        planPart.Background = plan > f ? BrProblem : PlanBrush;
        name.Text = string.Format(nameFmt, nm);
        free.Text = T("disk_free", FormatSize(f), FormatSize(t));
        // The tooltip shows the used share as a rounded percentage of the total and, when
        // something is planned, whether it fits and what would be left.
        var tip = T("disk_tip", FormatSize(used), FormatSize(f), FormatSize(t), (int)Math.Round(100.0 * used / t));
        if (plan > 0) tip += "\n" + (plan > f ? T("disk_tip_nofit", FormatSize(plan)) : T("disk_tip_after", FormatSize(plan), FormatSize(f - plan)));
        host.ToolTip = tip;
        host.Visibility = Visibility.Visible;
    }

    private void BtnSelectProblems_Click(object sender, RoutedEventArgs e)
    {
        // Only items the current tab shows are touched. Each is ticked when it is fixable and not
        // OK, and unticked otherwise; hidden items keep their tick.
        foreach (var it in Items)
            if (PassesFilter(it)) it.IsChecked = it.CanFix && it.Severity != Severity.Ok;   // only what the current tab shows
    }

    private void BtnDeselectAll_Click(object sender, RoutedEventArgs e)
    { foreach (var it in Items) it.IsChecked = false; }

    // ---- Detail -----------------------------------------------------
    private void ListFiles_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => ShowDetail(listFiles.SelectedItem as FileItem);

    private void ShowDetail(FileItem? it)
    {
        // Does nothing until detailPanel exists. With no item, the empty note replaces the panel.
        if (detailPanel == null) return;
        if (it == null)
        {
            detailPanel.Visibility = Visibility.Collapsed;
            lblDetailEmpty.Visibility = Visibility.Visible;
            return;
        }
        detailPanel.Visibility = Visibility.Visible;
        lblDetailEmpty.Visibility = Visibility.Collapsed;

        lblDetailName.Text = Path.GetFileName(it.FullPath);
        // LoadPreview is async void, so it returns at its first await and the rest of the panel is
        // filled without waiting for the frame.
        LoadPreview(it);
        lblDetailStatus.Text = it.StatusText;
        bdDetailStatus.Background = it.StatusBrush;

        var m = it.Media;
        lblDVideo.Text = m?.VideoSummary ?? "—";
        // Each audio track becomes one line: the codec name, then the channel count when above
        // zero and the language when known.
        lblDAudio.Text = m == null ? "—" : (m.Audio.Count == 0 ? "—" : string.Join("\n",
            m.Audio.Select(a => CodecDisplay.Audio(a.Codec, a.Profile) + (a.Channels > 0 ? $" · {a.Channels} ch" : "") + (a.Language.Length > 0 ? " · " + a.Language : ""))));
        // The duration is added only when positive, and the drive format only when known.
        lblDCont.Text = m == null ? "—"
            : Analyzer.ContainerName(m.Container) + " · " + it.SizeText
              + (m.Duration > TimeSpan.Zero ? $" · {m.Duration:h\\:mm\\:ss}" : "")
              + (m.DriveFormat.Length > 0 ? " · " + m.DriveFormat : "");

        // Subtitles: embedded streams and external files next to the video
        var subs = m == null ? new List<string>() : m.Subtitles.Select(s => SubName(s.Codec) + (s.Language.Length > 0 ? " · " + s.Language : ""))
            .Concat(m.ExternalSubs.Select(x => x.FileName + " (" + T("subs_ext") + ")")).ToList();
        lblDSubs.Text = string.Join("\n", subs);
        // The subtitle value and its caption are shown only when at least one embedded or external
        // subtitle exists.
        lblDSubs.Visibility = lblDSubsK.Visibility = subs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Issues, most severe first
        pnlIssues.Children.Clear();
        if (it.Analysis != null)
        {
            foreach (var issue in it.Analysis.Issues.OrderByDescending(x => x.Severity))
            {
                // Each issue is a two-column grid: a dot in the problem color for problems and the
                // risk color for everything else, then the wrapping text.
                var row = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
                var dot = new Border
                {
                    Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 5, 8, 0), VerticalAlignment = VerticalAlignment.Top,
                    Background = issue.Severity == Severity.Problem ? BrProblem : BrRisk,
                };
                var txt = new System.Windows.Controls.TextBlock { Text = IssueText(issue), TextWrapping = TextWrapping.Wrap, FontSize = 11.5 };
                // A resource reference rather than a fixed brush, so the text follows a later
                // theme switch.
                txt.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ThemeText");
                System.Windows.Controls.Grid.SetColumn(txt, 1);
                row.Children.Add(dot);
                row.Children.Add(txt);
                pnlIssues.Children.Add(row);
            }
        }

        lblFix.Text = it.Analysis == null ? "" : FixDescription(it.Analysis);
        lblFixTitle.Visibility = it.Analysis == null ? Visibility.Collapsed : Visibility.Visible;
        lblResult.Text = it.ResultMessage ?? "";
        // The result message is green on success, red for an Error item and amber otherwise.
        lblResult.Foreground = it.ResultOk ? BrOk : (it.State == ItemState.Error ? BrProblem : BrRisk);
        btnFixOne.Visibility = it.CanFix ? Visibility.Visible : Visibility.Collapsed;
        btnFixOne.Content = T("btn_fix_one") + (IsPro ? "" : "  🔒");
        // The single-file button is shown only for fixable items and disabled while a scan or
        // repair runs.
        btnFixOne.IsEnabled = !_busy;
    }

    // ---- Preview frame from the video (at 10 % of its length) -----
    private async void LoadPreview(FileItem it)
    {
        // Each call takes a new sequence number. Later checks compare it with _previewSeq and drop
        // work for a file that is no longer selected.
        int seq = ++_previewSeq;
        var mi = it.Media;
        var mv = mi?.MainVideo;
        var ff = Ffmpeg;
        // A preview is wanted only when the item has media data with a main video stream and
        // ffmpeg is found.
        _previewWanted = mi != null && mv != null && ff != null;
        UpdatePreviewVisibility();
        if (!_previewWanted) return;

        // The cache key is the path plus the size, so a file whose size changed gets a new frame.
        var key = it.FullPath + "|" + it.SizeBytes;
        if (_previewCache.TryGetValue(key, out var cached)) { ShowPreview(cached); return; }

        imgPreview.Source = null;
        lblPreviewNote.Text = T("preview_loading");
        lblPreviewNote.Visibility = Visibility.Visible;
        await Task.Delay(200);   // quick scrolling through the list does not start ffmpeg for every file
        if (seq != _previewSeq) return;     // another file was selected meanwhile

        // The frame grabber gets the HDR flag and the transfer: "arib-std-b67" for HLG and
        // "smpte2084" for other HDR. With an unknown width it gets null instead.
        var info = new Evnevia.Shared.VideoInfo { Width = mv!.Width, Height = mv.Height, Hdr = mv.IsHdr,
            Transfer = mv.IsHlg ? "arib-std-b67" : "smpte2084" };
        // A 40-minute video is sampled at 4:00. An unknown duration uses the start.
        var at = mi!.Duration > TimeSpan.Zero ? TimeSpan.FromSeconds(mi.Duration.TotalSeconds * 0.10) : TimeSpan.Zero;
        var path = it.FullPath;
        var bmp = await Task.Run(() =>
        {
            // Frames are requested within 480×270. If the frame at 10 % fails, the start of the
            // file is tried once.
            var px = Evnevia.Shared.FfmpegMedia.Frame(ff!, path, info.Width > 0 ? info : null, at, 480, 270, out int w, out int h);
            if (px == null && at > TimeSpan.Zero)
                px = Evnevia.Shared.FfmpegMedia.Frame(ff!, path, info.Width > 0 ? info : null, TimeSpan.Zero, 480, 270, out w, out h);
            if (px == null) return null;
            // The pixels are BGRA at 4 bytes each, so the stride is w × 4. The bitmap is frozen so
            // the UI thread can use it after it was created on a worker thread.
            var bs = System.Windows.Media.Imaging.BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px, w * 4);
            bs.Freeze();
            return (System.Windows.Media.Imaging.BitmapSource?)bs;
        });
        // A null result is cached too, so selecting the same path and size again shows the
        // no-preview note at once.
        _previewCache[key] = bmp!;
        if (seq == _previewSeq) ShowPreview(bmp);   // otherwise another file is already selected
    }

    private void ShowPreview(System.Windows.Media.Imaging.BitmapSource? bmp)
    {
        imgPreview.Source = bmp;
        // A null bitmap shows the no-preview note in place of the image.
        lblPreviewNote.Text = bmp == null ? T("preview_none") : "";
        lblPreviewNote.Visibility = bmp == null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Clicking the preview plays the selected file, the same as the play button.
    /// </summary>
    private void PreviewBox_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => BtnPlay_Click(sender, e);

    /// <summary>
    /// A resize can cross the height threshold, so the preview's visibility is checked again.
    /// </summary>
    private void DetailPanel_SizeChanged(object sender, SizeChangedEventArgs e) => UpdatePreviewVisibility();

    // The preview is shown only when the detail panel is tall enough.
    private void UpdatePreviewVisibility()
        => previewBox.Visibility = _previewWanted && detailPanel.ActualHeight >= 470 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Maps ffmpeg subtitle codec names to short labels. Unknown codecs are shown by their raw
    /// name.
    /// </summary>
    private static string SubName(string codec) => codec switch
    {
        "subrip" => "SRT",
        "ass" or "ssa" => "ASS",
        "hdmv_pgs_subtitle" => "PGS",
        "dvd_subtitle" => "VobSub",
        "dvb_subtitle" => "DVB",
        "mov_text" => "MP4 Text",
        "webvtt" => "WebVTT",
        _ => codec,
    };

    private string IssueText(Issue i)
    {
        // The template key is "iss_" plus the issue code, and the issue's arguments fill it in the
        // current culture.
        var tpl = T("iss_" + i.Code);
        try { return string.Format(CultureInfo.CurrentCulture, tpl, [.. i.Args.Cast<object>()]); }
        catch (FormatException) { return tpl; }   // a translation with wrong placeholders is shown as is
    }
}
