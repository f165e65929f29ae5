namespace ZalsaTia.Professional.Core.Library;

/// <summary>
/// A folder to scan and the naming rule its file names follow. A record, so a scan can make an
/// absolute copy with <c>with { FolderPath = … }</c>.
/// </summary>
public sealed record LibraryFolder(string FolderPath, LibraryNamingConvention NamingConvention);
