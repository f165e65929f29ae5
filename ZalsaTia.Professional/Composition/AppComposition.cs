/*
 * Builds the application's shared services in one place. CreateDefault resolves the data paths and
 * makes sure their directories exist, and only then constructs the JSON playlist store, the SQLite
 * library catalog and the display catalog from those paths. The services are exposed as get-only
 * properties.
 */
using ZalsaTia.Professional.Infrastructure.Configuration;
using ZalsaTia.Professional.Infrastructure.Display;
using ZalsaTia.Professional.Infrastructure.Library;
using ZalsaTia.Professional.Infrastructure.Playlist;

namespace ZalsaTia.Professional.Composition;

public sealed class AppComposition
{
    private AppComposition(AppDataPaths paths)
    {
        Paths = paths;
        PlaylistStore = new JsonPlaylistStore(paths.PlaylistPath);
        LibraryCatalog = new SqliteLibraryCatalog(paths.DatabasePath);
        DisplayCatalog = new WindowsDisplayCatalog();
    }

    public AppDataPaths Paths { get; }
    public JsonPlaylistStore PlaylistStore { get; }
    public SqliteLibraryCatalog LibraryCatalog { get; }
    public WindowsDisplayCatalog DisplayCatalog { get; }

    public static AppComposition CreateDefault()
    {
        var paths = new AppDataPaths("ZalsaTia Professional");
        // This runs before the constructor, so the stores are opened against directories that
        // already exist.
        paths.EnsureDirectories();
        return new AppComposition(paths);
    }
}
