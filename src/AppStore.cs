using System.IO;

namespace Mode.Metrics.Windows;

/// <summary>
/// Named text files in one folder. Values are held in memory; with persistence on, a write reaches
/// disk shortly after, or at once when asked. With persistence off, values live in memory only.
/// </summary>
internal sealed class AppStore
{
    private readonly string directory;
    private readonly IClock clock;
    private readonly object sync = new();
    // A null value marks a deleted file.
    private readonly Dictionary<string, string?> values = new();
    private readonly HashSet<string> dirty = new();
    private IDisposable? pendingFlush;
    private bool persist;

    internal AppStore(string directory, bool persist, IClock clock)
    {
        this.directory = directory;
        this.persist = persist;
        this.clock = clock;
    }

    internal bool Persist { get { lock (sync) return persist; } }

    internal string? Read(string name)
    {
        lock (sync)
        {
            if (values.TryGetValue(name, out var value)) return value;
            try { value = File.ReadAllText(Path.Combine(directory, name)); } catch { value = null; }
            return values[name] = value;
        }
    }

    /// <summary>A null value deletes. Deferred writes reach disk within a second.</summary>
    internal void Write(string name, string? value, bool now = false)
    {
        lock (sync)
        {
            values[name] = value;
            if (!persist) return;
            if (now) { Save(name); return; }
            dirty.Add(name);
            pendingFlush ??= clock.Schedule(TimeSpan.FromSeconds(1), Flush);
        }
    }

    internal void Delete(string name) => Write(name, null, true);

    /// <summary>Writes to disk even while persistence is off.</summary>
    internal void Force(string name, string value)
    {
        lock (sync) { values[name] = value; Save(name); }
    }

    /// <summary>Every pending write to disk now.</summary>
    internal void Flush()
    {
        lock (sync)
        {
            pendingFlush?.Dispose();
            pendingFlush = null;
            if (!persist) return;
            foreach (var name in dirty.ToList()) Save(name);
        }
    }

    /// <summary>Turning persistence back on writes what was held in memory meanwhile.</summary>
    internal void SetPersist(bool on)
    {
        lock (sync)
        {
            if (on && !persist && values.Count > 0)
            {
                dirty.UnionWith(values.Keys);
                pendingFlush ??= clock.Schedule(TimeSpan.FromSeconds(1), Flush);
            }
            persist = on;
        }
    }

    /// <summary>Every stored file gone, from memory and disk.</summary>
    internal void Purge()
    {
        lock (sync)
        {
            pendingFlush?.Dispose();
            pendingFlush = null;
            values.Clear();
            dirty.Clear();
            try { foreach (var file in Directory.GetFiles(directory)) File.Delete(file); } catch { /* nothing stored */ }
        }
    }

    private void Save(string name)
    {
        dirty.Remove(name);
        var path = Path.Combine(directory, name);
        try
        {
            if (values[name] is not { } value) { File.Delete(path); return; }
            Directory.CreateDirectory(directory);
            // Written beside and moved over, so a crash mid-write never leaves half a file.
            File.WriteAllText(path + ".tmp", value);
            File.Move(path + ".tmp", path, true);
        }
        catch { /* the value stays in memory */ }
    }
}
