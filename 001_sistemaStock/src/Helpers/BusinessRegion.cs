using System;
using System.Globalization;
using System.Threading;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Contexto regional del negocio. El país seleccionado al crear o restaurar la base define la
    /// moneda, los formatos y las reglas fiscales. Ninguna operación debe reemplazarlo por herencia,
    /// timezone, cultura actual del sistema operativo ni idioma de la interfaz.
    /// </summary>
    public static class BusinessRegion
    {
        /// <summary>
        /// The field starts at "AR". Until ApplyCountryCode or Reset runs, Argentina is assumed.
        /// </summary>
        private static string? _countryCode = "AR";

        public const string CountryArgentina = "AR";
        public const string CountryUruguay = "UY";

        /// <summary>
        /// Volatile is used so a code written by one thread is seen by readers on other threads.
        /// </summary>
        public static string? CountryCode => Volatile.Read(ref _countryCode);
        public static bool IsConfigured => CountryCode is "AR" or "UY";
        public static bool IsArgentina => CountryCode == "AR";
        public static bool IsUruguay => CountryCode == "UY";
        public static bool FiscalEnabled => IsArgentina;

        public static string DisplayName => CountryCode switch
        {
            "AR" => "Argentina",
            "UY" => "Uruguay",
            _ => "País sin configurar"
        };

        /// <summary>
        /// Once Reset has run, these properties throw instead of falling back to a currency.
        /// </summary>
        public static string LocalCurrencyCode => RequireCountryCode() == "UY" ? "UYU" : "ARS";
        public static string LocalCurrencyName => RequireCountryCode() == "UY" ? "Pesos" : "Pesos argentinos";
        public static CultureInfo CurrencyCulture => CurrencyFormatter.LocalCulture;
        /// <summary>
        /// When no country is set, IVA is 0, because IsArgentina is false.
        /// </summary>
        public static decimal DefaultIva => IsArgentina ? 21m : 0m;

        public static string NormalizeCountryCode(string? countryCode)
        {
            var normalized = (countryCode ?? string.Empty).Trim().ToUpperInvariant();
            // Only AR and UY are accepted after trimming and upper-casing. For example, " uy"
            // becomes "UY", while "" and null throw.
            if (normalized is not ("AR" or "UY"))
                throw new InvalidOperationException(
                    "El país del negocio no está configurado o no es compatible. Revisá su configuración antes de continuar.");
            return normalized;
        }

        public static void ApplyCountryCode(string countryCode)
        {
            Volatile.Write(ref _countryCode, NormalizeCountryCode(countryCode));
        }

        /// <summary>
        /// Solo para crear un contexto nuevo o limpiar uno previo. No hay deducción por defecto.
        /// </summary>
        public static void Reset()
        {
            Volatile.Write(ref _countryCode, null);
        }

        public static string RequireCountryCode() => NormalizeCountryCode(CountryCode);

        /// <summary>
        /// IVA efectivo del negocio. Argentina conserva su tasa configurada; Uruguay no tiene
        /// integración fiscal nacional implementada y queda bloqueado al 0,00 %.
        /// </summary>
        public static decimal EffectiveIva(decimal percentage) => IsArgentina ? percentage : 0m;

        /// <summary>
        /// Argentine fiscal operations call this first so they never run for Uruguay or an unset
        /// country.
        /// </summary>
        public static void RequireArgentinaFiscal(string operation)
        {
            if (!FiscalEnabled)
                throw new RegionalOperationUnavailableException(operation);
        }
    }

    public sealed class RegionalOperationUnavailableException : InvalidOperationException
    {
        public string Operation { get; }

        public RegionalOperationUnavailableException(string operation)
            : base("La integración fiscal argentina no está disponible para este negocio. Esta operación no se realizó.")
            => Operation = operation;
    }
}
