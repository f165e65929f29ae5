/*
 * Pairs a stored format value with the text shown for it; both default to empty.
 */
namespace ZalsaTia.Professional.Models;

public sealed class FileRenameFormatOption
{
    public string Value { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
}
