using System;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Convierte el valor guardado en settings en un diseño concreto
    /// ("moderno" o "clásico"). Cualquier valor que no sea clásico se toma como moderno.
    ///
    /// Fiscal y no fiscal tienen cada uno su propio valor en settings.
    /// </summary>
    public static class ComprobanteA4Diseno
    {
        /// <summary>
        /// ValorModerno is only used when writing. Parse never compares against it, because
        /// anything that is not "Clasico" is read as modern.
        /// </summary>
        private const string ValorModerno = "Moderno";
        private const string ValorClasico = "Clasico";

        public static DisenoComprobanteA4 Parse(string? valor)
        {
            // Null, empty, unknown or misspelled values all fall back to Moderno. Case and
            // surrounding spaces are ignored, so " clasico " reads as Clasico.
            return string.Equals(valor?.Trim(), ValorClasico, StringComparison.OrdinalIgnoreCase)
                ? DisenoComprobanteA4.Clasico
                : DisenoComprobanteA4.Moderno;
        }

        public static string ToSetting(DisenoComprobanteA4 diseno)
            => diseno == DisenoComprobanteA4.Clasico ? ValorClasico : ValorModerno;

        /// <summary>
        /// The setting is re-read and parsed on every access, so a changed setting is picked up
        /// without a restart.
        /// </summary>
        public static DisenoComprobanteA4 Fiscal => Parse(Settings.Default.FacturaA4Diseno);

        public static DisenoComprobanteA4 NoFiscal => Parse(Settings.Default.NoFiscalA4Diseno);
    }
}
