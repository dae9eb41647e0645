/*
 * Defines configurable cash-movement categories and the string constants for movement types. It
 * also has helpers that build and read the external reference marking a movement as the reversal
 * of another, written as the prefix followed by the original movement id.
 */
using System;

namespace sistemaStock.Models
{
    /// <summary>Categoría configurable para clasificar movimientos de caja.</summary>
    public sealed class CajaCategoria
    {
        public long Id { get; set; }
        public string TipoMovimiento { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public bool EsSistema { get; set; }
        public bool Activo { get; set; } = true;
        public int Orden { get; set; }
    }

    /// <summary>Constantes de tipos de movimiento de caja soportados.</summary>
    public static class CajaMovimientoTipos
    {
        public const string IngresoManual        = "IngresoManual";
        public const string Aporte               = "Aporte";
        public const string Retiro               = "Retiro";
        public const string Gasto                = "Gasto";
        public const string Pago                 = "Pago";
        public const string Desperdicio          = "Desperdicio";
        public const string AjusteCaja           = "AjusteCaja";

        /// <summary>Prefijo de la referencia externa de un movimiento que anula a otro.</summary>
        public const string ReferenciaAnulacionPrefijo = "ANULACION:";

        /// <summary>
        /// For original id 42 this yields "ANULACION:42", which TryGetMovimientoAnuladoId reads
        /// back as 42.
        /// </summary>
        public static string BuildReferenciaAnulacion(long movimientoOriginalId) =>
            $"{ReferenciaAnulacionPrefijo}{movimientoOriginalId}";

        /// <summary>
        /// The match trims and ignores case, so " anulacion:7" counts, while null, empty or blank
        /// references give false.
        /// </summary>
        public static bool EsReferenciaAnulacion(string? referenciaExterna) =>
            !string.IsNullOrWhiteSpace(referenciaExterna)
            && referenciaExterna.Trim().StartsWith(ReferenciaAnulacionPrefijo, StringComparison.OrdinalIgnoreCase);

        public static long? TryGetMovimientoAnuladoId(string? referenciaExterna)
        {
            if (!EsReferenciaAnulacion(referenciaExterna))
                return null;

            // The check above already excluded null, which makes the ! valid. The text after the
            // prefix is trimmed again, so "ANULACION: 15 " yields 15.
            var texto = referenciaExterna!.Trim().Substring(ReferenciaAnulacionPrefijo.Length).Trim();
            // Non-numeric text, zero and negative ids all give null, e.g. "ANULACION:abc" or
            // "ANULACION:0".
            if (!long.TryParse(texto, out var id) || id <= 0)
                return null;

            return id;
        }
    }
}
