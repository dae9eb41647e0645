/*
 * Builds the printable A4 HTML for a delivery note (remito) in one of two layouts. When the
 * requested design is NoFiscal, or none is given, the remito's issuer, document, customer,
 * delivery, item and total data become ComprobanteA4Moderno records, and that renderer produces
 * the page. Any other design fills the placeholders of an HTML template read from the
 * application's Templates folder, using the Construir* helpers below to build each fragment.
 * Issuer values come from the remito first and fall back to Settings.Default, and fiscal data
 * appear only while PdfHelper.MostrarDatosFiscales is set. The partial class also keeps shared
 * helpers here for trimming, currency formatting and conversion, ticket item descriptions and a
 * budget barcode block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public static partial class HtmlInvoiceHelper
    {
        /// <summary>
        /// Returns one full HTML page for the remito. The copy label is printed as given, and the
        /// "prepared by" name appears only when mostrarVendedor is true and the name is not blank.
        /// Quantities and amounts are converted and formatted through the remito's MonedaId.
        /// </summary>
        internal static string GenerarRemitoA4Html(
            Models.Remito remito,
            string copiaEtiqueta,
            string vendedorNombre,
            bool mostrarVendedor,
            DisenoComprobanteA4? diseno = null)
        {
            // The template is read before the layout is chosen, so both layouts need the file to
            // exist; File.ReadAllText throws if it is missing. The branding placeholder is
            // replaced at once because both branches use the resulting text.
            string plantilla = File.ReadAllText(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "NoFiscalA4Template.html"),
                Encoding.UTF8).Replace("{PRIRATO_BRANDING}", PrintBranding.HtmlFooter("nf-generated"));
            // FirstNonEmpty takes the first non-blank value, trimmed. The remito's stored issuer
            // name wins over the current settings, so a note keeps the name it was issued with.
            string razonSocialEmisor = FirstNonEmpty(remito.EmisorRazonSocial, remito.EmisorBusinessName, Settings.Default.RazonSocialEmisor, Settings.Default.BusinessName);
            string domicilioEmisor = FirstNonEmpty(remito.EmisorBusinessAddress, remito.EmisorDomicilio, Settings.Default.BusinessAddress);
            // The province is only looked up while fiscal data are shown; otherwise it stays empty
            // and the address is left as is.
            string provinciaEmisor = PdfHelper.MostrarDatosFiscales
                ? FirstNonEmpty(remito.EmisorProvincia, Settings.Default.ProvinciaFacturacion)
                : string.Empty;
            // "Ninguno" is treated as no province, in any letter case.
            if (provinciaEmisor.Equals("Ninguno", StringComparison.OrdinalIgnoreCase))
                provinciaEmisor = string.Empty;
            // The province is added on a new line only when the address does not already contain
            // it. For example, "Av. Colón 100" with "Córdoba" becomes "Av. Colón 100" + newline +
            // "Córdoba", while "Av. Colón 100, Córdoba" stays unchanged. The Where drops a blank
            // address, so an empty address yields just the province.
            if (!string.IsNullOrWhiteSpace(provinciaEmisor) && !domicilioEmisor.Contains(provinciaEmisor, StringComparison.OrdinalIgnoreCase))
                domicilioEmisor = string.Join(Environment.NewLine, new[] { domicilioEmisor, provinciaEmisor }
                    .Where(value => !string.IsNullOrWhiteSpace(value)));
            // Flattened to one line such as "CUIT: 20123456789 · Ingresos Brutos: 12345" for the
            // template's fiscal placeholder.
            string datosFiscalesEmisor = PdfHelper.MostrarDatosFiscales ? ConstruirDatosFiscalesEmisorA4(remito) : string.Empty;
            string logoHtml = string.Empty;
            // A logo set for non-fiscal notes takes precedence over the general business logo.
            string? rutaLogo = !string.IsNullOrWhiteSpace(Settings.Default.NotasNoFiscalesLogoPath)
                ? Settings.Default.NotasNoFiscalesLogoPath
                : Settings.Default.BusinessLogoPath;

            // The logo is embedded only when the file exists, and is always labeled image/png
            // whatever its real format. This tag is used only by the template layout; the modern
            // layout builds its own URI through LogoDataUri.
            if (!string.IsNullOrWhiteSpace(rutaLogo) && File.Exists(rutaLogo))
            {
                string base64Logo = Convert.ToBase64String(File.ReadAllBytes(rutaLogo));
                logoHtml = $"<img src='data:image/png;base64,{base64Logo}' alt='Logo' />";
            }

            // A remito without a customer name is printed as "Consumidor Final".
            string receptorNombre = FirstNonEmpty(remito.RazonSocialReceptor, "Consumidor Final");
            string receptorTipoDocumento = DescribirDocumentoAfip(remito.TipoDocReceptor);
            string receptorDocumento = FirstNonEmpty(remito.NroDocReceptor);
            string receptorCondicionIva = FirstNonEmpty(remito.CondicionIvaReceptor);
            string receptorDomicilio = FirstNonEmpty(remito.DomicilioEntrega);
            // These helpers return an empty string when the value is blank, so a missing document
            // or IVA condition removes the whole field from the template instead of leaving an
            // empty label.
            string clienteNombreBlock = ConstruirCampoClienteA4Html("nf-customer-name", "Cliente", receptorNombre);
            string clienteDocBlock = ConstruirCampoClienteA4Html("nf-customer-doc nf-grid-left", receptorTipoDocumento, receptorDocumento);
            string condicionIvaBlock = PdfHelper.MostrarDatosFiscales
                ? ConstruirCampoClienteA4Html("nf-customer-iva nf-grid-left", "Condición frente al IVA", receptorCondicionIva)
                : string.Empty;
            // Encoded once here and inserted raw in the summary and the {MONEDA} placeholder.
            string monedaHtml = HttpUtility.HtmlEncode(ObtenerMonedaMostrar(remito.MonedaId));
            string vendedorBlock = mostrarVendedor && !string.IsNullOrWhiteSpace(vendedorNombre)
                ? $"<p><strong>Preparado por:</strong> {HttpUtility.HtmlEncode(vendedorNombre.Trim())}</p>"
                : string.Empty;

            // A null design counts as NoFiscal, so callers that pass no design get the modern
            // layout.
            if ((diseno ?? ComprobanteA4Diseno.NoFiscal) == ComprobanteA4Diseno.NoFiscal)
            {
                // Falls back to the numeric Id, written with the invariant culture, when there is
                // no internal number. The same value feeds the title, the card and the footer.
                string numero = FirstNonEmpty(remito.NumeroInterno, remito.Id.ToString(CultureInfo.InvariantCulture));
                // The modern cards show one line per field, so the two-line address from the
                // province step is joined with ", ". The same text goes into the contact footer.
                string domicilioEmisorLineal = domicilioEmisor.Replace(Environment.NewLine, ", ");
                var datosEmisor = new List<ComprobanteA4Moderno.Campo>
                {
                    new("Nombre", razonSocialEmisor),
                    new("Domicilio", domicilioEmisorLineal)
                };
                // Only the CUIT value is reformatted through FormatearDocumento; the other fiscal
                // entries are passed through as they are.
                if (PdfHelper.MostrarDatosFiscales)
                    datosEmisor.AddRange(DatosFiscalesEmisorRemito(remito).Select(d => new ComprobanteA4Moderno.Campo(d.Etiqueta, d.Etiqueta == "CUIT" ? ComprobanteA4Moderno.FormatearDocumento("CUIT", d.Valor) : d.Valor)));
                // A voided remito shows "ANULADO" in capitals; every other state uses the
                // translated text.
                var datosComprobante = new List<ComprobanteA4Moderno.Campo>
                {
                    new("N° Interno", numero),
                    new("Emisión", remito.FechaHora.ToString("dd/MM/yyyy HH:mm")),
                    new("Estado", remito.Estado == sistemaStock.Models.RemitoEstado.Anulado
                                ? "ANULADO" : TraducirEstadoRemito(remito.Estado)),
                };
                if (mostrarVendedor && !string.IsNullOrWhiteSpace(vendedorNombre))
                    datosComprobante.Add(new("Preparado por", vendedorNombre.Trim()));
                // The document value is formatted according to its type label, e.g. a CUIT versus
                // a DNI.
                var datosCliente = new List<ComprobanteA4Moderno.Campo>
                {
                    new("Cliente", receptorNombre),
                    new(receptorTipoDocumento, ComprobanteA4Moderno.FormatearDocumento(receptorTipoDocumento, receptorDocumento))
                };
                if (PdfHelper.MostrarDatosFiscales)
                    datosCliente.Add(new("Condición frente al IVA", receptorCondicionIva));
                // Only delivery fields with a non-blank value become cards, trimmed, in the fixed
                // order of CamposDatosEntregaRemito. The delivery address and observations are
                // added after them, in that order.
                var datosEntrega = CamposDatosEntregaRemito(remito)
                    .Where(c => !string.IsNullOrWhiteSpace(c.Value))
                    .Select(c => new ComprobanteA4Moderno.Campo(c.Label, c.Value!.Trim()))
                    .ToList();
                if (!string.IsNullOrWhiteSpace(remito.DomicilioEntrega))
                    datosEntrega.Add(new("Domicilio de entrega", remito.DomicilioEntrega.Trim()));
                if (!string.IsNullOrWhiteSpace(remito.Observaciones))
                    datosEntrega.Add(new("Observaciones", remito.Observaciones.Trim()));
                // Description, code and quantity columns always exist. The two price columns are
                // added only when the remito shows prices, so there are 3 or 5 columns.
                var columnas = new List<ComprobanteA4Moderno.Columna>
                {
                    new("Descripción", false, false), new("Código", false, false),
                    new("Cant.", true, false)
                };
                if (remito.MostrarPrecios)
                {
                    columnas.Add(new("Precio unit.", true, false));
                    columnas.Add(new("Importe", true, true));
                }
                // Each row's cells follow the column order above and include the two price cells
                // under the same condition, so cell counts always match the column count. Cells
                // are HTML-encoded here before they reach the renderer.
                var filas = remito.Items.Select(item => new ComprobanteA4Moderno.Fila(
                    new[] { item.DescripcionCompleta, FirstNonEmpty(item.CodigoBarra, "-"), FormatearCantidadRemitoA4(item) }
                        .Concat(remito.MostrarPrecios ? new[] { FormatearImporteItemRemitoA4(item.PrecioUnitario, remito), FormatearImporteItemRemitoA4(item.Importe, remito) } : Array.Empty<string>())
                        .Select(celda => System.Web.HttpUtility.HtmlEncode(celda))
                        .ToArray())).ToList();
                // Without prices the totals list stays empty and total stays null. With prices,
                // the subtotal is always listed and a zero discount or surcharge is skipped.
                var totales = new List<ComprobanteA4Moderno.LineaTotal>();
                ComprobanteA4Moderno.LineaTotal? total = null;
                if (remito.MostrarPrecios)
                {
                    totales.Add(new("Subtotal", FormatearImporteCabeceraRemitoA4(remito.Subtotal, remito)));
                    if (remito.Descuento != 0)
                        totales.Add(new("Descuento", "- " + FormatearImporteCabeceraRemitoA4(Math.Abs(remito.Descuento), remito)));
                    if (remito.Recargo != 0)
                        totales.Add(new("Recargo", FormatearImporteCabeceraRemitoA4(remito.Recargo, remito)));
                    total = new("Total", FormatearImporteCabeceraRemitoA4(remito.TotalFinal, remito));
                }
                // A blank legend becomes null rather than an empty string.
                string? leyenda = string.IsNullOrWhiteSpace(remito.Leyenda) ? null : remito.Leyenda.Trim();
                // The signature labels mirror the three boxes of the template layout's signature
                // block.
                return ComprobanteA4Moderno.Html(new ComprobanteA4Moderno.Documento
                {
                    TituloPestana = "REMITO DE ENTREGA",
                    Titulo = "REMITO DE ENTREGA",
                    Letra = "X",
                    LeyendaLetra = "DOCUMENTO NO VÁLIDO COMO FACTURA",
                    Numero = $"N° {numero}",
                    Copia = copiaEtiqueta,
                    LogoDataUri = LogoDataUri(rutaLogo),
                    NombreMarca = razonSocialEmisor,
                    Encabezado = new[]
                    {
                        new ComprobanteA4Moderno.Tarjeta("Emisor", datosEmisor, false, false),
                        new ComprobanteA4Moderno.Tarjeta("Comprobante", datosComprobante, false, false)
                    },
                    ClienteIzquierda = datosCliente,
                    Adicionales = new[] { new ComprobanteA4Moderno.Tarjeta("Datos de entrega", datosEntrega, false, false) },
                    Columnas = columnas,
                    Filas = filas,
                    Totales = totales,
                    Total = total,
                    LeyendaPersonalizada = leyenda,
                    Firmas = true,
                    EtiquetasFirma = new[] { "Recibí conforme · Firma y aclaración", "DNI", "Fecha" },
                    Contacto = ContactoNegocio(razonSocialEmisor, domicilioEmisorLineal),
                    IdentidadPie = $"Remito de entrega N° {numero}",
                    MarcaPrirato = PrintBranding.IsEnabled
                });
            }

            // In the template layout each placeholder is swapped by a chained Replace. Plain
            // values are encoded here, while block placeholders receive HTML the helpers have
            // already encoded. Placeholders that remitos do not use (domicile block, associated
            // document, note legend, barcode) are replaced with empty strings so no raw tokens
            // reach the page.
            string html = plantilla
                .Replace("{LOGO_IMG}", logoHtml)
                .Replace("{BUSINESS_NAME}", HttpUtility.HtmlEncode(razonSocialEmisor))
                .Replace("{BUSINESS_ADDRESS}", HttpUtility.HtmlEncode(domicilioEmisor))
                .Replace("{BUSINESS_FISCAL}", HttpUtility.HtmlEncode(datosFiscalesEmisor))
                .Replace("{DOCUMENT_CLASS}", "nf-remito-page")
                .Replace("{NUMERO_PRINCIPAL_LABEL}", "N° Interno")
                .Replace("{NUMERO_PRINCIPAL_VALOR}", HttpUtility.HtmlEncode(FirstNonEmpty(remito.NumeroInterno, remito.Id.ToString(CultureInfo.InvariantCulture))))
                .Replace("{FECHA_LABEL}", "Emisión")
                .Replace("{FECHA_EMISION}", HttpUtility.HtmlEncode(remito.FechaHora.ToString("dd/MM/yyyy HH:mm")))
                .Replace("{COPIA_LABEL}", HttpUtility.HtmlEncode(copiaEtiqueta))
                .Replace("{CLIENTE_NOMBRE_BLOCK}", clienteNombreBlock)
                .Replace("{CLIENTE_DOC_BLOCK}", clienteDocBlock)
                .Replace("{CONDICION_IVA_BLOCK}", condicionIvaBlock)
                .Replace("{DOMICILIO_BLOCK}", string.Empty)
                .Replace("{CLIENTE_DOC_LABEL}", HttpUtility.HtmlEncode(receptorTipoDocumento))
                .Replace("{CLIENTE_DOC_VALOR}", HttpUtility.HtmlEncode(receptorDocumento))
                .Replace("{RAZON_SOCIAL_CLIENTE}", HttpUtility.HtmlEncode(receptorNombre))
                .Replace("{CONDICION_IVA_CLIENTE}", HttpUtility.HtmlEncode(PdfHelper.MostrarDatosFiscales ? receptorCondicionIva : string.Empty))
                .Replace("{DOMICILIO_CLIENTE}", HttpUtility.HtmlEncode(receptorDomicilio))
                .Replace("{COMPROBANTE_ASOCIADO}", string.Empty)
                .Replace("{REMITO_ESTADO}", ConstruirEstadoRemitoA4Html(remito.Estado))
                .Replace("{REMITO_DATOS}", ConstruirRemitoDatosA4Html(remito))
                .Replace("{REMITO_LEYENDA}", ConstruirLeyendaRemitoA4Html(remito))
                .Replace("{ITEMS_HEADERS}", ConstruirEncabezadoItemsRemitoA4Html(remito.MostrarPrecios))
                .Replace("{ITEMS_ROWS}", ConstruirFilasItemsRemitoA4Html(remito))
                .Replace("{SUMMARY_BLOCK}", remito.MostrarPrecios ? ConstruirResumenRemitoA4Html(remito, monedaHtml) : string.Empty)
                .Replace("{NOTA_LEYENDA}", string.Empty)
                .Replace("{SIGNATURE_BLOCK}", ConstruirFirmasRemitoA4Html())
                .Replace("{BARCODE_SECTION}", string.Empty)
                .Replace("{DOCUMENT_TITLE}", "REMITO DE ENTREGA")
                .Replace("{ENCABEZADO_TITULO}", "REMITO DE ENTREGA")
                .Replace("{VENDEDOR_BLOQUE}", vendedorBlock)
                .Replace("{MONEDA}", monedaHtml);

            return html;
        }
        /// <summary>
        /// Returns an empty string when no fiscal datum has a value.
        /// </summary>
        private static string ConstruirDatosFiscalesEmisorA4(Models.Remito remito)
        {
            return string.Join(" · ",
                DatosFiscalesEmisorRemito(remito)
                    .Select(dato => $"{dato.Etiqueta}: {dato.Valor}"));
        }

        /// <summary>
        /// Builds up to four fiscal entries in a fixed order, each taken from the remito with a
        /// fallback to settings. Numeric settings count only when greater than zero and the start
        /// date only when later than DateTime.MinValue. Blank entries are dropped, so the list may
        /// hold anywhere from none to four items.
        /// </summary>
        private static List<(string Etiqueta, string Valor)> DatosFiscalesEmisorRemito(Models.Remito remito)
        {
            string cuit = FirstNonEmpty(
                remito.EmisorCuit,
                Settings.Default.CuitEmisor > 0 ? Settings.Default.CuitEmisor.ToString(CultureInfo.InvariantCulture) : null);
            string condicionIva = FirstNonEmpty(
                remito.EmisorCondicionIva,
                IvaHelper.NormalizarCondicionIvaEmisor(Settings.Default.CondicionIvaEmisor));
            string ingresosBrutos = FirstNonEmpty(
                remito.EmisorIngresosBrutos,
                Settings.Default.IngresosBrutos > 0 ? Settings.Default.IngresosBrutos.ToString(CultureInfo.InvariantCulture) : null);
            // The settings date is written as yyyy-MM-dd so that FormatearFechaEmisorA4 parses it
            // the same way as a stored remito value.
            string inicioActividades = FormatearFechaEmisorA4(FirstNonEmpty(
                remito.EmisorInicioActividades,
                Settings.Default.FechaInicioActividades > DateTime.MinValue ? Settings.Default.FechaInicioActividades.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null));

            return new (string Etiqueta, string Valor)[]
            {
                ("CUIT", cuit),
                ("Condición frente al IVA", condicionIva),
                ("Ingresos Brutos", ingresosBrutos),
                ("Inicio de actividades", inicioActividades)
            }
            .Where(dato => !string.IsNullOrWhiteSpace(dato.Valor))
            .ToList();
        }

        /// <summary>
        /// Accepts three exact invariant formats and returns dd/MM/yyyy, so "2020-03-15" becomes
        /// "15/03/2020". Text that matches none of them is returned trimmed and unchanged, and
        /// blank input gives an empty string.
        /// </summary>
        private static string FormatearFechaEmisorA4(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            string[] formatos = { "yyyy-MM-dd", "dd/MM/yyyy", "yyyy-MM-ddTHH:mm:ss" };
            if (!DateTime.TryParseExact(value.Trim(), formatos, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fecha))
                return value.Trim();

            return fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Blank values return an empty string, which removes the field. The label and the trimmed
        /// value are both HTML-encoded.
        /// </summary>
        private static string ConstruirCampoClienteA4Html(string cssClass, string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return $"<span class='{cssClass}'><strong>{HttpUtility.HtmlEncode(label)}:</strong> {HttpUtility.HtmlEncode(value.Trim())}</span>";
        }

        /// <summary>
        /// Lists the seven delivery fields in display order, with null values kept. Both layouts
        /// filter out the blanks.
        /// </summary>
        private static List<(string Label, string? Value)> CamposDatosEntregaRemito(Models.Remito remito)
        {
            var campos = new List<(string Label, string? Value)>();
            // With no format provider, the "/" in the pattern becomes the current culture's date
            // separator.
            campos.Add(("Fecha de entrega", remito.FechaEntrega?.ToString("dd/MM/yyyy")));
            campos.Add(("Recibe", remito.ReceptorNombre));
            campos.Add(("Documento receptor", remito.ReceptorDocumento));
            campos.Add(("Transportista", remito.Transportista));
            campos.Add(("Vehículo", remito.Vehiculo));
            campos.Add(("Dominio", remito.Patente));
            campos.Add(("Bultos", remito.CantidadBultos?.ToString(CultureInfo.InvariantCulture)));
            return campos;
        }

        /// <summary>
        /// Lays out the non-blank delivery fields two per row under a title. When a delivery
        /// address or observations exist, they take a final row: address on the left, observations
        /// on the right.
        /// </summary>
        private static string ConstruirRemitoDatosA4Html(Models.Remito remito)
        {
            var campos = CamposDatosEntregaRemito(remito)
                .Where(campo => !string.IsNullOrWhiteSpace(campo.Value))
                .ToList();
            bool tieneDomicilioEntrega = !string.IsNullOrWhiteSpace(remito.DomicilioEntrega);
            bool tieneObservaciones = !string.IsNullOrWhiteSpace(remito.Observaciones);

            // With nothing to show, the whole section, title included, is omitted.
            if (campos.Count == 0 && !tieneDomicilioEntrega && !tieneObservaciones)
                return string.Empty;

            static string ConstruirCampo(string label, string value)
                => $"<div class='nf-remito-field'><strong>{HttpUtility.HtmlEncode(label)}:</strong> {HttpUtility.HtmlEncode(value.Trim())}</div>";

            string campoDomicilio = tieneDomicilioEntrega
                ? ConstruirCampo("Domicilio de entrega", remito.DomicilioEntrega!)
                : string.Empty;
            // Observations get their own block with a line break after the label, because they can
            // be longer than a one-line field.
            string observacionHtml = tieneObservaciones
                ? "<div class='nf-remito-observations'><strong>Observaciones:</strong><br />" + HttpUtility.HtmlEncode(remito.Observaciones!.Trim()) + "</div>"
                : string.Empty;

            var sb = new StringBuilder("<div class='nf-remito-details'>");
            void AgregarFila(string izquierda, string derecha)
                => sb.Append("<div class='nf-remito-row'>")
                    .Append("<div class='nf-remito-cell'>").Append(izquierda).Append("</div>")
                    .Append("<div class='nf-remito-cell'>").Append(derecha).Append("</div>")
                    .Append("</div>");

            sb.Append("<div class='nf-remito-details-title'>Datos de entrega</div>");
            bool tieneDomicilioObservaciones = tieneDomicilioEntrega || tieneObservaciones;
            // When the final row is used and the field count is odd, the last field is kept out of
            // the pairs so it can go on the left of the final row. With 3 fields and an address,
            // this gives 2 paired fields, and the last row holds field 3 plus the address.
            int camposEnFilas = tieneDomicilioObservaciones && campos.Count % 2 == 1
                ? campos.Count - 1 : campos.Count;
            for (int i = 0; i < camposEnFilas; i += 2)
            {
                string izquierda = ConstruirCampo(campos[i].Label, campos[i].Value!);
                // The right cell is empty only when an odd field count has no address or
                // observations row; for example, 3 fields give rows (1,2) and (3, empty).
                string derecha = i + 1 < camposEnFilas ? ConstruirCampo(campos[i + 1].Label, campos[i + 1].Value!) : string.Empty;
                AgregarFila(izquierda, derecha);
            }
            if (tieneDomicilioObservaciones)
                AgregarFila((camposEnFilas < campos.Count ? ConstruirCampo(campos[camposEnFilas].Label, campos[camposEnFilas].Value!) : string.Empty) + campoDomicilio, observacionHtml);
            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// A voided remito gets an extra modifier class so the template's CSS can style the status
        /// differently.
        /// </summary>
        private static string ConstruirEstadoRemitoA4Html(sistemaStock.Models.RemitoEstado estado)
        {
            string claseEstado = estado == sistemaStock.Models.RemitoEstado.Anulado
                ? " nf-remito-status--void"
                : string.Empty;
            string estadoTexto = estado == sistemaStock.Models.RemitoEstado.Anulado
                ? "ANULADO"
                : TraducirEstadoRemito(estado);
            return $"<div class='nf-remito-status nf-remito-status--header{claseEstado}'><strong>Estado:</strong> {HttpUtility.HtmlEncode(estadoTexto)}</div>";
        }

        /// <summary>
        /// The template layout puts the code before the description, unlike the modern layout. The
        /// header count, 3 or 5, has to match the row cells and the colspan of the empty row.
        /// </summary>
        private static string ConstruirEncabezadoItemsRemitoA4Html(bool mostrarPrecios)
        {
            if (!mostrarPrecios)
                return "<th>Código</th><th>Descripción</th><th>Cantidad</th>";
            return "<th>Código</th><th>Descripción</th><th>Cantidad</th><th>Precio unit.</th><th>Importe</th>";
        }

        /// <summary>
        /// Every item appends a "&lt;tr&gt;", so an empty builder after the loop means the remito
        /// has no items. In that case one row spans all 3 or 5 columns.
        /// </summary>
        private static string ConstruirFilasItemsRemitoA4Html(Models.Remito remito)
        {
            var sb = new StringBuilder();
            int columnaVacia = remito.MostrarPrecios ? 5 : 3;
            foreach (var item in remito.Items)
            {
                string codigo = FirstNonEmpty(item.CodigoBarra, "-");
                string descripcion = FirstNonEmpty(item.DescripcionCompleta, "Sin descripción");

                sb.Append("<tr>");
                sb.Append("<td>").Append(HttpUtility.HtmlEncode(codigo)).Append("</td>");
                sb.Append("<td>").Append(HttpUtility.HtmlEncode(descripcion)).Append("</td>");
                sb.Append("<td>").Append(HttpUtility.HtmlEncode(FormatearCantidadRemitoA4(item))).Append("</td>");
                if (remito.MostrarPrecios)
                {
                    sb.Append("<td>").Append(HttpUtility.HtmlEncode(FormatearImporteItemRemitoA4(item.PrecioUnitario, remito))).Append("</td>");
                    sb.Append("<td>").Append(HttpUtility.HtmlEncode(FormatearImporteItemRemitoA4(item.Importe, remito))).Append("</td>");
                }
                sb.Append("</tr>");
            }

            if (sb.Length == 0)
                sb.Append($"<tr><td colspan=\"{columnaVacia}\" class=\"nf-empty\">Sin ítems registrados</td></tr>");

            return sb.ToString();
        }

        /// <summary>
        /// Amounts are converted through the header conversion. The subtotal and total lines end
        /// with the currency code, while the discount and surcharge lines do not. A zero discount
        /// or surcharge is not printed.
        /// </summary>
        private static string ConstruirResumenRemitoA4Html(Models.Remito remito, string monedaHtml)
        {
            string subtotalHtml = HttpUtility.HtmlEncode(FormatearImporteCabeceraRemitoA4(remito.Subtotal, remito));
            string totalHtml = HttpUtility.HtmlEncode(FormatearImporteCabeceraRemitoA4(remito.TotalFinal, remito));

            var sb = new StringBuilder("<div class='nf-summary'>");
            sb.Append($"<div class='nf-summary-row'><span>Subtotal:</span><span>{subtotalHtml} {monedaHtml}</span></div>");
            if (remito.Descuento != 0)
            {
                string descuentoHtml = HttpUtility.HtmlEncode(FormatearImporteCabeceraRemitoA4(Math.Abs(remito.Descuento), remito));
                sb.Append($"<div class='nf-summary-row'><span>Descuento:</span><span>-{descuentoHtml}</span></div>");
            }
            if (remito.Recargo != 0)
            {
                string recargoHtml = HttpUtility.HtmlEncode(FormatearImporteCabeceraRemitoA4(remito.Recargo, remito));
                sb.Append($"<div class='nf-summary-row'><span>Recargo:</span><span>{recargoHtml}</span></div>");
            }
            sb.Append($"<div class='nf-summary-total'><span>TOTAL:</span><span>{totalHtml} {monedaHtml}</span></div>");
            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Three fixed boxes for the receiver's signature, ID and date, with nothing taken from the
        /// remito.
        /// </summary>
        private static string ConstruirFirmasRemitoA4Html()
            => "<div class='nf-signature nf-signature--remito'>" +
                "<div>Recibí conforme<br />Firma y aclaración</div>" +
                "<div>DNI</div>" +
                "<div>Fecha</div>" +
               "</div>";

        /// <summary>
        /// A blank legend produces no block; otherwise the text is trimmed and encoded.
        /// </summary>
        private static string ConstruirLeyendaRemitoA4Html(Models.Remito remito)
        {
            if (string.IsNullOrWhiteSpace(remito.Leyenda))
                return string.Empty;
            return "<div class='nf-remito-legend'>" + HttpUtility.HtmlEncode(remito.Leyenda.Trim()) + "</div>";
        }

        /// <summary>
        /// Whole quantities print with no decimals and others with up to three, using the invariant
        /// culture: 2 gives "2", 1.25 gives "1.25", and 0.3333 gives "0.333". The unit is appended
        /// only for items sold by weight that have a unit, e.g. "1.25 kg".
        /// </summary>
        private static string FormatearCantidadRemitoA4(Models.RemitoItem item)
        {
            string cantidad = item.Cantidad == Math.Truncate(item.Cantidad)
                ? item.Cantidad.ToString("0", CultureInfo.InvariantCulture)
                : item.Cantidad.ToString("0.###", CultureInfo.InvariantCulture);

            if (string.IsNullOrWhiteSpace(item.UnidadMedida) || !item.VentaPorPeso)
                return cantidad;

            return $"{cantidad} {item.UnidadMedida}";
        }

        /// <summary>
        /// Item amounts and header amounts go through different PdfHelper conversions before the
        /// shared FormatearMoneda formatting.
        /// </summary>
        private static string FormatearImporteItemRemitoA4(decimal importe, Models.Remito remito)
            => FormatearMoneda(PdfHelper.ImporteItemRemitoEnMoneda(importe, remito), remito.MonedaId, incluirSufijo: true);
        private static string FormatearImporteCabeceraRemitoA4(decimal importe, Models.Remito remito)
            => FormatearMoneda(PdfHelper.ImporteCabeceraRemitoEnMoneda(importe, remito), remito.MonedaId, incluirSufijo: true);

        /// <summary>
        /// Any state other than Convertido or Anulado is shown as "Emitido".
        /// </summary>
        private static string TraducirEstadoRemito(sistemaStock.Models.RemitoEstado estado) => estado switch
        {
            sistemaStock.Models.RemitoEstado.Convertido => "Convertido en venta",
            sistemaStock.Models.RemitoEstado.Anulado => "Anulado",
            _ => "Emitido"
        };

        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed, or an empty string
        /// when there is none. For example, (null, "  ", " A ") gives "A".
        /// </summary>
        private static string FirstNonEmpty(params string?[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// The component text is shown in a smaller span after " - ". When the main text is blank,
        /// only the smaller component span is returned.
        /// </summary>
        private static string BuildTicketItemDescriptionHtml(Models.VentaItem item)
        {
            var (mainText, componentText) = PdfHelper.BuildTicketItemDescriptionParts(item);
            string mainHtml = HttpUtility.HtmlEncode(mainText);

            if (string.IsNullOrWhiteSpace(componentText))
                return mainHtml;

            string componentHtml = HttpUtility.HtmlEncode(componentText);
            if (string.IsNullOrWhiteSpace(mainText))
                return $"<span style='font-size:0.88em'>{componentHtml}</span>";

            return $"{mainHtml}<span style='font-size:0.88em'> - {componentHtml}</span>";
        }

        /// <summary>
        /// Returns an empty string when there is no payload, when the renderer returns no image, or
        /// when anything throws; exceptions are logged and not rethrown. A blank caption falls back
        /// to the default scan instruction.
        /// </summary>
        private static string BuildPresupuestoBarcodeSection(string? payload, string? caption)
        {
            if (string.IsNullOrWhiteSpace(payload))
                return string.Empty;

            try
            {
                string normalizedPayload = payload.Trim();
                if (normalizedPayload.Length == 0)
                    return string.Empty;

                const double heightMm = 22d;
                // The image is rendered at a height of 22 mm and embedded as a base64 PNG data
                // URI; the second out value is not used.
                BarcodeLabelRenderer.GenerateBarcodeImage(
                    normalizedPayload,
                    360d,
                    heightMm,
                    out string barcodeBase64,
                    out _);

                if (string.IsNullOrWhiteSpace(barcodeBase64))
                    return string.Empty;

                string safeCaption = HttpUtility.HtmlEncode(string.IsNullOrWhiteSpace(caption)
                    ? "Escaneá este código para cargar el presupuesto"
                    : caption.Trim());

                return $"<div class='nf-barcode'><img src='data:image/png;base64,{barcodeBase64}' alt='Código de barras del presupuesto' /><div class='nf-barcode-separator nf-barcode-separator--primary'></div><div class='nf-barcode-separator nf-barcode-separator--secondary'></div><div class='nf-barcode-caption'>{safeCaption}</div></div>";
            }
            catch (Exception ex)
            {
                AppLog.Error("Impresion", "PresupuestoBarcode", "No se pudo generar el código de barras del presupuesto.", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// When the amounts are already in the target currency, they are only rounded to 2 decimals
        /// away from zero, so 2.345 becomes 2.35. Otherwise CurrencyHelper converts them with the
        /// given rate to 2 decimals.
        /// </summary>
        private static decimal ConvertirMoneda(decimal monto, string moneda, decimal tasa, bool itemsEnMonedaDestino)
        {
            if (itemsEnMonedaDestino)
                return decimal.Round(monto, 2, MidpointRounding.AwayFromZero);
            return CurrencyHelper.ConvertAmount(monto, moneda, tasa, 2);
        }

        /// <summary>
        /// Currencies whose display code is USD use the plain number format, with " USD" appended
        /// when incluirSufijo is true. All other currencies use the local culture's currency
        /// format, and for them incluirSufijo has no effect.
        /// </summary>
        private static string FormatearMoneda(decimal value, string moneda, bool incluirSufijo = false)
        {
            if (CurrencyFormatter.GetDisplayCode(moneda).Equals("USD", StringComparison.OrdinalIgnoreCase))
                return incluirSufijo
                    ? $"{CurrencyFormatter.FormatNumber(value)} USD"
                    : CurrencyFormatter.FormatNumber(value);

            return value.ToCurrencyClean(CurrencyFormatter.LocalCulture);
        }

        /// <summary>
        /// A blank currency id falls back to the local display code; otherwise the display code is
        /// upper-cased.
        /// </summary>
        private static string ObtenerMonedaMostrar(string moneda)
        {
            if (string.IsNullOrWhiteSpace(moneda))
                return CurrencyFormatter.GetLocalDisplayCode();

            return CurrencyFormatter.GetDisplayCode(moneda).ToUpperInvariant();
        }
    }
}
