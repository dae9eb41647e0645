/*
 * Builds the text and images that printed receipts and notes need: the related-voucher lines for
 * credit and debit notes, the tax authority's QR code, and the payment-method block. BuildQrUrl
 * assembles the QR payload from the authorization response, the sale settings and app settings,
 * then the generator methods turn it into PNG bytes, SVG text or a PNG data URI. Payment rendering
 * works down three sources in turn: structured payment details, then payment text parsed as JSON
 * through several looser attempts, then the raw text as written. The shared static fields hold
 * page specs per ticket format, JSON options and the es-AR culture used for parsing amounts.
 */
using sistemaStock.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using sistemaStock;
using System.Drawing;
using System.Drawing.Imaging;

namespace sistemaStock.Helpers
{
    public static partial class PdfHelper
    {
        #region Servicios auxiliares

        /// <summary>
        /// Returns printable lines for a note's reason and the vouchers it refers to. For each
        /// voucher it writes a label line, then a date line if one is set, then an amount line if a
        /// matching amount exists. With no metadata it returns an empty array, and with no vouchers
        /// it returns only the reason line, if any.
        /// </summary>
        private static IReadOnlyList<string> ConstruirLineasComprobantesAsociados(NotaPdfMetadata? metadata)
        {
            if (metadata == null)
            {
                return Array.Empty<string>();
            }

            var comprobantes = metadata.ComprobantesAsociadosLista;
            var lineas = new List<string>();

            if (!string.IsNullOrWhiteSpace(metadata.Motivo))
            {
                lineas.Add($"Motivo: {metadata.Motivo.Trim()}");
            }

            if (comprobantes.Count == 0)
            {
                return lineas;
            }

            // The estimate is a lower bound, since each voucher can add up to three lines; the
            // list still grows past it as needed.
            var capacidadEstimada = comprobantes.Count + lineas.Count;
            lineas.EnsureCapacity(capacidadEstimada);

            var montosAsociados = metadata.ComprobantesAsociadosMontosLista;

            // Amounts are keyed by type, point of sale and number. Keeping the first of each group
            // stops ToDictionary from throwing when the same voucher appears twice.
            var montosPorComprobante = montosAsociados
                .GroupBy(m => (m.Tipo, m.PuntoVenta, m.Numero))
                .ToDictionary(g => g.Key, g => g.First());

            var monedaDisplay = CurrencyFormatter.GetDisplayCode(metadata.MonedaIdEfectiva);

            for (var index = 0; index < comprobantes.Count; index++)
            {
                var comprobante = comprobantes[index];
                // A blank stored description falls back to the name looked up from the voucher
                // type code.
                var descripcion = string.IsNullOrWhiteSpace(comprobante.TipoDescripcion)
                    ? AfipNotaHelper.ObtenerDescripcionComprobante(comprobante.TipoCbte)
                    : comprobante.TipoDescripcion;
                // Pads the point of sale to 4 digits and the number to 8, so point 3 and number
                // 125 print as 0003-00000125.
                var numero = $"{comprobante.PuntoVenta:D4}-{comprobante.Numero:D8}";
                // Numbering is added only when there are several vouchers, giving "Comprobante
                // asociado 1", "Comprobante asociado 2", and so on.
                var etiqueta = comprobantes.Count > 1
                    ? $"Comprobante asociado {index + 1}"
                    : "Comprobante asociado";

                lineas.Add($"{etiqueta}: {descripcion} {numero}");

                if (comprobante.Fecha is { } fecha)
                {
                    // The invariant culture keeps the slash separators whatever the machine's
                    // regional settings are.
                    var textoFecha = fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                    lineas.Add($"Fecha del comprobante asociado: {textoFecha}");
                }

                // The lookup tuple uses the voucher's TipoCbte, so it matches only when that value
                // equals the amount entry's Tipo along with point and number.
                if (montosPorComprobante.TryGetValue((comprobante.TipoCbte, comprobante.PuntoVenta, comprobante.Numero), out var montoAsociado))
                {
                    lineas.Add($"Monto de comprobante asociado: {CurrencyFormatter.Format(montoAsociado.Importe, monedaDisplay)}");
                }
            }

            return lineas;
        }
        /// <summary>
        /// Returns "E" only for a positive CAE; a null, zero or negative value gives "A".
        /// </summary>
        internal static string ObtenerTipoCodAut(long? cae) =>
                 (cae is long v && v > 0) ? "E" : "A";
        /// <summary>
        /// Builds the QR address: serializes an anonymous object to JSON, encodes it as UTF-8
        /// Base64 and appends it as the p query parameter. Values from the authorization response
        /// take precedence, and the sale settings and app settings act as fallbacks.
        /// </summary>
        internal static string BuildQrUrl(AfipFacturaResponse afip, IConfirmarVentaData cfg,
                  decimal total, string moneda, decimal tasa, DateTime fechaEmision, TipoCbte? tipoCbteReal = null, IEnumerable<VentaItem>? items = null, bool itemsEnMonedaDestino = false)
        {
            var monId = CurrencyHelper.ToAfipCurrencyId(moneda);
            // An amount returned by the authorization wins; only when it is null is the amount
            // recomputed from the items or the total.
            var importeTotal = afip.ImporteTotalAutorizado ?? CalcularImporteQr(total, moneda, tasa, items, itemsEnMonedaDestino);
            bool montoAlto = importeTotal >= 10000000M;
            // The receiver is left out only when all four conditions fail: CondIvaRecCodigo is 5,
            // TipoCbte is not exactly "A", the amount is under 10,000,000 and the document type
            // code is already 99. In that case only the number changes, to 0.
            bool incluirReceptor = cfg.CondIvaRecCodigo != 5 ||
                                  cfg.TipoCbte == "A" ||
                                  montoAlto ||
                                  cfg.TipoDocReceptorAfipCodigo != 99;
            int tipoDocRec = incluirReceptor ? cfg.TipoDocReceptorAfipCodigo : 99;
            long nroDocRec = incluirReceptor ? cfg.NumeroDocumentoReceptorLong : 0;
            int tipoCbte;
            // An explicit real voucher type overrides every letter-based mapping below.
            if (tipoCbteReal.HasValue)
            {
                tipoCbte = (int)tipoCbteReal.Value;
            }
            else
            {
                // The letter is mapped first. For notes it is then remapped by trimmed,
                // upper-cased letter, and any other letter keeps the first mapping. Example: "b"
                // on a credit note maps to 6 and then to 8.
                tipoCbte = MapearTipoCbteAAfip(cfg.TipoCbte);
                if (afip.TipoNota != AfipNotaTipo.None)
                {
                    var letra = cfg.TipoCbte?.Trim().ToUpperInvariant() ?? string.Empty;
                    tipoCbte = afip.TipoNota switch
                    {
                        AfipNotaTipo.Credito => letra switch
                        {
                            "A" => 3,   // NCA
                            "B" => 8,   // NCB
                            "C" => 13,  // NCC
                            _ => tipoCbte
                        },
                        AfipNotaTipo.Debito => letra switch
                        {
                            "A" => 2,   // NDA
                            "B" => 7,   // NDB
                            "C" => 12,  // NDC
                            _ => tipoCbte
                        },
                        _ => tipoCbte
                    };
                }
            }

            // Falls back from the authorized CUIT to the one parsed from the settings, then to the
            // application setting.
            long nroIdent = afip.CuitEmisorAutorizado
                ?? ParseCuitQr(cfg.EmisorCuit)
                ?? Properties.Settings.Default.CuitEmisor;
            // A point of sale counts only if it is greater than zero, checked first on the
            // authorization and then on the settings, before the application setting is used.
            int ptoVta = (afip.PuntoVentaAutorizado is int pv && pv > 0)
                ? pv
                : (cfg.PuntoVentaAfip > 0 ? cfg.PuntoVentaAfip : Properties.Settings.Default.PuntoVentaAfip);

            // The property names of this object become the JSON keys of the QR payload. nroCmp and
            // codAut are serialized as null when the response has no value for them.
            var dataObj = new
            {
                ver = 1,
                fecha = (afip.FechaCbteAutorizada ?? fechaEmision).ToString("yyyy-MM-dd"),
                cuit = nroIdent,
                ptoVta = ptoVta,
                tipoCmp = tipoCbte,
                nroCmp = afip.NumeroCbteGenerado,
                importe = importeTotal,
                moneda = monId,
                ctz = Math.Round(tasa, 2),
                tipoDocRec = tipoDocRec,
                nroDocRec = nroDocRec,
                condIvaRec = cfg.CondIvaRecCodigo,
                tipoCodAut = ObtenerTipoCodAut(afip.Cae),
                codAut = afip.Cae
            };
            
            // Math.Round on the rate above uses banker's rounding, so 1.005 becomes 1.00. The
            // Base64 below is the standard alphabet, not the URL-safe one.
            string jsonText = JsonSerializer.Serialize(dataObj);
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonText));
            return "https://www.arca.gob.ar/fe/qr/?p=" + b64;
        }

        
        /// <summary>
        /// Keeps only the digits, so "12-34567890-1" becomes 12345678901. It returns null for blank
        /// input, input with no digits, zero, or more digits than a long can hold.
        /// </summary>
        private static long? ParseCuitQr(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var digits = new string(value.Where(char.IsDigit).ToArray());
            if (long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var cuit) && cuit > 0)
            {
                return cuit;
            }

            return null;
        }
        /// <summary>
        /// Renders the QR as PNG bytes using error-correction level M and 20 pixels per module.
        /// Each generator, data, bitmap and stream object is disposed by its using declaration.
        /// </summary>
        private static byte[] GenerarQrBytes(AfipFacturaResponse afip, IConfirmarVentaData cfg, decimal total, string moneda, decimal tasa, DateTime fechaEmision, TipoCbte? tipoCbteReal = null, IEnumerable<VentaItem>? items = null, bool itemsEnMonedaDestino = false)
        {
            string link = BuildQrUrl(afip, cfg, total, moneda, tasa, fechaEmision, tipoCbteReal, items, itemsEnMonedaDestino);
              // 2) Armamos el QRCode (contenido = URL con el JSON en Base64)
            using var qrGenerator = new QRCodeGenerator();
            using var qrData = qrGenerator.CreateQrCode(link, QRCodeGenerator.ECCLevel.M);
            using var qrCode = new QRCode(qrData);

            // 3) Creamos un objeto Bitmap (en lugar de .GetImage(...))
            using Bitmap bmp = qrCode.GetGraphic(20);
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }
        /// <summary>
        /// Same payload as the PNG version but rendered as SVG text at one unit per module, so it
        /// can scale without loss.
        /// </summary>
        private static string GenerarQrSvg(AfipFacturaResponse afip,
            IConfirmarVentaData cfg, decimal total, string moneda,
            decimal tasa, DateTime fechaEmision, TipoCbte? tipoCbteReal = null, IEnumerable<VentaItem>? items = null, bool itemsEnMonedaDestino = false)
        {
            string link = BuildQrUrl(afip, cfg, total, moneda, tasa, fechaEmision, tipoCbteReal, items, itemsEnMonedaDestino);
            using var qrGen = new QRCodeGenerator();
            using var qrData = qrGen.CreateQrCode(link, QRCodeGenerator.ECCLevel.M);
            return new SvgQRCode(qrData).GetGraphic(1);
        }
        /// <summary>
        /// Wraps the PNG bytes in a data URI so they can be embedded directly where an image source
        /// string is expected.
        /// </summary>
        public static string GenerarQrBase64(AfipFacturaResponse afip,
            IConfirmarVentaData cfg, decimal total, string moneda,
            decimal tasa, DateTime fechaEmision, TipoCbte? tipoCbteReal = null, IEnumerable<VentaItem>? items = null, bool itemsEnMonedaDestino = false)
        {
            byte[] bytes = GenerarQrBytes(afip, cfg, total, moneda, tasa, fechaEmision, tipoCbteReal, items, itemsEnMonedaDestino);
            return "data:image/png;base64," + Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Sums the non-null item totals converted to the target currency at 2 decimals. A null or
        /// empty item list, or any exception, falls back to converting the voucher total. Only the
        /// exception type name is logged, not its message.
        /// </summary>
        private static decimal CalcularImporteQr(decimal total, string moneda, decimal tasa, IEnumerable<VentaItem>? items, bool itemsEnMonedaDestino)
        {
            try
            {
                if (items is not null)
                {
                    var montos = items
                        .Where(it => it is not null)
                        .Select(it => it.Total)
                        .ToList();

                    if (montos.Count > 0)
                    {
                        return CurrencyHelper.SumConvertedAmounts(montos, moneda, tasa, 2, itemsEnMonedaDestino);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Impresion", "QrImporte", "No se pudo calcular el importe del QR; se usará el total del comprobante.", "FALLBACK", extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
            }

            // Items already in the target currency are only rounded away from zero, so 2.345
            // becomes 2.35; otherwise the total goes through the currency conversion.
            return itemsEnMonedaDestino
                ? decimal.Round(total, 2, MidpointRounding.AwayFromZero)
                : CurrencyHelper.ConvertAmount(total, moneda, tasa, 2);
        }
        /// <summary>
        /// Mapea la letra de comprobante (A, B, C, NCA, etc.) a su código ARCA.
        /// Se usa tanto para facturas como para Notas de Crédito y Débito.
        /// </summary>
        private static int MapearTipoCbteAAfip(string? letra) =>
               letra?.ToUpperInvariant() switch
               {
                   "A" => 1,     // Factura A
                   "B" => 6,     // Factura B
                   "C" => 11,    // Factura C
                   "NCA" => 3,     // Nota de Crédito A
                   "NCB" => 8,     // Nota de Crédito B
                   "NCC" => 13,    // Nota de Crédito C
                   "NDA" => 2,
                   "NDB" => 7,
                   "NDC" => 12,
                 
                   _ => 0        // Código desconocido
               };


        /// <summary>
        /// Follows the same rule as the fallback in CalcularImporteQr: round when already
        /// converted, otherwise convert at 2 decimals.
        /// </summary>
        private static decimal ConvertirImporte(decimal monto, string moneda, decimal tasa, bool itemsEnMonedaDestino) =>
          itemsEnMonedaDestino
          ? decimal.Round(monto, 2, MidpointRounding.AwayFromZero)
          : CurrencyHelper.ConvertAmount(monto, moneda, tasa, 2);

        /// <summary>
        /// Row style with 2 points of vertical padding and a 0.8-point bottom rule.
        /// </summary>
        internal static IContainer EstiloBordeGrueso(IContainer c) =>
            c.PaddingVertical(2).BorderBottom(0.8f); // 0,8pt más grueso
        /// <summary>
        /// Same padding as the thick style, with a 0.3-point bottom rule.
        /// </summary>
        internal static IContainer EstiloBordeFino(IContainer c) =>
            c.PaddingVertical(2).BorderBottom(0.3f); // 0,3pt más fino
        /// <summary>
        /// Pinta pagos y vuelto. Prioriza el detalle de pagos y evita “campos vacíos”.
        /// </summary>
        private static void RenderMetodosPago(
                 ColumnDescriptor col,
                 IEnumerable<PagoDetalle>? pagosDetalle,
                 string metodoPagoTexto,
                 string moneda,
                 decimal vuelto,
                 string vueltoFormateado,
                 string montoPagadoFormateado,
                 string montoPagadoTexto)
        {
            // Structured details are tried first and end the method if they print anything. Next
            // comes JSON parsed from the text, and last the text printed as it is.
            col.Spacing(1);

            if (TryRenderPagosDetalle(col, pagosDetalle, moneda, vuelto, vueltoFormateado))
            {
                return;
            }

            if (TryParseMetodosPago(metodoPagoTexto, out var pagos) && pagos.Count > 0)
            {
                var encabezado = pagos.Count > 1 ? "Métodos de pago:" : "Método de pago:";
                col.Item().AlignLeft().Text(encabezado).SemiBold();

                foreach (var pago in pagos)
                {
                    var metodoDisplay = pago.Metodo;
                    if (string.IsNullOrWhiteSpace(metodoDisplay))
                    {
                        continue;
                    }

                    // A "Nota" entry is printed without an amount, whatever amount it carries.
                    if (metodoDisplay.Equals("Nota", StringComparison.OrdinalIgnoreCase))
                    {
                        col.Item().AlignLeft().Text("• Nota");
                        continue;
                    }

                    // Amounts parsed from text are shown only when one was actually found, so a
                    // zero amount that was stated still prints.
                    if (pago.TieneMonto)
                    {
                        col.Item().AlignLeft().Text($"• {metodoDisplay}: {monedas.Formato(pago.Monto, moneda, true)}");
                    }
                    else
                    {
                        col.Item().AlignLeft().Text($"• {metodoDisplay}");
                    }
                }

                // Change is printed only when it is positive and a formatted value exists.
                if (vuelto > 0 && !string.IsNullOrWhiteSpace(vueltoFormateado))
                {
                    col.Item().AlignLeft().Text($"Vuelto: {vueltoFormateado}");
                }
            }
            else
            {
                // This last fallback prints the text unchanged, and a null becomes "Método de
                // pago: " with nothing after it.
                var metodoTextoLimpio = metodoPagoTexto ?? string.Empty;
                col.Item().AlignLeft().Text($"Método de pago: {metodoTextoLimpio}");

                // Pay-and-change is shown only for plain cash with positive change.
                if (!string.IsNullOrWhiteSpace(metodoPagoTexto) &&
                    metodoPagoTexto.Trim().Equals("Efectivo", StringComparison.OrdinalIgnoreCase) &&
                    vuelto > 0)
                {
                    var pagadoTexto = montoPagadoFormateado;
                    // When no preformatted paid amount is given, the raw paid text is parsed
                    // flexibly and formatted in the sale currency.
                    if (string.IsNullOrWhiteSpace(pagadoTexto) &&
                        NumberParsingHelper.TryParseDecimalFlexible(montoPagadoTexto, out var montoPagado))
                    {
                        pagadoTexto = monedas.Formato(montoPagado, moneda, true);
                    }

                    if (!string.IsNullOrWhiteSpace(pagadoTexto) &&
                        !string.IsNullOrWhiteSpace(vueltoFormateado))
                    {
                        col.Item().AlignLeft().Text($"Pago: {pagadoTexto} - Vuelto: {vueltoFormateado}");
                    }
                    else if (!string.IsNullOrWhiteSpace(vueltoFormateado))
                    {
                        col.Item().AlignLeft().Text($"Vuelto: {vueltoFormateado}");
                    }
                }
            }
        }

        /// <summary>
        /// Prints structured payment details and returns true only if at least one has a method. A
        /// false result sends the caller on to parse the text.
        /// </summary>
        private static bool TryRenderPagosDetalle(
          ColumnDescriptor col,
          IEnumerable<PagoDetalle>? pagosDetalle,
          string moneda,
          decimal vuelto,
          string vueltoFormateado)
        {
            if (pagosDetalle is not null && pagosDetalle.Any())
            {
                var detalles = pagosDetalle
                    .Where(p => !string.IsNullOrWhiteSpace(p.Metodo))
                    .ToList();

                if (detalles.Count > 0)
                {
                    var encabezado = detalles.Count > 1 ? "Métodos de pago:" : "Método de pago:";
                    col.Item().AlignLeft().Text(encabezado).SemiBold();

                    foreach (var pago in detalles)
                    {
                        var metodoTexto = pago.Metodo.Trim();
                        if (metodoTexto.Equals("Nota", StringComparison.OrdinalIgnoreCase))
                        {
                            col.Item().AlignLeft().Text("• Nota");
                            continue;
                        }

                        // Unlike the text path, a zero or negative amount here prints the method
                        // alone.
                        var linea = pago.Monto > 0
                            ? $"• {metodoTexto}: {monedas.Formato(pago.Monto, moneda, true)}"
                            : $"• {metodoTexto}";

                        col.Item().AlignLeft().Text(linea);
                    }

                    if (vuelto > 0 && !string.IsNullOrWhiteSpace(vueltoFormateado))
                    {
                        col.Item().AlignLeft().Text($"Vuelto: {vueltoFormateado}");
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads payment text stored as JSON into summaries, trying more tolerant readings in turn.
        /// It returns false for blank text, text that does not start with '[' or '{' after
        /// unwrapping, or text none of the attempts can read.
        /// </summary>
        private static bool TryParseMetodosPago(string metodoPagoTexto, out List<MetodoPagoResumen> pagos)
        {
            pagos = new List<MetodoPagoResumen>();

            if (string.IsNullOrWhiteSpace(metodoPagoTexto))
            {
                return false;
            }

            var jsonOriginal = metodoPagoTexto.Trim();
            if (jsonOriginal.Length == 0)
            {
                return false;
            }

            var contenedorNormalizado = UnwrapJsonContainer(jsonOriginal);

            if (contenedorNormalizado.Length == 0 ||
                (contenedorNormalizado[0] != '[' && contenedorNormalizado[0] != '{'))
            {
                return false;
            }

            // First attempt: typed deserialization with case-insensitive names and trailing
            // commas.
            if (TryDeserializePagos(contenedorNormalizado, out pagos) && pagos.Count > 0)
            {
                return true;
            }

            // Retries only when sanitizing actually changed the text. The method returns the same
            // instance when nothing changed, which the reference check relies on.
            var sanitizado = SanitizeMetodoPagoJson(contenedorNormalizado);
            if (!ReferenceEquals(contenedorNormalizado, sanitizado) &&
                TryDeserializePagos(sanitizado, out pagos) &&
                pagos.Count > 0)
            {
                return true;
            }

            try
            {
                // Last attempt walks the parsed tree by hand so that property names and amount
                // formats outside the typed model can still be read. Entries without a method are
                // skipped.
                using var jsonDoc = JsonDocument.Parse(
                    contenedorNormalizado,
                    new JsonDocumentOptions { AllowTrailingCommas = true });

                if (jsonDoc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var element in jsonDoc.RootElement.EnumerateArray())
                    {
                        if (TryParsePago(element, out var pago))
                        {
                            pagos.Add(pago);
                        }
                    }
                }
                else if (jsonDoc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (TryParsePago(jsonDoc.RootElement, out var pago))
                    {
                        pagos.Add(pago);
                    }
                }

                return pagos.Count > 0;
            }
            catch
            {
                // JSON inválido: no se pudo interpretar el método de pago.
            }

            return false;
        }

        /// <summary>
        /// Handles JSON stored as a quoted string: a JSON string literal is decoded to its inner
        /// text, and if decoding fails or yields blank, the outer quotes are cut off.
        /// </summary>
        private static string UnwrapJsonContainer(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return string.Empty;
            }

            var resultado = json;

            if (resultado.Length >= 2 && resultado[0] == '"' && resultado[^1] == '"')
            {
                try
                {
                    var desempaquetado = JsonSerializer.Deserialize<string>(resultado);
                    if (!string.IsNullOrWhiteSpace(desempaquetado))
                    {
                        resultado = desempaquetado.Trim();
                    }
                    else
                    {
                        resultado = resultado.Substring(1, resultado.Length - 2).Trim();
                    }
                }
                catch
                {
                    resultado = resultado.Substring(1, resultado.Length - 2).Trim();
                }
            }

            return resultado;
        }

        private static string SanitizeMetodoPagoJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return json;
            }

            // Reemplaza comillas simples por dobles cuando el JSON no usa comillas dobles.
            var tieneComillasDobles = json.IndexOf('"') >= 0;
            var tieneComillasSimples = json.IndexOf('\'') >= 0;

            // Swaps quotes only when the text has single quotes and no double quotes at all, so
            // {'Metodo':'Efectivo'} becomes valid JSON. Mixed quoting is left unchanged.
            if (!tieneComillasDobles && tieneComillasSimples)
            {
                return json.Replace('\'', '"');
            }

            return json;
        }

        /// <summary>
        /// Reads a list of payment details, drops those without a method and clamps negative
        /// amounts to 0. Every result is marked as having an amount. Deserialization errors are
        /// swallowed and give false.
        /// </summary>
        private static bool TryDeserializePagos(string json, out List<MetodoPagoResumen> pagos)
        {
            pagos = new List<MetodoPagoResumen>();

            try
            {
                var coleccion = JsonSerializer.Deserialize<List<PagoDetalle>>(json, MetodoPagoJsonOptions);
                if (coleccion is not null && coleccion.Any())
                {
                    pagos = coleccion
                        .Where(p => !string.IsNullOrWhiteSpace(p.Metodo))
                        .Select(p => new MetodoPagoResumen(
                            p.Metodo.Trim(),
                            Math.Max(0m, p.Monto),
                            true))
                        .ToList();

                    if (pagos.Count > 0)
                    {
                        return true;
                    }
                }

                // Reached when the list holds no usable entry; the same text is then read as a
                // single payment detail.
                var pago = JsonSerializer.Deserialize<PagoDetalle>(json, MetodoPagoJsonOptions);
                if (pago is not null && !string.IsNullOrWhiteSpace(pago.Metodo))
                {
                    pagos = new List<MetodoPagoResumen>
                    {
                        new MetodoPagoResumen(pago.Metodo.Trim(), Math.Max(0m, pago.Monto), true)
                    };

                    return true;
                }
            }
            catch
            {
                // Ignoramos error de deserialización y probamos fallback manual.
            }

            return false;
        }

        /// <summary>
        /// Takes the method from "Metodo", then "metodo", then "Descripcion", counting only string
        /// values. Once a method is found it always succeeds, and the amount is optional.
        /// </summary>
        private static bool TryParsePago(JsonElement element, out MetodoPagoResumen pago)
        {
            var metodo = GetStringProperty(element, "Metodo") ??
                          GetStringProperty(element, "metodo") ??
                          GetStringProperty(element, "Descripcion") ??
                          string.Empty;

            metodo = metodo.Trim();
            if (string.IsNullOrWhiteSpace(metodo))
            {
                pago = default;
                return false;
            }

            decimal monto = 0m;
            var tieneMonto = false;

            // Amounts may be JSON strings or numbers. Other kinds, such as null or booleans, leave
            // the amount at 0 and marked as absent, as does a missing property.
            if (TryGetJsonProperty(element, "Monto", out var montoElement) ||
                TryGetJsonProperty(element, "monto", out montoElement))
            {
                switch (montoElement.ValueKind)
                {
                    case JsonValueKind.String:
                        var montoTexto = montoElement.GetString();
                        if (!string.IsNullOrWhiteSpace(montoTexto))
                        {
                            // Try invariant culture first, then es-AR. With NumberStyles.Any,
                            // "1.234,50" fails invariant parsing and is read as 1234.50 under
                            // es-AR, and text with a comma but no dot, such as "1234,50", goes
                            // straight to es-AR.
                            var soloComaDecimal = montoTexto.Contains(',') && !montoTexto.Contains('.');
                            if (!soloComaDecimal && decimal.TryParse(montoTexto, NumberStyles.Any, CultureInfo.InvariantCulture, out var montoInv))
                            {
                                monto = montoInv;
                                tieneMonto = true;
                            }
                            else if (decimal.TryParse(montoTexto, NumberStyles.Any, CulturaArgentina, out var montoArg))
                            {
                                monto = montoArg;
                                tieneMonto = true;
                            }
                        }
                        break;
                    case JsonValueKind.Number:
                        // TryGetDecimal fails for numbers outside the decimal range, which then
                        // count as having no amount.
                        if (montoElement.TryGetDecimal(out var montoNumerico))
                        {
                            monto = montoNumerico;
                            tieneMonto = true;
                        }
                        break;
                }
            }

            // Negative amounts are kept here, unlike in the typed path, which clamps them to 0.
            pago = new MetodoPagoResumen(metodo, monto, tieneMonto);
            return true;
        }

        /// <summary>
        /// Returns null when the property is missing or is not a string, so the caller's ?? chain
        /// moves on to the next name.
        /// </summary>
        private static string? GetStringProperty(JsonElement element, string propertyName)
        {
            if (TryGetJsonProperty(element, propertyName, out var value) &&
                value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }

            return null;
        }

        /// <summary>
        /// Tries the exact name first and then scans for a case-insensitive match, returning the
        /// first such property. Non-object elements always give false.
        /// </summary>
        private static bool TryGetJsonProperty(JsonElement element, string propertyName, out JsonElement value)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                value = default;
                return false;
            }

            if (element.TryGetProperty(propertyName, out value))
            {
                return true;
            }

            foreach (var property in element.EnumerateObject())
            {
                if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }

            value = default;
            return false;
        }
        #endregion Servicios auxiliares
        // Dimensiones de página por formato

        private static readonly Dictionary<TicketFormato, Spec> _specsFiscal = new()
        {
            [TicketFormato.T58] = new Spec(48, 500, 9),
            [TicketFormato.T80] = new Spec(72, 500, 9),
            [TicketFormato.A4] = new Spec(210, 297, 12)
        };

        /// <summary>
        /// Holds the same values per format as the fiscal table, kept as a separate dictionary.
        /// </summary>
        private static readonly Dictionary<TicketFormato, Spec> _specsNF = new()
        {
            [TicketFormato.T58] = new Spec(48, 500, 9),
            [TicketFormato.T80] = new Spec(72, 500, 9),
            [TicketFormato.A4] = new Spec(210, 297, 12)
        };
        /// <summary>
        /// Shared instance so the serializer can reuse its cached metadata across calls.
        /// </summary>
        private static readonly JsonSerializerOptions MetodoPagoJsonOptions = new()
        {
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true
        };
        /// <summary>
        /// GetCultureInfo returns a cached read-only culture, so sharing it across threads and
        /// calls is fine.
        /// </summary>
        private static readonly CultureInfo CulturaArgentina = CultureInfo.GetCultureInfo("es-AR");
        

        /// <summary>
        /// A row counts as credit balance when either flag is set or its description equals "Saldo
        /// a Favor", ignoring case. The description is not trimmed.
        /// </summary>
        internal static bool EsSaldoAFavor(VentaItem it) => it.EsItemSaldoAFavor || it.EsNotaCredito ||
                                       it.Descripcion.Equals("Saldo a Favor", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Matches the exact word, ignoring case but not surrounding spaces.
        /// </summary>
        internal static bool EsDescuento(VentaItem it) => it.Descripcion.Equals("Descuento", StringComparison.OrdinalIgnoreCase);
        internal static bool EsRecargo(VentaItem it) => it.Descripcion.Equals("Recargo", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed, so (null, "  ", " x
        /// ") gives "x". If none qualifies it returns an empty string.
        /// </summary>
        internal static string PrimerValorNoVacio(params string?[] valores)
        {
            foreach (var valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    return valor.Trim();
                }
            }

            return string.Empty;
        }
    }
}
