using sistemaStock.Services;
using System;

namespace sistemaStock.Models
{
    /// <summary>
    /// Retry and polling settings for the invoicing queue worker. All time values are whole minutes
    /// or seconds.
    /// </summary>
    public class AfipQueueSettings
    {
        public int MaxReintentos { get; set; } = 3;
        public int BackoffFactorMinutes { get; set; } = 5;
        public int IntervalSeconds { get; set; } = 60; // Intervalo de procesamiento del worker

        // URL HTTP(S) que se prueba para verificar la conectividad. Si está vacía se
        // infiere de la configuración AFIP (homologación / producción).
        public string ConnectivityUrl { get; set; } = string.Empty;

        /// <summary>
        /// These probe URLs carry the "?wsdl" query, unlike the service URLs in AfipSettings.
        /// </summary>
        public const string UrlHomologacion = "https://wswhomo.afip.gov.ar/wsfev1/service.asmx?wsdl";
        public const string UrlProduccion = "https://servicios1.afip.gov.ar/wsfev1/service.asmx?wsdl";

        /// <summary>
        /// An explicit ConnectivityUrl wins over the environment and is returned trimmed. A blank
        /// or whitespace-only value falls back to the constant for the chosen environment.
        /// </summary>
        public string ResolverConnectivityUrl(bool produccion)
        {
            if (!string.IsNullOrWhiteSpace(ConnectivityUrl)) return ConnectivityUrl.Trim();
            return produccion ? UrlProduccion : UrlHomologacion;
        }
    }
}
