/*
 * Mutable data shapes for a fiscal legend catalog: a versioned catalog lists jurisdictions, and
 * each jurisdiction has a name, AFIP code, status and its own legend rules; each rule holds text,
 * type, source and optional validity bounds.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace sistemaStock.Models
{
    public sealed class LeyendaFiscalCatalogo
    {
        public string Version { get; set; } = string.Empty;
        public string? PublicadoUtc { get; set; }
        public string? Nota { get; set; }
        public List<LeyendaFiscalJurisdiccion> Jurisdicciones { get; set; } = new();
    }

    public sealed class LeyendaFiscalJurisdiccion
    {
        public string Id { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public int CodigoAfip { get; set; }
        public string Estado { get; set; } = "pendiente";
        public List<LeyendaFiscalRegla> Leyendas { get; set; } = new();
    }

    public sealed class LeyendaFiscalRegla
    {
        public string Texto { get; set; } = string.Empty;
        public string Tipo { get; set; } = "contacto";
        public string? Fuente { get; set; }
        /// <summary>
        /// Validity bounds are kept as strings rather than parsed dates, and either one may be
        /// null.
        /// </summary>
        public string? VigenciaDesde { get; set; }
        public string? VigenciaHasta { get; set; }
        public string? Nota { get; set; }
    }
}
