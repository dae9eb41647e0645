/*
 * Reduces a role's permission overrides to the entries that really differ from the role's
 * defaults, and reports which keys were dropped. Analyze copies the overrides and sorts each key
 * by comparing it with the defaults map (permission key to the roles allowed by default). It then
 * prunes unknown false entries, redundant entries, mandatory denials for Empleado, and every
 * denial when ShouldTreatAsLegacyDenyAll sees a blanket-deny pattern. Nothing is written anywhere;
 * the caller gets the pruned copy, the removed keys and the pattern flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

internal static class PermissionSanitizer
{
    private const string PermisoCobranza = "Contactos.Cobranza";
    private const string PermisoClientes = "Contactos.Clientes";

    /// <summary>
    /// Analiza un diccionario de overrides y detecta si coincide exactamente con el estado por defecto del rol.
    /// No ejecuta I/O, solo retorna el resultado de la comparación.
    /// </summary>
    public static Result Analyze(string role, IDictionary<string, bool> overrides, AccessControlSettings defaults)
    {
        if (role == null) throw new ArgumentNullException(nameof(role));
        if (overrides == null) throw new ArgumentNullException(nameof(overrides));
        if (defaults == null) throw new ArgumentNullException(nameof(defaults));

        // Keys are compared case-insensitively everywhere, so two overrides differing only in case
        // make this copy constructor throw. The copy is what gets pruned, while the original stays
        // available for lookups below.
        var cleaned = new Dictionary<string, bool>(overrides, Comparer);

        // With nothing to compare, the copy is returned unchanged, with no deletions and no legacy
        // flag.
        if (cleaned.Count == 0 || defaults.Count == 0)
        {
            return new Result(cleaned, Array.Empty<string>(), false);
        }

        var keysToRemove = new HashSet<string>(Comparer);
        var denyOverrides = new HashSet<string>(Comparer);
        var allowOverrides = new HashSet<string>(Comparer);

        var redundantFalse = new HashSet<string>(Comparer);
        int explicitFalseCount = 0;

        foreach (var entry in overrides)
        {
            // A key missing from the defaults, or mapped to null, is kept only when it grants; a
            // false entry for it is dropped.
            if (!defaults.TryGetValue(entry.Key, out var defaultRoles) || defaultRoles == null)
            {
                if (!entry.Value)
                {
                    keysToRemove.Add(entry.Key);
                    cleaned.Remove(entry.Key);
                }
                continue;
            }

            bool defaultAllow = defaultRoles.Contains(role, Comparer);
            bool desired = entry.Value;

            // Overrides equal to their default become removal candidates. Those where both are
            // false are also counted, because the legacy check needs at least five of them.
            if (desired == defaultAllow)
            {
                redundantFalse.Add(entry.Key);
                if (!defaultAllow) explicitFalseCount++;
            }
            else if (defaultAllow && !desired)
            {
                denyOverrides.Add(entry.Key);
            }
            else if (!defaultAllow && desired)
            {
                allowOverrides.Add(entry.Key);
            }
        }

        // Limpiar redundantes
        foreach (var key in redundantFalse)
        {
            // A redundant key survives while some remaining override that is true sits beneath it.
            // For example, "Ventas" stays if "Ventas.ReporteCaja" is still true in the copy.
            var hasExplicitChildFalse = cleaned.Any(kv => kv.Value && kv.Key.StartsWith($"{key}.", StringComparison.OrdinalIgnoreCase));
            if (!hasExplicitChildFalse)
            {
                keysToRemove.Add(key);
                cleaned.Remove(key);
            }
        }

        // For Empleado, unless the copy still denies "Ventas", denials of permissions that
        // AccessControlHelper marks mandatory for the role are dropped. They also leave the deny
        // set, so they no longer count toward the legacy check.
        if (!(cleaned.TryGetValue("Ventas", out var ventasAllow) && !ventasAllow)
            && string.Equals(role, "Empleado", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var key in denyOverrides.Where(k => AccessControlHelper.IsMandatoryPermissionForRole(role, k)).ToArray())
            {
                keysToRemove.Add(key);
                cleaned.Remove(key);
                denyOverrides.Remove(key);
            }
        }

        var defaultAllowSet = BuildDefaultAllowSet(role, defaults);
        bool isLegacyPattern = ShouldTreatAsLegacyDenyAll(role, denyOverrides, allowOverrides, defaultAllowSet, explicitFalseCount);

        if (isLegacyPattern && denyOverrides.Count > 0)
        {
            foreach (var key in denyOverrides)
            {
                keysToRemove.Add(key);
                cleaned.Remove(key);
            }
        }

        // This reads the original overrides, not the copy. An Empleado with a "Contactos.Clientes"
        // value but no "Contactos.Cobranza" entry gets Cobranza set to that value, even if
        // Clientes was pruned as redundant.
        if (string.Equals(role, "Empleado", StringComparison.OrdinalIgnoreCase)
            && !overrides.ContainsKey(PermisoCobranza)
            && overrides.TryGetValue(PermisoClientes, out var contactosAllow))
        {
            cleaned[PermisoCobranza] = contactosAllow;
        }

        return new Result(cleaned, keysToRemove.ToArray(), isLegacyPattern);
    }

    private static HashSet<string> BuildDefaultAllowSet(string role, AccessControlSettings defaults)
    {
        var allowed = new HashSet<string>(Comparer);
        foreach (var kv in defaults)
        {
            if (kv.Value != null && kv.Value.Contains(role, Comparer))
            {
                allowed.Add(kv.Key);
            }
        }
        return allowed;
    }

    /// <summary>
    /// Administrador qualifies with any denial. Other roles need some default grant, no extra
    /// grants, and at least five false overrides that match their defaults.
    /// </summary>
    private static bool ShouldTreatAsLegacyDenyAll(
        string role,
        HashSet<string> denyOverrides,
        HashSet<string> allowOverrides,
        HashSet<string> defaultAllowSet,
        int redundantDefaultFalseCount)
    {
        if (denyOverrides.Count == 0)
        {
            return false;
        }

        if (string.Equals(role, "Administrador", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (defaultAllowSet.Count == 0)
        {
            return false;
        }

        if (allowOverrides.Count > 0)
        {
            return false;
        }

        if (redundantDefaultFalseCount < 5)
        {
            return false;
        }

        var defaultAllowExceptInicio = new HashSet<string>(defaultAllowSet.Where(k => !Comparer.Equals(k, "Inicio")), Comparer);

        // Denying every default grant other than "Inicio" qualifies outright.
        if (defaultAllowExceptInicio.Count > 0 && denyOverrides.IsSupersetOf(defaultAllowExceptInicio))
        {
            return true;
        }

        int matched = denyOverrides.Count(k => defaultAllowExceptInicio.Contains(k));
        // Otherwise at least 80% of those grants must be denied, and never fewer than five: 10
        // grants need 8, while 3 grants can never reach 5. All of the core sales and settings keys
        // below must also be denied.
        int minimo = Math.Max(5, (int)Math.Round(defaultAllowExceptInicio.Count * 0.8, MidpointRounding.AwayFromZero));

        if (matched >= minimo)
        {
            var coreVenta = new[]
            {
                "Ventas",
                "Ventas.IngresoMultiple",
                "Ventas.IngresoManual",
                "Ventas.AplicarAjuste",
                "Ventas.PonerEnEspera",
                "Ventas.CrearPresupuesto",
                "Ventas.CambiarMoneda",
                "Ventas.CobrarVenta",
                "Ventas.ControlCaja.VerInforme",
                "Ventas.ReporteCaja",
                "Ajustes",
                "Ajustes.Impresora"
            };

            if (coreVenta.All(k => denyOverrides.Contains(k)))
            {
                return true;
            }
        }

        return false;
    }

    private static readonly StringComparer Comparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Holds the pruned overrides, every key removed from them, and whether the blanket-deny
    /// pattern was found.
    /// </summary>
    internal sealed record Result(
        Dictionary<string, bool> EffectiveOverrides,
        IReadOnlyCollection<string> KeysToDelete,
        bool LegacyPatternDetected);
}
