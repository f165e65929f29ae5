namespace ZalsaTia.Professional.Services;

public static class QrCodeOverlayPositionService
{
    /// <summary>
    /// The positions the poster understands, spelled as it matches them.
    /// </summary>
    public static IReadOnlyList<string> Positions { get; } =
        ["Top Left", "Top Center", "Top Right", "Center screen", "Bottom Left", "Bottom Center", "Bottom Right"];

    /// <summary>
    /// Gives the canonical spelling of a stored position, matched trimmed and ignoring case; blank
    /// or unknown values become "Top Center".
    /// </summary>
    public static string Normalize(string? position) =>
        Positions.FirstOrDefault(known => string.Equals(known, position?.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? "Top Center";
}
