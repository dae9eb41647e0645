/*
 * Normalizes text to lowercase letters and digits separated by single spaces, splits a query into
 * a bounded list of distinct tokens, and treats a record as a match when every token appears as a
 * substring of its normalized fields. Tokens and fields both pass through Normalize, so the
 * ordinal comparison sees the same form on both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace sistemaStock.Helpers
{
    internal static class ProductKeywordSearchHelper
    {
        internal const int MaxTokens = 8;
        internal const int MaxTokenLength = 64;

        public static IReadOnlyList<string> Tokenize(string? query)
        {
            var normalized = Normalize(query);
            if (string.IsNullOrWhiteSpace(normalized))
                return Array.Empty<string>();

            // Truncation runs before Distinct, so two long words sharing their first 64 characters
            // collapse into one token. Take then keeps the first eight in query order.
            return normalized
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(token => token.Length > MaxTokenLength ? token[..MaxTokenLength] : token)
                .Distinct(StringComparer.Ordinal)
                .Take(MaxTokens)
                .ToArray();
        }

        public static bool Matches(string? query, params string?[] fields)
            => MatchesTokens(Tokenize(query), fields);

        public static bool MatchesTokens(IReadOnlyList<string> tokens, params string?[] fields)
        {
            // An empty or punctuation-only query matches every record.
            if (tokens.Count == 0)
                return true;

            // Fields are joined with a space, and tokens never contain spaces, so no token can
            // match across the boundary between two fields.
            var haystack = Normalize(string.Join(" ", fields.Where(field => !string.IsNullOrWhiteSpace(field))));
            if (string.IsNullOrWhiteSpace(haystack))
                return false;

            foreach (var token in tokens)
            {
                // This is a substring test, not a whole-word test: the token "ca" matches "casa".
                if (haystack.IndexOf(token, StringComparison.Ordinal) < 0)
                    return false;
            }

            return true;
        }

        public static string Normalize(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var builder = new StringBuilder(value.Length);
            var pendingSeparator = false;
            var text = value.Trim();
            for (var i = 0; i < text.Length; i++)
            {
                var character = text[i];
                if (char.IsLetterOrDigit(character))
                {
                    if (pendingSeparator && builder.Length > 0)
                        builder.Append(' ');
                    builder.Append(char.ToLowerInvariant(character));
                    pendingSeparator = false;
                    continue;
                }

                // Example: "  Remera--Azul! " becomes "remera azul". Leading separators are
                // dropped because the builder is still empty. Trailing ones are dropped because
                // the space is only appended before the next letter or digit.
                pendingSeparator = builder.Length > 0;
            }

            return builder.ToString();
        }
    }
}
