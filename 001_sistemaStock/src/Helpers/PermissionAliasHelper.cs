using System;
using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Helpers;

/// <summary>
/// Maps old permission names to canonical keys and fills detail rows from legacy parent rows;
/// lookups ignore case.
/// </summary>
public static class PermissionAliasHelper
{
    /// <summary>
    /// Temporary key recording the old cash-report parent's value across normalization, since the
    /// alias rewrites that key before expansion reads it.
    /// </summary>
    private const string LegacyReporteCajaMarker = "__legacy_parent__:Ventas.ReporteCaja";

    /// <summary>
    /// Unlike the set below, excludes CostoMercaderia and GananciaBruta, so the old parent never
    /// grants those two.
    /// </summary>
    private static readonly string[] LegacyReporteCajaDetailDefaults =
    [
        "Ventas.ReporteCaja.VentasBrutas",
        "Ventas.ReporteCaja.Descuentos",
        "Ventas.ReporteCaja.Recargos",
        "Ventas.ReporteCaja.VentasNetas",
        "Ventas.ReporteCaja.NumeroTransacciones",
        "Ventas.ReporteCaja.ImpuestosNoFiscales",
        "Ventas.ReporteCaja.ImpuestosFiscales",
        "Ventas.ReporteCaja.ImpuestosTotales",
        "Ventas.ReporteCaja.PromedioPorVenta",
        "Ventas.ReporteCaja.VentasPorMoneda",
        "Ventas.ReporteCaja.MetodosPago",
        "Ventas.ReporteCaja.TopVendidos"
    ];

    /// <summary>
    /// Any true entry from this set is enough to grant the daily cash-control view.
    /// </summary>
    private static readonly HashSet<string> ReporteCajaDetailPermissions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Ventas.ReporteCaja.VentasBrutas", "Ventas.ReporteCaja.Descuentos",
            "Ventas.ReporteCaja.Recargos", "Ventas.ReporteCaja.VentasNetas",
            "Ventas.ReporteCaja.NumeroTransacciones", "Ventas.ReporteCaja.ImpuestosNoFiscales",
            "Ventas.ReporteCaja.ImpuestosFiscales", "Ventas.ReporteCaja.ImpuestosTotales",
            "Ventas.ReporteCaja.PromedioPorVenta", "Ventas.ReporteCaja.CostoMercaderia",
            "Ventas.ReporteCaja.GananciaBruta", "Ventas.ReporteCaja.VentasPorMoneda",
            "Ventas.ReporteCaja.MetodosPago", "Ventas.ReporteCaja.TopVendidos"
        };

    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["IngresoMultiple"] = "Ventas.IngresoMultiple",
        ["IngresoManual"] = "Ventas.IngresoManual",
        ["AplicarAjuste"] = "Ventas.AplicarAjuste",
        ["AplicarDescuento"] = "Ventas.AplicarAjuste",
        // Clave usada por el guard en runtime (Ventas.xaml.cs). Sin este alias,
        // un usuario con AplicarAjuste=false seguía pudiendo aplicar descuentos
        // por esta vía (PermissionService.HasPermission→NormalizePermissionKey
        // no encontraba alias y chequeaba directo la clave vieja, que nadie
        // denegaba).
        ["Ventas.AplicarDescuento"] = "Ventas.AplicarAjuste",
        ["PonerEnEspera"] = "Ventas.PonerEnEspera",
        ["CambiarMoneda"] = "Ventas.CambiarMoneda",
        ["EditarPrecio"] = "Ventas.EditarPrecio",
        ["CobrarVenta"] = "Ventas.CobrarVenta",
        ["CrearPresupuesto"] = "Ventas.CrearPresupuesto",
        ["ControlCaja"] = "Ventas.ControlCaja",
        // Clave heredada amplia. Los checks nuevos deben usar el control puntual;
        // esta relación permite migrar permisos guardados sin perder accesos.
        ["ReporteCaja"] = "Ventas.ControlCaja.VerInforme",
        ["Ventas.ReporteCaja"] = "Ventas.ControlCaja.VerInforme",
        ["VentasBrutas"] = "Ventas.ReporteCaja.VentasBrutas",
        ["Descuentos"] = "Ventas.ReporteCaja.Descuentos",
        ["Recargos"] = "Ventas.ReporteCaja.Recargos",
        ["VentasNetas"] = "Ventas.ReporteCaja.VentasNetas",
        ["NumeroTransacciones"] = "Ventas.ReporteCaja.NumeroTransacciones",
        ["Impuestos"] = "Ventas.ReporteCaja.ImpuestosTotales",
        ["Ventas.ReporteCaja.Impuestos"] = "Ventas.ReporteCaja.ImpuestosTotales",
        ["ImpuestosTotales"] = "Ventas.ReporteCaja.ImpuestosTotales",
        ["ImpuestosNoFiscales"] = "Ventas.ReporteCaja.ImpuestosNoFiscales",
        ["ImpuestosFiscales"] = "Ventas.ReporteCaja.ImpuestosFiscales",
        ["PromedioPorVenta"] = "Ventas.ReporteCaja.PromedioPorVenta",
        ["CostoMercaderia"] = "Ventas.ReporteCaja.CostoMercaderia",
        ["GananciaBruta"] = "Ventas.ReporteCaja.GananciaBruta",
        ["VentasPorMoneda"] = "Ventas.ReporteCaja.VentasPorMoneda",
        ["MetodosPago"] = "Ventas.ReporteCaja.MetodosPago",
        ["TopVendidos"] = "Ventas.ReporteCaja.TopVendidos",
        ["Historial"] = "Informes.Historial",
        ["PorProducto"] = "Informes.PorProducto",
        ["ReporteProducto"] = "Informes.PorProducto",
        ["Graficos"] = "Informes.Graficos",
        ["Gráficos"] = "Informes.Graficos",
        ["Rotacion"] = "Informes.Rotacion",
        ["Rotación"] = "Informes.Rotacion",
        ["BajoStock"] = "Informes.BajoStock",
        ["InformeStock"] = "Informes.Stock",
        ["Proveedores"] = "Contactos.Proveedores",
        ["Clientes"] = "Contactos.Clientes",
        ["Cartera"] = "Contactos.Cobranza",
        ["CarteraClientes"] = "Contactos.Cobranza",
        ["Informes.Cartera"] = "Contactos.Cobranza",
        ["DatosArca"] = "Ajustes.DatosArca",
        ["DatosNoFiscales"] = "Ajustes.DatosNoFiscales",
        ["Impresora"] = "Ajustes.Impresora",
        ["ClaveApiGemini"] = "Ajustes.ClaveApiGemini",
        ["BaseDeDatos"] = "Ajustes.BaseDeDatos",
        ["Respaldo"] = "Ajustes.Respaldo",
        ["Extra"] = "Ajustes.Extra",
        ["Integraciones"] = "Ajustes.Integraciones"
    };

    /// <summary>
    /// Unknown keys are returned unchanged, so canonical keys pass through.
    /// </summary>
    public static string Normalize(string key) => Aliases.TryGetValue(key, out var canonical) ? canonical : key;

    /// <summary>
    /// Rewrites alias keys to canonical ones in place; changes are collected first because the
    /// dictionary cannot be modified while enumerated.
    /// </summary>
    public static void NormalizeDictionary(IDictionary<string, bool> permissions)
    {
        var additions = new List<KeyValuePair<string, bool>>();
        var removals = new List<string>();
        foreach (var entry in permissions)
        {
            // Recorded before the alias step removes the key, since
            // ExpandLegacyReporteCajaPermissions needs the original value.
            if (string.Equals(entry.Key, "ReporteCaja", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entry.Key, "Ventas.ReporteCaja", StringComparison.OrdinalIgnoreCase))
                additions.Add(new(LegacyReporteCajaMarker, entry.Value));

            if (!Aliases.TryGetValue(entry.Key, out var canonical)) continue;
            // An existing canonical row wins over its alias; if several aliases map to one missing
            // key, the last collected one is kept.
            if (!permissions.ContainsKey(canonical)) additions.Add(new(canonical, entry.Value));
            removals.Add(entry.Key);
        }
        // Removals run before additions so a marker or canonical key is never deleted after being
        // written.
        foreach (string key in removals) permissions.Remove(key);
        foreach (var addition in additions) permissions[addition.Key] = addition.Value;
    }

    /// <summary>
    /// Expected after NormalizeDictionary, which creates the marker consumed here.
    /// </summary>
    public static void ExpandLegacyParentPermissions(IDictionary<string, bool> permissions)
    {
        // Los permisos son default-deny. Una instalación anterior puede tener el padre
        // Informes activado pero ninguna fila de detalle: en ese caso se preserva su
        // intención y se transfiere a las solapas equivalentes sin tocar filas explícitas.
        ExpandLegacyParentPermission(permissions, "Informes",
            "Informes.Historial", "Informes.PorProducto", "Informes.Graficos",
            "Informes.Rotacion", "Informes.Caja", "Informes.BajoStock", "Informes.Stock");
        ExpandLegacyReporteCajaPermissions(permissions);
        ExpandIntegracionesDesdeBaseDeDatos(permissions);
    }

    /// <summary>
    /// Copies the parent's value, true or false, only to children without a row of their own;
    /// without a parent row nothing changes.
    /// </summary>
    private static void ExpandLegacyParentPermission(IDictionary<string, bool> permissions,
        string parentKey, params string[] childKeys)
    {
        if (!permissions.TryGetValue(parentKey, out bool parentAllowed)) return;
        foreach (string child in childKeys)
            if (!permissions.ContainsKey(child))
                permissions[child] = parentAllowed;
    }

    private static void ExpandLegacyReporteCajaPermissions(IDictionary<string, bool> permissions)
    {
        // The marker is always removed so it never persists as a permission row.
        bool hadLegacyParent = permissions.TryGetValue(LegacyReporteCajaMarker, out bool legacyParent);
        if (hadLegacyParent) permissions.Remove(LegacyReporteCajaMarker);

        // El "todo o nada" viejo solo permite configurar el detalle antiguo. No crea
        // acceso nuevo al control diario ni a su ticket/PDF sin una asignación posterior.
        if (hadLegacyParent && legacyParent)
            foreach (string child in LegacyReporteCajaDetailDefaults)
                if (!permissions.ContainsKey(child)) permissions[child] = true;

        // Los detalles nuevos estaban default-deny en cuentas limitadas que antes
        // dependían del control amplio. Si ya tienen un detalle del informe (real o
        // heredado del parent), preservan el acceso explícito al control diario de caja.
        if (permissions.ContainsKey("Ventas.ControlCaja.VerInforme")) return;
        // Stops at the first true detail; false details grant nothing.
        foreach (var entry in permissions)
        {
            if (!entry.Value || !ReporteCajaDetailPermissions.Contains(entry.Key)) continue;
            permissions["Ventas.ControlCaja.VerInforme"] = true;
            break;
        }
    }

    /// <summary>
    /// A true database permission grants integrations only when no explicit row exists.
    /// </summary>
    private static void ExpandIntegracionesDesdeBaseDeDatos(IDictionary<string, bool> permissions)
    {
        if (permissions.TryGetValue("Ajustes.BaseDeDatos", out bool legacyAllowed) &&
            legacyAllowed &&
            !permissions.ContainsKey("Ajustes.Integraciones"))
            permissions["Ajustes.Integraciones"] = true;
    }

    /// <summary>
    /// Devuelve la clave canónica y todos sus alias legacy.
    /// Útil para decidir si un permiso está activo o copiarlo entre saves.
    /// </summary>
    public static IEnumerable<string> GetAllEquivalentKeys(string key)
    {
        // Canonical key comes first, then every alias pointing to it; an unknown key yields only
        // itself.
        var canonical = Normalize(key);
        yield return canonical;
        foreach (var pair in Aliases)
        {
            if (string.Equals(pair.Value, canonical, StringComparison.OrdinalIgnoreCase))
                yield return pair.Key;
        }
    }
}
