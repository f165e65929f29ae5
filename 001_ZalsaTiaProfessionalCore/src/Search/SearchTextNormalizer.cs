namespace ZalsaTia.Professional.Core.Search;

public static class SearchTextNormalizer
{
    public static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder(value.Length);
        // FormD splits accented letters into base letter plus combining mark, so dropping marks
        // turns "é" into "E".
        var decomposed = value.Normalize(System.Text.NormalizationForm.FormD);

        foreach (var character in decomposed)
        {
            var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character);
            if (category == System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Anything not a letter or digit becomes a space, and the join below collapses and
            // trims those runs: "  Don't stop!" gives "DON T STOP".
            builder.Append(char.IsLetterOrDigit(character)
                ? char.ToUpperInvariant(character)
                : ' ');
        }

        return string.Join(' ', builder.ToString().Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
    }

    public static IReadOnlyList<string> Tokenize(string value)
    {
        var normalized = Normalize(value);
        // Blank or punctuation-only input yields no tokens.
        return normalized.Length == 0
            ? Array.Empty<string>()
            : normalized.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
    }
}
