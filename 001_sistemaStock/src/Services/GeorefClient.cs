using System.Net.Http;
using System.Text.Json;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public sealed record GeorefLocality(string Name, string Province, double? Latitude, double? Longitude);

    /// <summary>
    /// Street and Number are optional; StreetLine falls back to Normalized when GeoRef returned no
    /// separate street name.
    /// </summary>
    public sealed record GeorefAddress(string Normalized, double Latitude, double Longitude, string Street = "", int? Number = null)
    {
        /// <summary>
        /// Línea de calle lista para auto-completar el campo "Calle y número": usa el nombre real de
        /// la calle y el número oficial catastral cuando están disponibles. Fallback al valor
        /// normalizado completo cuando GeoRef no devolvió el nombre por separado.
        /// </summary>
        public string StreetLine => GeorefClient.FormatStreetLine(Street, Number, Normalized);
    }

    public sealed record GeorefAddressSuggestion(string Normalized, string Street,
        int? Number, double? Latitude, double? Longitude)
    {
        /// <summary>
        /// Uses the same formatting as GeorefAddress, so suggestions and resolved addresses fill
        /// the street field alike.
        /// </summary>
        public string StreetLine => GeorefClient.FormatStreetLine(Street, Number, Normalized);

        public bool HasUsablePosition => Latitude is not null && Longitude is not null;
    }
}
