/*
 * Saves and loads the working playlist as an indented JSON array at the app-data path, and exports
 * or imports playlist files the user picks. Load prefers the current path, falls back to a legacy
 * one, and returns an empty list on any failure. Export wraps the entries in a versioned document
 * with a UTC timestamp. Import accepts either that document or a bare array. It rejects the whole
 * file if any entry is null, lacks a singer or title, or has an undefined source type. Unlike
 * Load, it throws on bad input.
 */
using System.IO;
using System.Text.Json;
using ZalsaTia.Professional.Models;

namespace ZalsaTia.Professional.Services
{
    public sealed class PlaylistService
    {
        /// <summary>
        /// Highest export version that Import accepts; Export always writes this version.
        /// </summary>
        private const int CurrentExportFormatVersion = 1;

        private readonly JsonSerializerOptions _jsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public string PlaylistPath => AppPaths.PlaylistPath;

        public List<PlaylistEntry> Load()
        {
            // Any read or parse error yields an empty list, so a corrupt file loads the same as no
            // playlist.
            try
            {
                var playlistPath = ResolveExistingPlaylistPath();
                if (playlistPath is null)
                {
                    return [];
                }

                var json = File.ReadAllText(playlistPath);
                // A file holding the JSON literal null also gives an empty list.
                return JsonSerializer.Deserialize<List<PlaylistEntry>>(json, _jsonOptions) ?? [];
            }
            catch
            {
                return [];
            }
        }

        public void Save(IEnumerable<PlaylistEntry> entries)
        {
            Directory.CreateDirectory(AppPaths.AppDataFolderPath);
            var json = JsonSerializer.Serialize(entries, _jsonOptions);
            // Save always writes the current path, so the legacy file is no longer read once a
            // save has happened.
            File.WriteAllText(PlaylistPath, json);
        }

        public void Export(string filePath, IEnumerable<PlaylistEntry> entries)
        {
            var document = new PlaylistExportDocument
            {
                FormatVersion = CurrentExportFormatVersion,
                ExportedUtc = DateTimeOffset.UtcNow,
                Entries = entries.ToList()
            };
            var json = JsonSerializer.Serialize(document, _jsonOptions);
            File.WriteAllText(filePath, json);
        }

        public List<PlaylistEntry> Import(string filePath)
        {
            var json = File.ReadAllText(filePath);
            using var document = JsonDocument.Parse(json);
            // An array root is read as a bare entry list; any other root is parsed as the
            // versioned export document.
            var entries = document.RootElement.ValueKind == JsonValueKind.Array
                ? JsonSerializer.Deserialize<List<PlaylistEntry>>(json, _jsonOptions) ?? []
                : ReadVersionedPlaylist(json);

            // One bad entry rejects the file, so nothing is partly imported; an entry with a blank
            // singer name throws InvalidDataException.
            if (entries.Any(entry =>
                    entry is null
                    || string.IsNullOrWhiteSpace(entry.SingerName)
                    || string.IsNullOrWhiteSpace(entry.TrackTitle)
                    || !Enum.IsDefined(entry.SourceType)))
            {
                throw new InvalidDataException("The selected playlist contains one or more invalid entries.");
            }

            return entries;
        }

        private static string? ResolveExistingPlaylistPath()
        {
            if (File.Exists(AppPaths.PlaylistPath))
            {
                return AppPaths.PlaylistPath;
            }

            return File.Exists(AppPaths.LegacyPlaylistPath)
                ? AppPaths.LegacyPlaylistPath
                : null;
        }

        private List<PlaylistEntry> ReadVersionedPlaylist(string json)
        {
            var document = JsonSerializer.Deserialize<PlaylistExportDocument>(json, _jsonOptions)
                ?? throw new InvalidDataException("The selected file is not a valid ZalsaTia playlist.");
            // A missing version deserializes as 0 and is rejected, like any version above the
            // current one.
            if (document.FormatVersion < 1 || document.FormatVersion > CurrentExportFormatVersion)
            {
                throw new InvalidDataException($"Playlist format version {document.FormatVersion} is not supported.");
            }

            // A document with no entries array imports as an empty list.
            return document.Entries ?? [];
        }

        private sealed class PlaylistExportDocument
        {
            public int FormatVersion { get; set; }
            public DateTimeOffset ExportedUtc { get; set; }
            public List<PlaylistEntry>? Entries { get; set; }
        }
    }
}
