using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QRCoder;

namespace sistemaStock.Helpers;

/// <summary>
/// QR codes written as PNG files in the temporary folder, for the PDF generators to embed.
/// </summary>
public static class QrHelper
{
    /// <summary>
    /// Writes the QR of <paramref name="contenido"/> as a PNG with the given pixels per module and
    /// returns its path. A margin of 0 draws no quiet zone. The file name comes from a hash of the
    /// content and size, so the same QR reuses its file.
    /// </summary>
    public static string CrearQrTemporal(string contenido, int pixelesPorModulo, int margen)
    {
        if (string.IsNullOrEmpty(contenido))
            throw new ArgumentException("Contenido del QR requerido.", nameof(contenido));

        using var generador = new QRCodeGenerator();
        using var datos = generador.CreateQrCode(contenido, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(datos).GetGraphic(Math.Max(1, pixelesPorModulo), drawQuietZones: margen > 0);

        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{contenido}|{pixelesPorModulo}|{margen}")))[..16];
        var carpeta = Path.Combine(Path.GetTempPath(), "sistemaStock", "qr");
        Directory.CreateDirectory(carpeta);
        var path = Path.Combine(carpeta, $"qr_{hash}.png");
        File.WriteAllBytes(path, png);
        return path;
    }

    /// <summary>
    /// QR of an authorized voucher as ARCA publishes it (RG 4291): the JSON of the voucher data,
    /// Base64-encoded into the verification link. Returns the PNG path, or null when the issuer
    /// CUIT, the point of sale or the voucher number is missing, since without them the link
    /// identifies nothing.
    /// </summary>
    public static string? GenerarPngMetodo3303(
        string? CuitEmisorFiscal,
        int? PuntoVenta,
        int TipoComprobante,
        long? NumeroComprobante,
        DateTime Fecha,
        decimal ImporteTotal,
        decimal cotizacion,
        int TipoDocReceptor,
        long? NroDocReceptor,
        string? codigoAutorizacion,
        string? moneda,
        string? tipoCodigoAutorizacion)
    {
        var digitosCuit = new string((CuitEmisorFiscal ?? string.Empty).Where(char.IsDigit).ToArray());
        if (!long.TryParse(digitosCuit, NumberStyles.None, CultureInfo.InvariantCulture, out var cuit) || cuit <= 0
            || PuntoVenta is not > 0 || NumeroComprobante is not > 0)
            return null;

        long? codAut = long.TryParse(codigoAutorizacion?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var cae) ? cae : null;
        var datos = new
        {
            ver = 1,
            fecha = Fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            cuit,
            ptoVta = PuntoVenta.Value,
            tipoCmp = TipoComprobante,
            nroCmp = NumeroComprobante.Value,
            importe = Math.Round(ImporteTotal, 2),
            moneda = CurrencyHelper.ToAfipCurrencyId(moneda),
            ctz = Math.Round(cotizacion <= 0 ? 1m : cotizacion, 2),
            tipoDocRec = TipoDocReceptor,
            nroDocRec = NroDocReceptor ?? 0,
            tipoCodAut = string.IsNullOrWhiteSpace(tipoCodigoAutorizacion) ? "A" : tipoCodigoAutorizacion.Trim(),
            codAut
        };
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(datos)));
        return CrearQrTemporal("https://www.arca.gob.ar/fe/qr/?p=" + b64, 10, 1);
    }
}
