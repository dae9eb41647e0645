using System;
using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Helpers;

/// <summary>
/// Mercado de Uruguay incluido en el catálogo.
///
/// <para><see cref="EnabledByDefault"/> indica si el mercado aparece preseleccionado.</para>
///
/// <para><see cref="LogoFile"/> nombra el archivo del logo del mercado. <c>null</c> significa "todavía no hay logo propio".</para>
/// </summary>
public sealed record UruguayMarket(
    string Key,
    string DisplayName,
    UruguayMarketStatus Status,
    bool SearchesByGlobalCode,
    string[] Rubros,
    string SiteUrl = null,
    bool EnabledByDefault = true,
    string LogoFile = null);

/// <summary>
/// Lectura única del catálogo de mercados de Uruguay, en el orden en que quedaron catalogados.
/// </summary>
public static class UruguayMarketCatalog
{
    private const string KeyPrefix = "UY_";

    private static int _servicioRevision;

    /// <summary>Todo el catálogo, en el orden de esta fuente única.</summary>
    public static IReadOnlyList<UruguayMarket> All => Mercados;

    /// <summary>
    /// Mercados con los que la aplicación puede operar: los aprobados y, los que dependen de un servicio, solamente cuando ese
    /// servicio está activo. Conserva el orden de <see cref="All"/>.
    /// </summary>
    public static IReadOnlyList<UruguayMarket> Approved
    {
        get
        {
            // A new list is built on every read, with each service-backed market checked against
            // the current service state. Repeated reads can differ if the state changes in
            // between.
            var reales = new List<UruguayMarket>(Mercados.Length);
            foreach (var mercado in Mercados)
            {
                if (EstaDisponible(mercado))
                    reales.Add(mercado);
            }
            return reales;
        }
    }

    /// <summary>Mercados planificados, en el orden de <see cref="All"/>.</summary>
    public static IReadOnlyList<UruguayMarket> Pending => Pendientes;

    /// <summary>Mapa clave de mercado → rubros que vende, para los mercados seleccionables.</summary>
    public static IReadOnlyDictionary<string, string[]> ApprovedRubroMap => RubrosHabilitables;

    /// <summary>Indica si la clave tiene el prefijo de los mercados uruguayos.</summary>
    public static bool IsUyKey(string marketKey) => marketKey != null && marketKey.StartsWith(KeyPrefix, System.StringComparison.Ordinal);

    /// <summary>Intenta resolver la clave a su mercado del catálogo. No lanza.</summary>
    public static bool TryGet(string marketKey, out UruguayMarket mercado)
    {
        // Keys are matched ordinally and case-sensitively, so "uy_disco" does not resolve.
        if (marketKey != null && PorClave.TryGetValue(marketKey, out mercado))
            return true;
        mercado = null;
        return false;
    }

    /// <summary>Nombre a mostrar del mercado, o <c>null</c> si la clave no pertenece al catálogo.</summary>
    public static string GetDisplayName(string marketKey) =>
        TryGet(marketKey, out var mercado) ? mercado.DisplayName : null;

    /// <summary>Indica si la clave corresponde a un mercado del catálogo con el que hoy se puede operar.</summary>
    public static bool IsApproved(string marketKey) => TryGet(marketKey, out var mercado) && EstaDisponible(mercado);

    /// <summary>
    /// Indica si el mercado depende de un servicio. <see cref="IsServiceActive"/> decide además si está disponible.
    /// </summary>
    public static bool RequiresService(string marketKey) =>
        TryGet(marketKey, out var mercado) && mercado.Status == UruguayMarketStatus.RequiresService;

    /// <summary>Indica si el servicio de un mercado que depende de él está activo.</summary>
    public static bool IsServiceActive(string marketKey)
    {
        if (marketKey == null)
            return false;
        // ServicioActivo is only read or written under ServicioGate, since SetServiceAvailability
        // can run on another thread.
        lock (ServicioGate)
            return ServicioActivo.Contains(marketKey);
    }

    /// <summary>
    /// Fija qué mercados con servicio aparecen como activos. Solo se aceptan claves del catálogo que dependen de un servicio;
    /// si el conjunto resultante no cambia, la revisión queda igual.
    /// </summary>
    public static void SetServiceAvailability(IEnumerable<string> activeKeys)
    {
        lock (ServicioGate)
        {
            var resultado = new HashSet<string>(StringComparer.Ordinal);
            if (activeKeys != null)
            {
                foreach (var key in activeKeys)
                {
                    // Unknown keys, approved keys and planned keys are silently ignored. Only
                    // RequiresService markets can be switched on, and duplicates collapse in the
                    // set.
                    if (key != null && PorClave.TryGetValue(key, out var mercado) && mercado.Status == UruguayMarketStatus.RequiresService)
                        resultado.Add(key);
                }
            }

            // An unchanged set leaves the revision as it is, so callers comparing revisions only
            // refresh on a real change.
            if (resultado.SetEquals(ServicioActivo))
                return;

            // The set is replaced in place, inside the lock, so readers never see it half updated.
            ServicioActivo.Clear();
            foreach (var key in resultado)
                ServicioActivo.Add(key);
            // Bumped only here, under the same lock that readers take.
            _servicioRevision++;
        }
    }

    /// <summary>Apaga todos los mercados que dependen de un servicio.</summary>
    public static void ClearServiceAvailability() => SetServiceAvailability(null);

    /// <summary>
    /// Versión del estado de disponibilidad de los mercados que dependen de un servicio (<see cref="IsServiceActive"/>); sube cada
    /// vez que el valor cambia de verdad.
    /// </summary>
    public static int ServiceAvailabilityRevision
    {
        get
        {
            lock (ServicioGate)
                return _servicioRevision;
        }
    }

    /// <summary>Claves de los mercados seleccionables, en el orden del catálogo.</summary>
    public static IReadOnlyList<string> GetSelectableKeys() =>
        Mercados.Where(m => m.Status is UruguayMarketStatus.Approved or UruguayMarketStatus.RequiresService).Select(m => m.Key).ToArray();

    /// <summary>Mercados que dependen de un servicio, en el orden en que están identificados en el catálogo.</summary>
    public static IReadOnlyList<string> GetServiceBackedDisplayNames() =>
        Mercados.Where(m => m.Status == UruguayMarketStatus.RequiresService).Select(m => m.DisplayName).ToArray();

    /// <summary>
    /// Indica si el mercado, aprobado o con servicio, busca por código global.
    /// </summary>
    public static bool IsGlobalCodeMarket(string marketKey) =>
        TryGet(marketKey, out var mercado) &&
        (mercado.Status == UruguayMarketStatus.Approved || mercado.Status == UruguayMarketStatus.RequiresService) &&
        mercado.SearchesByGlobalCode;

    /// <summary>
    /// Approved markets are always available. Service-backed ones are available only while listed
    /// in ServicioActivo, and planned ones never are.
    /// </summary>
    private static bool EstaDisponible(UruguayMarket mercado) =>
        mercado.Status == UruguayMarketStatus.Approved ||
        (mercado.Status == UruguayMarketStatus.RequiresService && IsServiceActive(mercado.Key));

    /// <summary>Nombre a mostrar de los mercados planificados, en el orden del catálogo.</summary>
    public static IReadOnlyList<string> GetPendingDisplayNames() =>
        Pendientes.Select(m => m.DisplayName).ToArray();

    // Única fuente de verdad de los mercados uruguayos de la aplicación.
    private static readonly UruguayMarket[] Mercados =
    {
        new("UY_ElDorado", "El Dorado", UruguayMarketStatus.Approved, true, new[]
        {
            "Alimentacion", "Kiosco", "Limpieza", "Perfumeria", "Bebes"
        }, EnabledByDefault: true, LogoFile: "el-dorado.png"),
        new("UY_Farmacity", "Farmacity", UruguayMarketStatus.Approved, true, new[]
        {
            "Perfumeria", "Bebes"
        }, EnabledByDefault: true, LogoFile: "farmacity.png"),
        new("UY_Disco", "Disco", UruguayMarketStatus.RequiresService, true, new[]
        {
            "Alimentacion", "Kiosco", "Limpieza", "Perfumeria", "Bebes"
        }, "https://www.disco.com.uy/", true, "disco.png"),
        new("UY_Devoto", "Devoto", UruguayMarketStatus.RequiresService, true, new[]
        {
            "Alimentacion", "Kiosco", "Limpieza", "Perfumeria", "Bebes"
        }, "https://www.devoto.com.uy/", true, "devoto.png"),
        new("UY_Geant", "Géant", UruguayMarketStatus.RequiresService, true, new[]
        {
            "Alimentacion", "Kiosco", "Limpieza", "Perfumeria", "Bebes"
        }, "https://www.geant.com.uy/", true, "geant.png"),
        new("UY_TiendaInglesa", "Tienda Inglesa", UruguayMarketStatus.RequiresService, true, new[]
        {
            "Alimentacion", "Kiosco", "Limpieza", "Perfumeria", "Bebes"
        }, "https://www.tiendainglesa.com.uy/", true, "tienda-inglesa.png"),
        new("UY_TaTa", "Ta-Ta", UruguayMarketStatus.Approved, true, new[]
        {
            "Alimentacion", "Kiosco", "Limpieza", "Perfumeria", "Bebes"
        }, "https://www.tata.com.uy/", true, "ta-ta.png"),
        new("UY_Sodimac", "Sodimac", UruguayMarketStatus.RequiresService, true, new[]
        {
            "Hogar", "Ferreteria"
        }, "https://www.sodimac.com.uy/", true, "sodimac.png"),
        new("UY_LOi", "LOi", UruguayMarketStatus.Approved, true, new[]{"Hogar"}, "https://loi.com.uy/", true, "loi.png"),
          new("UY_Banifox", "Banifox", UruguayMarketStatus.Approved, true, new[]{"Computacion", "Electro"}, "https://www.banifox.com/", true, "banifox.png"),
        new("UY_Farmashop", "Farmashop", UruguayMarketStatus.Approved, true, new[]{"Perfumeria", "Bebes"}, "https://tienda.farmashop.com.uy/", true, "farmashop.png"),
          new("UY_MundoMascota", "Mundo Mascota", UruguayMarketStatus.Approved, true, new[]
        {
            "Pets"
        }, "https://mundomascota.uy/", false, "mundo-mascota.png"),
          new("UY_Mosca", "Mosca", UruguayMarketStatus.Approved, true, new[]
        {
            "Libreria"
        }, "https://www.mosca.com.uy/", true, "mosca.png"),
        new("UY_Buscalibre", "Buscalibre", UruguayMarketStatus.Approved, true, new[]
        {
            "Libreria"
        }, "https://www.buscalibre.uy/", true, "buscalibre.png"),
        new("UY_Bookshop", "Bookshop", UruguayMarketStatus.Approved, true, new[]
        {
            "Libreria"
        }, "https://www.bookshop.com.uy/", true, "bookshop.png"),
        new("UY_PuroVerso", "Puro Verso", UruguayMarketStatus.Approved, true, new[]
        {
            "Libreria"
        }, "https://puroverso.uy/", true, "puro-verso.png"),
        new("UY_Decathlon", "Decathlon", UruguayMarketStatus.Approved, true, new[]
        {
            "Indumentaria"
        }, "https://decathlon.com.uy/", true, "decathlon.png"),
    };

    /// <summary>
    /// This depends on Mercados being initialized first. Static field initializers run in textual
    /// order, so these derived fields must stay below Mercados. With the entries shown, no market
    /// is Planned, so this is empty.
    /// </summary>
    private static readonly UruguayMarket[] Pendientes = Mercados
        .Where(m => m.Status == UruguayMarketStatus.Planned)
        .ToArray();

    /// <summary>
    /// A duplicate Key in Mercados makes ToDictionary throw during type initialization, breaking
    /// every member of the class.
    /// </summary>
    private static readonly Dictionary<string, UruguayMarket> PorClave =
        Mercados.ToDictionary(m => m.Key, StringComparer.Ordinal);

    /// <summary>
    /// Holds the same Rubros arrays as the records, keyed only for Approved and RequiresService
    /// markets.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> RubrosHabilitables = Mercados
        .Where(m => m.Status is UruguayMarketStatus.Approved or UruguayMarketStatus.RequiresService)
        .ToDictionary(m => m.Key, m => m.Rubros, StringComparer.Ordinal);

    private static readonly object ServicioGate = new();

    private static readonly HashSet<string> ServicioActivo = new(StringComparer.Ordinal);
}
