/*
 * Loads and stores per-role permission exceptions in the RolPermisosExcepciones table, as section
 * keys mapped to allowed or denied. Every method first ensures the table exists. The read takes
 * rows stored under the plain role, overlays rows stored under the scoped role key when sucursal
 * scoping is on, normalizes aliases, and marks the ancestors of each allowed dotted key as
 * allowed. Writes always go under the scoped role key. A single write removes every equivalent
 * alias row before upserting the normalized section, and the batch write replaces the role's whole
 * set inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;

namespace sistemaStock.Helpers;

public partial class DatabaseHelper
{
    /// <summary>
    /// The result map ignores case in section keys. Scoped rows override the plain-role rows key by
    /// key, and a parent explicitly stored as false is never turned true by an allowed child.
    /// </summary>
    public async Task<Dictionary<string, bool>> GetPermisosExcepcionesParaRolAsync(string rol, CancellationToken cancellationToken = default)
    {
        var swTotal = Stopwatch.StartNew();
        var swEnsure = Stopwatch.StartNew();
        await EnsureRolPermisosExcepcionesTableAsync(cancellationToken);
        swEnsure.Stop();
        // The role is trimmed here because the SQL trims only the stored Rol column, not the
        // parameter. Together with UPPER on both sides, this makes the match ignore case and
        // surrounding spaces.
        rol = rol.Trim();
        // Only SQLite gets an ORDER BY. On SQLite, the read order, and so which duplicate Seccion
        // row wins in BuildMap, follows rowid. Other engines return rows in whatever order they
        // choose.
        var orderByClause = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase)
            ? "ORDER BY rowid"
            : string.Empty;
        var sql = "SELECT Seccion, Permitido FROM RolPermisosExcepciones WHERE UPPER(TRIM(Rol)) = UPPER(@Rol) "
                  + orderByClause;

        // Reads the rows stored under one role key; a repeated Seccion keeps the last row read.
        async Task<Dictionary<string, bool>> BuildMap(string rolKey)
        {
            var filas = await QueryReadAsync<(string Seccion, bool Permitido)>(
                sql,
                new { Rol = rolKey },
                cancellationToken,
                nameof(GetPermisosExcepcionesParaRolAsync));
            var mapa = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var fila in filas)
            {
                // Blank sections are skipped, and the trimmed section text becomes the map key.
                if (!string.IsNullOrWhiteSpace(fila.Seccion))
                    mapa[fila.Seccion.Trim()] = fila.Permitido;
            }
            return mapa;
        }

        var swGlobal = Stopwatch.StartNew();
        var permisos = await BuildMap(rol);
        swGlobal.Stop();

        var scopedMs = 0L;
        // The scoped read runs only when scoping is on. Its entries overwrite the plain-role ones,
        // and then the defaults helper receives the role, the merged map and the scoped map.
        if (ShouldScopeOperationalDataBySucursal())
        {
            var swScoped = Stopwatch.StartNew();
            var scopedPermisos = await BuildMap(GetScopedRolePermissionKey(rol));
            swScoped.Stop();
            scopedMs = swScoped.ElapsedMilliseconds;
            foreach (var item in scopedPermisos)
                permisos[item.Key] = item.Value;
            AccessControlHelper.ApplyMissingScopedPermissionDefaults(rol, permisos, scopedPermisos);
        }

        // Alias handling runs before the ancestor loop, so that loop sees the keys as these two
        // helpers leave them.
        PermissionAliasHelper.NormalizeDictionary(permisos);
        PermissionAliasHelper.ExpandLegacyParentPermissions(permisos);

        // The allowed keys are copied with ToList because the loop writes into permisos, and
        // changing a Dictionary while enumerating it throws. For an allowed "a.b.c", the prefixes
        // "a" and "a.b" become true unless either is already stored as false. A key with no dot
        // has no prefixes.
        foreach (var key in permisos.Where(kv => kv.Value).Select(kv => kv.Key).ToList())
        {
            var parts = key.Split('.');
            for (var i = 1; i < parts.Length; i++)
            {
                var parentKey = string.Join('.', parts, 0, i);
                if (!permisos.TryGetValue(parentKey, out var parentAllowed) || parentAllowed)
                    permisos[parentKey] = true;
            }
        }

        // Slow loads are logged only on MySql. swTotal is still running, so the time checked is
        // the time up to this point, and each phase's time goes in the extra fields. ScopedMs
        // stays 0 when no scoped read ran.
        if (swTotal.ElapsedMilliseconds >= SlowDbFileLogThresholdMs &&
            _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
        {
            AppLog.Advertencia(
                "Permisos",
                "DbLoadSlow",
                "Carga de excepciones de permisos lenta en Nube.",
                "LENTO",
                extra: new Dictionary<string, string>
                {
                    ["Rol"] = rol,
                    ["EnsureMs"] = swEnsure.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                    ["GlobalMs"] = swGlobal.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                    ["ScopedMs"] = scopedMs.ToString(CultureInfo.InvariantCulture),
                    ["PermisosCount"] = permisos.Count.ToString(CultureInfo.InvariantCulture),
                    ["SucursalId"] = SucursalContextHelper.GetCurrentSucursalId().ToString(CultureInfo.InvariantCulture)
                },
                duracionMs: swTotal.ElapsedMilliseconds);
        }

        return permisos;
    }

    /// <summary>
    /// Unlike the read, these deletes match Rol exactly against the scoped key. Seccion is still
    /// compared trimmed and without regard to case.
    /// </summary>
    public async Task GuardarPermisoExcepcionAsync(string rol, string seccion, bool permitido, CancellationToken cancellationToken = default)
    {
        await EnsureRolPermisosExcepcionesTableAsync(cancellationToken);
        rol = GetScopedRolePermissionKey(rol);
        seccion = seccion.Trim();

        // Every equivalent key is deleted before Normalize runs, so old alias rows for the same
        // section do not remain beside the new normalized row.
        foreach (var legacyKey in PermissionAliasHelper.GetAllEquivalentKeys(seccion))
        {
            await ExecuteAsync(
                "DELETE FROM RolPermisosExcepciones WHERE Rol = @Rol AND UPPER(TRIM(Seccion)) = UPPER(@Seccion)",
                new { Rol = rol, Seccion = legacyKey },
                cancellationToken);
        }

        seccion = PermissionAliasHelper.Normalize(seccion);

        // MySql upserts with ON DUPLICATE KEY UPDATE, and any other engine uses the INSERT OR
        // REPLACE form.
        var sql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
            ? @"INSERT INTO RolPermisosExcepciones (Rol, Seccion, Permitido)
              VALUES (@Rol, @Seccion, @Permitido)
              ON DUPLICATE KEY UPDATE Permitido = VALUES(Permitido);"
            : @"INSERT OR REPLACE INTO RolPermisosExcepciones (Rol, Seccion, Permitido)
              VALUES (@Rol, @Seccion, @Permitido);";

        // Permitido is written as 1 or 0, not as a boolean.
        await ExecuteAsync(sql, new { Rol = rol, Seccion = seccion, Permitido = permitido ? 1 : 0 }, cancellationToken);
    }

    /// <summary>
    /// Deletes the rows for the section and all of its equivalent keys under the scoped role key.
    /// Nothing is inserted afterwards.
    /// </summary>
    public async Task EliminarPermisoExcepcionAsync(string rol, string seccion, CancellationToken cancellationToken = default)
    {
        await EnsureRolPermisosExcepcionesTableAsync(cancellationToken);
        rol = GetScopedRolePermissionKey(rol);
        seccion = seccion.Trim();

        foreach (var legacySeccion in PermissionAliasHelper.GetAllEquivalentKeys(seccion))
        {
            await ExecuteAsync(
                "DELETE FROM RolPermisosExcepciones WHERE Rol = @Rol AND UPPER(TRIM(Seccion)) = UPPER(@Seccion)",
                new { Rol = rol, Seccion = legacySeccion },
                cancellationToken);
        }
    }

    public async Task SavePermisosExcepcionesBatchAsync(
        string rol,
        IEnumerable<(string Seccion, bool Permitido)> permisos,
        CancellationToken cancellationToken = default)
    {
        await EnsureRolPermisosExcepcionesTableAsync(cancellationToken);
        await EnsureCompatibilityForWriteAsync(cancellationToken);

        // Blank sections drop out. After trimming and Normalize, DistinctBy keeps the first entry
        // per section ignoring case, so ("x", true) followed by ("X", false) saves only true. The
        // ordinal sort fixes the insert order.
        var items = permisos
            .Where(item => !string.IsNullOrWhiteSpace(item.Seccion))
            .Select(item => (Seccion: PermissionAliasHelper.Normalize(item.Seccion.Trim()), item.Permitido))
            .DistinctBy(item => item.Seccion, StringComparer.OrdinalIgnoreCase)
            .OrderBy(item => item.Seccion, StringComparer.Ordinal)
            .ToList();

        // The scoped key is computed once and used for both the delete and every insert.
        rol = GetScopedRolePermissionKey(rol);

        // The delete-all and the inserts share one transaction. An empty item list leaves the role
        // with no exception rows at all.
        await RunInTransactionAsync(
            async (connection, transaction) =>
            {
                await connection.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM RolPermisosExcepciones WHERE Rol = @Rol;",
                    new { Rol = rol },
                    transaction: transaction,
                    cancellationToken: cancellationToken));

                if (items.Count > 0)
                {
                    var sql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
                        ? @"INSERT INTO RolPermisosExcepciones (Rol, Seccion, Permitido)
                          VALUES (@Rol, @Seccion, @Permitido)
                          ON DUPLICATE KEY UPDATE Permitido = VALUES(Permitido);"
                        : @"INSERT OR REPLACE INTO RolPermisosExcepciones (Rol, Seccion, Permitido)
                          VALUES (@Rol, @Seccion, @Permitido);";

                    foreach (var item in items)
                    {
                        await connection.ExecuteAsync(new CommandDefinition(
                            sql,
                            new { Rol = rol, Seccion = item.Seccion, Permitido = item.Permitido ? 1 : 0 },
                            transaction: transaction,
                            cancellationToken: cancellationToken));
                    }
                }

                // The returned 0 is only the lambda's required result value.
                return 0;
            },
            cancellationToken);
    }
}
