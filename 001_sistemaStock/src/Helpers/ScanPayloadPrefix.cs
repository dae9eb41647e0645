using System;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Detecta los marcadores en texto plano que firman un payload QR (`SP1`, `SP2`, `SV1`, `SV2`)
    /// o un backup global (`prirato`) en la entrada del scanner.
    /// </summary>
    internal static class ScanPayloadPrefix
    {
        /// <summary>
        /// Order matters for partial matches: the first marker that fits decides the result.
        /// </summary>
        internal static readonly string[] Marcadores = { "SP1", "SP2", "SV1", "SV2", "prirato" };

        /// <summary>
        /// `true` si <paramref name="valor"/> (la entrada acumulada vía scanner / teclado
        /// humano) es candidato a payload firmado o backup. Cuando <c>true</c>,
        /// <paramref name="consumir"/> dice si el acumulado YA empieza con un marcador completo
        /// o si todavía es prefijo parcial de alguno.
        /// </summary>
        internal static bool EsCandidato(string? valor, out bool consumir)
        {
            consumir = false;
            string acumulado = (valor ?? string.Empty).Trim();
            if (acumulado.Length == 0) return false;

            foreach (string marker in Marcadores)
            {
                // The input already contains a whole marker (any case), so it can be consumed as a
                // signed payload.
                if (acumulado.StartsWith(marker, StringComparison.OrdinalIgnoreCase))
                {
                    consumir = true;
                    return true;
                }
                // The input is still the start of a marker, for example "S" or "sico". Keep
                // collecting without consuming yet.
                if (marker.StartsWith(acumulado, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
