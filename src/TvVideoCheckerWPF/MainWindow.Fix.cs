/*
 * Repairs the files picked in the list and handles the play and show-in-folder actions for one
 * list entry. Both repair buttons check the busy flag and the Pro licence, then pass a list to
 * FixAsync. FixAsync takes one file at a time: a subtitle-only plan rewrites the sidecar files in
 * place, and every other plan runs ffmpeg into the folder from OutputDirFor, probes and analyzes
 * the result again, and may move the original to the Recycle Bin. It shares _cts for cancelling
 * and _busy through SetBusy with the scan code. ffmpeg progress lines are passed to the dispatcher
 * to update the row, the bar and a throttled remaining-time estimate.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using TvVideoCheckerWPF.Core;

namespace TvVideoCheckerWPF;

public partial class MainWindow
{
    /// <summary>
    /// Builds the detail-panel text for a plan from localized fragments. A base sentence is chosen
    /// by plan kind, suffixes are added in a fixed order, and a last line says whether the original
    /// is kept or goes to the Recycle Bin. A remux that converts any audio track gets the audio
    /// sentence instead of the plain remux sentence.
    /// </summary>
    private string FixDescription(Analysis a)
    {
        var p = a.Plan;
        // With no possible fix, the text only tells a clean file apart from one whose issues
        // cannot be repaired.
        if (!p.CanFix) return T(a.Issues.Count == 0 ? "fix_none_ok" : "fix_none_issue");
        if (p.Kind == FixKind.Subtitles) return T("fix_subs_only");
        // The audio name is AC3 when any track is converted to AC3 and AAC otherwise. The text
        // only uses it for audio plans and for remuxes or re-encodes where some track is not just
        // copied.
        var audioName = p.Audio.Any(x => x.Action == AudioAction.ToAc3) ? "Dolby Digital (AC3)" : "AAC";
        var kindText = T("fix_audio", p.TargetContainer.ToUpperInvariant(), audioName);
        // Subtitles returned above, so every kind other than Remux or Audio is described as a
        // re-encode. The scale fragment is added only when a maximum width is set; width 1920 and
        // height 1080 give "1920×1080".
        var kind = p.Kind switch
        {
            FixKind.Remux => p.Audio.Any(x => x.Action != AudioAction.Copy) ? kindText : T("fix_remux", p.TargetContainer.ToUpperInvariant()),
            FixKind.Audio => kindText,
            _ => T("fix_reencode", p.TargetContainer.ToUpperInvariant(), p.ScaleMaxWidth > 0 ? T("fix_scale", $"{p.ScaleMaxWidth}×{p.ScaleMaxHeight}") : ""),
        };
        if (p.Kind == FixKind.Reencode && p.Audio.Any(x => x.Action != AudioAction.Copy)) kind += T("fix_audio_too", audioName);
        if (p.Video == VideoAction.CopyUnpackBFrames) kind += T("fix_unpack");
        if (p.Subtitles.Any(x => x.Action == SubAction.Drop)) kind += T("fix_subs_drop");
        if (p.Truncated) kind += T("fix_truncated");
        if (p.Sidecars.Count > 0) kind += T("fix_subs_too");
        // The Recycle Bin wording needs both the checkbox and Pro, which is the same condition
        // FixAsync checks before it moves the original.
        return kind + "\n" + T(chkRecycle.IsChecked == true && IsPro ? "fix_keep_bin" : "fix_keep");
    }

    private void BtnPlay_Click(object sender, RoutedEventArgs e)
    {
        if (listFiles.SelectedItem is not FileItem it) return;
        // Plays the repaired output while it still exists on disk, and otherwise the source file,
        // through the shell's file association.
        var path = it.ResultPath != null && File.Exists(it.ResultPath) ? it.ResultPath : it.FullPath;
        try { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); }
        catch { /* no associated player: ignored */ }
    }

    private void BtnShowFile_Click(object sender, RoutedEventArgs e)
    {
        // Like playback, this reveals the repaired copy while it exists and the source file
        // otherwise.
        if (listFiles.SelectedItem is FileItem it) ShowInExplorer(it.ResultPath != null && File.Exists(it.ResultPath) ? it.ResultPath : it.FullPath);
    }

    private void ListFiles_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click always reveals the source file, even when a repaired copy exists.
        if (listFiles.SelectedItem is FileItem it) ShowInExplorer(it.FullPath);
    }

    private static void ShowInExplorer(string path)
    {
        // Quotes are removed so the path cannot break out of the argument
        var norm = path.Replace("\"", "");
        // An existing file is opened in its folder with the file selected. Any other path opens
        // its parent folder, or the path itself when it has no parent.
        var args = File.Exists(norm) ? $"/select,\"{norm}\"" : $"\"{Path.GetDirectoryName(norm) ?? norm}\"";
        // If the file manager cannot be started, the exception is swallowed.
        try { Process.Start(new ProcessStartInfo { FileName = Evnevia.Shared.SafeShell.ExplorerPath, Arguments = args }); } catch { }
    }

    private async void BtnFix_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Free users get the batch upsell before the selection is checked.
        if (!IsPro) { ShowUpsell("upf_batch"); return; }
        // In batch mode FixAsync reads the ticks from Items again each round, so this list is only
        // used for the empty check and for checking the output folder of its first entry.
        var list = Items.Where(i => i.IsChecked && i.CanFix).ToList();
        if (list.Count == 0)
        {
            System.Windows.MessageBox.Show(T("none_selected"), T("t_info"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await FixAsync(list, batch: true);
    }

    private async void BtnFixOne_Click(object sender, RoutedEventArgs e)
    {
        // Single-file repair of the list selection. With batch set to false, FixAsync works on
        // this one item and ignores other ticks.
        if (_busy || listFiles.SelectedItem is not FileItem it || !it.CanFix) return;
        if (!IsPro) { ShowUpsell("upf_fix"); return; }

        await FixAsync(new List<FileItem> { it }, batch: false);
    }

    /// <summary>
    /// Hours appear only from one hour on: 3725 s gives 1:02:05, and 125 s gives 2:05.
    /// </summary>
    private static string FormatDuration(TimeSpan t) => t.ToString(t.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the folder a repaired file goes into, or null when the custom folder cannot be used.
    /// Mode 0 puts the output next to the original. Mode 1 resolves the typed folder through
    /// FfmpegArgs.OutputDir with the file's path and the scan root, and any exception from that
    /// becomes null.
    /// </summary>
    private string? OutputDirFor(FileItem it)
    {
        if (cboOutput.SelectedIndex != 1) return Path.GetDirectoryName(it.FullPath)!;
        var outDir = txtOutFolder.Text.Trim();
        if (outDir.Length == 0 || outDir.StartsWith(@"\\") || outDir.StartsWith("//")) return null;   // network shares are not allowed
        try { return FfmpegArgs.OutputDir(it.FullPath, _scanRoot, outDir); }
        catch (Exception) { return null; }
    }

    // Repairs the files one by one. In batch mode the list is re-read each round, so ticks changed meanwhile count.
    private async Task FixAsync(List<FileItem> list, bool batch = false)
    {
        if (!EnsureFfmpeg()) return;
        // The custom output folder is checked once, with the first list entry, before anything is
        // marked busy; when it fails, the run does not start.
        if (cboOutput.SelectedIndex == 1 && OutputDirFor(list[0]) == null)
        {
            System.Windows.MessageBox.Show(T("err_out"), T("t_err"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The ffmpeg path and the quality are read once, so moving the slider during a batch does
        // not change files still waiting.
        SaveSettings();
        var ff = Ffmpeg;
        int quality = (int)sliderQuality.Value;
        // The token source is published in _cts so the cancel button and window closing can reach
        // it. The loop tests the local copy, which stays valid after _cts is cleared at the end.
        var cts = new CancellationTokenSource();
        _cts = cts;
        SetBusy(true);
        // The bar runs from 0 to 100 during repair. The scan uses the file count as its maximum
        // instead.
        progressBar.Maximum = 100;

        int ok = 0, failed = 0;
        // processed holds every item already taken, so each item is handled at most once per run,
        // even when it is ticked again later.
        var processed = new HashSet<FileItem>();
        // recycled counts originals actually moved to the Recycle Bin. keptNoBin counts originals
        // kept because no Recycle Bin was available for their drive.
        int recycled = 0, keptNoBin = 0;           // Recycle Bin: Pro only, only after success
        var eta = new BatchEta();                  // remaining time from the measured speed
        var clock = System.Diagnostics.Stopwatch.StartNew();
        FileItem? it;
        // Each round takes the next item. In batch mode that is the first ticked, fixable, untaken
        // entry of Items; otherwise it is the next untaken entry of list. A cancel takes effect
        // before the next file starts.
        while (!cts.IsCancellationRequested
            && (it = batch ? Items.FirstOrDefault(i => i.IsChecked && i.CanFix && !processed.Contains(i))
                           : list.FirstOrDefault(i => !processed.Contains(i))) != null)
        {
            processed.Add(it);
            int idx = processed.Count - 1;
            // In batch mode the total is the number taken so far plus the number still waiting.
            // With 2 taken and 3 still ticked, the status shows 2/5 for the current file.
            int total = batch ? processed.Count + Items.Count(i => i.IsChecked && i.CanFix && !processed.Contains(i)) : list.Count;
            var a = it.Analysis!;
            var mi = it.Media!;

            string progText = T("prog_fix", idx + 1, total, Path.GetFileName(it.FullPath));
            // Remaining time covers the rest of the current file and all files still waiting.
            static double MediaSeconds(FileItem i) => i.Analysis?.Plan.Kind == FixKind.Subtitles ? 0 : i.Media?.Duration.TotalSeconds ?? 0;
            // Adds the rest of the current file to the seconds of all files still waiting and asks
            // BatchEta for a time. When BatchEta returns null, no remaining-time text is shown.
            string Eta(double currentDoneSec)
            {
                var restOfCurrent = Math.Max(0, MediaSeconds(it!) - currentDoneSec);
                double rest = restOfCurrent + (batch ? Items.Where(i => i.IsChecked && i.CanFix && !processed.Contains(i)).Sum(MediaSeconds)
                                                     : list.Where(i => !processed.Contains(i)).Sum(MediaSeconds));
                var left = eta.Remaining(clock.Elapsed, rest);
                return left is { } t ? "  ·  " + T("eta", BatchEta.Format(t, T("eta_h"), T("eta_min"), T("eta_lt_min"))) : "";
            }
            lblStatus.Text = progText + Eta(0);
            // lastEtaMs holds the clock value of the last status update and throttles the progress
            // callback below.
            double lastEtaMs = 0;
            it.State = ItemState.Fixing;
            it.StatusText = "0 %";
            RefreshItem(it);
            UpdateCounts();
            // During a batch the current file is selected and scrolled into view, but only when
            // the active tab shows it.
            if (batch && PassesFilter(it)) { listFiles.SelectedItem = it; listFiles.ScrollIntoView(it); }
            ShowDetailIfSelected(it);

            // The output folder is worked out for each file, because FfmpegArgs.OutputDir receives
            // the file's own path.
            var outDir = OutputDirFor(it);
            string? outputPath = null;
            var writtenSubs = new List<string>();
            try
            {
                // Only external subtitles need fixing: they are rewritten in place, no new video file
                if (a.Plan.Kind == FixKind.Subtitles)
                {
                    // SubtitleFixer returns the sidecar paths it rewrote. The sidecars are then
                    // searched again and the media analyzed again with the same profile, so the
                    // issues shown reflect the rewritten files.
                    var subsDone = await Task.Run(() => SubtitleFixer.FixInPlace(it.FullPath, a.Plan.Sidecars));
                    mi.ExternalSubs = await Task.Run(() => Sidecars.Find(it.FullPath, ListDir(Path.GetDirectoryName(it.FullPath)!)));
                    var fresh = Analyzer.Analyze(mi, a.Profile);
                    it.Analysis = fresh;
                    it.ResultPath = null;
                    // The result counts as good when no remaining issue still asks for a subtitle
                    // fix.
                    it.ResultOk = fresh.Issues.All(i => i.Fix != FixKind.Subtitles);
                    it.ResultMessage = it.ResultOk ? T("res_subs", string.Join(", ", subsDone.Select(Path.GetFileName))) : T("res_still", string.Join(" ", fresh.Issues.Select(IssueText)));
                    it.State = ItemState.Fixed;
                    it.IsChecked = false;
                    ok++;
                    RefreshItem(it);
                    ShowDetailIfSelected(it);
                    UpdateCounts();
                    // continue skips the shared refresh at the end of the loop, including
                    // RefreshDiskInfo, because no new video file was written.
                    continue;
                }

                Directory.CreateDirectory(outDir!);
                // Space estimate: a re-encode counts as 0.60 plus quality/100 of the source size,
                // and other kinds as 1.05, plus a 50 MB margin. A 2 GB source re-encoded at
                // quality 80 needs 2 × 1.40 GB plus 50 MB, about 2.85 GB free.
                double outFactor = a.Plan.Kind == FixKind.Reencode ? 0.60 + quality / 100.0 : 1.05;
                long needed = (long)(it.SizeBytes * outFactor) + 50L * 1024 * 1024;
                var drv = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(outDir!))!);
                // A drive that is not ready skips both checks instead of failing.
                if (drv.IsReady && drv.AvailableFreeSpace < needed)
                    throw new IOException(T("err_space", $"{needed / 1073741824.0:0.0} GB"));
                // On a FAT32 target, sources at or above a fixed byte threshold are refused before
                // ffmpeg runs.
                if (drv.IsReady && drv.DriveFormat.Equals("FAT32", StringComparison.OrdinalIgnoreCase) && it.SizeBytes >= 4227858431L)
                    throw new IOException(T("err_fat32"));
                outputPath = FfmpegArgs.OutputPath(it.FullPath, outDir!, a.Plan.TargetExtension);
                // Duration in microseconds, at least 1 so the fraction below never divides by
                // zero.
                double totalUs = Math.Max(1, mi.Duration.TotalMilliseconds * 1000);

                // ffmpeg progress lines: out_time_us=/out_time_ms= hold the position in microseconds
                void ProgressLine(string line)
                {
                    if (!line.StartsWith("out_time_us=", StringComparison.Ordinal) && !line.StartsWith("out_time_ms=", StringComparison.Ordinal)) return;
                    // The text after the '=' must parse as a non-negative long; otherwise the line
                    // is ignored.
                    if (!long.TryParse(line.AsSpan(line.IndexOf('=') + 1), out var us) || us < 0) return;
                    // The fraction is clamped to the range 0 to 1. For example, 30,000,000 µs of a
                    // 60 s file gives 0.5.
                    double frac = Math.Clamp(us / totalUs, 0, 1);
                    // The UI work is queued on the window's dispatcher, so the callback can be
                    // called from any thread.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        it!.StatusText = $"{frac * 100:0} %";
                        // Overall progress counts finished files as whole units. File 2 of 4 at 50
                        // % gives (1 + 0.5) × 100 / 4 = 37.5.
                        progressBar.Value = (idx + frac) * 100 / total;
                        if (listFiles.SelectedItem == it) lblDetailStatus.Text = it.StatusText;
                        double doneSec = frac * mi.Duration.TotalSeconds;
                        eta.Progress(doneSec);
                        // BatchEta gets every progress point, but the status line with remaining
                        // time is rewritten at most about every 2 seconds.
                        if (clock.ElapsedMilliseconds - lastEtaMs > 2000)
                        {
                            lastEtaMs = clock.ElapsedMilliseconds;
                            lblStatus.Text = progText + Eta(doneSec);
                        }
                    }));
                }

                // RunAsync returns ffmpeg's stderr text and exit code. The token lets a cancel
                // stop the process, which ends up in the OperationCanceledException handler below.
                var (stderr, code) = await FfmpegRunner.RunAsync(ff!,
                    FfmpegArgs.Fix(mi, a.Plan, outputPath, quality),
                    ProgressLine, null, cts.Token);

                // A non-zero exit becomes an exception carrying the most telling stderr line, so
                // the general handler deletes the partial output and records the message.
                if (code != 0) throw new InvalidOperationException(LastError(stderr));
                // External subtitles are copied next to the output. writtenSubs keeps their paths
                // for cleanup on failure and for the Recycle Bin decision.
                if (a.Plan.Sidecars.Count > 0)
                    writtenSubs = await Task.Run(() => SubtitleFixer.CopyForOutput(outputPath, a.Plan.Sidecars));
                // The output is probed and analyzed again with the same profile to decide whether
                // the repair actually removed the issues.
                var after = await FfmpegRunner.ProbeAsync(ff, outputPath, cts.Token);
                after.ExternalSubs = Sidecars.Find(outputPath, ListDir(Path.GetDirectoryName(outputPath)!));
                var resultAnalysis = Analyzer.Analyze(after, a.Profile);

                it.ResultPath = outputPath;
                // A result of a different length than the original is not treated as a success
                bool lengthMismatch = !a.Plan.Truncated && !mi.Truncated && OriginalCleanup.LengthDiffers(mi, after);
                // Otherwise the repair succeeds when the result is OK or when every remaining
                // issue has no fix.
                it.ResultOk = !lengthMismatch
                    && (resultAnalysis.Status == Severity.Ok || resultAnalysis.Issues.All(i => i.Fix == FixKind.None));
                it.ResultMessage = lengthMismatch ? T("res_length", FormatDuration(after.Duration), FormatDuration(mi.Duration))
                    : it.ResultOk ? T("res_ok", Path.GetFileName(outputPath))
                                  : T("res_still", string.Join(" ", resultAnalysis.Issues.Select(IssueText)));
                it.State = ItemState.Fixed;
                it.IsChecked = false;
                ok++;
                // BatchEta is told the full duration of the finished file so its speed measure
                // covers whole files.
                eta.FinishFile(mi.Duration.TotalSeconds);

                // Moving the original to the Recycle Bin: Pro only, after a checked result
                if (chkRecycle.IsChecked == true && IsPro)
                {
                    long newSize = 0;
                    // The output size falls back to 0 when it cannot be read. MayRecycle weighs it
                    // together with both media infos and the success flag.
                    try { newSize = new FileInfo(outputPath).Length; } catch { }
                    if (!OriginalCleanup.MayRecycle(mi, a.Plan, after, it.ResultOk, newSize))
                        it.ResultMessage += "\n" + T("rec_kept_check");
                    else if (!RecycleBin.IsAvailableFor(it.FullPath)) { keptNoBin++; it.ResultMessage += "\n" + T("rec_kept_nobin"); }
                    else
                    {
                        var removeList = new List<string> { it.FullPath };
                        if (writtenSubs.Count == a.Plan.Sidecars.Count)
                            removeList.AddRange(a.Plan.Sidecars.Select(s => s.Path));   // old external subtitles too, if all
                                                                                        // were written next to the output
                        var removed = RecycleBin.Send(removeList, new System.Windows.Interop.WindowInteropHelper(this).Handle);
                        if (removed.Contains(it.FullPath, StringComparer.OrdinalIgnoreCase)) { recycled++; it.ResultMessage += "\n" + T("rec_done"); }
                        else it.ResultMessage += "\n" + T("rec_failed");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // On cancel, the partial output and any copied subtitles are deleted. The item
                // returns to Done with its analysis unchanged and is not counted as failed.
                TryDelete(outputPath);
                writtenSubs.ForEach(TryDelete);
                it.State = ItemState.Done;
                it.StatusText = "";
            }
            catch (Exception ex)
            {
                // On any other failure, the same cleanup runs, the item is marked Error with the
                // exception message, and it counts as failed.
                TryDelete(outputPath);
                writtenSubs.ForEach(TryDelete);
                it.State = ItemState.Error;
                it.ResultOk = false;
                it.ResultMessage = T("res_fail", ex.Message);
                failed++;
            }
            RefreshItem(it);
            ShowDetailIfSelected(it);
            UpdateCounts();
            // Disk info is read again after each file because the output changed the free space.
            RefreshDiskInfo();
        }

        SetBusy(false);
        progressBar.Value = 0;

        // Keep a selection if the selected file left the current filter
        var selected = listFiles.SelectedItem;
        int selIndex = listFiles.SelectedIndex;
        // Refreshing the view applies the tab filter again, since repaired items have moved to the
        // Fixed state.
        _view.Refresh();
        if (selected != null && !_view.Contains(selected) && listFiles.Items.Count > 0)
            listFiles.SelectedIndex = Math.Clamp(selIndex, 0, listFiles.Items.Count - 1);
        RefreshDiskInfo();
        _cts = null;
        // After a cancel the status only says cancelled. Otherwise it gives the ok and failed
        // counts, plus notes for recycled originals and for originals kept without a Recycle Bin.
        lblStatus.Text = cts.IsCancellationRequested
            ? T("cancelled")
            : T("fix_done", ok, failed) + (recycled > 0 ? T("fix_done_bin", recycled) : "") + (keptNoBin > 0 ? T("fix_done_nobin", keptNoBin) : "");

        // Shut down the computer after the repair (with a countdown)
        if (chkShutdown.IsChecked == true && !cts.IsCancellationRequested && ok + failed > 0)
        {
            // Shutdown needs a run that was not cancelled and in which at least one file was
            // attempted. The option is unticked before the countdown, so it does not carry over to
            // the next run.
            chkShutdown.IsChecked = false;
            if (ShutdownCountdown.Ask(this, T))
                ShutdownCountdown.ShutDownNow();
        }
    }

    private void ShowDetailIfSelected(FileItem it)
    {
        if (listFiles.SelectedItem == it) ShowDetail(it);
    }

    /// <summary>
    /// Picks one stderr line for the error message. Progress lines starting with frame= or size=
    /// are dropped. Then the last line containing "rror", "nvalid" or "not supported" is taken (the
    /// first two match both capitalizations), or else the last non-empty line, or else the word
    /// ffmpeg. Lines longer than 220 characters are cut and end with an ellipsis.
    /// </summary>
    private static string LastError(string stderr)
    {
        var lines = stderr.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("frame=") && !l.StartsWith("size=")).ToList();
        var line = lines.LastOrDefault(l => l.Contains("rror") || l.Contains("nvalid") || l.Contains("not supported", StringComparison.OrdinalIgnoreCase))
                   ?? lines.LastOrDefault() ?? "ffmpeg";
        return line.Length > 220 ? line[..220] + "…" : line;
    }

    private static void TryDelete(string? path)
    {
        // A null or missing path is skipped, and a failed delete is ignored.
        try { if (path != null && File.Exists(path)) File.Delete(path); }
        catch { /* a leftover file is not critical */ }
    }
}
