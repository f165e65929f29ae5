/*
 * Persists the playlist as an indented JSON array at one fixed path, using web defaults (camelCase
 * names, case-insensitive reading). LoadAsync returns an empty list when the file is absent or
 * holds JSON null; SaveAsync creates the parent folder and overwrites the whole file.
 */
using ZalsaTia.Professional.Core.Playlist;
using System.Text.Json;

namespace ZalsaTia.Professional.Infrastructure.Playlist;

public sealed class JsonPlaylistStore : IPlaylistStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _playlistPath;

    public JsonPlaylistStore(string playlistPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playlistPath);
        // Kept as given, so a relative path resolves against the working directory at each load or
        // save.
        _playlistPath = playlistPath;
    }

    public async Task<IReadOnlyList<PlaylistEntry>> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_playlistPath))
        {
            return Array.Empty<PlaylistEntry>();
        }

        await using var stream = File.OpenRead(_playlistPath);
        var entries = await JsonSerializer.DeserializeAsync<List<PlaylistEntry>>(stream, JsonOptions, cancellationToken);
        return entries ?? new List<PlaylistEntry>();
    }

    public async Task SaveAsync(IEnumerable<PlaylistEntry> entries, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var directory = Path.GetDirectoryName(_playlistPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await using var stream = File.Create(_playlistPath);
        // The sequence is copied into a list first, so it is enumerated once and written as a JSON
        // array.
        await JsonSerializer.SerializeAsync(stream, entries.ToList(), JsonOptions, cancellationToken);
    }
}
