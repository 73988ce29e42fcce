/*
 * Keeps one small JSON record per installed product and MT5 terminal, stored under
 * AppPaths.ProductInstallsRoot as a folder per product id holding one file per terminal hash.
 * RecordInstall writes these records, GetInstall and GetInstallsForProduct read them back, and
 * RemoveInstall deletes one. Every path is built through GetMetaPath or GetProductDir, so the root
 * folder, and for single records the product folder, are created even by reads. File and JSON
 * errors never leave the public methods; they become false, null or an empty or shorter list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace RalsaVex.Desktop.Services;

public sealed class ProductInstallRegistry
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Returns true only when the record file existed and was deleted; blank arguments, a missing
    /// file or any I/O error give false.
    /// </summary>
    public bool RemoveInstall(string productId, string terminalHash)
    {
        if (string.IsNullOrWhiteSpace(productId) || string.IsNullOrWhiteSpace(terminalHash))
        {
            return false;
        }

        try
        {
            var metaPath = GetMetaPath(productId, terminalHash);
            if (!File.Exists(metaPath))
            {
                return false;
            }

            File.Delete(metaPath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A blank productId throws before anything else, while a null or empty terminal list is simply
    /// a no-op.
    /// </summary>
    public void RecordInstall(
        string productId,
        string version,
        string modeId,
        IReadOnlyList<Mt5TerminalInstance> terminals)
    {
        if (string.IsNullOrWhiteSpace(productId))
        {
            throw new ArgumentException("productId is required.", nameof(productId));
        }

        if (terminals is null || terminals.Count == 0)
        {
            return;
        }

        // Each terminal gets its own file, and an existing record for the same product and
        // terminal is overwritten. The empty catch means one failed write does not stop the
        // remaining terminals.
        foreach (var t in terminals)
        {
            try
            {
                var meta = new InstalledProductMeta
                {
                    ProductId = productId,
                    TerminalHash = t.Hash,
                    Version = version,
                    ModeId = modeId,
                    InstalledUtc = DateTime.UtcNow
                };

                var metaPath = GetMetaPath(productId, t.Hash);
                var json = System.Text.Json.JsonSerializer.Serialize(meta, JsonOptions);

                File.WriteAllText(metaPath, json);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Reads every .json file in the product folder, in the order the directory enumeration yields
    /// them.
    /// </summary>
    public IReadOnlyList<InstalledProductMeta> GetInstallsForProduct(string productId)
    {
        if (string.IsNullOrWhiteSpace(productId))
        {
            return Array.Empty<InstalledProductMeta>();
        }

        try
        {
            var dir = GetProductDir(productId);
            if (!Directory.Exists(dir))
            {
                return Array.Empty<InstalledProductMeta>();
            }
            var list = new List<InstalledProductMeta>();
            foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
            {
                // A file that fails to read or parse, or that holds JSON null, is skipped rather
                // than failing the whole list.
                try
                {
                    var json = File.ReadAllText(file);
                    var meta = JsonSerializer.Deserialize<InstalledProductMeta>(json, JsonOptions);
                    if (meta is null)
                    {
                        continue;
                    }

                    list.Add(meta);
                }
                catch
                {
                }
            }
            return list;
        }
        catch
        {
            return Array.Empty<InstalledProductMeta>();
        }
    }

    /// <summary>
    /// Returns null for blank arguments, no record, unreadable JSON or a file holding JSON null.
    /// </summary>
    public InstalledProductMeta? GetInstall(string productId, string terminalHash)
    {
        if (string.IsNullOrWhiteSpace(productId) || string.IsNullOrWhiteSpace(terminalHash))
        {
            return null;
        }

        try
        {
            var metaPath = GetMetaPath(productId, terminalHash);
            if (!File.Exists(metaPath))
            {
                return null;
            }

            var json = File.ReadAllText(metaPath);
            return JsonSerializer.Deserialize<InstalledProductMeta>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    private string GetProductDir(string productId)
    {
        Directory.CreateDirectory(AppPaths.ProductInstallsRoot);
        return Path.Combine(AppPaths.ProductInstallsRoot, productId ?? "");
    }

    /// <summary>
    /// With product "abc" and terminal hash "h1", this gives ProductInstallsRoot/abc/h1.json.
    /// </summary>
    private string GetMetaPath(string productId, string terminalHash)
    {
        var dir = GetProductDir(productId);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, terminalHash + ".json");
    }
}

/// <summary>
/// Serialized form of one install record; names are matched case-insensitively on read.
/// </summary>
public sealed class InstalledProductMeta
{
    public string ProductId { get; set; } = "";
    public string TerminalHash { get; set; } = "";
    public string? Version { get; set; }
    public string? ModeId { get; set; }
    public DateTime InstalledUtc { get; set; }
}
