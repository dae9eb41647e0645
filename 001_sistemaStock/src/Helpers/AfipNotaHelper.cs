using System;
using System.Collections.Generic;
using System.Globalization;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Funciones de Notas de Crédito / Débito AFIP.
    /// </summary>
    public static class AfipNotaHelper
    {
        /// <summary>
        /// Obtiene el código AFIP de la nota de crédito o débito que corresponde a una factura A, B o C.
        /// </summary>
        public static bool TryMapNotaDesdeFactura(
            int tipoComprobanteFactura,
            AfipNotaTipo tipoNota,
            out int codigoNota,
            out string letra)
        {
            codigoNota = 0;
            letra = string.Empty;

            if (tipoNota == AfipNotaTipo.Ninguna)
                return false;

            switch (tipoComprobanteFactura)
            {
                case 1: case 2: case 3:
                case 6: case 7: case 8:
                case 11: case 12: case 13:
                    break;
                default:
                    return false;
            }

            // letra is still set for the caller even if the mapping below then fails.
            letra = ObtenerLetraDesdeCodigo(tipoComprobanteFactura);
            if (string.IsNullOrWhiteSpace(letra))
                return false;

            // Only invoice codes 1-3, 6-8 and 11-13 get here, so the letter is A, B or C; the "M"
            // arms are never reached from this method.
            codigoNota = (tipoNota, letra.ToUpperInvariant()) switch
            {
                (AfipNotaTipo.Credito, "A") => 3,
                (AfipNotaTipo.Debito, "A") => 2,
                (AfipNotaTipo.Credito, "B") => 8,
                (AfipNotaTipo.Debito, "B") => 7,
                (AfipNotaTipo.Credito, "C") => 13,
                (AfipNotaTipo.Debito, "C") => 12,
                (AfipNotaTipo.Credito, "M") => 53,
                (AfipNotaTipo.Debito, "M") => 52,
                _ => 0
            };

            // A zero code means no pairing matched; callers must not use codigoNota or letra when
            // this returns false.
            return codigoNota != 0;
        }

        /// <summary>Letra AFIP de un código de tipo de comprobante.</summary>
        public static string ObtenerLetraDesdeCodigo(int tipoComprobanteAfip)
        {
            // Codes 54-56 map to "B" and 201-203 to "A", so FCE documents share the letter of the
            // ordinary series.
            return tipoComprobanteAfip switch
            {
                1 or 2 or 3 => "A",
                6 or 7 or 8 => "B",
                11 or 12 or 13 => "C",
                51 or 52 or 53 => "M",
                54 or 55 or 56 => "B",
                201 or 202 or 203 => "A",
                _ => string.Empty
            };
        }

        /// <summary>Infiere débito/crédito desde el código del comprobante asociado.</summary>
        public static AfipNotaTipo InferirTipoNota(int tipoComprobanteAfip)
        {
            // Credit and debit notes are recognised by code alone; invoices and unknown codes give
            // Ninguna.
            return tipoComprobanteAfip switch
            {
                2 or 7 or 12 or 52 or 202 => AfipNotaTipo.Debito,
                3 or 8 or 13 or 53 or 203 => AfipNotaTipo.Credito,
                _ => AfipNotaTipo.Ninguna
            };
        }

        /// <summary>Descripción legible del código interno AFIP.</summary>
        public static string ObtenerDescripcionComprobante(int tipoComprobanteAfip)
        {
            return tipoComprobanteAfip switch
            {
                1 => "Factura A",
                2 => "Nota de débito A",
                3 => "Nota de crédito A",
                6 => "Factura B",
                7 => "Nota de débito B",
                8 => "Nota de crédito B",
                11 => "Factura C",
                12 => "Nota de débito C",
                13 => "Nota de crédito C",
                51 => "Factura M",
                52 => "Nota de débito M",
                53 => "Nota de crédito M",
                201 => "Factura de crédito electrónica MiPyMEs (FCE) A",
                202 => "Nota de débito electrónica MiPyMEs (FCE) A",
                203 => "Nota de crédito electrónica MiPyMEs (FCE) A",
                _ => "Comprobante"
            };
        }

        /// <summary>True si el código corresponde a un comprobante de letra C.</summary>
        public static bool EsComprobanteTipoC(int tipoComprobanteAfip)
        {
            return ObtenerLetraDesdeCodigo(tipoComprobanteAfip)
                .Equals("C", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// CUIT emisor para identificar la factura asociada en AFIP.
        /// Usa el CUIT configurado en ARCA (no el de la factura ni el DNI del cliente).
        /// </summary>
        public static long? ObtenerCuitEmisorParaCbteAsoc(long cuitEmisorConfigurado)
        {
            if (cuitEmisorConfigurado <= 0)
                return null;

            // A CUIT has 11 digits, so a positive value with any other digit count is rejected
            // rather than sent as cbteAsoc.
            if (cuitEmisorConfigurado.ToString(CultureInfo.InvariantCulture).Length != 11)
                return null;

            return cuitEmisorConfigurado;
        }

        /// <summary>
        /// Fecha de emisión ISO desde la factura AFIP o la fecha local del día.
        /// </summary>
        public static string FormatearFechaEmisionIso(DateTime? fechaAutorizada, DateTime ahoraLocal)
        {
            // A past authorised date is sent at midnight of that day; when it is today or absent,
            // the current local time is kept with its hours.
            DateTime fechaEmision = fechaAutorizada.HasValue && fechaAutorizada.Value.Date != ahoraLocal.Date
                ? fechaAutorizada.Value.Date
                : ahoraLocal;

            // The literal 'T' and invariant culture keep the format fixed, e.g.
            // 2024-03-05T00:00:00, whatever the machine's regional settings.
            return fechaEmision.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Total ya acreditado por notas de crédito emitidas o pendientes.
        /// </summary>
        public static decimal CalcularAcreditadoPrevio(IEnumerable<NotaAfip>? notas)
        {
            if (notas == null)
                return 0m;

            decimal acumulado = 0m;
            foreach (var nota in notas)
            {
                // Only credit notes reduce what is left to credit; debit notes are ignored here.
                bool esCredito = string.Equals(nota.TipoNota, "Credito", StringComparison.OrdinalIgnoreCase);
                // Pending notes count too, so two notes raised before either is authorised cannot
                // over-credit the same invoice.
                bool cuenta = string.Equals(nota.Estado, "Emitida", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(nota.Estado, "Pendiente", StringComparison.OrdinalIgnoreCase);

                if (esCredito && cuenta)
                    acumulado += Math.Abs(nota.Total);
            }

            return Math.Round(acumulado, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>Margen monetario antes de avisar o bloquear (redondeo / precios unitarios).</summary>
        public const decimal ToleranciaTopeAcreditable = 0.05m;

        /// <summary>Importe que aún se puede acreditar de una factura (0 si ya está cubierto).</summary>
        public static decimal CalcularDisponibleAcreditable(decimal totalFactura, decimal acreditadoPrevio)
        {
            // The result is clamped to zero, so an invoice already over-credited shows nothing
            // left instead of a negative amount.
            return Math.Max(0m, Math.Round(totalFactura - acreditadoPrevio, 2, MidpointRounding.AwayFromZero));
        }

        /// <summary>True si la nota supera lo disponible más la tolerancia (se pide confirmación).</summary>
        public static bool SuperaTopeAcreditable(decimal totalNota, decimal disponible)
        {
            // The note is rounded to cents first; with 100.00 available, a note of 100.05 is
            // allowed and 100.06 exceeds by 0.06 > 0.05.
            decimal excedente = Math.Round(totalNota, 2, MidpointRounding.AwayFromZero) - disponible;
            return excedente > ToleranciaTopeAcreditable;
        }

        public static string ConstruirMensajeTopeAcreditable(
            string totalNotaTexto,
            string disponibleTexto,
            string acreditadoPrevioTexto,
            string totalFacturaTexto)
        {
            return $"El total de la nota ({totalNotaTexto}) supera lo que todavía se puede acreditar de esta factura ({disponibleTexto}). " +
                $"La factura es de {totalFacturaTexto} y ya tiene notas de crédito emitidas o pendientes por {acreditadoPrevioTexto}.";
        }

        /// <summary>Alícuota IVA (%) → código numérico AFIP (subItemsIva / items).</summary>
        public static int MapearAlicuotaPorcentajeACodigoAfip(decimal alicuotaPct)
        {
            // The sign is dropped so negative rates from credit lines map to the same code; any
            // rate not listed gives 0.
            decimal pct = Math.Abs(Math.Round(alicuotaPct, 2));
            return pct switch
            {
                decimal d when d == 21m => 5,
                decimal d when d == 10.5m => 4,
                decimal d when d == 27m => 6,
                decimal d when d == 5m => 8,
                decimal d when d == 2.5m => 9,
                decimal d when d == 0m => 3,
                _ => 0
            };
        }

        /// <summary>
        /// Número interno para la nota que se le entrega al cliente (no se informa a AFIP en modo actual).
        /// Serie y correlativo persisten en Settings para que no se rompan al reiniciar la app.
        /// </summary>
        public readonly record struct NotaNoFiscalNumeroSnapshot(int Serie, int Numero, string? Prefijo)
        {
            public string Formateado => FormatearNumeroNotaNoFiscal(Serie, Numero, Prefijo);
        }

        private static readonly object _notaNoFiscalLock = new();

        public static NotaNoFiscalNumeroSnapshot ObtenerNumeracionNotaNoFiscalActual()
        {
            // The same lock guards read and increment so two notes in this process cannot take the
            // same number.
            lock (_notaNoFiscalLock)
            {
                // Reload picks up values saved by another window or instance before reading the
                // counter.
                Settings.Default.Reload();
                // Negative stored values are clamped to zero so formatting never shows a minus
                // sign.
                int serie = Math.Max(0, Settings.Default.NotasNoFiscalesSerie);
                int numero = Math.Max(0, Settings.Default.NotasNoFiscalesNumero);
                string? prefijo = NormalizarPrefijoNota(Settings.Default.NotasNoFiscalesPrefijo);
                return new NotaNoFiscalNumeroSnapshot(serie, numero, prefijo);
            }
        }

        /// <summary>
        /// Incrementa el correlativo y opcionalmente persiste.
        /// </summary>
        public static NotaNoFiscalNumeroSnapshot IncrementarNumeracionNotaNoFiscal(bool persistir = true)
        {
            lock (_notaNoFiscalLock)
            {
                Settings.Default.Reload();
                int serie = Math.Max(0, Settings.Default.NotasNoFiscalesSerie);
                int numero = Math.Max(0, Settings.Default.NotasNoFiscalesNumero);

                // The number is capped at five digits: after 99999 it restarts at 1 and the series
                // goes up, e.g. 0003-99999 is followed by 0004-00001.
                numero++;
                if (numero > 99999)
                {
                    numero = 1;
                    serie++;
                }

                Settings.Default.NotasNoFiscalesSerie = serie;
                Settings.Default.NotasNoFiscalesNumero = numero;
                // With persistir false the new values stay only in memory and are lost if the app
                // closes before a later save.
                if (persistir)
                    UserSettingsSaveHelper.TrySaveFromCaller();

                string? prefijo = NormalizarPrefijoNota(Settings.Default.NotasNoFiscalesPrefijo);
                return new NotaNoFiscalNumeroSnapshot(serie, numero, prefijo);
            }
        }

        public static string FormatearNumeroNotaNoFiscal(int serie, int numero, string? prefijo = null)
        {
            string? p = NormalizarPrefijoNota(prefijo);
            serie = Math.Max(0, serie);
            numero = Math.Max(0, numero);
            // NormalizarPrefijoNota never returns empty, so the branch without a prefix is not
            // reached.
            if (!string.IsNullOrWhiteSpace(p))
                return $"{p}-{serie:D4}-{numero:D5}";

            return $"{serie:D4}-{numero:D5}";
        }

        /// <summary>
        /// Consume la numeración (persiste Settings) y devuelve el snapshot emitido para armar el PDF.
        /// </summary>
        public static string ObtenerSiguienteNumeroNotaNoFiscal(out NotaNoFiscalNumeroSnapshot snapshot, bool persistir = true)
        {
            // Each call uses up a number even if the PDF is never produced, so gaps in the
            // sequence are possible.
            snapshot = IncrementarNumeracionNotaNoFiscal(persistir);
            return snapshot.Formateado;
        }

        private static string? NormalizarPrefijoNota(string? prefijo)
        {
            // A missing or blank prefix falls back to "NF".
            if (string.IsNullOrWhiteSpace(prefijo))
                return "NF";

            string p = prefijo.Trim();
            // Prefixes are cut to four characters and uppercased, e.g. " factura " becomes "FACT".
            if (p.Length > 4)
                return p[..4].ToUpperInvariant();
            return p.ToUpperInvariant();
        }
        public sealed record ComprobanteAfipOpcion(int Codigo, string Descripcion);

        /// <summary>
        /// Tipos de comprobante que se ofrecen para asociar a una nota.
        /// </summary>
        private static readonly ComprobanteAfipOpcion[] _comprobantesAsociables =
        [
            new ComprobanteAfipOpcion(1, "Factura A"),
            new ComprobanteAfipOpcion(2, "Nota de débito A"),
            new ComprobanteAfipOpcion(3, "Nota de crédito A"),
            new ComprobanteAfipOpcion(6, "Factura B"),
            new ComprobanteAfipOpcion(7, "Nota de débito B"),
            new ComprobanteAfipOpcion(8, "Nota de crédito B"),
            new ComprobanteAfipOpcion(11, "Factura C"),
            new ComprobanteAfipOpcion(12, "Nota de débito C"),
            new ComprobanteAfipOpcion(13, "Nota de crédito C"),
            new ComprobanteAfipOpcion(51, "Factura M"),
            new ComprobanteAfipOpcion(52, "Nota de débito M"),
            new ComprobanteAfipOpcion(53, "Nota de crédito M"),
            new ComprobanteAfipOpcion(201, "Factura de crédito electrónica MiPyMEs (FCE) A"),
            new ComprobanteAfipOpcion(202, "Nota de débito electrónica MiPyMEs (FCE) A"),
            new ComprobanteAfipOpcion(203, "Nota de crédito electrónica MiPyMEs (FCE) A"),
            new ComprobanteAfipOpcion(0, "Comprobante no fiscal interno")
        ];

        /// <summary>Lista de tipos de comprobante permitidos en cbteAsoc (AFIP).</summary>
        public static IReadOnlyList<ComprobanteAfipOpcion> ObtenerComprobantesAsociables()
        {
            return _comprobantesAsociables;
        }
    }
}
