using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Properties;

namespace sistemaStock.Services
{
    /// <summary>
    /// Busca los datos de un producto por su código de barras fuera de la base: primero en los
    /// códigos personalizados, después en los mercados habilitados del país del negocio.
    /// </summary>
    internal static class ProductBarcodeLookup
    {
        internal const string FuenteCodigosPersonalizados = "CodigosPersonalizados";
        internal const string FuenteMercados = "Mercados";

        /// <summary>
        /// Devuelve null cuando ninguna fuente conoce el código. Cada fuente consultada se agrega a
        /// <paramref name="fuentesProbadas"/>.
        /// </summary>
        public static async Task<BarcodeLookupHit?> LookupAsync(
            string codigo,
            ICollection<string>? fuentesProbadas = null,
            CancellationToken cancellationToken = default)
        {
            var normalizado = codigo?.Trim();
            if (string.IsNullOrEmpty(normalizado) || BarcodeLookupHelper.EsDemasiadoCorto(normalizado))
                return null;

            fuentesProbadas?.Add(FuenteCodigosPersonalizados);
            var personalizado = DesdeCodigoPersonalizado(normalizado);
            if (personalizado != null)
                return personalizado;

            fuentesProbadas?.Add(FuenteMercados);
            var busqueda = await BuscarEnMercadosAsync(normalizado, cancellationToken);
            if (busqueda == null || string.IsNullOrWhiteSpace(busqueda.PrimaryName))
                return null;

            return new BarcodeLookupHit(FuenteMercados, busqueda.PrimaryName.Trim(),
                string.Empty, string.Empty, string.Empty, string.Empty, busqueda.PrimaryImage ?? string.Empty);
        }

        /// <summary>
        /// Igual que la otra forma, para un país dado (código ISO de dos letras; null es el país
        /// del negocio). Los mercados son los del país del negocio, así que para otro país solo se
        /// consultan los códigos personalizados.
        /// </summary>
        public static async Task<BarcodeLookupHit?> LookupAsync(
            string codigo,
            string? country,
            CancellationToken cancellationToken)
        {
            if (country == null || string.Equals(country.Trim(), BusinessRegion.CountryCode, StringComparison.OrdinalIgnoreCase))
                return await LookupAsync(codigo, fuentesProbadas: null, cancellationToken);

            return DesdeCodigoPersonalizado(codigo);
        }

        /// <summary>
        /// Un código personalizado no tiene foto propia, así que la búsqueda de imagen queda
        /// encendida.
        /// </summary>
        private static BarcodeLookupHit? DesdeCodigoPersonalizado(string? codigo)
        {
            var personalizado = CustomBarcodeManager.Find(codigo);
            return personalizado == null || string.IsNullOrWhiteSpace(personalizado.Name)
                ? null
                : new BarcodeLookupHit(FuenteCodigosPersonalizados, personalizado.Name.Trim(),
                    string.Empty, string.Empty, string.Empty, personalizado.VentaPorPeso ? "kg" : string.Empty, string.Empty);
        }

        /// <summary>
        /// La primera foto que devuelve un mercado argentino para el EAN y el mercado que la dio.
        /// Fuera de Argentina, o sin foto, devuelve (null, null).
        /// </summary>
        public static async Task<(string? Url, string? Origin)> FindArgentineImageAsync(string ean, CancellationToken cancellationToken)
        {
            if (!BusinessRegion.IsArgentina || string.IsNullOrWhiteSpace(ean))
                return (null, null);

            var busqueda = await BuscarEnMercadosAsync(ean.Trim(), cancellationToken);
            if (busqueda == null || string.IsNullOrWhiteSpace(busqueda.PrimaryImage))
                return (null, null);

            var origen = busqueda.Outcomes
                .FirstOrDefault(o => string.Equals(o.Result?.Image, busqueda.PrimaryImage, StringComparison.Ordinal))
                ?.Market;
            return (busqueda.PrimaryImage, origen);
        }

        private static async Task<MarketPriceSearchResult?> BuscarEnMercadosAsync(string codigo, CancellationToken cancellationToken)
        {
            var servicio = App.ServiceProvider?.GetService<MarketPriceSearchService>() ?? new MarketPriceSearchService();
            var mercados = servicio.GetEnabledMarkets(Settings.Default.ModoIndumentaria);
            if (mercados.Count == 0)
                return null;

            return await servicio.SearchAsync(codigo, mercados.ToList(), progress: null, cancellationToken);
        }
    }
}
