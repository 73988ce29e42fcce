using System.IO;
using System.Text.Json;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Strategy Tester preferences kept in the installer folder: the automatic AI-data download
/// switch and the time of the last check.
/// </summary>
public sealed class StrategyTesterSettings
{
    public bool AutoDownloadEnabled { get; set; }
    public DateTime? LastCheckUtc { get; set; }

    private static string FilePath => Path.Combine(AppPaths.LocalAppRoot, "strategy-tester.json");

    /// <summary>A missing or unreadable file gives the defaults (automatic download off).</summary>
    public static StrategyTesterSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<StrategyTesterSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex)
        {
            AppLogger.Instance.Warn($"Strategy Tester settings unreadable: {ex.Message}");
        }
        return new StrategyTesterSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
