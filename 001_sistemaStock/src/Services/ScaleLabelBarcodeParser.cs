/*
 * Recognises digit-only barcodes from scale labels and pulls out a PLU, an item count and a weight
 * or amount, following a configured profile. TryParse strips non-digits and checks the length
 * against the profile's EAN length. For 13-digit codes it also checks the EAN-13 check digit, then
 * drops that digit and tries each enabled rule in order. TryParseRule cuts the remaining digits
 * into fixed-width segments after one of the rule's prefixes, and TryBuildResult turns the named
 * segments into a ScaleLabelParseResult. The first rule that both matches and builds wins, and the
 * class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public sealed class ScaleLabelBarcodeParser
    {
        /// <summary>
        /// Strict overload: a 13-digit code whose check digit is wrong is rejected.
        /// </summary>
        public bool TryParse(string raw, ScaleLabelBarcodeProfile profile, out ScaleLabelParseResult result)
        {
            return TryParse(raw, profile, out result, allowInvalidChecksum: false);
        }

        /// <summary>
        /// Con <paramref name="allowInvalidChecksum"/> en true se aceptan códigos EAN-13 cuyo dígito de control no es válido.
        /// </summary>
        public bool TryParse(string raw, ScaleLabelBarcodeProfile profile, out ScaleLabelParseResult result, bool allowInvalidChecksum)
        {
            // The out value is set to a fresh empty result first, so callers get an object even
            // when false is returned.
            result = new ScaleLabelParseResult();
            if (profile == null || !profile.Enabled)
            {
                return false;
            }

            // Spaces, dashes and other non-digit characters are dropped before the length check,
            // so "200-123" becomes "200123"; a null or blank input becomes empty and fails the
            // length test.
            var payload = SanitizeDigits(raw);
            var expectedLength = profile.EffectiveEanLength;
            if (payload.Length != expectedLength || !payload.All(char.IsDigit))
            {
                return false;
            }

            // Only 13-digit profiles get a check-digit test; any other length counts as valid.
            var checksumValid = expectedLength != 13 || IsValidEan13(payload);
            if (!checksumValid && !allowInvalidChecksum)
            {
                return false;
            }

            // The last digit is the check digit and belongs to no segment, so rules describe only
            // the first length-1 digits, for example 12 digits for EAN-13.
            var core = payload.Substring(0, expectedLength - 1);
            // Rules are tried in profile order, skipping null and disabled ones; a rule whose
            // segments fit but whose result cannot be built lets later rules try.
            foreach (var rule in profile.Rules.Where(r => r != null && r.Enabled))
            {
                if (TryParseRule(core, rule, out var fields) &&
                    TryBuildResult(core, rule, fields, checksumValid, out var parsed))
                {
                    result = parsed;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Digits at even zero-based positions weigh 1 and odd positions weigh 3. For 4006381333931
        /// the weighted sum of the first 12 digits is 20 + 3*23 = 89, so the check is (10 - 9) % 10
        /// = 1, which matches the last digit.
        /// </summary>
        public static bool IsValidEan13(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length != 13 || !value.All(char.IsDigit))
            {
                return false;
            }

            var sum = 0;
            for (var i = 0; i < 12; i++)
            {
                var digit = value[i] - '0';
                sum += (i % 2 == 0) ? digit : digit * 3;
            }

            // The outer % 10 turns a sum that is already a multiple of 10 into a check digit of 0
            // instead of 10.
            var check = (10 - (sum % 10)) % 10;
            return check == (value[12] - '0');
        }

        private static string SanitizeDigits(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return string.Empty;
            }

            return new string(raw.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Receives the core digits without the check digit and returns the named segment values
        /// for the first prefix that fits exactly.
        /// </summary>
        private static bool TryParseRule(string payload, ScaleLabelBarcodeRule rule, out Dictionary<string, string> fields)
        {
            fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var prefixes = rule.Prefixes?.Where(p => !string.IsNullOrWhiteSpace(p)).ToList() ?? new List<string>();
            if (prefixes.Count == 0)
            {
                // With no usable prefix, the rule matches from the first digit.
                prefixes.Add(string.Empty);
            }

            foreach (var prefixRaw in prefixes)
            {
                var prefix = prefixRaw ?? string.Empty;
                if (!payload.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }

                var rest = payload.Substring(prefix.Length);
                // The digits after the prefix must fill SegmentsLength exactly. For example, a
                // 12-digit core with prefix "20" leaves 10 digits, so SegmentsLength must be 10,
                // or the next prefix is tried.
                if (rule.SegmentsLength != rest.Length)
                {
                    continue;
                }

                var localFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var index = 0;
                var ok = true;
                foreach (var segment in rule.Segments)
                {
                    // A segment of zero or negative length makes this prefix attempt fail.
                    var len = Math.Max(0, segment.Len);
                    if (len == 0 || index + len > rest.Length)
                    {
                        ok = false;
                        break;
                    }

                    var seg = rest.Substring(index, len);
                    index += len;

                    var field = segment.FieldNormalized;
                    // Segments without a field name still use up digits but are not stored.
                    if (string.IsNullOrWhiteSpace(field))
                    {
                        continue;
                    }

                    // A "fixed" segment must equal Literal when one is set and is never stored;
                    // without a Literal it acts as filler.
                    if (field == "fixed")
                    {
                        if (!string.IsNullOrEmpty(segment.Literal) && !string.Equals(seg, segment.Literal, StringComparison.Ordinal))
                        {
                            ok = false;
                            break;
                        }

                        continue;
                    }

                    // Field keys are case-insensitive; if a name repeats, the last segment's
                    // digits win.
                    localFields[field] = seg;
                }

                // The segments must use up all of rest, otherwise their lengths disagree with
                // SegmentsLength and this prefix is skipped.
                if (!ok || index != rest.Length)
                {
                    continue;
                }

                fields = localFields;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false when the value field does not parse or the rule's kind is neither product
        /// nor sum, so the caller moves on to the next rule.
        /// </summary>
        private static bool TryBuildResult(string payload, ScaleLabelBarcodeRule rule, IReadOnlyDictionary<string, string> fields, bool checksumValid, out ScaleLabelParseResult result)
        {
            result = new ScaleLabelParseResult
            {
                Kind = rule.KindNormalized,
                Mode = rule.ModeNormalized,
                RawPayload = payload,
                ChecksumValid = checksumValid,
                MatchedRuleId = string.IsNullOrWhiteSpace(rule.Id) ? null : rule.Id.Trim()
            };

            if (fields.TryGetValue("plu", out var pluRaw) && !string.IsNullOrWhiteSpace(pluRaw))
            {
                result.Plu = pluRaw;
            }

            // NumberStyles.None accepts plain digits only; a count that does not fit in an int is
            // left unset instead of rejecting the rule.
            if (fields.TryGetValue("items_count", out var itemsRaw) &&
                int.TryParse(itemsRaw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var itemsCount))
            {
                result.ItemsCount = itemsCount;
            }

            if (fields.TryGetValue("value", out var valueRaw) && !string.IsNullOrWhiteSpace(valueRaw))
            {
                result.RawValue = valueRaw;
                // Unlike items_count, a value that fails to parse rejects the whole rule.
                if (!decimal.TryParse(valueRaw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsedValue))
                {
                    return false;
                }

                var decimals = Math.Max(0, rule.ValueDecimals);
                // Negative ValueDecimals counts as 0. Example: value "01250" with 3 decimals gives
                // 1250 / 1000 = 1.250.
                var normalized = decimals == 0 ? parsedValue : parsedValue / Pow10(decimals);

                // Weight and unit-like types fill Quantity; "amount", "importe" and any unknown
                // type fill Amount.
                switch (rule.ValueTypeNormalized)
                {
                    case "amount":
                    case "importe":
                        result.Amount = normalized;
                        break;
                    case "weight":
                    case "unidad":
                    case "peso":
                    case "unit":
                    case "units":
                    case "quantity":
                    case "cantidad":
                        result.Quantity = normalized;
                        break;
                    default:
                        result.Amount = normalized;
                        break;
                }
            }

            // Kind is checked only after the fields are filled, and any other kind rejects the
            // match.
            if (result.Kind != "product" && result.Kind != "sum")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds an exact decimal power of ten, avoiding the double rounding of Math.Pow; for
        /// example, Pow10(2) is 100.
        /// </summary>
        private static decimal Pow10(int exp)
        {
            var result = decimal.One;
            for (var i = 0; i < exp; i++)
            {
                result *= 10m;
            }
            return result;
        }
    }
}
