/*
 * Turns free-text variant values into one consistent spelling. Whitespace is trimmed and runs of
 * it collapse to one space. For the first attribute, known size codes and number-plus-size codes
 * map to fixed forms first. Anything else is split into words, and each word is recased piece by
 * piece, splitting on '/' and then on '-'. Pieces without letters, or with mixed case, stay as
 * typed; uniformly cased pieces are uppercased when short and already upper, and title-cased
 * otherwise. Blank input yields null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace sistemaStock.Helpers;

internal static class VariantValueNormalizer
{
    /// <summary>
    /// es-AR casing rules drive the lowercasing and title-casing of ordinary words.
    /// </summary>
    private static readonly CultureInfo EsArCulture = CultureInfo.GetCultureInfo("es-AR");
    private static readonly TextInfo EsArTextInfo = EsArCulture.TextInfo;
    /// <summary>
    /// Matches a number followed by a size code once separators are removed, so "2 xl" and "2-xl"
    /// both become "2XL".
    /// </summary>
    private static readonly Regex NumericSizeWithSuffixRegex = new(
        @"^(?<number>\d+)(?<suffix>xs|s|m|l|xl|xxl|xxxl)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Case-insensitive lookup. It is also consulted for each word by NormalizeAtomicToken, so even
    /// color values such as "s" or "u" become "S" or "Único".
    /// </summary>
    private static readonly Dictionary<string, string> KnownAttribute1Values = new(StringComparer.OrdinalIgnoreCase)
    {
        ["u"] = "Único",
        ["unico"] = "Único",
        ["único"] = "Único",
        ["xs"] = "XS",
        ["s"] = "S",
        ["m"] = "M",
        ["l"] = "L",
        ["xl"] = "XL",
        ["xxl"] = "XXL",
        ["xxxl"] = "XXXL"
    };

    public static string? NormalizeAttribute1(string? value)
        => NormalizeInternal(value, isAttribute1: true);

    public static string? NormalizeAttribute2(string? value)
        => NormalizeInternal(value, isAttribute1: false);

    /// <summary>
    /// A null product is ignored; blank Talle or Color values become null.
    /// </summary>
    public static void NormalizeProductoVariants(sistemaStock.Models.Producto producto)
    {
        if (producto == null)
        {
            return;
        }

        producto.Talle = NormalizeAttribute1(producto.Talle);
        producto.Color = NormalizeAttribute2(producto.Color);
    }

    /// <summary>
    /// Builds a case-insensitive comparison key: collapsed whitespace, then uppercase, with blank
    /// input giving an empty string.
    /// </summary>
    public static string BuildComparisonKey(string value)
    {
        var normalized = CollapseWhitespace(value);
        return string.IsNullOrWhiteSpace(normalized)
            ? string.Empty
            : normalized.ToUpperInvariant();
    }

    /// <summary>
    /// The known-size check runs only for attribute 1 and wins over the casing rules; values that
    /// do not match fall through to word normalization.
    /// </summary>
    private static string? NormalizeInternal(string? value, bool isAttribute1)
    {
        var collapsed = CollapseWhitespace(value);
        if (string.IsNullOrWhiteSpace(collapsed))
        {
            return null;
        }

        if (isAttribute1)
        {
            var knownNormalized = TryNormalizeKnownAttribute1(collapsed);
            if (!string.IsNullOrWhiteSpace(knownNormalized))
            {
                return knownNormalized;
            }
        }

        return NormalizeCompositeValue(collapsed);
    }

    private static string CollapseWhitespace(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Every whitespace character, tabs included, counts, so "  azul \t marino " becomes "azul
        // marino".
        var builder = new StringBuilder(value.Length);
        var previousWhitespace = false;
        var trimmed = value.Trim();
        foreach (var ch in trimmed)
        {
            if (char.IsWhiteSpace(ch))
            {
                previousWhitespace = true;
                continue;
            }

            if (previousWhitespace && builder.Length > 0)
            {
                builder.Append(' ');
            }

            builder.Append(ch);
            previousWhitespace = false;
        }

        return builder.ToString();
    }

    private static string? TryNormalizeKnownAttribute1(string value)
    {
        // Spaces, dots, underscores and hyphens are removed before the lookup, so "X-L", "x.l" and
        // "x l" all resolve to "XL".
        var compact = value
            .Replace(" ", string.Empty)
            .Replace(".", string.Empty)
            .Replace("_", string.Empty)
            .Replace("-", string.Empty);

        if (KnownAttribute1Values.TryGetValue(compact, out var exactMatch))
        {
            return exactMatch;
        }

        var sizeMatch = NumericSizeWithSuffixRegex.Match(compact);
        if (sizeMatch.Success)
        {
            var number = sizeMatch.Groups["number"].Value;
            var suffix = sizeMatch.Groups["suffix"].Value.ToUpperInvariant();
            return $"{number}{suffix}";
        }

        return null;
    }

    private static string NormalizeCompositeValue(string value)
    {
        var normalizedWords = value
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizeDelimitedToken);
        return string.Join(" ", normalizedWords);
    }

    /// <summary>
    /// The '/' pass runs first and rejoins its pieces. The '-' pass then sees that joined text, and
    /// when it has no '-' it hands it whole to NormalizeAtomicToken. There, text recased by the
    /// first pass, such as "Rojo/Azul", is mixed case and so is left untouched.
    /// </summary>
    private static string NormalizeDelimitedToken(string token)
        => NormalizeDelimitedToken(NormalizeDelimitedToken(token, '/'), '-');

    private static string NormalizeDelimitedToken(string token, char separator)
    {
        if (string.IsNullOrWhiteSpace(token) || !token.Contains(separator))
        {
            return NormalizeAtomicToken(token);
        }

        return string.Join(
            separator.ToString(),
            token.Split(separator)
                .Select(NormalizeAtomicToken));
    }

    /// <summary>
    /// Examples: "NEGRO" is all upper but longer than four characters, so it becomes "Negro"; "ABC"
    /// stays "ABC"; "azul" becomes "Azul"; "iPhone" is mixed case and is kept; "40" has no letters
    /// and is kept.
    /// </summary>
    private static string NormalizeAtomicToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return token;
        }

        if (!token.Any(char.IsLetter))
        {
            return token;
        }

        if (KnownAttribute1Values.TryGetValue(token, out var knownValue))
        {
            return knownValue;
        }

        var isAllUpper = token.All(ch => !char.IsLetter(ch) || char.IsUpper(ch));
        var isAllLower = token.All(ch => !char.IsLetter(ch) || char.IsLower(ch));
        if (!isAllUpper && !isAllLower)
        {
            return token;
        }

        // Only all-upper short tokens stay upper; a short all-lower token such as "azul" falls
        // through to title case.
        if (token.Length <= 4
            && token.All(ch => !char.IsLetter(ch) || char.IsUpper(ch)))
        {
            return token.ToUpperInvariant();
        }

        var lower = token.ToLower(EsArCulture);
        return EsArTextInfo.ToTitleCase(lower);
    }
}
