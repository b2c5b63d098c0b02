/*
 * Holds one shared LauncherSettings, loaded lazily on the first read of Current. Save writes that
 * same object back as indented JSON, creating the folder first. Callers change Current's
 * properties and then call Save. A missing, unreadable or invalid file yields defaults, with RamMb
 * at 4096.
 */
using System.Text.Json;

namespace SeltaVo.Services;

public class LauncherSettings
{
    public string? Token { get; set; }
    public string? LastUsername { get; set; }
    public int RamMb { get; set; } = 4096;
}

/// <summary>Launcher ayarları: AppConfig.SettingsFile içinde JSON, ilk kullanımda okunur.</summary>
public static class SettingsService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static LauncherSettings? _current;

    public static LauncherSettings Current => _current ??= Load();

    public static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppConfig.SettingsFile)!);
        File.WriteAllText(AppConfig.SettingsFile, JsonSerializer.Serialize(Current, Json));
    }

    private static LauncherSettings Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, which also falls back to
            // defaults.
            return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(AppConfig.SettingsFile)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // dosya yoksa ya da bozuksa varsayılanlarla devam
            return new();
        }
    }
}
