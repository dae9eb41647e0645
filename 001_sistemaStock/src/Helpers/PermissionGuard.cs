using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Services;

namespace sistemaStock.Helpers;

/// <summary>
/// Guard defensivo reusable: chequea los permisos reales de <c>PermissionService</c>
/// antes de ejecutar acciones críticas (modificar/borrar/crear), para mantener la
/// pantalla en read-only AUNQUE se salte la UI.
///
/// Patrón canónico:
/// <code>
/// if (!await PermissionGuard.RequireAsync(
///         PermissionGuard.PermisoPrecios,
///         "modificar los precios y costos de productos"))
///     return;
/// </code>
///
/// Si el usuario no es administrador y le falta el permiso, muestra un mensaje
/// claro y retorna false. En cualquier excepción al resolver el servicio o
/// consultar el permiso, se deniega (fail-closed).
/// </summary>
internal static class PermissionGuard
{
    // Cualquier otra pantalla/permiso usa <see cref="RequireAsync"/> con su propia clave.
    internal const string PermisoStock = "Stock";
    /// <summary>
    /// Keys here are passed as-is to the permission service, which is expected to normalize
    /// aliases.
    /// </summary>
    internal const string PermisoPrecios = "Precios";
    internal const string PermisoRespaldo = "Ajustes.Respaldo";
    internal const string PermisoBaseDeDatos = "Ajustes.BaseDeDatos";
    internal const string PermisoGestionUsuarios = "GestionUsuarios";

    internal const string DeniedTitle = "Acceso Denegado";

    /// <summary>
    /// Example for action "borrar productos": "No tenés permiso para borrar productos. Pedile…".
    /// </summary>
    internal static string DeniedMessage(string action) =>
        $"No tenés permiso para {action}. " +
        "Pedile a un administrador que lo habilite en " +
        "Gestión de usuarios → Permisos de empleados.";

    /// <summary>
    /// Resuelve el servicio y consulta el permiso. Sin usuario logueado
    /// (<c>App.CurrentUser</c> == null) o con rol administrador retorna true sin
    /// consultar la DB. Cualquier excepción al resolver o al consultar deniega
    /// (fail-closed), nunca lanza hacia la UI.
    /// </summary>
    internal static async Task<bool> IsAllowedAsync(string permission)
    {
        // No logged-in user is allowed, so callers running before login are never blocked.
        var user = App.CurrentUser;
        if (user == null || DatabaseHelper.IsAdministradorRole(user.Role))
            return true;

        try
        {
            // Read on every call so tests can swap the resolver between cases.
            var service = ServiceResolver();
            if (service == null)
            {
                // Sin DI (típico en tests): no se puede evaluar el permiso. Se deniega
                // y se deja rastro (WARNING) para no fallar en silencio.
                AppLog.Advertencia("Permisos", "GuardaSinServicio",
                    "No se pudo resolver el servicio de permisos; se deniega la acción.",
                    resultado: "DENEGADO",
                    extra: new System.Collections.Generic.Dictionary<string, string> { ["Permiso"] = permission });
                return false;
            }

            // Exceptions thrown while awaiting are also caught below and deny.
            return await service.HasPermissionAsync(permission);
        }
        catch (Exception ex)
        {
            // Fail-closed: ninguna excepción (servicio no disponible, DB caída)
            // debe propagar hacia la UI ni abrir la puerta.
            // Se deja rastro del error (ERROR) en lugar de tragarlo en silencio.
            AppLog.Error("Permisos", "GuardaFalla",
                "No se pudo resolver el permiso; se deniega la acción.", ex,
                resultado: "DENEGADO",
                extra: new System.Collections.Generic.Dictionary<string, string> { ["Permiso"] = permission });
            // Returns false instead of rethrowing so the caller simply aborts the action.
            return false;
        }
    }

    /// <summary>
    /// Mensaje cuando la acción es de ADMIN solamente (sin permiso granular):
    /// el usuario no la puede hacer y no hay permiso que habilitar. Para
    /// <see cref="RequireAdministrator"/>.
    /// </summary>
    internal static string AdministratorOnlyMessage(string action) =>
        $"Solo un administrador puede {action}.";

    /// <summary>
    /// Gate por ROL administrador, sin consultar permisos granulares. Se usa para
    /// acciones solo-admin; el gate por permiso (<see cref="RequireAsync"/>) es para
    /// lo que se puede delegar. Sin usuario logueado también retorna true.
    /// </summary>
    internal static bool RequireAdministrator(string action,
        Action<string, string>? showDenied = null)
    {
        // Matches IsAllowedAsync: no user or an administrator role passes.
        if (App.CurrentUser is not { } currentUser ||
            DatabaseHelper.IsAdministradorRole(currentUser.Role))
            return true;

        // La acción es solo-admin: rastro (WARNING) del intento denegado.
        AppLog.Advertencia("Permisos", "AccionDenegada",
            $"Se denegó «{action}» porque solo la hace un administrador.",
            resultado: "DENEGADO",
            extra: new System.Collections.Generic.Dictionary<string, string> { ["Accion"] = action });
        (showDenied ?? DeniedNotifier)(AdministratorOnlyMessage(action), DeniedTitle);
        return false;
    }

    /// <summary>
    /// Resuelve el permiso; si falta (y no es administrador) notifica y devuelve
    /// false, para que el caller retorne sin tocar nada. Si notifica, registra un
    /// intento denegado.
    /// Sobrecarga con <paramref name="showDenied"/> opcional, para tests sin UI.
    /// </summary>
    internal static async Task<bool> RequireAsync(string permission, string action,
        Action<string, string>? showDenied = null)
    {
        // Denial here includes service failures, so the user sees the same message whether the
        // permission is missing or unresolvable.
        if (await IsAllowedAsync(permission))
            return true;

        // Logged before notifying so the attempt is recorded even if the notifier throws.
        AppLog.Advertencia("Permisos", "AccionDenegada",
            $"Se denegó «{action}» porque falta el permiso {permission}.",
            resultado: "DENEGADO",
            extra: new System.Collections.Generic.Dictionary<string, string>
            {
                ["Permiso"] = permission,
                ["Accion"] = action
            });

        (showDenied ?? DeniedNotifier)(DeniedMessage(action), DeniedTitle);
        return false;
    }

    /// <summary>
    /// Resolvedor del servicio. En runtime viene de <c>App.ServiceProvider</c>;
    /// los tests lo sustituyen por un delegado sintético para simular permisos
    /// sin armar toda la DI.
    /// </summary>
    internal static Func<PermissionService?> ServiceResolver { get; set; } = () =>
        App.ServiceProvider?.GetService<PermissionService>();

    /// <summary>
    /// Notificador del mensaje de acceso denegado. En runtime abre un
    /// CustomMessageBox; los tests lo sustituyen por un no-op para omitir el diálogo.
    /// </summary>
    internal static Action<string, string> DeniedNotifier { get; set; } = (message, title) =>
        CustomMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
}
