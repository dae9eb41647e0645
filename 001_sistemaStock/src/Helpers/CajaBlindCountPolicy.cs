using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers;

/// <summary>
/// Arqueo ciego: el empleado cierra la caja contando el efectivo sin ver lo esperado. Se activa con la
/// excepción de permisos <c>__Caja.ArqueoCiego</c> del rol; nunca aplica al Administrador.
/// </summary>
public sealed class CajaBlindCountPolicy
{
    public const string ClaveArqueoCiego = "__Caja.ArqueoCiego";

    private readonly IDatabaseHelper _dbHelper;

    public CajaBlindCountPolicy(IDatabaseHelper dbHelper)
    {
        _dbHelper = dbHelper ?? throw new ArgumentNullException(nameof(dbHelper));
    }

    public async Task<bool> IsActiveForCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        var rol = (App.CurrentUser?.Role ?? string.Empty).Trim();
        if (rol.Length == 0 || string.Equals(rol, "Administrador", StringComparison.OrdinalIgnoreCase))
            return false;

        var excepciones = await _dbHelper.GetPermisosExcepcionesParaRolAsync(rol, cancellationToken).ConfigureAwait(false);
        return excepciones.TryGetValue(ClaveArqueoCiego, out var activo) && activo;
    }

    /// <summary>
    /// Lista de permisos a guardar con el arqueo ciego en el valor indicado (sin repetir la clave).
    /// </summary>
    public static List<(string Seccion, bool Permitido)> WithArqueoCiego(
        IEnumerable<(string Seccion, bool Permitido)> permisos,
        bool activo)
    {
        var resultado = new List<(string Seccion, bool Permitido)>();
        foreach (var permiso in permisos ?? Enumerable.Empty<(string Seccion, bool Permitido)>())
        {
            if (!string.Equals(permiso.Seccion, ClaveArqueoCiego, StringComparison.OrdinalIgnoreCase))
                resultado.Add(permiso);
        }

        resultado.Add((ClaveArqueoCiego, activo));
        return resultado;
    }
}
