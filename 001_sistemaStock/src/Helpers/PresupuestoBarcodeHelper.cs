/*
 * Turns a positive long id into a short scannable text and back: the id is written in base 36,
 * then one check character from a 32-symbol alphabet is added, all behind a version prefix.
 * CreatePayload always emits the SP2 prefix. TryParsePayload accepts SP2 or SP1 and passes the
 * rest to one shared core, which verifies the trailing check character before decoding. Prefixes,
 * digits and the check character are matched without regard to case. LooksLikePayloadPrefix offers
 * a much looser test for text that may still be partial.
 */
using System;
using System.Collections.Generic;

namespace sistemaStock.Helpers
{
    public static class PresupuestoBarcodeHelper
    {
        private const string BarcodePrefixV1 = "SP1";
        private const string BarcodePrefixV2 = "SP2";
        private const string Base36Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        /// <summary>
        /// Leaves out I, L, O and U, giving 32 symbols; TryNormalizeChecksumChar maps those
        /// look-alike letters back onto this set.
        /// </summary>
        private const string ChecksumAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        private static readonly HashSet<char> ChecksumLookup = new(ChecksumAlphabet);

        public static string CreatePayload(long presupuestoVentaId)
        {
            // Zero and negative ids are rejected here, so EncodeBase36's "0" branch is never
            // reached from this path.
            if (presupuestoVentaId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(presupuestoVentaId));
            }

            // Worked example: id 100 encodes to "2S" (100 = 2×36 + 28), and the checksum of "2S"
            // is D, giving "SP22SD".
            var encodedId = EncodeBase36(presupuestoVentaId);
            var checksum = ComputeChecksum(encodedId.AsSpan());
            return $"{BarcodePrefixV2}{encodedId}{checksum}";
        }

        public static bool TryParsePayload(string? payload, out long presupuestoVentaId)
        {
            presupuestoVentaId = 0;

            if (string.IsNullOrWhiteSpace(payload))
            {
                return false;
            }

            var trimmedPayload = payload.Trim();
            if (trimmedPayload.StartsWith(BarcodePrefixV2, StringComparison.OrdinalIgnoreCase))
            {
                return TryParsePayloadCore(trimmedPayload.AsSpan(BarcodePrefixV2.Length), out presupuestoVentaId);
            }

            // SP1 payloads share the SP2 body format, so both go through the same core parser.
            return trimmedPayload.StartsWith(BarcodePrefixV1, StringComparison.OrdinalIgnoreCase) &&
                   TryParsePayloadCore(trimmedPayload.AsSpan(BarcodePrefixV1.Length), out presupuestoVentaId);
        }

        /// <summary>
        /// True for any start of either prefix (such as "s" or "Sp") or for anything beginning with
        /// "SP". No digits or check character are examined, so this is only a loose early test.
        /// </summary>
        public static bool LooksLikePayloadPrefix(string? candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return false;
            }

            var trimmedCandidate = candidate.Trim();
            if (trimmedCandidate.Length == 0)
            {
                return false;
            }

            return BarcodePrefixV2.StartsWith(trimmedCandidate, StringComparison.OrdinalIgnoreCase) ||
                   trimmedCandidate.StartsWith(BarcodePrefixV2, StringComparison.OrdinalIgnoreCase) ||
                   BarcodePrefixV1.StartsWith(trimmedCandidate, StringComparison.OrdinalIgnoreCase) ||
                   trimmedCandidate.StartsWith(BarcodePrefixV1, StringComparison.OrdinalIgnoreCase) ||
                   trimmedCandidate.StartsWith("SP", StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryParsePayloadCore(ReadOnlySpan<char> span, out long presupuestoVentaId)
        {
            presupuestoVentaId = 0;
            // Needs at least one digit plus the check character; "SP2" followed only by "D" fails
            // here.
            if (span.Length < 2)
            {
                return false;
            }

            var checksum = span[^1];
            var digitsSpan = span[..^1];
            // The check character is normalized first, so an O read where 0 was printed still
            // matches.
            if (!TryNormalizeChecksumChar(checksum, out var normalizedChecksum))
            {
                return false;
            }

            // The check is verified over the digits exactly as received; ComputeChecksum
            // upper-cases each character, so lower-case input gives the same result.
            var expectedChecksum = ComputeChecksum(digitsSpan);
            if (expectedChecksum != normalizedChecksum)
            {
                return false;
            }

            if (!TryDecodeBase36(digitsSpan, out var decodedId))
            {
                return false;
            }

            // Digits that decode to zero, such as "0" with its matching check character, are still
            // rejected because ids must be positive.
            if (decodedId <= 0)
            {
                return false;
            }

            presupuestoVentaId = decodedId;
            return true;
        }

        private static string EncodeBase36(long value)
        {
            if (value <= 0)
            {
                return "0";
            }

            // 13 slots are enough because long.MaxValue has 13 base-36 digits. Digits are filled
            // from the end, so the most significant one ends up first.
            Span<char> buffer = stackalloc char[13];
            var cursor = buffer.Length;
            var remaining = value;

            while (remaining > 0)
            {
                remaining = Math.DivRem(remaining, 36, out var remainder);
                buffer[--cursor] = Base36Alphabet[(int)remainder];
            }

            return new string(buffer[cursor..]);
        }

        private static bool TryDecodeBase36(ReadOnlySpan<char> text, out long value)
        {
            value = 0;
            if (text.IsEmpty)
            {
                return false;
            }

            long result = 0;
            foreach (var rawChar in text)
            {
                var character = char.ToUpperInvariant(rawChar);
                int digit;

                if (character is >= '0' and <= '9')
                {
                    digit = character - '0';
                }
                else if (character is >= 'A' and <= 'Z')
                {
                    digit = character - 'A' + 10;
                }
                else
                {
                    return false;
                }

                // A value past long.MaxValue makes the whole parse fail instead of wrapping
                // around.
                try
                {
                    checked
                    {
                        result = (result * 36) + digit;
                    }
                }
                catch (OverflowException)
                {
                    return false;
                }
            }

            value = result;
            return true;
        }

        private static char ComputeChecksum(ReadOnlySpan<char> text)
        {
            // An empty span yields '0'; neither caller reaches this, because both always pass at
            // least one digit.
            if (text.IsEmpty)
            {
                return ChecksumAlphabet[0];
            }

            var range = ChecksumAlphabet.Length;
            var accumulator = 0;
            foreach (var character in text)
            {
                // Each step multiplies by 37, adds the upper-cased UTF-16 code and reduces modulo
                // 32. For "2S": 50 % 32 = 18, then (18×37 + 83) % 32 = 13, which indexes D.
                accumulator = ((accumulator * 37) + char.ToUpperInvariant(character)) % range;
            }

            return ChecksumAlphabet[accumulator];
        }

        private static bool TryNormalizeChecksumChar(char value, out char normalized)
        {
            var normalizedChar = char.ToUpperInvariant(value);
            switch (normalizedChar)
            {
                case 'O':
                    normalizedChar = '0';
                    break;
                case 'I':
                case 'L':
                    normalizedChar = '1';
                    break;
                case 'U':
                    normalizedChar = 'V';
                    break;
            }

            // Any character still outside the 32-symbol set after mapping, such as punctuation,
            // rejects the payload.
            if (ChecksumLookup.Contains(normalizedChar))
            {
                normalized = normalizedChar;
                return true;
            }

            normalized = '\0';
            return false;
        }
    }
}
