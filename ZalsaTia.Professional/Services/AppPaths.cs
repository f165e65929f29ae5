/*
 * Builds absolute file and folder paths from three roots: the per-user roaming application data
 * folder, the machine-wide common application data folder, and the executable's base directory.
 * Every member is an expression-bodied property, so each read recomputes the path and nothing here
 * creates a folder; YouTubeSignInWindow, for example, calls Directory.CreateDirectory itself
 * before using the WebView2 folder. Per-user data such as settings, license, trial, playlist,
 * singers and the default database lives under the application data folder. Bundled assets,
 * scripts and node executables resolve beside the binaries.
 */
using System;
using System.IO;

namespace ZalsaTia.Professional.Services;

public static class AppPaths
{
    public static string AppDataFolderPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalsaTia Professional");
    public static string ProgramDataFolderPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "AlnoBex",
        "ZalsaTia Professional");
    public static string DatabasesFolderPath => Path.Combine(AppDataFolderPath, "Databases");
    public static string WebView2UserDataFolderPath => Path.Combine(AppDataFolderPath, "WebView2");
    public static string DefaultDatabasePath => Path.Combine(AppDataFolderPath, "karaoke.db");
    public static string SettingsPath => Path.Combine(AppDataFolderPath, "settings.json");
    public static string LicensePath => Path.Combine(AppDataFolderPath, "license.json");
    public static string TrialPath => Path.Combine(AppDataFolderPath, "trial.json");
    /// <summary>
    /// A second trial.json, under the machine-wide folder, separate from TrialPath in the per-user
    /// folder.
    /// </summary>
    public static string ProgramDataTrialPath => Path.Combine(ProgramDataFolderPath, "trial.json");
    public static string PlaylistPath => Path.Combine(AppDataFolderPath, "playlist.json");
    public static string SingerNamesPath => Path.Combine(AppDataFolderPath, "singers.json");
    public static string BadTracksListPath => Path.Combine(AppDataFolderPath, "bad-tracks.txt");
    public static string OnlineRequestQrPath => Path.Combine(AppDataFolderPath, "online-request-qr.png");
    public static string OnlineRequestPosterPath => Path.Combine(AppDataFolderPath, "online-request-poster.png");
    /// <summary>
    /// The legacy settings and playlist files resolve beside the executable rather than under the
    /// per-user folder.
    /// </summary>
    public static string LegacySettingsPath => Path.Combine(AppContext.BaseDirectory, "settings.json");
    public static string LegacyPlaylistPath => Path.Combine(AppContext.BaseDirectory, "playlist.json");
    /// <summary>
    /// Joins Assets directly instead of going through AssetsFolderPath, which gives the same
    /// folder.
    /// </summary>
    public static string DefaultBackgroundImagePath => Path.Combine(AppContext.BaseDirectory, "Assets", "default.background.png");
    public static string AssetsFolderPath => Path.Combine(AppContext.BaseDirectory, "Assets");
    public static string YouTubePlayerPagePath => Path.Combine(AssetsFolderPath, "youtube-player.html");
    public static string HelpDocumentPath => Path.Combine(AssetsFolderPath, "help.html");
    public static string ScriptsFolderPath => Path.Combine(AppContext.BaseDirectory, "Scripts");
    public static string YouTubeSearchScriptPath => Path.Combine(ScriptsFolderPath, "youtube-search.mjs");
    /// <summary>
    /// There are two candidate node.exe locations, a node subfolder and the base directory itself,
    /// and this class does not choose between them.
    /// </summary>
    public static string BundledNodeFolderPath => Path.Combine(AppContext.BaseDirectory, "node");
    public static string BundledNodeExecutablePath => Path.Combine(BundledNodeFolderPath, "node.exe");
    public static string RootNodeExecutablePath => Path.Combine(AppContext.BaseDirectory, "node.exe");
}
