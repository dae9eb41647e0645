using System;
using System.Collections.Generic;
using System.Linq;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Datos de alta mapeables desde una constancia de ARCA.
    /// </summary>
    internal sealed record ConstanciaReceptorDatos(
        string CondicionIva,
        string TipoDocumento,
        string Documento,
        string Nombre,
        string Domicilio,
        IReadOnlyList<string> Advertencias);

    internal static class ConstanciaReceptorMapper
    {
        /// <summary>
        /// Observaciones de la constancia suficientes para decidir no usarla
        /// automáticamente (CUIT no activo u observaciones informadas por AFIP).
        /// </summary>
        internal static IReadOnlyList<string> Advertencias(AfipConstanciaPersona persona)
        {
            var advertencias = new List<string>();
            if (!string.IsNullOrWhiteSpace(persona.EstadoClave)
                && !persona.EstadoClave.Equals("ACTIVO", StringComparison.OrdinalIgnoreCase))
                advertencias.Add($"Estado de la CUIT: {persona.EstadoClave}");
            // Observations from the response are appended after the key-status line, keeping their
            // order.
            if (persona.Advertencias.Count > 0)
                advertencias.AddRange(persona.Advertencias);
            return advertencias;
        }

        internal static string MensajeAdvertencias(IReadOnlyList<string> advertencias)
            => "La consulta devolvió las siguientes observaciones:\n• "
                + string.Join("\n• ", advertencias);

        /// <param name="documentoIngresado">
        /// Documento con el que se hizo la consulta; referencia si ARCA no
        /// informara uno.
        /// </param>
        internal static ConstanciaReceptorDatos ParaReceptor(AfipConstanciaPersona persona, string documentoIngresado)
        {
            ArgumentNullException.ThrowIfNull(persona);

            // Unknown, blank or null conditions fall back to Consumidor Final; a match takes the
            // list's own spelling, not the input's casing.
            var condicion = AfipReceptorValidacion.CondicionesIva
                .FirstOrDefault(c => c.Equals(persona.CondicionIva?.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? "Consumidor Final";

            // Only Consumidor Final is identified by DNI; every other condition uses CUIT.
            var tipoDocumento = condicion == "Consumidor Final" ? "DNI" : "CUIT";
            // Digits only, so separators such as dashes are removed from the stored document.
            var documento = AfipReceptorValidacion.SoloDigitos(
                ClienteIdentidad.DocumentoParaTipo(tipoDocumento, persona.Documento, documentoIngresado));

            return new ConstanciaReceptorDatos(
                condicion,
                tipoDocumento,
                documento,
                ClienteIdentidad.NombreDeArca(persona),
                persona.DomicilioFiscal?.Formatear(),
                Advertencias(persona));
        }
    }
}
