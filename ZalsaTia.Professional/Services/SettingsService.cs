using System.IO;
using System.Text.Json;
using ZalsaTia.Professional.Models;

namespace ZalsaTia.Professional.Services;

/// <summary>
/// Reads and writes settings.json in app data. Load never throws: a missing or unreadable file
/// gives default settings.
/// </summary>
public sealed class SettingsService
{
    /// <summary>
    /// The same options as PlaylistService, so both files read and write alike.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// The current path is preferred; the legacy file beside the executable is read only until the
    /// first save writes the current one. The database list is repaired before the settings are
    /// returned.
    /// </summary>
    public AppSettings Load()
    {
        var settings = new AppSettings();
        try
        {
            var path = File.Exists(AppPaths.SettingsPath) ? AppPaths.SettingsPath : AppPaths.LegacySettingsPath;
            if (File.Exists(path))
            {
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), _jsonOptions) ?? settings;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            settings = new AppSettings();
        }

        settings.EnsureDatabases(AppPaths.DefaultDatabasePath);
        return settings;
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(AppPaths.AppDataFolderPath);
        File.WriteAllText(AppPaths.SettingsPath, JsonSerializer.Serialize(settings, _jsonOptions));
    }
}
