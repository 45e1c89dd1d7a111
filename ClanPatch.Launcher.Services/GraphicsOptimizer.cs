/*
 * Applies a fixed set of low-end INI values to the game's config files and can put the earlier
 * values back. Apply reads each target file under the system folders and records, in a JSON
 * backup, the value each key had before its first change. It writes that backup first, then the
 * edited files. Restore writes the recorded values back and deletes the backup when every file
 * succeeded; the backup file's existence is what IsApplied reports.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ClanPatch.Launcher.Services;

public sealed class GraphicsOptimizer
{
    /// <summary>Low-end-boost INI values.</summary>
    public static readonly Rule[] Rules =
    {
        new("Option.ini",   "Video",   "PawnShadow",          "False"),
        new("Option.ini",   "Video",   "YebisGlow",           "0"),
        new("Option.ini",   "Video",   "YebisDOF",            "False"),
        new("Option.ini",   "Video",   "PostEffect",          "0"),
        new("Option.ini",   "Video",   "RenderDeco",          "False"),
        new("Option.ini",   "Video",   "RENDERCHARACTERCOUNT","60"),
        new("Option.ini",   "Video",   "PawnClippingRange",   "2"),
        new("Option.ini",   "Video",   "EffectDetail",        "1"),
        new("Option.ini",   "Video",   "IsKeepMinFrameRate",  "True"),
        new("Gameplay.ini", "Toggles", "Coronas",             "0"),
        new("Gameplay.ini", "Toggles", "Fog",                 "0"),
    };

    private readonly string _backupFile;

    public GraphicsOptimizer(string backupDir) => _backupFile = Path.Combine(backupDir, "ini-original-values.json");

    /// <summary>
    /// This is true as soon as any backup was written, even when no file needed a change, because
    /// Apply saves the backup whenever it found at least one key.
    /// </summary>
    public bool IsApplied => File.Exists(_backupFile);

    /// <summary>
    /// Only existing folders are returned, so a wrong root yields none and Apply returns 0.
    /// </summary>
    public static string[] SystemDirs(string gameRoot)
        => new[] { Path.Combine(gameRoot, "system"), Path.Combine(gameRoot, "New", "system") }
            .Where(Directory.Exists).ToArray();

    /// <summary>path → originals; "section|key" → value before our change</summary>
    private Dictionary<string, Dictionary<string, string>> LoadBackup()
    {
        try
        {
            // An unreadable or corrupt backup is logged and treated as empty, so Apply starts a
            // fresh one and Restore has nothing to restore.
            if (File.Exists(_backupFile))
                return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_backupFile)) ?? new();
        }
        catch (Exception e) { AppLog.Write("optimizer.backup.load", e); }
        return new();
    }

    public int Apply(string gameRoot)
    {
        var backup = LoadBackup();
        var writes = new List<(string Path, byte[] Original, string Text)>();
        foreach (var dir in SystemDirs(gameRoot))
        foreach (var g in Rules.GroupBy(r => r.File))
        {
            // The normalized full path is the backup key, and Restore opens files by that key
            // alone.
            var path = Path.GetFullPath(Path.Combine(dir, g.Key));
            if (!File.Exists(path)) continue;
            try
            {
                var bytes = File.ReadAllBytes(path);
                var text = IniText.Decode(bytes);
                bool dirty = false;
                foreach (var r in g)
                {
                    var cur = IniText.Get(text, r.Section, r.Key);
                    // A key missing from the file is neither recorded nor added; only keys that
                    // already exist are edited.
                    if (cur is null) continue;
                    if (!backup.TryGetValue(path, out var shot)) backup[path] = shot = new();
                    var k = r.Section + "|" + r.Key;
                    // Applying twice keeps the first value: if a first Apply set Fog from 1 to 0,
                    // a second Apply finds 0 but the stored entry stays 1.
                    if (!shot.ContainsKey(k)) shot[k] = cur;   // keep the TRUE original — never overwrite
                    // Keys already at the target are recorded but not rewritten, so a file that
                    // needs no change is never written.
                    if (cur == r.Value) continue;
                    if (IniText.TrySet(ref text, r.Section, r.Key, r.Value)) dirty = true;
                }
                if (dirty) writes.Add((path, bytes, text));
            }
            catch (Exception e) { AppLog.Write("optimizer.read " + path, e); }
        }

        // The backup reaches disk before any INI is written, so if a write fails midway, the
        // originals of files already changed are still on record.
        if (backup.Count > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_backupFile)!);
            WriteFile(_backupFile, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(backup, Opts)));
        }

        int changed = 0;
        foreach (var (path, original, text) in writes)
        {
            // Encode reuses the original bytes' encoding, so each file keeps its UTF-16 or
            // single-byte form. A failed file is logged and not counted, so the result is the
            // number of files actually written.
            try { WriteFile(path, IniText.Encode(text, original)); changed++; }
            catch (Exception e) { AppLog.Write("optimizer.write " + path, e); }
        }
        return changed;
    }

    public int Restore()
    {
        if (!File.Exists(_backupFile)) return 0;
        var backup = LoadBackup();
        int restored = 0; bool keepBackup = false;
        foreach (var (path, shot) in backup)
        {
            if (!File.Exists(path)) continue;
            try
            {
                var bytes = File.ReadAllBytes(path);
                var text = IniText.Decode(bytes);
                bool dirty = false;
                foreach (var (k, orig) in shot)
                {
                    // Keys are stored as "section|key"; splitting at the first '|' turns
                    // "Video|PostEffect" into section "Video" and key "PostEffect".
                    int i = k.IndexOf('|');
                    var cur = IniText.Get(text, k[..i], k[(i + 1)..]);
                    // Only values that differ from the record are written, so a file the player
                    // has already set back is left alone.
                    if (cur is not null && cur != orig && IniText.TrySet(ref text, k[..i], k[(i + 1)..], orig)) dirty = true;
                }
                if (dirty) { WriteFile(path, IniText.Encode(text, bytes)); restored++; }
            }
            catch (Exception e) { keepBackup = true; AppLog.Write("optimizer.restore " + path, e); }
        }
        // Any failed file keeps the backup so a later Restore can retry; otherwise it is deleted,
        // which also clears IsApplied. Files that no longer exist are skipped without keeping it.
        if (!keepBackup) try { File.Delete(_backupFile); } catch { }
        return restored;
    }

    private static void WriteFile(string path, byte[] data)
    {
        // Writes a sibling temp file and moves it over the target, so the target holds either its
        // old or its new content; if the move fails, the temp file is removed and the error
        // rethrown.
        var tmp = path + ".cptmp";
        File.WriteAllBytes(tmp, data);
        try { File.Move(tmp, path, overwrite: true); }
        catch { try { File.Delete(tmp); } catch { } throw; }
    }

    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true
    };

    public sealed record Rule(string File, string Section, string Key, string Value);
}
