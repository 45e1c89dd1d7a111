/*
 * Holds usage events until the uploader sends them, oldest first. Add stamps each event with the
 * current Unix time; Peek hands out the oldest batch and Remove drops it once it was sent. SaveNow
 * writes the queue to events.json in the data folder, and a new queue starts from that file. A
 * lock makes every member safe to call from several threads.
 */
using System.IO;
using System.Text.Json;
using ClanPatch.Shared;

namespace ClanPatch.Launcher.Services;

/// <summary>Очередь событий статистики.</summary>
public sealed class EventQueue
{
    private const int BatchSize = 100;
    private static string FilePath => Path.Combine(AppPaths.DataDir, "events.json");
    private readonly object _gate = new();
    private readonly List<EventItem> _items = new();

    public EventQueue()
    {
        try
        {
            if (File.Exists(FilePath))
                _items.AddRange(JsonSerializer.Deserialize<List<EventItem>>(File.ReadAllText(FilePath), Signing.Json) ?? new());
        }
        catch (Exception ex) { AppLog.Write("events.load", ex); }
    }

    public int Count { get { lock (_gate) return _items.Count; } }

    public void Add(string type, Dictionary<string, string>? data)
    {
        lock (_gate) _items.Add(new EventItem(type, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), data ?? new()));
    }

    /// <summary>The oldest events, at most one batch.</summary>
    public EventItem[] Peek()
    {
        lock (_gate) return _items.Take(BatchSize).ToArray();
    }

    public void Remove(int count)
    {
        lock (_gate) _items.RemoveRange(0, Math.Min(count, _items.Count));
    }

    public void SaveNow()
    {
        try
        {
            byte[] json;
            lock (_gate) json = JsonSerializer.SerializeToUtf8Bytes(_items, Signing.Json);
            AppPaths.WriteAtomicAsync(FilePath, json).GetAwaiter().GetResult();
        }
        catch (Exception ex) { AppLog.Write("events.save", ex); }
    }
}
