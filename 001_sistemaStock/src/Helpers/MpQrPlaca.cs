using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace sistemaStock.Helpers;

/// <summary>
/// Placa para el mostrador con el QR de la caja de Mercado Pago: se descarga la imagen del QR y se
/// arma un PDF A4 listo para imprimir.
/// </summary>
public static class MpQrPlaca
{
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>La imagen del QR guardada para la caja (o, sin ella, la de impresión); null si no hay.</summary>
    public static string? ResolveImageUrl(MpQrLocalConfig config)
    {
        var url = !string.IsNullOrWhiteSpace(config?.ImageUrl) ? config!.ImageUrl : config?.PrintUrl;
        return Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? uri.AbsoluteUri
            : null;
    }

    /// <summary>Descarga la imagen del QR; null si la respuesta no es correcta o llega vacía.</summary>
    public static async Task<byte[]?> DownloadQrImageAsync(string url, HttpClient? http = null, CancellationToken ct = default)
    {
        using var response = await (http ?? SharedHttp).GetAsync(url, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;

        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        return bytes.Length == 0 ? null : bytes;
    }

    /// <summary>PDF A4 con el título, el QR centrado y la sucursal y caja debajo.</summary>
    public static byte[] Render(MpQrPlacaDatos datos)
    {
        ArgumentNullException.ThrowIfNull(datos);

        using var documento = new PdfDocument();
        documento.Info.Title = "Placa QR Mercado Pago";
        var pagina = documento.AddPage();
        pagina.Size = PdfSharp.PageSize.A4;

        using (var g = XGraphics.FromPdfPage(pagina))
        {
            var ancho = pagina.Width.Point;
            var titulo = new XFont("Arial", 28, XFontStyleEx.Bold);
            var texto = new XFont("Arial", 16, XFontStyleEx.Regular);

            g.DrawString("Pagá con QR", titulo, XBrushes.Black,
                new XRect(0, 60, ancho, 40), XStringFormats.Center);
            g.DrawString("Escaneá el código con la app de Mercado Pago o de tu banco", texto, XBrushes.Black,
                new XRect(0, 105, ancho, 24), XStringFormats.Center);

            using (var imagenStream = new MemoryStream(datos.QrImagen))
            using (var qr = XImage.FromStream(imagenStream))
            {
                const double lado = 340;
                g.DrawImage(qr, (ancho - lado) / 2, 150, lado, lado);
            }

            g.DrawString(datos.Sucursal ?? string.Empty, texto, XBrushes.Black,
                new XRect(0, 515, ancho, 24), XStringFormats.Center);
            if (!string.IsNullOrWhiteSpace(datos.Caja))
            {
                g.DrawString(datos.Caja.Trim(), texto, XBrushes.Gray,
                    new XRect(0, 545, ancho, 24), XStringFormats.Center);
            }
        }

        using var salida = new MemoryStream();
        documento.Save(salida, false);
        return salida.ToArray();
    }
}
