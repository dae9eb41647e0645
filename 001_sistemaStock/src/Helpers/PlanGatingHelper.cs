using System;

namespace sistemaStock.Helpers;

/// <summary>
/// Acceso a los planes y límites comerciales de PRIRATO Nube. Hoy gobierna el envío de
/// facturas por correo electrónico (Emprendedor solo PDF; Profesional o superior envía).
///
/// El plan se lee del snapshot guardado durante la sincronización
/// (<see cref="Settings.Default"/> CloudPlanCode / CloudPlanName), que es comercialmente
/// restrictivo: ante falta de datos, modo desconocido o valor inválido se asume lo más
/// restrictivo (Emprendedor) y se le indica al usuario revalidar desde Configurar base de datos.
/// </summary>
public static class PlanGatingHelper
{
    /// <summary>
    /// Outside cloud mode this is always false. In cloud mode only profesional, corporativo and
    /// custom/personalizado qualify, so an empty or unknown code means no sending.
    /// </summary>
    public static bool PuedeEnviarFacturasEmail()
    {
        if (!SucursalContextHelper.IsCloudMode)
        {
            return false;
        }

        return NormalizePlanCode(Settings.Default.CloudPlanCode) is "profesional" or "corporativo" or "custom";
    }

    public static bool PlanPermiteIntegracionTiendaNube()
    {
        // This requires a configured business region other than Uruguay, cloud mode, and the
        // corporativo or custom plan.
        if (!BusinessRegion.IsConfigured || BusinessRegion.IsUruguay)
        {
            return false;
        }

        if (!SucursalContextHelper.IsCloudMode)
        {
            return false;
        }

        return NormalizePlanCode(Settings.Default.CloudPlanCode) is "corporativo" or "custom";
    }

    public static string MotivoBloqueo()
    {
        if (!SucursalContextHelper.IsCloudMode)
        {
            return "El envío de facturas por email está disponible solo con un plan PRIRATO Nube (Profesional, Corporativo o Personalizado).";
        }

        // An empty plan code asks the user to reconnect. A known but insufficient plan names the
        // current plan, showing "Emprendedor" when the name is blank.
        if (string.IsNullOrEmpty(NormalizePlanCode(Settings.Default.CloudPlanCode)))
        {
            return "No pudimos determinar tu plan nube. Reconectá desde «Configurar base de datos» para actualizar tu plan y volvé a intentar.";
        }

        var nombrePlan = string.IsNullOrWhiteSpace(Settings.Default.CloudPlanName) ? "Emprendedor" : Settings.Default.CloudPlanName;
        return $"Esta función está disponible desde el plan Profesional. Tu plan actual es {nombrePlan}.";
    }

    public static bool PuedeEnviarCuentaCorrienteEmail() => PuedeEnviarFacturasEmail();

    public static string MotivoBloqueoCuentaCorriente()
    {
        if (!SucursalContextHelper.IsCloudMode)
        {
            return "El envío de la cuenta corriente por email está disponible solo con un plan PRIRATO Nube (Profesional, Corporativo o Personalizado).";
        }

        if (string.IsNullOrEmpty(NormalizePlanCode(Settings.Default.CloudPlanCode)))
        {
            return "No pudimos determinar tu plan nube. Reconectá desde «Configurar base de datos» para actualizar tu plan y volvé a intentar.";
        }

        var nombrePlan = string.IsNullOrWhiteSpace(Settings.Default.CloudPlanName) ? "Emprendedor" : Settings.Default.CloudPlanName;
        return $"El envío de la cuenta corriente por email está disponible desde el plan Profesional. Tu plan actual es {nombrePlan}.";
    }

    // 'personalizado' y 'custom' son sinónimos equivalentes para habilitar correo y Tienda Nube.
    internal static string NormalizePlanCode(string? value)
    {
        // Matching ignores case and surrounding spaces. For example, " Personalizado " becomes
        // "custom".
        var plan = (value ?? string.Empty).Trim().ToLowerInvariant();
        return plan == "personalizado" ? "custom" : plan;
    }
}
