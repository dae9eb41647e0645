/*
 * Shows one product's price at each store, with an average, and lets the user open a store's page.
 * The static Para builds each row: it looks up the store key in Mercados for a name and logo, or
 * falls back to a settings name with no logo. When a conversion is given, it joins the lines from
 * BuildConversionLines into one text. The window shows the rows and average it is given and
 * computes neither. Row clicks and the row button both go through OpenMarket, which opens a URL
 * only when MarketUrlTrustHelper returns a URI for it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// One row of the comparison, fixed at construction through init accessors; PrecioTexto and
    /// CanOpen are recomputed on each read.
    /// </summary>
    public sealed class DetallePrecioMarket
    {
        public string MarketKey { get; init; } = "";
        public string Nombre { get; init; } = "";
        public string? LogoPath { get; init; }
        public decimal Precio { get; init; }
        public string PrecioTexto => Precio.ToCurrencyClean();
        public string? Url { get; init; }
        /// <summary>
        /// True only when MarketUrlTrustHelper yields a URI for this key and URL; OpenMarket
        /// repeats the same check, so whether a row looks openable and whether a click opens it
        /// stay in step.
        /// </summary>
        public bool CanOpen => MarketUrlTrustHelper.TryGetTrustedUri(MarketKey, Url, out _);
        /// <summary>
        /// Conversion lines joined with " · ", or null when no conversion was passed to Para.
        /// </summary>
        public string? ConversionTexto { get; init; }
    }

    public partial class DetallePreciosComparadosWindow : Window
    {
        /// <summary>
        /// Lookup in Mercados uses the dictionary's default case-sensitive string comparison, so a
        /// key such as "coto" misses "Coto" and takes the fallback branch.
        /// </summary>
        public static DetallePrecioMarket Para(
            string marketKey,
            decimal precio,
            string? url = null,
            MarketPriceConversion? conversion = null)
        {
            var conversionTexto = conversion is null
                ? null
                : string.Join(" · ", BuildConversionLines(conversion));

            if (Mercados.TryGetValue(marketKey, out var datos))
            {
                return new DetallePrecioMarket
                {
                    MarketKey = marketKey,
                    Nombre = datos.nombre,
                    LogoPath = datos.logo,
                    Precio = precio,
                    Url = url,
                    ConversionTexto = conversionTexto
                };
            }

            // Keys not in the table take their name from SupermarketSettingsHelper and have no
            // logo.
            return new DetallePrecioMarket
            {
                MarketKey = marketKey,
                Nombre = SupermarketSettingsHelper.GetDisplayName(marketKey),
                LogoPath = null,
                Precio = precio,
                Url = url,
                ConversionTexto = conversionTexto
            };
        }

        /// <summary>
        /// Lines come in a fixed order: original price, list price, rate with its source, local
        /// equivalent, effective date. The first and the rate line are always present; the rest
        /// depend on the data.
        /// </summary>
        internal static IReadOnlyList<string> BuildConversionLines(MarketPriceConversion conversion)
        {
            var lines = new List<string>
            {
                $"Precio original: {CurrencyFormatter.Format(conversion.Price, conversion.CurrencyCode)}"
            };

            // Shown only when set, positive and different from the price: price 80 with list 100
            // adds the line, list 80 does not.
            if (conversion.ListPrice is { } list && list > 0 && list != conversion.Price)
            {
                lines.Add($"Precio de lista: {CurrencyFormatter.Format(list, conversion.CurrencyCode)}");
            }

            // A default retrieval time drops the ", consultada ..." part; otherwise it is
            // converted to local time and shown to the minute.
            var consulted = conversion.RateRetrievedUtc == default
                ? string.Empty
                : $", consultada {conversion.RateRetrievedUtc.ToLocalTime():dd/MM/yyyy HH:mm}";
            lines.Add(
                $"Conversión: 1 {conversion.CurrencyCode} = " +
                $"{conversion.Rate.ToCurrencyClean(CurrencyFormatter.LocalCulture)} " +
                $"({conversion.RateSource}{consulted})");

            // Computed only when both price and rate are positive, e.g. price 12.50 at rate 1000
            // gives 12500 shown in local currency.
            if (conversion.Price > 0 && conversion.Rate > 0)
            {
                decimal converted;
                try
                {
                    // Decimal multiplication throws OverflowException past the decimal range;
                    // mapping it to 0 makes the check below leave out the equivalent line instead
                    // of failing the whole list.
                    converted = conversion.Price * conversion.Rate;
                }
                catch (OverflowException)
                {
                    converted = 0;
                }

                if (converted > 0)
                {
                    // The equivalent is formatted in the local culture, like the conversion rate
                    // above.
                    lines.Add($"Equivalente local: {converted.ToCurrencyClean(CurrencyFormatter.LocalCulture)}");
                }
            }

            // A null or default effective date adds no line; only the date part is shown.
            if (conversion.EffectiveRateDate is { } effective && effective != default)
            {
                lines.Add($"Tasa efectiva: {effective:dd/MM/yyyy}");
            }

            return lines;
        }

        /// <summary>
        /// Store key to display name and logo resource path; keys not listed here fall back in
        /// Para.
        /// </summary>
        private static readonly Dictionary<string, (string nombre, string logo)> Mercados = new()
        {
            ["Coto"] = ("Coto", "/Imagenes/coto.png"),
            ["Carrefour"] = ("Carrefour", "/Imagenes/carrefour.png"),
            ["Masonline"] = ("Changomás", "/Imagenes/changomas.png"),
            ["Jumbo"] = ("Jumbo", "/Imagenes/jumbo.png"),
            ["Vea"] = ("Vea", "/Imagenes/vea.png"),
            ["Disco"] = ("Disco", "/Imagenes/disco-ar.png"),
            ["Easy"] = ("Easy", "/Imagenes/easy.png"),
            ["Blaisten"] = ("Blaisten", "/Imagenes/blaisten.png"),
            ["Farmacity"] = ("Farmacity", "/Imagenes/farmacity.png"),
            ["Norauto"] = ("Norauto", "/Imagenes/norauto.png"),
            ["Fravega"] = ("Frávega", "/Imagenes/fravega.png"),
            ["Dia"] = ("Día", "/Imagenes/dia.png"),
            ["LaAnonima"] = ("La Anónima", "/Imagenes/la-anonima.png"),
            ["Todo"] = ("Supermercados Todo", "/Imagenes/supermercados-todo.png"),
            ["Pigmento"] = ("Perfumerías Pigmento", "/Imagenes/pigmento.png"),
            ["GetTheLook"] = ("Get The Look", "/Imagenes/get-the-look.png"),
            ["Juleriaque"] = ("Juleriaque", "/Imagenes/juleriaque.png"),
            ["Rouge"] = ("Perfumerías Rouge", "/Imagenes/rouge.png"),
            ["Puppis"] = ("Puppis", "/Imagenes/puppis.png"),
            ["Cetrogar"] = ("Cetrogar", "/Imagenes/cetrogar.png"),
            ["OnCity"] = ("On City", "/Imagenes/on-city.png"),
            ["Naldo"] = ("Naldo", "/Imagenes/naldo.png"),
            ["Cebra"] = ("Cebra", "/Imagenes/cebra.png"),
            ["ElMundoDelJuguete"] = ("El Mundo del Juguete", "/Imagenes/mdj.png"),
            ["Colorshop"] = ("Colorshop", "/Imagenes/colorshop.png"),
            ["Prestigio"] = ("Prestigio", "/Imagenes/prestigio.png"),
            ["Buscalibre"] = ("Buscalibre", "/Imagenes/busca-libre.png"),
            ["Cuspide"] = ("Cúspide", "/Imagenes/cuspide.png"),
            ["ElNuevoPalacio"] = ("El Nuevo Palacio", "/Imagenes/nuevo-palacio.png"),
            ["SBS"] = ("SBS Librerías", "/Imagenes/sbs.png"),
            ["Venex"] = ("Venex", "/Imagenes/venex.png"),
            ["Bulonfer"] = ("Bulonfer", "/Imagenes/bulonfer.png"),
            ["Vital"] = ("Vital", "/Imagenes/vital.png"),
            ["Maximus"] = ("Maximus Gaming", "/Imagenes/maximus.png"),
            ["MercadoLibre"] = ("Mercado Libre", "/Imagenes/meli-logo.png"),
            ["Sportline"] = ("Sportline", "/Imagenes/sportline.png"),
            ["Coppel"] = ("Coppel", "/Imagenes/coppel.png"),
            ["SoloDeportes"] = ("Solo Deportes", "/Imagenes/solodeportes.png")
        };

        /// <summary>
        /// items is bound as given, so its order is the display order; promedio is shown as passed,
        /// not derived from items.
        /// </summary>
        public DetallePreciosComparadosWindow(IReadOnlyList<DetallePrecioMarket> items, decimal promedio)
        {
            InitializeComponent();
            ListaPrecios.ItemsSource = items;
            TxtPromedio.Text = promedio.ToCurrencyClean();
        }

        private void Fila_Click(object sender, MouseButtonEventArgs e)
        {
            OpenMarket(sender);
        }

        private void FilaAbrir_Click(object sender, RoutedEventArgs e)
        {
            OpenMarket(sender);
        }

        /// <summary>
        /// Shared by the row mouse handler and the row button handler; if sender's DataContext is
        /// not a row, nothing happens.
        /// </summary>
        private static void OpenMarket(object? sender)
        {
            if ((sender as FrameworkElement)?.DataContext is not DetallePrecioMarket market)
            {
                return;
            }

            // A URL the helper returns no URI for is ignored, matching CanOpen being false for
            // that row.
            if (!MarketUrlTrustHelper.TryGetTrustedUri(market.MarketKey, market.Url, out var uri))
            {
                return;
            }

            try
            {
                // UseShellExecute hands the URI to the operating system's default handler instead
                // of running it as an executable.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch
            {
                // silencioso
            }
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
