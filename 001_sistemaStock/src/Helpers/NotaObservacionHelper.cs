/*
 * Cleans observation text stored as "|"-separated entries. The text is split into trimmed entries
 * that are unique case-insensitively, entries starting with a technical prefix are dropped, and
 * the rest are joined with " | ", optionally cut to a maximum length.
 * SanitizarObservacionesAprobadas chains these three steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Helpers
{
    internal static class NotaObservacionHelper
    {
        /// <summary>
        /// Matched case-insensitively against the start of the trimmed text.
        /// </summary>
        private static readonly string[] TechnicalPrefixes =
        {
            "Nota encolada",
            "Detalle conexión",
            "Detalle original",
            "Error al encolar",
            "No se pudo comunicar con ARCA"
        };

        public static bool EsObservacionTecnica(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return false;
            }

            var normalizado = texto.Trim();
            foreach (var prefix in TechnicalPrefixes)
            {
                if (normalizado.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static List<string> ParseObservaciones(string texto)
        {
            var resultado = new List<string>();
            if (string.IsNullOrWhiteSpace(texto))
            {
                return resultado;
            }

            // Segments holding only spaces survive the split, so they are caught by the length
            // check after Trim.
            var separados = texto.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var parte in separados)
            {
                var normalizado = parte.Trim();
                if (normalizado.Length == 0)
                {
                    continue;
                }

                // The first spelling of a repeated entry is kept, so "Pago | pago" yields only
                // "Pago".
                if (resultado.Any(o => string.Equals(o, normalizado, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                resultado.Add(normalizado);
            }

            return resultado;
        }

        public static string UnirObservaciones(IEnumerable<string> observaciones, int? maxLength = null)
        {
            var distintas = observaciones
                            .Select(o => o?.Trim())
                            .Where(o => !string.IsNullOrEmpty(o))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();

            // Returns null rather than an empty string, so sanitizing "Nota encolada x | Detalle
            // conexión y" yields null.
            if (distintas.Count == 0)
            {
                return null;
            }

            var resultado = string.Join(" | ", distintas);
            // The cut is by raw characters: "a | b" with maxLength 3 becomes "a |".
            if (maxLength.HasValue && resultado.Length > maxLength.Value)
            {
                return resultado.Substring(0, maxLength.Value);
            }

            return resultado;
        }

        public static string SanitizarObservacionesAprobadas(string texto)
        {
            var observaciones = ParseObservaciones(texto);
            // Technical entries are removed before joining.
            observaciones.RemoveAll(EsObservacionTecnica);
            return UnirObservaciones(observaciones);
        }
    }
}
