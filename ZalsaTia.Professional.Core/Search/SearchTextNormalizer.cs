/*
 * Turns text into an accent- and case-insensitive form for matching, and splits that form into
 * words.
 */
using System.Globalization;
using System.Text;

namespace ZalsaTia.Professional.Core.Search;

public static class SearchTextNormalizer
{
    public static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        // Decomposition splits accented letters into a base letter plus combining marks, which the
        // loop then drops, so "Café" becomes "CAFE".
        var decomposed = value.Normalize(NormalizationForm.FormD);

        foreach (var character in decomposed)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(character);
            if (category == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Every other non-letter, non-digit becomes a space; the split and join then collapse
            // runs of spaces and trim both ends, so " rock & roll! " gives "ROCK ROLL".
            builder.Append(char.IsLetterOrDigit(character)
                ? char.ToUpperInvariant(character)
                : ' ');
        }

        return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    public static IReadOnlyList<string> Tokenize(string value)
    {
        var normalized = Normalize(value);
        return normalized.Length == 0
            ? Array.Empty<string>()
            : normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }
}
