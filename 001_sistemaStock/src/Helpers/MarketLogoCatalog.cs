/*
 * Resolves a marketplace key to the path of its logo image, and optionally to a WPF pack URI for
 * that image. Uruguayan markets take their file name from UruguayMarketCatalog. Other keys are
 * looked up in a fixed Argentine table. GetLogoPackUri builds on GetLogoUri, so both return null
 * for the same unknown or logo-less keys.
 */
using System;
using System.Collections.Generic;

namespace sistemaStock.Helpers;

public static class MarketLogoCatalog
{
    /// <summary>
    /// The leading and trailing slashes let this folder join the "component" segment of the pack
    /// URI and a bare file name without extra separators.
    /// </summary>
    private const string CarpetaLogos = "/Imagenes/";
    /// <summary>
    /// Keys are compared ordinally and use the same spelling as the display-name table, so one key
    /// serves both lookups.
    /// </summary>
    private static readonly Dictionary<string, string> LogosAr = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Coto"] = CarpetaLogos + "coto.png",
        ["Carrefour"] = CarpetaLogos + "carrefour.png",
        ["Masonline"] = CarpetaLogos + "changomas.png",
        ["Jumbo"] = CarpetaLogos + "jumbo.png",
        ["Vea"] = CarpetaLogos + "vea.png",
        ["Disco"] = CarpetaLogos + "disco-ar.png",
        ["Easy"] = CarpetaLogos + "easy.png",
        ["Blaisten"] = CarpetaLogos + "blaisten.png",
        ["Farmacity"] = CarpetaLogos + "farmacity.png",
        ["Norauto"] = CarpetaLogos + "norauto.png",
        ["Fravega"] = CarpetaLogos + "fravega.png",
        ["Dia"] = CarpetaLogos + "dia.png",
        ["LaAnonima"] = CarpetaLogos + "la-anonima.png",
        ["MercadoLibre"] = CarpetaLogos + "meli-logo.png",
        ["Sportline"] = CarpetaLogos + "sportline.png",
        ["Coppel"] = CarpetaLogos + "coppel.png",
        ["SoloDeportes"] = CarpetaLogos + "solodeportes.png",
        ["Todo"] = CarpetaLogos + "supermercados-todo.png",
        ["Pigmento"] = CarpetaLogos + "pigmento.png",
        ["GetTheLook"] = CarpetaLogos + "get-the-look.png",
        ["Juleriaque"] = CarpetaLogos + "juleriaque.png",
        ["Rouge"] = CarpetaLogos + "rouge.png",
        ["Puppis"] = CarpetaLogos + "puppis.png",
        ["Maximus"] = CarpetaLogos + "maximus.png",
        ["Cetrogar"] = CarpetaLogos + "cetrogar.png",
        ["OnCity"] = CarpetaLogos + "on-city.png",
        ["Naldo"] = CarpetaLogos + "naldo.png",
        ["Cebra"] = CarpetaLogos + "cebra.png",
        ["ElMundoDelJuguete"] = CarpetaLogos + "mdj.png",
        ["Colorshop"] = CarpetaLogos + "colorshop.png",
        ["Prestigio"] = CarpetaLogos + "prestigio.png",
        ["SBS"] = CarpetaLogos + "sbs.png",
        ["Venex"] = CarpetaLogos + "venex.png",
        ["Bulonfer"] = CarpetaLogos + "bulonfer.png",
        ["Vital"] = CarpetaLogos + "vital.png",
        ["Buscalibre"] = CarpetaLogos + "busca-libre.png",
        ["Cuspide"] = CarpetaLogos + "cuspide.png",
        ["ElNuevoPalacio"] = CarpetaLogos + "nuevo-palacio.png"
    };

    /// <summary>
    /// A blank key returns null without any lookup.
    /// </summary>
    public static string? GetLogoUri(string? marketKey)
    {
        if (string.IsNullOrWhiteSpace(marketKey)) return null;
        // Uruguay: the market catalog declares the logo file of each market.
        if (UruguayMarketCatalog.TryGet(marketKey, out var market))
            return string.IsNullOrWhiteSpace(market.LogoFile) ? null : CarpetaLogos + market.LogoFile;
        // Reached only for keys that UruguayMarketCatalog does not know. A key that is in neither
        // table yields null.
        return LogosAr.TryGetValue(marketKey, out var logo) ? logo : null;
    }

    public static Uri? GetLogoPackUri(string? marketKey)
    {
        var logo = GetLogoUri(marketKey);
        return string.IsNullOrWhiteSpace(logo)
            ? null
            : new Uri("pack://application:,,,/sistemaStock;component" + logo);
    }
}
