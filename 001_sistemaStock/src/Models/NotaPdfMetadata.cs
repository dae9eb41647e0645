using System;
using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Models;

/// <summary>
/// Representa la información necesaria para incorporar de forma determinística
/// los comprobantes asociados y el motivo de una nota interna en el PDF.
/// </summary>
public sealed record NotaPdfMetadata(
    AfipNotaTipo TipoNota,
    string Letra,
    IReadOnlyList<NotaPdfComprobanteReferencia>? ComprobantesAsociados = null,
    string? Motivo = null,
    string? Observaciones = null,
    string? NumeroInterno = null,
    string? LeyendaPersonalizada = null,
    IReadOnlyList<NotaImporteAsociado>? ComprobantesAsociadosMontos = null,
    string? MonedaId = null)
{
    /// <summary>
    /// Null lists are exposed as empty so callers never need a null check.
    /// </summary>
    public IReadOnlyList<NotaPdfComprobanteReferencia> ComprobantesAsociadosLista =>
        ComprobantesAsociados ?? Array.Empty<NotaPdfComprobanteReferencia>();
    public IReadOnlyList<NotaImporteAsociado> ComprobantesAsociadosMontosLista =>
        ComprobantesAsociadosMontos ?? Array.Empty<NotaImporteAsociado>();

    /// <summary>
    /// A null or blank currency is treated as local "PES".
    /// </summary>
    public string MonedaIdEfectiva => string.IsNullOrWhiteSpace(MonedaId) ? "PES" : MonedaId!;

    /// <summary>
    /// Obtiene el comprobante principal que motivó la nota.
    /// Si algún importe asociado está marcado como principal, usa su comprobante; si no, el primer registro.
    /// </summary>
    public NotaPdfComprobanteReferencia? ObtenerComprobantePrincipal()
    {
        // Returns null with no references, even if montos exist.
        if (ComprobantesAsociados == null || ComprobantesAsociados.Count == 0)
            return null;

        // Buscar el comprobante marcado como principal
        if (ComprobantesAsociadosMontos is { } montos)
        {
            // Only the first entry flagged as principal is tried.
            var principal = montos.FirstOrDefault(m => m.EsPrincipal);
            if (principal != null)
            {
                // Matches on type, point of sale and number; if none match, falls through to the
                // first reference instead of returning null.
                var match = ComprobantesAsociadosLista.FirstOrDefault(r => 
                    r.TipoCbte == principal.Tipo && 
                    r.PuntoVenta == principal.PuntoVenta && 
                    r.Numero == principal.Numero);
                if (match != null) return match;
            }
        }

        // Si no, usar el primero
        return ComprobantesAsociadosLista[0];
    }
}
