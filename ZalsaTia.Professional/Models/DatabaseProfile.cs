/*
 * Pairs a database file path with its library folders. DisplayName is only the file-name part of
 * that path, so an empty path gives an empty name.
 */
using System.IO;

namespace ZalsaTia.Professional.Models;

public sealed class DatabaseProfile
{
    public string DatabasePath { get; set; } = string.Empty;

    public List<LibraryFolderEntry> LibraryFolders { get; set; } = new();

    public string DisplayName => Path.GetFileName(DatabasePath);
}
