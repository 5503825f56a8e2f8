using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TvVideoCheckerWPF.Core;

/// <summary>Probe results keyed by path and validated by size + last write time, so a rescan doesn't
/// have to run ffmpeg -i on every unchanged file. The cache is tied to one ffmpeg build (see
/// <see cref="EngineOf"/>) so it never serves results from a different build.</summary>
public sealed class ProbeCache
{
    /// <summary>
    /// Load discards files of any other version, so a change to the persisted shape needs a bump
    /// here.
    /// </summary>
    public const int FormatVersion = 2;
    const int MaxEntries = 100_000; // above this the least recently seen entries go

    sealed class Entry
    {
        public long Size { get; set; }
        public long WriteTicks { get; set; }
        public long SeenTicks { get; set; }
        public MediaInfo Info { get; set; } = new();
    }

    /// <summary>
    /// Paths differing only in case share one entry.
    /// </summary>
    readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    readonly string _engine;
    bool _dirty;

    public ProbeCache(string engine) => _engine = engine;

    public int Count => _entries.Count;

    /// <summary>File size + last write of the ffmpeg build in use — a different build may parse or
    /// scan differently, so its probe results don't carry over.</summary>
    public static string EngineOf(string ffmpegPath)
    {
        // Empty when the ffmpeg file can't be read.
        try { var f = new FileInfo(ffmpegPath); return $"{f.Length}:{f.LastWriteTimeUtc.Ticks}"; }
        catch { return ""; }
    }

    /// <summary>A deserialized copy bound to <paramref name="path"/>: callers may set fields on the
    /// result, which must not alter the cached entry itself.</summary>
    public bool TryGet(string path, long size, DateTime lastWriteUtc, out MediaInfo? info)
    {
        // A hit needs both size and write time to match exactly; any change forces a re-probe.
        if (_entries.TryGetValue(path, out var e) && e.Size == size && e.WriteTicks == lastWriteUtc.Ticks)
        {
            // This refreshes recency for Save's trimming without setting _dirty, so a scan with
            // only hits doesn't rewrite the file.
            e.SeenTicks = DateTime.UtcNow.Ticks;
            // The round trip drops the JsonIgnore fields, so ProbeTimedOut, DriveFormat and
            // ExternalSubs come back at their defaults.
            info = JsonSerializer.Deserialize<MediaInfo>(JsonSerializer.Serialize(e.Info, Json), Json)!;
            info.Path = path; // keep the caller's casing
            return true;
        }
        info = null;
        return false;
    }

    public void Put(string path, long size, DateTime lastWriteUtc, MediaInfo info)
    {
        if (info.ProbeTimedOut || info.OpenFailed) return; // transient — retry next scan
        // Storing a copy keeps later changes to the caller's object out of the cache.
        var copy = JsonSerializer.Deserialize<MediaInfo>(JsonSerializer.Serialize(info, Json), Json)!;
        _entries[path] = new Entry { Size = size, WriteTicks = lastWriteUtc.Ticks, SeenTicks = DateTime.UtcNow.Ticks, Info = copy };
        _dirty = true;
    }

    /// <summary>Drops cached entries under <paramref name="root"/> whose paths weren't part of the
    /// walk — files moved or deleted since last scan.</summary>
    public void PruneUnder(string root, IEnumerable<string> present)
    {
        // The trailing separator keeps a root like "D:\Movies" from pruning "D:\Movies2".
        var prefix = root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        var have = new HashSet<string>(present, StringComparer.OrdinalIgnoreCase);
        // Keys is a snapshot, so removing entries inside the loop is allowed.
        foreach (var path in _entries.Keys)
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !have.Contains(path)
                && _entries.TryRemove(path, out _)) _dirty = true;
    }

    static readonly JsonSerializerOptions Json = new()
    {
        IncludeFields = true, // MediaInfo keeps its data in fields
        IgnoreReadOnlyProperties = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
    };

    sealed class FileModel
    {
        public int Version { get; set; }
        public string Engine { get; set; } = "";
        public Dictionary<string, Entry> Entries { get; set; } = new();
    }

    /// <summary>Missing, unreadable, wrong version or wrong engine → fresh empty cache: a bad file
    /// must never fail a scan, only cost a re-probe.</summary>
    public static ProbeCache Load(string file, string engine)
    {
        var cache = new ProbeCache(engine);
        try
        {
            if (!File.Exists(file)) return cache;
            using var fs = File.OpenRead(file);
            var model = JsonSerializer.Deserialize<FileModel>(fs, Json);
            if (model is null || model.Version != FormatVersion || model.Engine != engine) return cache;
            foreach (var (path, entry) in model.Entries)
                if (entry.Info is not null) cache._entries[path] = entry;
        }
        catch { /* corrupt cache: ignore */ }
        return cache;
    }

    public void Save(string file)
    {
        if (!_dirty) return;
        var all = _entries.ToArray();
        if (all.Length > MaxEntries)
            all = all.OrderByDescending(e => e.Value.SeenTicks).Take(MaxEntries).ToArray();
        var model = new FileModel
        {
            Version = FormatVersion,
            Engine = _engine,
            Entries = all.ToDictionary(e => e.Key, e => e.Value, StringComparer.OrdinalIgnoreCase),
        };
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var tmp = file + ".tmp"; // write+replace so a crash mid-save can't truncate the good cache
        using (var fs = File.Create(tmp)) JsonSerializer.Serialize(fs, model, Json);
        // The rename happens only after the temp file is fully written and closed.
        File.Move(tmp, file, overwrite: true);
        _dirty = false;
    }
}
