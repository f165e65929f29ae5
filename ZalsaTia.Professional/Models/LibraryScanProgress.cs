/*
 * Snapshot of a library scan's position: the folder and file being read, and how many of the total
 * files are done.
 */
namespace ZalsaTia.Professional.Models;

public sealed class LibraryScanProgress
{
    public required string CurrentFolder { get; init; }
    public required string CurrentFile { get; init; }
    public int ProcessedFiles { get; init; }
    public int TotalFiles { get; init; }
}
