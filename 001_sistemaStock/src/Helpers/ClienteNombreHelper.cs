/*
 * Decides whether a customer name saved with a sale is a real name or just a summary of payment
 * methods. NormalizarNombrePersistido trims the text and keeps it as is when the sale carries a
 * customer id or document number. Otherwise it drops the text when PareceResumenMetodoPago
 * recognises it as a payment summary. ObtenerNombreVisible adds the fallback on top of that, and
 * all comparisons go through NormalizarClave, so case, accents and repeated spaces do not matter.
 */
using System.Globalization;
using System.Text;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Normaliza el nombre de cliente guardado en una venta, descartando textos que en realidad
    /// son un resumen de métodos de pago.
    /// </summary>
    internal static class ClienteNombreHelper
    {
        /// <summary>
        /// Serves as the default visible name, and PareceResumenMetodoPago also checks it so it is
        /// never treated as a payment summary.
        /// </summary>
        private const string ConsumidorFinal = "Consumidor Final";

        /// <summary>
        /// Entries are compared against NormalizarClave output, so "Débito" or "débito" both reach
        /// "DEBITO".
        /// </summary>
        private static readonly HashSet<string> MetodoPagoKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "EFECTIVO",
            "TRANSFERENCIA",
            "QR",
            "DEBITO",
            "CREDITO",
            "NFC",
            "CUENTA CORRIENTE",
            "TARJETA",
            "TARJETA DE DEBITO",
            "TARJETA DE CREDITO",
            "MERCADO PAGO",
            "MERCADOPAGO"
        };

        public static string? NormalizarNombrePersistido(string? nombre, string? metodoPago = null, int? clienteId = null, long? nroDoc = null)
        {
            string? limpio = nombre?.Trim();
            if (string.IsNullOrWhiteSpace(limpio))
            {
                return null;
            }

            // A known customer identity wins over content: with clienteId 5, even a name like
            // "Efectivo" is kept.
            if (TieneIdentidadCliente(clienteId, nroDoc))
            {
                return limpio;
            }

            return PareceResumenMetodoPago(limpio, metodoPago) ? null : limpio;
        }

        public static string ObtenerNombreVisible(string? nombre, string? metodoPago = null, int? clienteId = null, long? nroDoc = null, string fallback = ConsumidorFinal)
        {
            return NormalizarNombrePersistido(nombre, metodoPago, clienteId, nroDoc) ?? fallback;
        }

        public static bool PareceResumenMetodoPago(string? valor, string? metodoPago = null)
        {
            string? texto = valor?.Trim();
            if (string.IsNullOrWhiteSpace(texto))
            {
                return false;
            }

            if (texto.Equals(ConsumidorFinal, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // First check: the text equals the summary built from the sale's own payment field,
            // e.g. "QR + Efectivo".
            if (!string.IsNullOrWhiteSpace(metodoPago))
            {
                string resumen = ConstruirResumenMetodos(metodoPago);
                if (!string.IsNullOrWhiteSpace(resumen) && SonIgualesNormalizados(texto, resumen))
                {
                    return true;
                }
            }

            // Text that MetodoPagoParser can read as payment detail on its own counts as a
            // summary.
            if (MetodoPagoParser.Parse(texto).Count > 0)
            {
                return true;
            }

            // Splits a combined summary such as "Efectivo $500 + QR: 200" into the labels
            // "Efectivo" and "QR".
            List<string> etiquetas = texto
                .Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(LimpiarEtiquetaMetodo)
                .Where(etiqueta => !string.IsNullOrWhiteSpace(etiqueta))
                .ToList();
            if (etiquetas.Count == 0)
            {
                return false;
            }

            if (etiquetas.All(EsEtiquetaMetodoPago))
            {
                return true;
            }

            // Mixed text needs amount marks too: "Juan + Efectivo 100" returns true, while "Juan +
            // QR" has no '$', ':' or digit and returns false.
            bool tieneMontos = texto.Contains('$') || texto.Contains(':') || texto.Any(char.IsDigit);
            return tieneMontos && etiquetas.Any(EsEtiquetaMetodoPago);
        }

        private static bool TieneIdentidadCliente(int? clienteId, long? nroDoc)
        {
            // Null, zero and negative values do not count as an identity.
            return clienteId.GetValueOrDefault() > 0 || nroDoc.GetValueOrDefault() > 0L;
        }

        /// <summary>
        /// Joins the distinct method names as "A + B", matching the form used by summaries; if
        /// nothing parses, it uses the trimmed raw text.
        /// </summary>
        private static string ConstruirResumenMetodos(string metodoPago)
        {
            IReadOnlyList<PagoDetalle> pagos = MetodoPagoParser.Parse(metodoPago);
            if (pagos.Count > 0)
            {
                return string.Join(" + ", pagos
                    .Select(p => p.Metodo?.Trim())
                    .Where(m => !string.IsNullOrWhiteSpace(m))
                    .Distinct(StringComparer.OrdinalIgnoreCase));
            }

            return metodoPago?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Cuts the label at the first ':', '$' or digit, then trims spaces, hyphens, dots and
        /// colons, so "Transferencia - $1500" becomes "Transferencia".
        /// </summary>
        private static string LimpiarEtiquetaMetodo(string valor)
        {
            string texto = valor.Trim();
            int fin = texto.Length;

            int dosPuntos = texto.IndexOf(':');
            if (dosPuntos >= 0)
            {
                fin = Math.Min(fin, dosPuntos);
            }

            int signoPeso = texto.IndexOf('$');
            if (signoPeso >= 0)
            {
                fin = Math.Min(fin, signoPeso);
            }

            int primerDigito = texto.TakeWhile(c => !char.IsDigit(c)).Count();
            if (primerDigito < texto.Length)
            {
                fin = Math.Min(fin, primerDigito);
            }

            return texto.Substring(0, fin).Trim(' ', '-', '.', ':');
        }

        private static bool EsEtiquetaMetodoPago(string etiqueta)
        {
            string key = NormalizarClave(etiqueta);
            if (MetodoPagoKeys.Contains(key))
            {
                return true;
            }

            // Also accepts a known method followed by extra words, e.g. "TARJETA VISA" through the
            // prefix "TARJETA ".
            return MetodoPagoKeys.Any(metodo => key.StartsWith(metodo + " ", StringComparison.OrdinalIgnoreCase));
        }

        private static bool SonIgualesNormalizados(string left, string right)
        {
            return string.Equals(NormalizarClave(left), NormalizarClave(right), StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizarClave(string? valor)
        {
            // FormD splits accented letters into base letter plus mark, so skipping NonSpacingMark
            // characters removes accents; runs of whitespace collapse to one space and letters are
            // upper-cased.
            string descompuesto = (valor ?? string.Empty).Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(descompuesto.Length);
            bool ultimoFueEspacio = false;

            foreach (char c in descompuesto)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                if (char.IsWhiteSpace(c))
                {
                    if (!ultimoFueEspacio)
                    {
                        builder.Append(' ');
                        ultimoFueEspacio = true;
                    }
                }
                else
                {
                    ultimoFueEspacio = false;
                    builder.Append(char.ToUpperInvariant(c));
                }
            }

            return builder.ToString().Trim();
        }
    }
}
