/*
 * Derives every storage location from one folder under the current user's roaming application-data
 * directory, fixed once in the constructor. EnsureDirectories creates only the root, WebView2 and
 * logs folders; the settings, playlist and database values are file paths inside the root and are
 * not created here.
 */
namespace ZalsaTia.Professional.Infrastructure.Configuration;

public sealed class AppDataPaths
{
    public AppDataPaths(string productFolderName = "ZalsaTia Professional")
    {
        Root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            productFolderName);

        SettingsPath = Path.Combine(Root, "settings.json");
        PlaylistPath = Path.Combine(Root, "playlist.json");
        DatabasePath = Path.Combine(Root, "karaoke.db");
        WebView2UserDataPath = Path.Combine(Root, "WebView2");
        LogsPath = Path.Combine(Root, "logs");
    }

    public string Root { get; }
    public string SettingsPath { get; }
    public string PlaylistPath { get; }
    public string DatabasePath { get; }
    public string WebView2UserDataPath { get; }
    public string LogsPath { get; }

    public void EnsureDirectories()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(WebView2UserDataPath);
        Directory.CreateDirectory(LogsPath);
    }
}
