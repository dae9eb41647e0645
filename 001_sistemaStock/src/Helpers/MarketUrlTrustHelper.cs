/*
 * Decides which store product links the app may show and open, based on the business's country. A
 * fixed table maps each market key to one or more allowed host roots. MarketsWithProductLinks
 * filters those keys by region, and TryGetTrustedUri checks a raw URL against the roots of its
 * key. A link is accepted only when its market key is in the table, it is an absolute https URL,
 * and its host is a root or a subdomain of one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Helpers;

/// <summary>
/// Solo sitios de cada cadena a partir del país del <strong>negocio</strong> (Argentina o Uruguay), no de un perfil elegido por el usuario.
/// </summary>
public static class MarketUrlTrustHelper
{
    /// <summary>
    /// Orígenes permitidos por mercado (raíz único o varios cuando el sitio cambió de dominio).
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> TrustedHostRoots =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["Coto"] = new[] { "coto.com.ar", "cotodigital.com.ar" },
            ["Carrefour"] = new[] { "carrefour.com.ar" },
            ["Masonline"] = new[] { "masonline.com.ar" },
            ["Jumbo"] = new[] { "jumbo.com.ar" },
            ["Vea"] = new[] { "vea.com.ar" },
            ["Disco"] = new[] { "disco.com.ar" },
            ["Easy"] = new[] { "easy.com.ar" },
            ["Blaisten"] = new[] { "blaisten.com.ar" },
            ["Farmacity"] = new[] { "farmacity.com" },
            ["Norauto"] = new[] { "norauto.com.ar" },
            ["Fravega"] = new[] { "fravega.com" },
            ["Dia"] = new[] { "diaonline.supermercadosdia.com.ar" },
            ["LaAnonima"] = new[] { "laanonima.com.ar" },
            ["Pigmento"] = new[] { "perfumeriaspigmento.com.ar" },
            ["GetTheLook"] = new[] { "getthelook.com.ar" },
            ["Juleriaque"] = new[] { "juleriaque.com.ar" },
            ["Rouge"] = new[] { "perfumeriasrouge.com" },
            ["Puppis"] = new[] { "puppis.com.ar" },
            ["Cetrogar"] = new[] { "cetrogar.com.ar" },
            ["OnCity"] = new[] { "oncity.com" },
            ["Naldo"] = new[] { "naldo.com.ar" },
            ["Cebra"] = new[] { "cebra.com.ar" },
            ["ElMundoDelJuguete"] = new[] { "elmundodeljuguete.com.ar" },
            ["Colorshop"] = new[] { "colorshop.com.ar" },
            ["Prestigio"] = new[] { "prestigio.com.ar" },
            ["Buscalibre"] = new[] { "buscalibre.com.ar" },
            ["Cuspide"] = new[] { "cuspide.com" },
            ["ElNuevoPalacio"] = new[] { "elnuevopalacio.com.ar" },
            ["SBS"] = new[] { "sbs.com.ar" },
            ["Venex"] = new[] { "venex.com.ar" },
            ["Bulonfer"] = new[] { "bulonfer.com" },
            ["Vital"] = new[] { "tiendaonline.vital.com.ar" },
            ["Maximus"] = new[] { "maximus.com.ar" },
            ["MercadoLibre"] = new[] { "mercadolibre.com.ar" },
            ["Sportline"] = new[] { "sportline.com.ar" },
            ["Coppel"] = new[] { "coppel.com.ar" },
            ["SoloDeportes"] = new[] { "solodeportes.com.ar" },
            ["UY_ElDorado"] = new[] { "eldorado.com.uy" },
            ["UY_Farmacity"] = new[] { "farmacity.com.uy" },
            ["UY_TaTa"] = new[] { "tata.com.uy" },
            ["UY_Banifox"] = new[] { "banifox.com" },
            ["UY_Mosca"] = new[] { "mosca.com.uy" },
            ["UY_Bookshop"] = new[] { "bookshop.com.uy" },
            ["UY_PuroVerso"] = new[] { "puroverso.uy" },
            ["UY_Farmashop"] = new[] { "tienda.farmashop.com.uy" },
            ["UY_Decathlon"] = new[] { "decathlon.com.uy" },
            ["UY_Buscalibre"] = new[] { "buscalibre.uy" },
            ["UY_LOi"] = new[] { "loi.com.uy" },
            ["UY_Disco"] = new[] { "disco.com.uy" },
            ["UY_Devoto"] = new[] { "devoto.com.uy" },
            ["UY_Geant"] = new[] { "geant.com.uy" },
            ["UY_TiendaInglesa"] = new[] { "tiendainglesa.com.uy" },
            ["UY_Sodimac"] = new[] { "sodimac.com.uy" },
            ["UY_MundoMascota"] = new[] { "mundomascota.uy" },
        };

    /// <summary>
    /// The list is rebuilt on every read, so it always follows the current BusinessRegion flags. In
    /// Uruguay it keeps the keys that UruguayMarketCatalog.IsApproved accepts. In Argentina it
    /// keeps every key without the "UY_" prefix. If neither flag is set, the array is empty.
    /// </summary>
    public static IReadOnlyCollection<string> MarketsWithProductLinks => TrustedHostRoots.Keys
        .Where(key => BusinessRegion.IsUruguay ? UruguayMarketCatalog.IsApproved(key) : BusinessRegion.IsArgentina && !key.StartsWith("UY_", StringComparison.Ordinal))
        .ToArray();

    public static bool TryGetTrustedUri(string marketKey, string? rawUrl, out Uri uri)
    {
        // The out value is null on every false return, so callers must check the result before
        // using uri.
        uri = null!;
        // This rejects blank text, relative URLs and any scheme other than https, such as http. It
        // also rejects unknown keys, and the key lookup is ordinal and case-sensitive, so "coto"
        // does not match "Coto".
        if (string.IsNullOrWhiteSpace(rawUrl) ||
            !Uri.TryCreate(rawUrl, UriKind.Absolute, out var candidate)
            || !string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !TrustedHostRoots.TryGetValue(marketKey, out var roots))
        {
            return false;
        }

        if (marketKey.StartsWith("UY_", StringComparison.Ordinal) &&
            (candidate.Port != 443 || candidate.UserInfo.Length != 0 || candidate.Fragment.Length != 0))
        {
            return false;
        }

        // The dot added before the root makes the suffix test match only whole domain labels, and
        // both comparisons ignore case.
        if (!roots.Any(root => string.Equals(candidate.Host, root, StringComparison.OrdinalIgnoreCase)
            || candidate.Host.EndsWith("." + root, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // The parsed Uri is returned rather than the raw string.
        uri = candidate;
        return true;
    }
}
