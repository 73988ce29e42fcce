/*
 * Lets a signed-in subscriber list their Set catalog on the API, download one entry's .set file,
 * and write it into each detected terminal's preset folder. BrowseSetsAsync and
 * DownloadSetFileAsync each create a fresh authenticated client with a 30-second timeout and turn
 * non-success responses into HttpRequestException. InstallSetToTerminals is synchronous and needs
 * only the downloaded content, its file name and the entry's expert name. The static expert map
 * picks the bot folder, using "unknown" for names it does not list.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalsaVex.Desktop.Models;

namespace RalsaVex.Desktop.Services;

public sealed class SetFilesApiService
{
    // ExpertName → the preset tree's bot folder.
    private static readonly Dictionary<string, string> ExpertToBotKey =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Scalperology AI"] = "scalperology",
            ["Breakopedia AI"] = "breakopedia",
            ["Trendopedia AI"] = "trendopedia",
        };

    // ----- Subscription browser -----------------------------------

    /// <summary>
    /// Lists the subscriber's Set catalog. Signed-out users get an empty
    /// list without a request.
    /// </summary>
    public async Task<List<SetCatalogEntry>> BrowseSetsAsync(CancellationToken ct = default)
    {
        // Checked before any client is created, so signed-out users cause no network traffic.
        if (!AuthState.Instance.IsAuthenticated)
        {
            return new List<SetCatalogEntry>();
        }

        using var http = AppHttpClient.CreateAuthenticated(TimeSpan.FromSeconds(30));
        var url = $"{UrlConfig.ApiBaseUrl}/v2/user/set-catalog/browse";
        var resp = await http.GetAsync(url, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var errorBody = await resp.Content.ReadAsStringAsync(ct);
            // Up to the first 200 characters of the error body go into the message. A
            // 500-character body is cut at 200; an empty or blank body adds nothing.
            var detail = string.IsNullOrWhiteSpace(errorBody)
                ? ""
                : ": " + errorBody.Substring(0, Math.Min(errorBody.Length, 200));
            throw new HttpRequestException(
                $"API returned {(int)resp.StatusCode} {resp.StatusCode}" + detail);
        }

        var json = await resp.Content.ReadAsStringAsync(ct);
        // Uses default serializer options, so only the exact "sets" name binds. A null body or a
        // missing array yields an empty list.
        return JsonSerializer.Deserialize<SetCatalogBrowseResponse>(json)?.Sets
            ?? new List<SetCatalogEntry>();
    }

    /// <summary>
    /// Downloads one catalog entry's Set file. The file name comes from the
    /// response's Content-Disposition, falling back to "preset.set".
    /// </summary>
    public async Task<(string content, string fileName)> DownloadSetFileAsync(
        int catalogId, CancellationToken ct = default)
    {
        using var http = AppHttpClient.CreateAuthenticated(TimeSpan.FromSeconds(30));
        var url = $"{UrlConfig.ApiBaseUrl}/v2/user/set-catalog/{catalogId}/download-set";
        var resp = await http.GetAsync(url, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var errorBody = await resp.Content.ReadAsStringAsync(ct);
            var detail = string.IsNullOrWhiteSpace(errorBody)
                ? ""
                : ": " + errorBody.Substring(0, Math.Min(errorBody.Length, 200));
            throw new HttpRequestException(
                $"API returned {(int)resp.StatusCode} {resp.StatusCode}" + detail);
        }

        var content = await resp.Content.ReadAsStringAsync(ct);
        // The encoded filename* parameter wins over the plain filename, whose surrounding quotes
        // are stripped. With neither present, the name stays "preset.set".
        var fileName = "preset.set";
        var disposition = resp.Content.Headers.ContentDisposition;
        if (disposition?.FileNameStar is { } encodedName)
        {
            fileName = encodedName;
        }
        else if (disposition?.FileName is { } plainName)
        {
            fileName = plainName.Trim('"');
        }

        return (content, fileName);
    }

    // ----- Terminal install ---------------------------------------

    /// <summary>
    /// Writes the `.set` into every detected terminal's preset tree
    /// (`&lt;DataDir&gt;\MQL5\Presets\RalsaVex\&lt;bot&gt;\`) and returns the
    /// written paths.
    /// </summary>
    public List<string> InstallSetToTerminals(
        string setContent, string fileName, string expertName,
        IReadOnlyList<Mt5TerminalInstance> terminals)
    {
        // Expert names not in the map still install, into an "unknown" bot folder.
        var botKey = ExpertToBotKey.GetValueOrDefault(expertName, "unknown");
        // GetFileName drops any directory part of the server-supplied name, so "sub\x.set" becomes
        // "x.set". "." and ".." are refused because they name a directory rather than a file.
        var leafName = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(leafName) || leafName is "." or "..")
        {
            throw new InvalidDataException("Set file name is invalid.");
        }

        var written = new List<string>();
        foreach (var terminal in terminals)
        {
            var dir = Path.Combine(
                terminal.DataDirectory, "MQL5", "Presets",
                "RalsaVex", botKey);
            Directory.CreateDirectory(dir);

            var path = Path.Combine(dir, leafName);
            // A second guard after combining: the resolved file must sit directly in the bot
            // folder, and this is checked for every terminal.
            if (!IsDirectChildOf(path, dir))
            {
                throw new InvalidDataException("Set file name is invalid.");
            }
            // Clearing attributes such as read-only lets an existing preset be overwritten. If
            // clearing fails, the write is still attempted.
            if (File.Exists(path))
            {
                try
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                }
                catch
                {
                    // Ignore — write-through still proceeds.
                }
            }
            // Any exception ends the loop, and files already written for earlier terminals stay on
            // disk.
            File.WriteAllText(path, setContent, Encoding.UTF8);
            written.Add(path);
        }

        return written;
    }

    // ----- Helpers ------------------------------------------------

    public static string ResolveBotKey(string expertName)
        => ExpertToBotKey.GetValueOrDefault(expertName, "unknown");

    private static bool IsDirectChildOf(string path, string dir)
    {
        // Both sides are made absolute and stripped of a trailing separator before a
        // case-insensitive compare, so "C:\a\" and "c:\A" count as the same folder.
        var fullDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        return parent is not null
            && string.Equals(
                Path.TrimEndingDirectorySeparator(parent), fullDir,
                StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class SetCatalogEntry
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("expert_name")] public string ExpertName { get; set; } = "";
    [JsonPropertyName("symbol")] public string? Symbol { get; set; }
    [JsonPropertyName("set_type")] public string SetType { get; set; } = "";
    [JsonPropertyName("version")] public int Version { get; set; }
    [JsonPropertyName("source")] public string? Source { get; set; }
    [JsonPropertyName("optimization_date")] public string? OptimizationDate { get; set; }
    [JsonPropertyName("backtest_profit_factor")] public double? BacktestProfitFactor { get; set; }
    [JsonPropertyName("backtest_max_drawdown_pct")] public double? BacktestMaxDrawdownPct { get; set; }
    [JsonPropertyName("backtest_total_trades")] public int? BacktestTotalTrades { get; set; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
    /// <summary>
    /// A blank or missing symbol is shown as "Universal".
    /// </summary>
    public string DisplaySymbol => string.IsNullOrWhiteSpace(Symbol) ? "Universal" : Symbol;
}

internal sealed class SetCatalogBrowseResponse
{
    /// <summary>
    /// Nullable so an absent "sets" array still deserializes; BrowseSetsAsync maps null to an empty
    /// list.
    /// </summary>
    [JsonPropertyName("sets")] public List<SetCatalogEntry>? Sets { get; set; }
}
