using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using RalsaVex.Desktop.Models;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// File-based registry of portable installations.
/// Each entry is a small JSON file in the registry directory.
/// </summary>
public sealed class PortableInstanceRegistry
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private string RegistryDir => AppPaths.PortableRegistryRoot;

    /// <summary>
    /// Unreadable or invalid JSON files are skipped silently, so one bad entry cannot block the
    /// list.
    /// </summary>
    public List<PortableInstance> GetAll()
    {
        var results = new List<PortableInstance>();
        if (!Directory.Exists(RegistryDir)) return results;

        foreach (var file in Directory.GetFiles(RegistryDir, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(file);
                var entry = JsonSerializer.Deserialize<PortableInstance>(json, JsonOpts);
                if (entry != null) results.Add(entry);
            }
            catch (Exception) { }
        }
        return results;
    }

    /// <summary>
    /// Returns null both when the entry is missing and when it cannot be parsed.
    /// </summary>
    public PortableInstance? Get(string id)
    {
        var path = EntryPath(id);
        if (!File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<PortableInstance>(json, JsonOpts);
        }
        catch { return null; }
    }

    /// <summary>Installations built from the given MT5 base.</summary>
    public List<PortableInstance> GetByBase(string baseId)
        => GetAll().Where(i => string.Equals(i.BaseId, baseId, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Installations that carry the product, as their main product or as one of their bots.</summary>
    public List<PortableInstance> GetByProduct(string productId)
        => GetAll().Where(i => string.Equals(i.ProductId, productId, StringComparison.OrdinalIgnoreCase)
                            || i.EffectiveBots.Any(b => string.Equals(b.ProductId, productId, StringComparison.OrdinalIgnoreCase)))
                   .ToList();

    public void Save(PortableInstance instance)
    {
        Directory.CreateDirectory(RegistryDir);
        var json = JsonSerializer.Serialize(instance, JsonOpts);
        // Writing again with the same ID replaces the existing entry.
        File.WriteAllText(EntryPath(instance.Id), json);
    }

    public void Remove(string id)
    {
        var path = EntryPath(id);
        if (File.Exists(path))
        {
            try { File.Delete(path); } catch { }
        }
    }

    /// <summary>True when a terminal started from this installation's folder is running.</summary>
    public static bool IsRunning(PortableInstance instance)
        => !string.IsNullOrWhiteSpace(instance?.InstallDir)
           && ProcessPathHelper.IsPortableTerminalRunning(instance.InstallDir);

    private string EntryPath(string id)
    {
        var safe = string.Join("_", id.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(RegistryDir, $"{safe}.json");
    }
}
