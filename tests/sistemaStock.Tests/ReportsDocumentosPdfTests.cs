/*
 * Builds sale documents through PdfHelper and HtmlInvoiceHelper, then checks the result: ticket
 * PDFs are read back as text, the A4 quote is checked as HTML, and the QR link is decoded. Sale
 * data reaches the helpers through DatosVenta, a proxy over a dictionary, so each test sets only
 * the properties it checks and the rest get empty defaults. PDFs go to unique temporary paths or
 * folders and are removed in finally blocks. Several tests set the shared static flag
 * MostrarMarcaPriratoEnDocumentos to false before rendering, so they depend on that setting and
 * change it for later tests.
 */
using System.Reflection;
using System.Text;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using sistemaStock.Helpers;
using sistemaStock.Models;
using Xunit;

namespace sistemaStock.Tests;

/// <summary>
/// Comprobante no fiscal, factura B y remito en ticket de 80 mm, hechos por PdfHelper y leídos de
/// vuelta.
/// </summary>
public class ReportsDocumentosPdfTests
{
    /// <summary>
    /// Only text drawn by the Tj operator is collected, one operand per operator, joined by single
    /// spaces in page and content order.
    /// </summary>
    private static string LeerTexto(string path)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var texto = new StringBuilder();
        foreach (var page in doc.Pages)
            foreach (var op in ContentReader.ReadContent(page).OfType<COperator>().Where(o => o.OpCode.Name == "Tj"))
                texto.Append(((CString)op.Operands[0]).Value).Append(' ');
        // Non-breaking spaces become plain spaces so the text compares equal to CurrencyFormatter
        // output, which the tests normalize the same way.
        return texto.ToString().Replace('\u00A0', ' ');
    }

    /// <summary>
    /// Datos de la venta como los da la pantalla de confirmación: cada propiedad pedida sale del
    /// diccionario, y la que no está, vacía (texto "", número 0, lista sin elementos).
    /// </summary>
    public class DatosVenta : DispatchProxy
    {
        /// <summary>
        /// Keyed by property name without the get_ prefix. Values are returned as stored, so each
        /// must already have the property's exact type, e.g. an int for TipoDocReceptorAfipCodigo.
        /// </summary>
        internal Dictionary<string, object> Valores = new();

        public static IConfirmarVentaData Crear(Dictionary<string, object> valores)
        {
            // The created proxy object is itself a DatosVenta, so the cast reaches it and its
            // dictionary can be replaced.
            var datos = Create<IConfirmarVentaData, DatosVenta>();
            ((DatosVenta)(object)datos).Valores = valores;
            return datos;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            // A getter such as get_TipoCbte is looked up as TipoCbte. Setters keep their set_
            // prefix, miss the dictionary and fall through to the void case, returning null.
            var nombre = targetMethod.Name.StartsWith("get_") ? targetMethod.Name[4..] : targetMethod.Name;
            if (Valores.TryGetValue(nombre, out var valor))
                return valor;
            var tipo = targetMethod.ReturnType;
            if (tipo == typeof(void)) return null;
            if (tipo == typeof(string)) return string.Empty;
            if (tipo.IsValueType) return Activator.CreateInstance(tipo);
            if (tipo.IsArray) return Array.CreateInstance(tipo.GetElementType()!, 0);
            // A generic interface gets an empty array of its first type argument, e.g.
            // IEnumerable<VentaItem> gets a VentaItem[0]. This satisfies only interfaces that
            // arrays implement.
            if (tipo.IsInterface && tipo.IsGenericType)
                return Array.CreateInstance(tipo.GetGenericArguments()[0], 0);
            // Other reference types get a fresh instance if they have a parameterless constructor,
            // otherwise null.
            return tipo.GetConstructor(Type.EmptyTypes) is not null ? Activator.CreateInstance(tipo) : null;
        }
    }

    [Fact]
    public void ComprobanteNoFiscal_Ticket80_LeidoDeVuelta_TraeNumeroItemsYTotal()
    {
        var items = new List<VentaItem>
        {
            new() { Articulo = "Yerba", Cantidad = 2m, PrecioVenta = 500m },
            new() { Articulo = "Azucar", Cantidad = 1m, PrecioVenta = 300m }
        };
        var datos = DatosVenta.Crear(new Dictionary<string, object>
        {
            ["TipoCbte"] = "X",
            ["MetodoPago"] = "Efectivo",
            ["TipoDocReceptorAfipCodigo"] = 99
        });
        var path = Path.Combine(Path.GetTempPath(), $"ticket-nf-{Guid.NewGuid():N}.pdf");
        try
        {
            // This overload takes the items and the total of 1300 as arguments and writes to the
            // given path.
            PdfHelper.GenerarNoFiscal(items, datos, 1300m, path, PdfHelper.TicketFormato.T80, "0001-00000042",
                "ARS", 1m, 0m, 0m, fechaEmision: new DateTime(2026, 5, 2, 9, 30, 0));

            var texto = LeerTexto(path);
            Assert.Contains("TICKET 0001-00000042", texto);
            Assert.Contains("Yerba", texto);
            Assert.Contains("Azucar", texto);
            // El TOTAL es la suma de las líneas: 2 × 500 + 300.
            var total = texto[texto.IndexOf("TOTAL", StringComparison.Ordinal)..];
            Assert.Contains(CurrencyFormatter.Format(1300m, "ARS").Replace('\u00A0', ' '), total);
        }
        finally
        {
            // Runs even when an assertion fails, so no temp PDF is left behind.
            File.Delete(path);
        }
    }

    [Fact]
    public void ComprobanteNoFiscalTicket_ConCarpeta_GuardaElPdfConElItemMenosElDescuento()
    {
        // This overload reads the items from the Items property, not from an argument. The
        // discount line has Importe 100 and AlicuotaIva -9999, and the expected total is 1000
        // minus 100.
        var datos = DatosVenta.Crear(new Dictionary<string, object>
        {
            ["MonedaReferencia"] = "ARS",
            ["Items"] = new List<VentaItem>
            {
                new() { Articulo = "Yerba", Cantidad = 2m, PrecioVenta = 500m, Importe = 1000m, AlicuotaIva = 21m },
                new() { Articulo = "Descuento", Cantidad = 1m, Importe = 100m, AlicuotaIva = -9999m }
            }
        });
        // A unique folder keeps parallel or repeated runs from colliding on the fixed file name.
        var carpeta = Directory.CreateTempSubdirectory("ticket-nf-").FullName;
        try
        {
            // The file name is derived from the number, so the PDF is read as
            // ticket-0001-00000078.pdf.
            PdfHelper.GenerarNoFiscal(carpeta, datos, "0001-00000078", new DateTime(2026, 5, 2, 9, 30, 0), PdfHelper.TicketFormato.T80);

            // 1000 del ítem menos 100 del descuento.
            var texto = LeerTexto(Path.Combine(carpeta, "ticket-0001-00000078.pdf"));
            // LastIndexOf checks after the last label containing TOTAL, not the first.
            var total = texto[texto.LastIndexOf("TOTAL", StringComparison.Ordinal)..];
            Assert.Contains(CurrencyFormatter.Format(900m, "ARS").Replace('\u00A0', ' '), total);
        }
        finally
        {
            // Recursive, so the folder is removed together with the generated PDF.
            Directory.Delete(carpeta, true);
        }
    }

    /// <summary>
    /// The same assertions run for both A4 designs.
    /// </summary>
    [Theory]
    [InlineData("Moderno")]
    [InlineData("Clasico")]
    public void PresupuestoA4_HtmlLlenado_TraeItemsYTotal(string diseno)
    {
        // This changes the global settings instance, not a test-local copy.
        sistemaStock.Properties.Settings.Default.MostrarMarcaPriratoEnDocumentos = false;
        var items = new List<VentaItem>
        {
            new() { Articulo = "Yerba", Cantidad = 2m, PrecioVenta = 500m },
            new() { Articulo = "Azucar", Cantidad = 1m, PrecioVenta = 300m }
        };
        var datos = DatosVenta.Crear(new Dictionary<string, object> { ["EsPresupuesto"] = true, ["TipoDocReceptorAfipCodigo"] = 99 });

        // Lo que PdfHelper.GenerarNoFiscal pasa a Chromium para un presupuesto A4 (la impresión corre en Windows).
        var html = HtmlInvoiceHelper.GenerarNoFiscalA4Html(items, datos, 1300m, 0m, 0m, "ARS", 1m,
            new DateTime(2026, 5, 2, 9, 30, 0), "P-0007", "ORIGINAL", encabezadoPersonalizado: "Presupuesto",
            diseno: ComprobanteA4Diseno.Parse(diseno));

        Assert.Contains("PRESUPUESTO", html);
        Assert.Contains("Yerba", html);
        Assert.Contains("Azucar", html);
        // The total is expected with a dot as the thousands separator, 1.300, after the last Total
        // label.
        Assert.Contains("1.300", html[html.LastIndexOf("Total", StringComparison.Ordinal)..]);
        // No uppercase {PLACEHOLDER} token may survive in the filled HTML.
        Assert.DoesNotMatch(@"\{[A-Z_]+\}", html);
    }

    [Fact]
    public void FacturaB_Ticket80_LeidoDeVuelta_TraeNumeroFiscalItemsYTotal()
    {
        sistemaStock.Properties.Settings.Default.MostrarMarcaPriratoEnDocumentos = false;
        // El logo de ARCA que el programa instala junto al ejecutable (Imagenes/arca-logo.png).

        var items = new List<VentaItem>
        {
            new() { Articulo = "Yerba", Cantidad = 2m, PrecioVenta = 500m, AlicuotaIva = 21m },
            new() { Articulo = "Azucar", Cantidad = 1m, PrecioVenta = 300m, AlicuotaIva = 21m }
        };
        var datos = DatosVenta.Crear(new Dictionary<string, object>
        {
            ["TipoCbte"] = "B",
            ["MetodoPago"] = "Efectivo",
            ["TipoDocReceptorAfipCodigo"] = 99,
            ["CondIvaRecCodigo"] = 5,
            ["EmisorCuit"] = "20123456786",
            ["PuntoVentaAfip"] = 3
        });
        // The invoice number 42 given here is the value asserted after the NRO: label.
        var afip = new AfipFacturaResponse(true, string.Empty, 42, 74123456789012, new DateTime(2026, 5, 12), "A");
        var path = Path.Combine(Path.GetTempPath(), $"factura-b-{Guid.NewGuid():N}.pdf");
        try
        {
            PdfHelper.GenerarFiscal(items, afip, datos, 1300m, path, PdfHelper.TicketFormato.T80, PdfHelper.TipoCbte.B,
                "ARS", 1m, 0m, 0m, fechaEmision: new DateTime(2026, 5, 2, 9, 30, 0));

            var texto = LeerTexto(path);
            Assert.Contains("42", texto[texto.IndexOf("NRO:", StringComparison.Ordinal)..]);
            Assert.Contains("Yerba", texto);
            Assert.Contains("Azucar", texto);
            // El TOTAL es la suma de las líneas con IVA incluido: 2 × 500 + 300.
            var total = texto[texto.IndexOf("TOTAL:", StringComparison.Ordinal)..];
            // ToString("0.00") uses the current culture, so 1300 is expected as 1300.00 or 1300,00
            // to match the document's own formatting.
            Assert.Contains(1300m.ToString("0.00"), total);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void FacturaB_Ticket80_ConDescuento_ElTotalLoDescuenta()
    {
        sistemaStock.Properties.Settings.Default.MostrarMarcaPriratoEnDocumentos = false;
        var items = new List<VentaItem>
        {
            new() { Articulo = "Yerba", Cantidad = 2m, PrecioVenta = 500m, AlicuotaIva = 21m },
            new() { Articulo = "Azucar", Cantidad = 1m, PrecioVenta = 300m, AlicuotaIva = 21m }
        };
        var datos = DatosVenta.Crear(new Dictionary<string, object>
        {
            ["TipoCbte"] = "B",
            ["MetodoPago"] = "Efectivo",
            ["TipoDocReceptorAfipCodigo"] = 99,
            ["CondIvaRecCodigo"] = 5,
            ["EmisorCuit"] = "20123456786",
            ["PuntoVentaAfip"] = 3
        });
        var afip = new AfipFacturaResponse(true, string.Empty, 43, 74123456789012, new DateTime(2026, 5, 12), "A");
        var path = Path.Combine(Path.GetTempPath(), $"factura-b-desc-{Guid.NewGuid():N}.pdf");
        try
        {
            // The total of 1200 is passed together with 100 in the argument position where the
            // other calls pass 0.
            PdfHelper.GenerarFiscal(items, afip, datos, 1200m, path, PdfHelper.TicketFormato.T80, PdfHelper.TipoCbte.B,
                "ARS", 1m, 100m, 0m, fechaEmision: new DateTime(2026, 5, 2, 9, 30, 0));

            // 1300 de líneas menos 100 de descuento.
            var texto = LeerTexto(path);
            var total = texto[texto.IndexOf("TOTAL:", StringComparison.Ordinal)..];
            Assert.Contains(1200m.ToString("0.00"), total);
            // The line sum of 1300 must not appear after TOTAL:, so the discount has to be
            // reflected in the printed total.
            Assert.DoesNotContain(1300m.ToString("0.00"), total);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void FacturaA_Ticket80_ItemsConIva_DiscriminaElIvaPorAlicuota()
    {
        // 1210 con IVA 21 % incluido: neto 1000 e IVA 210.
        var texto = TextoDeFacturaA(condIvaRecCodigo: 1);
        // 1210 with 21 % included splits as 1210 / 1.21 = 1000 net plus 210 VAT, so 210 must
        // follow the IVA 21% label.
        var iva = texto[texto.IndexOf("IVA 21%", StringComparison.Ordinal)..];
        Assert.Contains(CurrencyFormatter.Format(210m, "ARS").Replace('\u00A0', ' '), iva);
    }

    [Fact]
    public void FacturaA_Ticket80_AMonotributista_TraeLaLeyendaDeCreditoFiscal()
    {
        // Only the receiver condition code changes, here 6, and the legend is expected to contain
        // Sostenimiento.
        Assert.Contains("Sostenimiento", TextoDeFacturaA(condIvaRecCodigo: 6));
    }

    /// <summary>Factura A en ticket de 80 mm de un Responsable Inscripto, por un ítem de 1210 con IVA 21 %.</summary>
    private static string TextoDeFacturaA(int condIvaRecCodigo)
    {
        sistemaStock.Properties.Settings.Default.MostrarMarcaPriratoEnDocumentos = false;
        var items = new List<VentaItem>
        {
            new() { Articulo = "Yerba", Cantidad = 1m, PrecioVenta = 1210m, AlicuotaIva = 21m }
        };
        var datos = DatosVenta.Crear(new Dictionary<string, object>
        {
            ["TipoCbte"] = "A",
            ["MetodoPago"] = "Efectivo",
            ["TipoDocReceptorAfipCodigo"] = 80,
            ["CondIvaRecCodigo"] = condIvaRecCodigo,
            ["EmisorCuit"] = "20123456786",
            ["EmisorCondicionIva"] = "IVA Responsable Inscripto",
            ["PuntoVentaAfip"] = 3
        });
        var afip = new AfipFacturaResponse(true, string.Empty, 44, 74123456789012, new DateTime(2026, 5, 12), "A");
        var path = Path.Combine(Path.GetTempPath(), $"factura-a-{Guid.NewGuid():N}.pdf");
        try
        {
            PdfHelper.GenerarFiscal(items, afip, datos, 1210m, path, PdfHelper.TicketFormato.T80, PdfHelper.TipoCbte.A,
                "ARS", 1m, 0m, 0m, fechaEmision: new DateTime(2026, 5, 2, 9, 30, 0));
            // The text is fully read, and the document disposed, before the finally block deletes
            // the file.
            return LeerTexto(path);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void QrDeLaFactura_NombraElTipoComoArca()
    {
        var datos = DatosVenta.Crear(new Dictionary<string, object> { ["TipoCbte"] = "C", ["CondIvaRecCodigo"] = 5, ["TipoDocReceptorAfipCodigo"] = 99, ["PuntoVentaAfip"] = 3 });
        var afip = new AfipFacturaResponse(true, string.Empty, 42, 74123456789012, new DateTime(2026, 5, 12), "A");

        var url = PdfHelper.BuildQrUrl(afip, datos, 121m, "ARS", 1m, new DateTime(2026, 5, 2), PdfHelper.TipoCbte.C);

        // The payload after ?p= is Base64-encoded UTF-8 JSON, so three characters are skipped past
        // the marker before decoding.
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(url[(url.IndexOf("?p=", StringComparison.Ordinal) + 3)..]));
        // Type C is expected to appear in the JSON as the numeric code 11.
        Assert.Contains("\"tipoCmp\":11", json);
    }

    [Fact]
    public void Remito_Ticket80_LeidoDeVuelta_TraeNumeroReceptorItemsYTotal()
    {
        var remito = new Remito
        {
            NumeroInterno = "R-000123",
            FechaHora = new DateTime(2026, 5, 3, 11, 0, 0),
            RazonSocialReceptor = "Ferreteria Sur",
            MostrarPrecios = true,
            Subtotal = 900m,
            TotalFinal = 900m,
            Items = new()
            {
                new RemitoItem { Articulo = "Tornillos", Cantidad = 3m, PrecioUnitario = 300m, Importe = 900m }
            }
        };
        sistemaStock.Properties.Settings.Default.MostrarMarcaPriratoEnDocumentos = false;
        var path = Path.Combine(Path.GetTempPath(), $"remito-{Guid.NewGuid():N}.pdf");
        try
        {
            PdfHelper.GenerarRemito(remito, path, PdfHelper.TicketFormato.T80);

            var texto = LeerTexto(path);
            Assert.Contains("REMITO", texto);
            Assert.Contains("R-000123", texto);
            Assert.Contains("Ferreteria Sur", texto);
            Assert.Contains("Tornillos", texto);
            // With MostrarPrecios set, the 900 line amount is expected in ARS format somewhere in
            // the text.
            Assert.Contains(CurrencyFormatter.Format(900m, "ARS").Replace('\u00A0', ' '), texto);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Remito_SinPath_SeRechaza()
    {
        // A whitespace-only path is rejected before any rendering, even with an empty Remito.
        Assert.Throws<ArgumentException>(() =>
            PdfHelper.GenerarRemito(new Remito(), " ", PdfHelper.TicketFormato.T58));
    }
}
