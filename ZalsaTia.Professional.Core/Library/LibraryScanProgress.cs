namespace ZalsaTia.Professional.Core.Library;

/// <summary>
/// One progress report of a scan; ProcessedFiles counts toward TotalFiles.
/// </summary>
public sealed record LibraryScanProgress(string CurrentFolder, string CurrentFile, int ProcessedFiles, int TotalFiles);
