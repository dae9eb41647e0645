using System;
using System.Text;

namespace sistemaStock.Models;

/// <summary>
/// Parámetros para la consulta de notas asociadas a una venta registrada.
/// </summary>
public sealed record VentaNotasFiltro(
    long VentaId,
    string? NumeroComprobante,
    string? NumeroOperacion,
    string? Cliente)
{
    /// <summary>
    /// Construye una descripción amigable para utilizar en los diagnósticos de rendimiento.
    /// </summary>
    public string ConstruirDescripcion()
    {
        // The sale id always leads; the remaining parts are appended only when non-blank, trimmed,
        // in the order operation, receipt, client.
        StringBuilder builder = new();
        builder.Append($"Venta #{VentaId}");

        if (!string.IsNullOrWhiteSpace(NumeroOperacion))
        {
            builder.Append($" · N° de venta {NumeroOperacion!.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(NumeroComprobante))
        {
            builder.Append($" · Comprobante {NumeroComprobante!.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(Cliente))
        {
            builder.Append($" · Cliente {Cliente!.Trim()}");
        }

        return builder.ToString();
    }
}
