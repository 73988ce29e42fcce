/*
 * Keeps one indented JSON file per PortableBase under AppPaths.PortableBasesRegistryRoot, with the
 * file named from the entry's Id by EntryPath. Reads are forgiving: a file that fails to read or
 * parse is skipped, or gives null, instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using RalsaVex.Desktop.Models;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// File-based registry of portable-install base ZIPs.
/// Each entry is a small JSON file in the registry directory.
/// </summary>
public sealed class PortableBaseRegistry
{
    /// <summary>
    /// Reading ignores property name case; writing is indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private string RegistryDir => AppPaths.PortableBasesRegistryRoot;

    /// <summary>
    /// Entries come in the order Directory.GetFiles lists them, unsorted. A missing directory gives
    /// an empty list, and a file holding JSON null is skipped.
    /// </summary>
    public IReadOnlyList<PortableBase> GetAll()
    {
        if (!Directory.Exists(RegistryDir)) return Array.Empty<PortableBase>();

        var results = new List<PortableBase>();
        foreach (var file in Directory.GetFiles(RegistryDir, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(file);
                var entry = JsonSerializer.Deserialize<PortableBase>(json, JsonOpts);
                if (entry != null) results.Add(entry);
            }
            catch (Exception) { }
        }
        return results;
    }

    public PortableBase? Get(string id)
    {
        var path = EntryPath(id);
        if (!File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<PortableBase>(json, JsonOpts);
        }
        catch { return null; }
    }

    /// <summary>
    /// Overwrites any existing file for the same Id.
    /// </summary>
    public void Save(PortableBase entry)
    {
        Directory.CreateDirectory(RegistryDir);
        var json = JsonSerializer.Serialize(entry, JsonOpts);
        File.WriteAllText(EntryPath(entry.Id), json);
    }

    /// <summary>
    /// A missing file is a no-op, and a failed delete is ignored.
    /// </summary>
    public void Remove(string id)
    {
        var path = EntryPath(id);
        if (File.Exists(path))
        {
            try { File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// Invalid file name characters become underscores. On Windows, for example, a:b and a?b both
    /// map to a_b.json and share one file.
    /// </summary>
    private string EntryPath(string id)
    {
        var safe = string.Join("_", id.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(RegistryDir, $"{safe}.json");
    }
}
