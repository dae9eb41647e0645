/*
 * Normalizes the stored scale-label barcode settings, builds a custom parsing profile from the UI
 * form fields, and reinterprets an already parsed label value for profiles whose Id starts with
 * "kretz_". TryBuildCustomProfileFromSettings passes the saved settings to TryBuildCustomProfile,
 * which checks the lengths and prefixes and returns a profile holding one product rule.
 * ApplyRuntimeOverrides takes a parse result, copies it, and for Kretz profiles rescales the raw
 * digits by the chosen number of decimals and moves the value between Amount and Quantity. In the
 * Normalize methods, unrecognized text falls back to a default value instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public static class ScaleLabelBarcodeRuntimeHelper
    {
        /// <summary>
        /// Id that marks the profile built from the UI form; IsCustomProfile compares against it
        /// ignoring case.
        /// </summary>
        public const string CustomProfileId = "custom_ui";

        /// <summary>
        /// Allowed no-match actions; NormalizeNoMatchAction maps any other text to Ask.
        /// </summary>
        public const string NoMatchAsk = "Ask";
        public const string NoMatchSelectProduct = "SelectProduct";
        public const string NoMatchGeneric = "Generic";
        public const string NoMatchNormalCode = "NormalCode";

        /// <summary>
        /// Value-type names for Kretz labels; any text other than Weight normalizes to Amount.
        /// </summary>
        public const string KretzValueAmount = "Amount";
        public const string KretzValueWeight = "Weight";

        public const string CustomValueAmount = "Amount";
        public const string CustomValueWeight = "Weight";

        /// <summary>
        /// Fallbacks used by NormalizeKretzValueDecimals only when the stored count is negative: 2
        /// for amounts, 3 for weights.
        /// </summary>
        public const int DefaultKretzAmountDecimals = 2;
        public const int DefaultKretzWeightDecimals = 3;

        /// <summary>
        /// A null profile or a null Id is never Kretz; the prefix test ignores case, so "KRETZ_x"
        /// also matches.
        /// </summary>
        public static bool IsKretzProfile(ScaleLabelBarcodeProfile? profile)
        {
            if (profile == null) return false;
            return (profile.Id ?? string.Empty).StartsWith("kretz_", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsCustomProfile(ScaleLabelBarcodeProfile? profile)
        {
            if (profile == null) return false;
            return string.Equals(profile.Id, CustomProfileId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims, compares ignoring case and returns the constant's own spelling; e.g. " generic "
        /// becomes "Generic", while null, empty or unknown text becomes "Ask".
        /// </summary>
        public static string NormalizeNoMatchAction(string? raw)
        {
            var value = (raw ?? string.Empty).Trim();
            if (string.Equals(value, NoMatchSelectProduct, StringComparison.OrdinalIgnoreCase))
                return NoMatchSelectProduct;
            if (string.Equals(value, NoMatchGeneric, StringComparison.OrdinalIgnoreCase))
                return NoMatchGeneric;
            if (string.Equals(value, NoMatchNormalCode, StringComparison.OrdinalIgnoreCase))
                return NoMatchNormalCode;
            return NoMatchAsk;
        }

        /// <summary>
        /// Only "Weight" in any case, with surrounding spaces allowed, gives Weight; everything
        /// else, null included, gives Amount.
        /// </summary>
        public static string NormalizeKretzValueType(string? raw)
        {
            if (string.Equals((raw ?? string.Empty).Trim(), KretzValueWeight, StringComparison.OrdinalIgnoreCase))
                return KretzValueWeight;
            return KretzValueAmount;
        }

        public static string NormalizeCustomValueType(string? raw)
        {
            if (string.Equals((raw ?? string.Empty).Trim(), CustomValueWeight, StringComparison.OrdinalIgnoreCase))
                return CustomValueWeight;
            return CustomValueAmount;
        }

        /// <summary>
        /// A non-negative count, 0 included, is returned unchanged; only a negative one picks a
        /// default from the value type, e.g. (-1, "weight") gives 3 and (-1, null) gives 2.
        /// </summary>
        public static int NormalizeKretzValueDecimals(int raw, string? valueTypeRaw = null)
        {
            if (raw >= 0) return raw;
            var valueType = NormalizeKretzValueType(valueTypeRaw);
            return string.Equals(valueType, KretzValueWeight, StringComparison.OrdinalIgnoreCase)
                ? DefaultKretzWeightDecimals
                : DefaultKretzAmountDecimals;
        }

        /// <summary>
        /// Profile with no rules yet, a 13-digit EAN and asking on an invalid checksum;
        /// TryBuildCustomProfile also returns it on failure, so its out profile is never null.
        /// </summary>
        public static ScaleLabelBarcodeProfile CreateCustomProfilePlaceholder()
        {
            return new ScaleLabelBarcodeProfile
            {
                Id = CustomProfileId,
                Name = "Personalizado",
                Enabled = true,
                EanLength = 13,
                AskOnInvalidChecksum = true,
            };
        }

        /// <summary>
        /// Arma un perfil temporal a partir de los settings ya guardados. El perfil devuelto NO tiene
        /// overrides de UI ya aplicados; el caller arma el pipeline de parseo y aplica la config de
        /// runtime (display) por separado.
        /// </summary>
        public static bool TryBuildCustomProfileFromSettings(out ScaleLabelBarcodeProfile profile, out string? validationError)
        {
            // Passes the stored custom-label settings unchanged; all validation and error texts
            // come from TryBuildCustomProfile.
            return TryBuildCustomProfile(
                Settings.Default.ScaleLabelCustomPrefixes,
                Settings.Default.ScaleLabelCustomPluLength,
                Settings.Default.ScaleLabelCustomValueLength,
                Settings.Default.ScaleLabelCustomValueDecimals,
                Settings.Default.ScaleLabelCustomValueType,
                out profile,
                out validationError);
        }

        /// <summary>
        /// Checks the form values in order and stops at the first problem with a Spanish message;
        /// on success adds one enabled product rule whose segments read the PLU first and then the
        /// value.
        /// </summary>
        public static bool TryBuildCustomProfile(
            string? prefixesRaw,
            int pluLength,
            int valueLength,
            int valueDecimals,
            string? valueTypeRaw,
            out ScaleLabelBarcodeProfile profile,
            out string? validationError)
        {
            // Set before any check so both out parameters hold a value on every return path.
            profile = CreateCustomProfilePlaceholder();
            validationError = null;

            if (pluLength <= 0)
            {
                validationError = "Los dígitos de PLU deben ser mayores a cero.";
                return false;
            }
            if (valueLength <= 0)
            {
                validationError = "Los dígitos del valor deben ser mayores a cero.";
                return false;
            }
            if (valueDecimals < 0)
            {
                validationError = "Los decimales no pueden ser negativos.";
                return false;
            }

            var prefixes = ParsePrefixes(prefixesRaw);
            // With no prefix given, a single empty prefix is used, so PLU and value alone must add
            // up to 12 digits.
            if (prefixes.Count == 0)
                prefixes.Add(string.Empty);

            foreach (var prefix in prefixes)
            {
                if (prefix.Any(ch => !char.IsDigit(ch)))
                {
                    validationError = "Los prefijos personalizados deben contener solo dígitos.";
                    return false;
                }

                // Every prefix must reach 12 digits together with PLU and value, leaving the 13th
                // EAN digit for the check digit; e.g. prefix "20" + PLU 5 + value 5 = 12 passes,
                // while prefixes of different lengths such as "2" and "20" can never both pass.
                var totalLen = prefix.Length + pluLength + valueLength;
                if (totalLen != 12)
                {
                    validationError = "La suma Prefijo + PLU + Valor debe ser de 12 dígitos.";
                    return false;
                }
            }

            // Weight gives rule mode "weight" and value type "weight"; Amount gives mode "custom"
            // and value type "amount".
            var valueType = NormalizeCustomValueType(valueTypeRaw);
            profile.Rules.Add(new ScaleLabelBarcodeRule
            {
                Id = "custom_ui_product",
                Kind = "product",
                Mode = string.Equals(valueType, CustomValueWeight, StringComparison.OrdinalIgnoreCase) ? "weight" : "custom",
                Enabled = true,
                Prefixes = prefixes,
                ValueType = string.Equals(valueType, CustomValueWeight, StringComparison.OrdinalIgnoreCase) ? "weight" : "amount",
                ValueDecimals = Math.Max(0, valueDecimals),
                Segments = new List<ScaleLabelBarcodeSegment>
                {
                    new() { Field = "plu", Len = pluLength },
                    new() { Field = "value", Len = valueLength },
                },
            });
            return true;
        }

        /// <summary>
        /// Builds a new result copied field by field, so the caller's parsed object is left
        /// untouched. Custom and non-Kretz profiles get that copy as is; for Kretz the value type
        /// and decimals come from the arguments when given, otherwise from the stored settings.
        /// </summary>
        public static ScaleLabelParseResult ApplyRuntimeOverrides(
            ScaleLabelBarcodeProfile profile,
            ScaleLabelParseResult parsed,
            string? kretzValueTypeOverride = null,
            int? kretzValueDecimalsOverride = null)
        {
            var runtime = new ScaleLabelParseResult
            {
                Kind = parsed.Kind,
                Mode = parsed.Mode,
                Plu = parsed.Plu,
                Amount = parsed.Amount,
                Quantity = parsed.Quantity,
                RawValue = parsed.RawValue,
                ItemsCount = parsed.ItemsCount,
                RawPayload = parsed.RawPayload,
                ChecksumValid = parsed.ChecksumValid,
                MatchedRuleId = parsed.MatchedRuleId,
            };

            // El perfil personalizado (del formulario UI) ya trae su tipo de valor y decimales
            // desde la regla armada: no se re-aplican acá encima.
            if (IsCustomProfile(profile))
                return runtime;
            if (!IsKretzProfile(profile))
                return runtime;

            // A null override falls back to the stored setting; a non-null one wins even when
            // empty, and then normalizes to Amount.
            var valueType = NormalizeKretzValueType(kretzValueTypeOverride ?? Settings.Default.ScaleLabelKretzValueType);
            var decimals = NormalizeKretzValueDecimals(
                kretzValueDecimalsOverride ?? Settings.Default.ScaleLabelKretzValueDecimals,
                valueType);

            // When the raw digits parse, the scaled value replaces what the parser computed: e.g.
            // RawValue "01250" with 3 decimals becomes 1250 / 1000 = 1.25, stored in Quantity for
            // Weight or in Amount otherwise, and the other field is cleared.
            if (TryScaleRawValue(runtime.RawValue, decimals, out var scaledValue))
            {
                if (string.Equals(valueType, KretzValueWeight, StringComparison.OrdinalIgnoreCase))
                {
                    runtime.Quantity = scaledValue;
                    runtime.Amount = null;
                    runtime.Mode = "weight";
                }
                else
                {
                    runtime.Amount = scaledValue;
                    runtime.Quantity = null;
                    runtime.Mode = "amount";
                }

                return runtime;
            }

            // Raw digits missing or not numeric: the parsed number is kept and moved into the
            // field matching the value type only when that field is empty and the other one is
            // set; Mode is set in both cases.
            if (string.Equals(valueType, KretzValueWeight, StringComparison.OrdinalIgnoreCase))
            {
                if (runtime.Quantity == null && runtime.Amount != null)
                {
                    runtime.Quantity = runtime.Amount;
                    runtime.Amount = null;
                }
                runtime.Mode = "weight";
            }
            else
            {
                if (runtime.Amount == null && runtime.Quantity != null)
                {
                    runtime.Amount = runtime.Quantity;
                    runtime.Quantity = null;
                }
                runtime.Mode = "amount";
            }

            return runtime;
        }

        /// <summary>
        /// Convierte el raw numérico (sin separadores, dígitos pelados) a su valor escalado por la
        /// cantidad de decimales elegida en la UI: <c>raw / 10^decimals</c>. Devuelve false si el raw
        /// no es parseable como número.
        /// </summary>
        private static bool TryScaleRawValue(string? rawValue, int decimals, out decimal scaledValue)
        {
            // Zero so the out value is defined when returning false.
            scaledValue = 0m;
            if (string.IsNullOrWhiteSpace(rawValue))
                return false;

            // NumberStyles.None accepts only digits, so signs, spaces, decimal points or thousands
            // separators make the parse fail.
            if (!decimal.TryParse(rawValue, NumberStyles.None, CultureInfo.InvariantCulture, out var rawDecimal))
                return false;

            scaledValue = decimals == 0
                ? rawDecimal
                : rawDecimal / Pow10(decimals);

            return true;
        }

        /// <summary>
        /// Exact decimal power built by repeated multiplication, with no double rounding; an
        /// exponent of 0 or less returns 1.
        /// </summary>
        private static decimal Pow10(int exp)
        {
            decimal result = 1m;
            for (var i = 0; i < exp; i++)
                result *= 10m;
            return result;
        }

        /// <summary>
        /// Splits on comma, semicolon, pipe or space, drops empty entries and removes exact
        /// duplicates; e.g. "20, 21;20" gives "20" and "21".
        /// </summary>
        private static List<string> ParsePrefixes(string? raw)
        {
            return (raw ?? string.Empty)
                .Split(new[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }
    }
}
