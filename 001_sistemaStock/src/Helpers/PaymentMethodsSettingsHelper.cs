/*
 * Keeps the list of accepted payment methods in the user setting MetodosPagoPersonalizados as one
 * string, one method per line. Reading goes through Parse, Normalize, NormalizeRequiredMethods and
 * then FilterAvailableMethods. Saving goes through Normalize, NormalizeRequiredMethods and then
 * PersistNormalizedMethods. Each entry is trimmed, its inner spaces collapsed and mapped to a
 * canonical spelling, and duplicates that differ only in case are dropped, keeping the first.
 * Required methods are appended when absent, so callers can remove optional methods but not
 * required ones.
 */
using System.Linq;

namespace sistemaStock.Helpers
{
    public static class PaymentMethodsSettingsHelper
    {
        /// <summary>
        /// Maps accepted spellings, compared ignoring case, to the stored canonical name, so
        /// several spellings of Débito and Crédito collapse to one entry; values not listed pass
        /// through unchanged.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> CanonicalPaymentMethodAliases =
            new(System.StringComparer.OrdinalIgnoreCase)
            {
                ["Efectivo"] = "Efectivo",
                ["Transferencia"] = "Transferencia",
                ["Cuenta Corriente"] = "Cuenta Corriente",
                ["Cuenta corriente"] = "Cuenta Corriente",
                ["QR"] = "QR",
                ["Debito"] = "Débito",
                ["Débito"] = "Débito",
                ["DÃ©bito"] = "Débito",
                ["Credito"] = "Crédito",
                ["Crédito"] = "Crédito",
                ["CrÃ©dito"] = "Crédito",
                ["NFC"] = "NFC",
                ["Mercado Pago Point"] = "Mercado Pago Point",
                ["QR Mercado Pago"] = "QR Mercado Pago"
            };
        /// <summary>
        /// Methods re-added on every load and save if missing; membership is checked through
        /// IsRequiredPaymentMethod.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> RequiredPaymentMethods =
            new(System.StringComparer.OrdinalIgnoreCase)
            {
                "Efectivo",
                "Transferencia",
                "Cuenta Corriente",
                "Mercado Pago Point",
                "QR Mercado Pago"
            };
        /// <summary>
        /// Order here sets the order in which NormalizeRequiredMethods appends required methods,
        /// and the list written when the setting is blank.
        /// </summary>
        public static readonly string[] DefaultPaymentMethods =
        {
            "Transferencia",
            "Efectivo",
            "QR",
            "Débito",
            "Crédito",
            "NFC",
            "Cuenta Corriente",
            "Mercado Pago Point",
            "QR Mercado Pago"
        };

        /// <summary>
        /// Hidden by FilterAvailableMethods unless includePoint is true; both are also required, so
        /// they stay stored even while hidden.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> IntegratedPaymentMethods =
            new(System.StringComparer.OrdinalIgnoreCase)
            {
                "Mercado Pago Point",
                "QR Mercado Pago"
            };

        public static System.Collections.Generic.List<string> LoadPaymentMethods(bool includePoint = false)
        {
            var raw = Settings.Default.MetodosPagoPersonalizados;
            // A blank setting is replaced by the defaults and written back; a non-blank one is
            // cleaned only in memory and not saved.
            if (string.IsNullOrWhiteSpace(raw))
            {
                var defaults = NormalizeRequiredMethods(Normalize(DefaultPaymentMethods));
                PersistNormalizedMethods(defaults);
                return FilterAvailableMethods(defaults, includePoint);
            }

            // For example "efectivo|Debito" gives Efectivo and Débito, then appends Transferencia,
            // Cuenta Corriente and the two integrated methods; with includePoint false the result
            // is Efectivo, Débito, Transferencia, Cuenta Corriente.
            return FilterAvailableMethods(NormalizeRequiredMethods(Parse(raw)), includePoint);
        }

        private static System.Collections.Generic.List<string> FilterAvailableMethods(
            System.Collections.Generic.IEnumerable<string> methods,
            bool includePoint)
        {
            return methods.Where(method =>
                    includePoint || !IntegratedPaymentMethods.Contains(method))
                .ToList();
        }

        public static string GetDefaultPaymentMethod()
        {
            // Takes the first stored method with integrated ones excluded; loading may also save
            // the defaults as a side effect.
            return LoadPaymentMethods().FirstOrDefault() ?? DefaultPaymentMethods[0];
        }

        public static void SavePaymentMethods(System.Collections.Generic.IEnumerable<string> methods)
        {
            var normalized = Normalize(methods);
            var requiredNormalized = NormalizeRequiredMethods(normalized);
            PersistNormalizedMethods(requiredNormalized);
        }

        public static void ResetPaymentMethods()
        {
            // Clearing the setting makes the next LoadPaymentMethods rebuild and persist the
            // defaults.
            Settings.Default.MetodosPagoPersonalizados = string.Empty;
            UserSettingsSaveHelper.TrySaveFromCaller(true);
        }

        public static bool TryNormalizePaymentMethod(string? raw, out string value)
        {
            value = (raw ?? string.Empty).Trim();
            value = value
                .Replace('\r', ' ')
                .Replace('\n', ' ')
                .Trim();

            // Repeats until no double spaces remain, so any run of spaces becomes one; tabs are
            // not collapsed.
            while (value.Contains("  "))
            {
                value = value.Replace("  ", " ");
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Lookup ignores case, so "qr" becomes "QR"; an unlisted value is kept as cleaned and
            // the method still returns true.
            if (CanonicalPaymentMethodAliases.TryGetValue(value, out var canonicalValue))
            {
                value = canonicalValue;
            }

            return true;
        }

        public static bool IsRequiredPaymentMethod(string? method)
        {
            // Only trims and does not apply aliases, though the case-insensitive set still matches
            // "cuenta corriente".
            return !string.IsNullOrWhiteSpace(method)
                   && RequiredPaymentMethods.Contains(method.Trim());
        }

        private static System.Collections.Generic.List<string> Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return new System.Collections.Generic.List<string>();
            }

            // Accepts line breaks, pipes and semicolons as separators, so lists written by
            // PersistNormalizedMethods and hand-typed ones both parse.
            var parts = raw.Split(new[] { '\r', '\n', '|', ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            return Normalize(parts);
        }

        private static System.Collections.Generic.List<string> Normalize(System.Collections.Generic.IEnumerable<string> methods)
        {
            var list = new System.Collections.Generic.List<string>();
            foreach (var method in methods)
            {
                // The duplicate check compares the normalized value against entries already kept,
                // so the first occurrence wins and input order is preserved.
                if (TryNormalizePaymentMethod(method, out var normalizedMethod)
                    && !list.Any(existing => System.String.Equals(existing, normalizedMethod, System.StringComparison.OrdinalIgnoreCase)))
                {
                    list.Add(normalizedMethod);
                }
            }

            return list;
        }

        private static System.Collections.Generic.List<string> NormalizeRequiredMethods(System.Collections.Generic.List<string> methods)
        {
            foreach (var required in DefaultPaymentMethods.Where(IsRequiredPaymentMethod))
            {
                // Missing required methods go at the end in DefaultPaymentMethods order; the list
                // passed in is modified in place.
                if (!methods.Any(existing => System.String.Equals(existing, required, System.StringComparison.OrdinalIgnoreCase)))
                {
                    methods.Add(required);
                }
            }

            return methods.Count > 0
                ? methods
                : DefaultPaymentMethods.ToList();
        }

        private static void PersistNormalizedMethods(System.Collections.Generic.IEnumerable<string> methods)
        {
            // Joins with the platform newline, which Parse splits back apart.
            Settings.Default.MetodosPagoPersonalizados = System.String.Join(
                System.Environment.NewLine,
                methods);
            UserSettingsSaveHelper.TrySaveFromCaller(true);
        }
    }
}
