/*
 * Decides which roles hold which permission keys by default. LoadFromAppSettings builds the table
 * once under a lock. It starts from the embedded defaults, merges in the AccessControl section of
 * appsettings.json, then forces the fixed Empleado rules on top, and every caller gets its own
 * copy of the cached table. The other public methods answer narrower questions: whether the
 * Informes.Ganancias key is held, whether a cash-control key is mandatory for Empleado, and what
 * Stock should be when an employee's scoped permissions leave it unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public static class AccessControlHelper
    {
        /// <summary>
        /// The same strings serve as keys in CreateEmbeddedDefaults, so renaming one here renames
        /// the table entry too.
        /// </summary>
        public const string PermisoGanancias = "Informes.Ganancias";
        public const string PermisoEliminarVenta = "Informes.EliminarVenta";

        /// <summary>
        /// Serializes every read and fill of _cachedDefaults, so concurrent first calls build the
        /// table only once.
        /// </summary>
        private static readonly object _lock = new();
        /// <summary>
        /// Null until the first LoadFromAppSettings call, then holds the merged table. Callers
        /// never see this instance directly, because only clones are handed out.
        /// </summary>
        private static AccessControlSettings? _cachedDefaults;
        /// <summary>
        /// ApplyProtectedRoleDefaults grants these cash-control keys to Empleado after every load,
        /// and IsMandatoryPermissionForRole reports them as mandatory, so configuration cannot take
        /// them away.
        /// </summary>
        private static readonly string[] EmpleadoControlCajaPermitidos = new string[]
        {
            "Ventas.ControlCaja",
            "Ventas.ControlCaja.Abrir",
            "Ventas.ControlCaja.Cerrar"
        };
        /// <summary>
        /// Empleado is stripped from these keys after every load, even when the embedded table or
        /// appsettings.json grants them, while Administrador is kept on each. Several, such as the
        /// ReporteCaja figures, are granted to Empleado in CreateEmbeddedDefaults, so the final
        /// table differs from that baseline.
        /// </summary>
        private static readonly string[] EmpleadoPermisosDenegadosPorDefecto = new string[]
        {
            // Mercadería
            "Stock",

            "Informes.EliminarVenta",
            "Ventas.ControlCaja.Movimientos",
            "Ventas.ControlCaja.IngresoManual",
            "Ventas.ControlCaja.Aporte",
            "Ventas.ControlCaja.Retiro",
            "Ventas.ControlCaja.Gasto",
            "Ventas.ControlCaja.Pago",
            "Ventas.ControlCaja.Desperdicios",
            "Ventas.ControlCaja.Arqueo",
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
        };

        /// <summary>
        /// Throws ArgumentNullException for a null service; otherwise the answer comes entirely
        /// from the service's check of the Informes.Ganancias key.
        /// </summary>
        public static Task<bool> PuedeVerGananciasAsync(PermissionService permissionService)
        {
            ArgumentNullException.ThrowIfNull(permissionService);
            return permissionService.HasPermissionAsync(PermisoGanancias);
        }

        /// <summary>
        /// True only when the trimmed role equals Empleado and the trimmed key is one of the three
        /// cash-control keys, both compared case-insensitively. For example, " empleado " with
        /// "ventas.controlcaja.abrir" gives true, while Administrador with any key, or a blank role
        /// or key, gives false.
        /// </summary>
        public static bool IsMandatoryPermissionForRole(string? role, string permissionKey)
        {
            if (string.IsNullOrWhiteSpace(role) || string.IsNullOrWhiteSpace(permissionKey))
                return false;

            return string.Equals(role.Trim(), "Empleado", StringComparison.OrdinalIgnoreCase)
                && EmpleadoControlCajaPermitidos.Contains(permissionKey.Trim(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Acts only for an Empleado whose scoped permissions lack a Stock key; other roles, or an
        /// explicit scoped Stock value, leave effectivePermissions untouched.
        /// </summary>
        public static void ApplyMissingScopedPermissionDefaults(
            string? role,
            IDictionary<string, bool> effectivePermissions,
            IReadOnlyDictionary<string, bool> scopedPermissions)
        {
            if (!string.Equals(role?.Trim(), "Empleado", StringComparison.OrdinalIgnoreCase)
                || scopedPermissions.ContainsKey("Stock"))
                return;

            // ApplyProtectedRoleDefaults always removes Empleado from Stock, so the lookup below
            // evaluates to false and a missing scoped entry ends up denying Stock.
            var defaults = LoadFromAppSettings();
            effectivePermissions["Stock"] = defaults.TryGetValue("Stock", out var roles)
                && roles.Contains("Empleado", StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The table is rebuilt when the cache is null or empty, then deep-copied with a new List
        /// per key, so a caller that edits the returned settings cannot change what later callers
        /// receive.
        /// </summary>
        public static AccessControlSettings LoadFromAppSettings()
        {
            lock (_lock)
            {
                if (_cachedDefaults == null || _cachedDefaults.Count == 0)
                {
                    _cachedDefaults = LoadInternal();
                }
                return CloneSettings(_cachedDefaults);
            }
        }

        private static AccessControlSettings LoadInternal()
        {
            // The embedded table is the starting point, so it is what remains when
            // appsettings.json is absent or unreadable.
            var result = CreateEmbeddedDefaults();

            try
            {
                var configuration = new ConfigurationBuilder()
                    .SetBasePath(AppContext.BaseDirectory)
                    .AddProtectedJsonFile("appsettings.json", optional: true)
                    .Build();

                var external = configuration
                    .GetSection("AccessControl")
                    .Get<AccessControlSettings>();

                // For keys already in the embedded table, the configured roles are unioned
                // case-insensitively and never replace the existing ones, so configuration can
                // only widen access there. For example, embedded Stock [Administrador] plus
                // configured Stock [Empleado] gives {Administrador, Empleado} at this stage. Keys
                // unknown to the embedded table are taken as configured, and a null list is stored
                // as empty.
                if (external != null && external.Count > 0)
                {
                    // Mantener lo default para claves que no vinieron en el json externo
                    foreach (var kv in external)
                    {
                        if (result.TryGetValue(kv.Key, out var fallbackRoles))
                        {
                            var merged = new HashSet<string>(fallbackRoles, StringComparer.OrdinalIgnoreCase);
                            if (kv.Value != null)
                            {
                                foreach (var r in kv.Value) merged.Add(r);
                            }
                            result[kv.Key] = merged.ToList();
                        }
                        else
                        {
                            result[kv.Key] = kv.Value != null ? new List<string>(kv.Value) : new List<string>();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while building or reading the configuration is logged and swallowed.
                // In that case result keeps the embedded defaults plus whatever keys were merged
                // before the exception.
                AppLog.Error("Permisos", "LoadDefaults",
                    "No se pudo cargar la configuración de permisos; se usan defaults seguros.",
                    ex,
                    resultado: "DEFAULTS");
            }
            // Runs after the try/catch, so the fixed Empleado rules win on both the success and
            // the failure path. Continuing the example, Stock drops back to [Administrador].
            ApplyProtectedRoleDefaults(result);
            return result;
        }

        private static AccessControlSettings CloneSettings(IDictionary<string, List<string>> source)
        {
            var copy = new AccessControlSettings();
            foreach (var kv in source)
            {
                copy[kv.Key] = kv.Value != null ? new List<string>(kv.Value) : new List<string>();
            }
            return copy;
        }

        /// <summary>
        /// Each SetRoles call replaces the key's list, so a repeated key would keep only its last
        /// call.
        /// </summary>
        private static AccessControlSettings CreateEmbeddedDefaults()
        {
            var defaults = new AccessControlSettings();
            SetRoles(defaults, "Inicio", "Administrador", "Empleado");
            SetRoles(defaults, "Inicio.VerImportes", "Administrador", "Empleado");
            SetRoles(defaults, "Stock", "Administrador");
            SetRoles(defaults, "Contactos", "Administrador");
            SetRoles(defaults, "Contactos.Proveedores", "Administrador");
            SetRoles(defaults, "Contactos.Clientes", "Administrador");
            SetRoles(defaults, "Contactos.Cobranza", "Administrador");
            SetRoles(defaults, "Ventas", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.IngresoMultiple", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.IngresoManual", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.AplicarAjuste", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.PonerEnEspera", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.CambiarMoneda", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.EditarPrecio", "Administrador");
            SetRoles(defaults, "Ventas.CobrarVenta", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.CrearPresupuesto", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.CrearRemito", "Administrador", "Empleado");
            SetRoles(defaults, "Informes.VerRemitos", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ConvertirRemito", "Administrador");
            SetRoles(defaults, "Informes.AnularRemito", "Administrador");
            SetRoles(defaults, "Ventas.ControlCaja", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ControlCaja.Abrir", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ControlCaja.Cerrar", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ControlCaja.Movimientos", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ControlCaja.IngresoManual", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ControlCaja.Aporte", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ControlCaja.Retiro", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ControlCaja.Gasto", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ControlCaja.Pago", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ControlCaja.Desperdicios", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ControlCaja.Arqueo", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ControlCaja.VerInforme", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ReporteCaja.VentasBrutas", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ReporteCaja.Descuentos", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ReporteCaja.Recargos", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ReporteCaja.VentasNetas", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ReporteCaja.NumeroTransacciones", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ReporteCaja.ImpuestosNoFiscales", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ReporteCaja.ImpuestosFiscales", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ReporteCaja.ImpuestosTotales", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ReporteCaja.PromedioPorVenta", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ReporteCaja.CostoMercaderia", "Administrador");
            SetRoles(defaults, "Ventas.ReporteCaja.GananciaBruta", "Administrador");
            SetRoles(defaults, "Ventas.ReporteCaja.VentasPorMoneda", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ReporteCaja.MetodosPago", "Administrador", "Empleado");
            SetRoles(defaults, "Ventas.ReporteCaja.TopVendidos", "Administrador", "Empleado");
            SetRoles(defaults, "Notas", "Administrador", "Empleado");
            SetRoles(defaults, "Notas.Emitir", "Administrador", "Empleado");
            SetRoles(defaults, "Precios", "Administrador");
            SetRoles(defaults, "Informes", "Administrador");
            SetRoles(defaults, PermisoGanancias, "Administrador");
            SetRoles(defaults, "Informes.Historial", "Administrador");
            SetRoles(defaults, PermisoEliminarVenta, "Administrador");
            SetRoles(defaults, "Informes.PorProducto", "Administrador");
            SetRoles(defaults, "Informes.Graficos", "Administrador");
            SetRoles(defaults, "Informes.Rotacion", "Administrador");
            SetRoles(defaults, "Informes.Caja", "Administrador");
            SetRoles(defaults, "Informes.BajoStock", "Administrador");
            SetRoles(defaults, "Informes.Stock", "Administrador");
            SetRoles(defaults, "Ajustes", "Administrador", "Empleado");
            SetRoles(defaults, "Ajustes.DatosArca", "Administrador");
            SetRoles(defaults, "Ajustes.DatosNoFiscales", "Administrador");
            SetRoles(defaults, "Ajustes.Impresora", "Administrador", "Empleado");
            SetRoles(defaults, "Ajustes.ClaveApiGemini", "Administrador");
            SetRoles(defaults, "Ajustes.BaseDeDatos", "Administrador");
            SetRoles(defaults, "Ajustes.Respaldo", "Administrador");
            SetRoles(defaults, "Ajustes.Extra", "Administrador");
            SetRoles(defaults, "Ajustes.Integraciones", "Administrador");
            SetRoles(defaults, "Gemini", "Administrador");
            SetRoles(defaults, "GestionUsuarios", "Administrador");
            SetRoles(defaults, "MenuHerramientas", "Administrador");
            return defaults;
        }

        /// <summary>
        /// The allow loop runs before the deny loop, so a key placed in both arrays would end up
        /// denied.
        /// </summary>
        private static void ApplyProtectedRoleDefaults(AccessControlSettings defaults)
        {
            foreach (var permission in EmpleadoControlCajaPermitidos)
            {
                EnsureRole(defaults, permission, "Empleado", allowed: true);
            }

            foreach (var permission in EmpleadoPermisosDenegadosPorDefecto)
            {
                EnsureRole(defaults, permission, "Empleado", allowed: false);
            }
        }

        /// <summary>
        /// Creates the key when it is missing or null and always keeps Administrador on it. It then
        /// adds or removes the role case-insensitively and stores a fresh list in place of the old
        /// one.
        /// </summary>
        private static void EnsureRole(AccessControlSettings defaults, string key, string role, bool allowed)
        {
            if (!defaults.TryGetValue(key, out var roles) || roles == null)
                roles = new List<string>();

            var merged = new HashSet<string>(roles, StringComparer.OrdinalIgnoreCase)
            {
                "Administrador"
            };

            if (allowed)
                merged.Add(role);
            else
                merged.Remove(role);

            defaults[key] = merged.ToList();
        }

        /// <summary>
        /// Overwrites any existing list with a copy of the params array; passing no roles stores an
        /// empty list.
        /// </summary>
        internal static void SetRoles(AccessControlSettings target, string key, params string[] roles)
        {
            target[key] = new List<string>(roles);
        }
    }

}
