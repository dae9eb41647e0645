using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    /// <summary>
    /// Permisos del usuario actual. Administrador puede todo; para los demás roles vale la
    /// excepción guardada en la base (RolPermisosExcepciones, ya normalizada por sucursal y
    /// alias) y, si no hay, el valor por defecto de AccessControl. Sin usuario o ante un error se
    /// deniega. Los permisos de cada rol se guardan en memoria hasta <see cref="InvalidateCache"/>.
    /// </summary>
    public class PermissionService
    {
        private readonly IDatabaseHelper _db;
        private readonly AccessControlSettings _defaults;
        private readonly ConcurrentDictionary<string, Task<Dictionary<string, bool>>> _porRol =
            new(StringComparer.OrdinalIgnoreCase);

        public PermissionService(IDatabaseHelper db, IOptions<AccessControlSettings> options)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            var configurados = options?.Value;
            _defaults = configurados is { Count: > 0 } ? configurados : AccessControlHelper.LoadFromAppSettings();
        }

        public Task<bool> HasPermissionAsync(string permission) => HasPermissionAsync(permission, CancellationToken.None);

        public async Task<bool> HasPermissionAsync(string permission, CancellationToken cancellationToken)
        {
            var user = App.CurrentUser;
            if (user == null || string.IsNullOrWhiteSpace(permission))
                return false;
            if (DatabaseHelper.IsAdministradorRole(user.Role))
                return true;

            try
            {
                var excepciones = await GetPermisosRolAsync(user.Role, cancellationToken).ConfigureAwait(false);
                return Resolver(user.Role, permission, excepciones);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLog.Error("Permisos", "ConsultarPermiso",
                    "No se pudieron leer los permisos del rol; se deniega.", ex,
                    resultado: "DENEGADO",
                    extra: new Dictionary<string, string> { ["Permiso"] = permission, ["Rol"] = user.Role ?? string.Empty });
                return false;
            }
        }

        /// <summary>
        /// Una excepción guardada (por la clave o cualquiera de sus alias) gana; si no hay, decide
        /// la lista de roles por defecto de la clave. Una clave sin excepción ni valor por defecto
        /// se deniega.
        /// </summary>
        internal bool Resolver(string? role, string permission, IReadOnlyDictionary<string, bool> excepciones)
        {
            var rol = (role ?? string.Empty).Trim();
            var claves = PermissionAliasHelper.GetAllEquivalentKeys(permission.Trim()).ToList();
            foreach (var clave in claves)
            {
                if (excepciones.TryGetValue(clave, out var permitido))
                    return permitido;
            }

            foreach (var clave in claves)
            {
                if (_defaults.TryGetValue(clave, out var roles) && roles != null)
                    return roles.Contains(rol, StringComparer.OrdinalIgnoreCase);
            }

            return false;
        }

        public Task WarmUpCurrentUserAsync(CancellationToken cancellationToken = default)
        {
            var user = App.CurrentUser;
            return user == null ? Task.CompletedTask : WarmUpUserAsync(user, cancellationToken);
        }

        public async Task WarmUpUserAsync(User user, CancellationToken cancellationToken = default)
        {
            if (user == null || DatabaseHelper.IsAdministradorRole(user.Role))
                return;
            await GetPermisosRolAsync(user.Role, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Descarta los permisos en memoria (cambio de usuario, de sucursal o de permisos). Con
        /// <paramref name="recargar"/> se vuelven a leer en segundo plano los del usuario actual.
        /// </summary>
        public void InvalidateCache(string reason, bool recargar = true)
        {
            _porRol.Clear();
            AppLog.Info("Permisos", "InvalidarCache", "Se descartaron los permisos en memoria.",
                extra: new Dictionary<string, string> { ["Motivo"] = reason ?? string.Empty });
            if (!recargar) return;

            _ = Task.Run(async () =>
            {
                try { await WarmUpCurrentUserAsync().ConfigureAwait(false); }
                catch (Exception ex)
                {
                    AppLog.Advertencia("Permisos", "RecargarCache",
                        "No se pudieron recargar los permisos: " + ex.GetType().Name, resultado: "FALLA");
                }
            });
        }

        private async Task<Dictionary<string, bool>> GetPermisosRolAsync(string role, CancellationToken cancellationToken)
        {
            var rol = (role ?? string.Empty).Trim();
            var carga = _porRol.GetOrAdd(rol, r => _db.GetPermisosExcepcionesParaRolAsync(r, CancellationToken.None));
            try
            {
                return await carga.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // Una lectura fallida no queda en memoria: la próxima consulta reintenta.
                _porRol.TryRemove(new KeyValuePair<string, Task<Dictionary<string, bool>>>(rol, carga));
                throw;
            }
        }
    }
}
