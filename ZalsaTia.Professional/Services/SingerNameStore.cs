using System.IO;
using System.Text.Json;

namespace ZalsaTia.Professional.Services;

/// <summary>
/// Keeps the singer names remembered across sessions as a JSON array of strings.
/// </summary>
public sealed class SingerNameStore
{
    private readonly string _filePath;

    /// <summary>
    /// A null path means the default file in app data.
    /// </summary>
    public SingerNameStore(string? filePath)
    {
        _filePath = filePath ?? AppPaths.SingerNamesPath;
    }

    /// <summary>
    /// A missing or unreadable file gives no names.
    /// </summary>
    public IReadOnlyList<string> Load()
    {
        try
        {
            return File.Exists(_filePath)
                ? (JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_filePath)) ?? [])
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .ToList()
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    public void Save(IEnumerable<string> names)
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(_filePath, JsonSerializer.Serialize(names.ToList()));
    }

    /// <summary>
    /// Deletes the file; IO and access errors reach the caller, which keeps its names then.
    /// </summary>
    public void Clear()
    {
        File.Delete(_filePath);
    }
}
