/*
 * Holds one listed file's path, size and scan/fix state for WPF binding; each notifying setter
 * raises PropertyChanged, and the Analysis and State setters also raise CanFix, which is computed
 * from both.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace TvVideoCheckerWPF;

/// <summary>File list item with its scan/fix state.</summary>
public sealed class FileItem : INotifyPropertyChanged
{
    private Core.Analysis? _analysis;
    private ItemState _state;
    private bool _isChecked;

    public required string FullPath { get; init; }
    public required string DisplayName { get; init; }
    public long SizeBytes { get; init; }
    /// <summary>
    /// Uses 1024-based units and shows one decimal only below 10 MB: 1.5 GiB gives "1.5 GB", 5 MiB
    /// gives "5.0 MB", 50 MiB gives "50 MB".
    /// </summary>
    public string SizeText => SizeBytes >= 1024L * 1024 * 1024
        ? $"{SizeBytes / (1024.0 * 1024 * 1024):0.0} GB"
        : SizeBytes < 10L * 1024 * 1024 ? $"{SizeBytes / (1024.0 * 1024):0.0} MB" : $"{SizeBytes / (1024.0 * 1024):0} MB";

    public Core.MediaInfo? Media { get; set; }
    public Core.Analysis? Analysis
    {
        get => _analysis;
        set { _analysis = value; Raise(); Raise(nameof(CanFix)); }
    }

    public ItemState State
    {
        get => _state;
        set { _state = value; Raise(); Raise(nameof(CanFix)); }
    }

    /// <summary>List checkbox: participates in Check/Fix.</summary>
    public bool IsChecked
    {
        get => _isChecked;
        // Returns early when the value is unchanged, so no redundant notification is raised.
        set { if (_isChecked == value) return; _isChecked = value; Raise(); }
    }

    /// <summary>
    /// True only after the scan has finished (Done or Error) and the analysis plan allows a fix; a
    /// null Analysis yields false.
    /// </summary>
    public bool CanFix => State is ItemState.Done or ItemState.Error
        && (Analysis?.Plan.CanFix ?? false);

    private string _statusText = "";
    public string StatusText { get => _statusText; set { _statusText = value; Raise(); } }
    private Brush _statusBrush = Brushes.Gray;
    public Brush StatusBrush { get => _statusBrush; set { _statusBrush = value; Raise(); } }
    private string _noFixText = "";
    public string NoFixText { get => _noFixText; set { _noFixText = value; Raise(); } }
    public string? NoFixTip { get; set; }
    private string _subLine = "";
    public string SubLine { get => _subLine; set { _subLine = value; Raise(); } }
    public string? ResultPath { get; set; }
    public string? ResultMessage { get; set; }
    public bool ResultOk { get; set; }

    /// <summary>
    /// Falls back to Ok while no Analysis is set.
    /// </summary>
    public Core.Severity Severity => Analysis?.Status ?? Core.Severity.Ok;

    /// <summary>
    /// Severity at scan time, kept even when Analysis changes later.
    /// </summary>
    public Core.Severity FoundSeverity { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// With no argument, CallerMemberName supplies the calling property's name.
    /// </summary>
    private void Raise([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
