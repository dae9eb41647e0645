/*
 * Tells whether a stored business value is blank or still equals its placeholder text.
 */
using System;

namespace sistemaStock.Helpers
{
    public static class BusinessDataDefaults
    {
        public const string BusinessName = "Nombre de mi negocio";
        public const string BusinessAddress = "Dirección de mi negocio";

        public static bool IsMissingOrDefault(string? value, string defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;

            // A null default compares as empty; both sides are trimmed and compared ignoring case.
            var expected = defaultValue?.Trim() ?? string.Empty;
            return string.Equals(value.Trim(), expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
