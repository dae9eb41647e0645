/*
 * Listing form of a note that keeps key header, receiver and currency fields, with FechaEmision
 * typed as DateTime? rather than the string used in NotaAfip. IdentificadorSucursal repeats the
 * same labeling rule as NotaAfip, so a change there must be copied here to keep labels matching.
 */
using System;

namespace sistemaStock.Models;

public class NotaAfipResumen
{
    public long Id { get; set; }
    public int SucursalId { get; set; } = 1;
    public long? NumeroSucursal { get; set; }
    public string? SucursalCodigo { get; set; }
    public string TipoNota { get; set; } = string.Empty;
    public string Letra { get; set; } = string.Empty;
    public int TipoCbte { get; set; }
    public int PuntoVenta { get; set; }
    public long? NumeroComprobante { get; set; }
    public string? NumeroInterno { get; set; }
    public DateTime? FechaEmision { get; set; }
    public decimal Total { get; set; }
    public string? NombreReceptor { get; set; }
    public int? DocTipoReceptor { get; set; }
    public long? DocNroReceptor { get; set; }
    public bool EsFiscal { get; set; }
    /// <summary>
    /// Unlike NotaAfip, Estado starts empty and EsFiscal starts false, so these hold only what the
    /// code filling this summary sets.
    /// </summary>
    public string Estado { get; set; } = string.Empty;
    public string? Motivo { get; set; }
    public string? PdfPath { get; set; }
    public string MonedaId { get; set; } = "PES";
    public decimal MonedaCotizacion { get; set; } = 1m;

    public string IdentificadorSucursal
    {
        get
        {
            if (NumeroSucursal.GetValueOrDefault() <= 0)
                return !string.IsNullOrWhiteSpace(NumeroInterno) ? NumeroInterno! : Id.ToString();

            var numero = NumeroSucursal.GetValueOrDefault().ToString("000000");
            return string.IsNullOrWhiteSpace(SucursalCodigo)
                ? numero
                : $"{SucursalCodigo!.Trim().ToUpperInvariant()}-{numero}";
        }
    }
}
