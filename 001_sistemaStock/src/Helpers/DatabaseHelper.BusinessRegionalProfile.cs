/*
 * Saves products and their stock additions atomically, stores and checks the recovery-email
 * one-time code, and creates and confirms the business's regional (country) profile. Product
 * writes go through RunProductWritesAtomicallyAsync. It prepares each product, takes a per-branch
 * lock on SQLite and runs the caller's body inside RunInTransactionAsync. It raises price-change
 * events only after that body returns, and retries once after resetting branch numbering on a
 * duplicate-number error. The recovery code works only on the newest RecuperacionEmail row: the
 * save stores a BCrypt hash, and verification checks expiry, attempts, the pending-change prefix
 * and the hash. The regional profile is a single row with Id 1 that is seeded at setup and
 * confirmed once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using sistemaStock.Models;
using sistemaStock;

namespace sistemaStock.Helpers
{
    // Acceso a la base de datos (MySQL o SQLite). Toda consulta se parametriza siempre;
    // nunca se concatena entrada del usuario al SQL.
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Saves several products with their stock additions as one unit and returns their ids in
        /// the same order as the lines.
        /// </summary>
        public async Task<IReadOnlyList<int>> SaveProductosConStockAsync(
            IReadOnlyList<ProductoConStockLinea> lineas,
            CancellationToken cancellationToken = default)
        {
            // A null list throws, but an empty list returns an empty array without opening a
            // transaction.
            if (lineas == null) throw new ArgumentNullException(nameof(lineas));
            if (lineas.Count == 0) return Array.Empty<int>();

            // The runner needs each product with its edit flag so it can prepare them beforehand
            // and clear their branch numbers if it has to retry.
            var members = lineas.Select(l => (Producto: l.Producto, IsUpdate: l.EsEdicion)).ToList();
            return await RunProductWritesAtomicallyAsync(members, async (connection, transaction, ctx) =>
            {
                var ids = new List<int>(lineas.Count);
                foreach (var linea in lineas)
                {
                    var producto = linea.Producto;
                    // A true result queues the product for price-change events, which the runner
                    // raises only after the transaction body has finished.
                    if (await SaveProductoCoreAsync(connection, transaction, producto, linea.EsEdicion, true, ctx.SucursalId, ctx.ScopeBySucursal, ctx.IsMySql, null, cancellationToken, false))
                        ctx.PriceEvents.Add(producto);
                    // Runs after the save and uses producto.Id as it stands then. The quantity to
                    // add is first passed through PesoHelper.AjustarAPeso.
                    await ApplyCatalogStockDeltaAsync(connection, transaction, producto.Id, producto.Articulo, PesoHelper.AjustarAPeso(linea.CantidadAgregar), ctx.IsTiendaNubeCloud, cancellationToken);
                    // The id list is declared inside the body, so a retried attempt rebuilds it
                    // instead of appending duplicates.
                    ids.Add(producto.Id);
                }
                return ids;
            }, cancellationToken);
        }
        /// <summary>
        /// Saves one product and stamps it with an offline sync identity in the same transaction. A
        /// blank syncId throws before any database work.
        /// </summary>
        internal async Task<int> SaveProductoWithSyncIdAsync(Producto producto, bool isUpdate, string syncId, bool isFamilyParent, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(syncId))
                throw new ArgumentException("La identidad de sincronización es obligatoria.", nameof(syncId));

            var members = new List<(Producto Producto, bool IsUpdate)> { (producto, isUpdate) };
            // The family-parent scope spans the whole write, retries included, and is disposed
            // when the method returns or throws; for non-parents it is null.
            using var parentScope = isFamilyParent ? FamilyParentScope.Begin(producto) : null;
            return await RunProductWritesAtomicallyAsync(members, async (connection, transaction, ctx) =>
            {
                if (await SaveProductoCoreAsync(connection, transaction, producto, isUpdate, true, ctx.SucursalId, ctx.ScopeBySucursal, ctx.IsMySql, null, cancellationToken, false))
                    ctx.PriceEvents.Add(producto);

                // COALESCE makes a row with a null SucursalId count as belonging to the current
                // branch. Without branch scoping the suffix is empty.
                var scope = ctx.ScopeBySucursal ? " AND COALESCE(SucursalId, @SucursalId) = @SucursalId" : string.Empty;
                var parameters = new { SyncId = syncId, Id = producto.Id, SucursalId = ctx.SucursalId };
                await connection.ExecuteAsync(new CommandDefinition("UPDATE Productos SET OfflineSyncId = @SyncId WHERE Id = @Id" + scope, parameters, transaction, cancellationToken: cancellationToken));
                // Reads back inside the same transaction to prove the stamp landed on exactly one
                // row.
                var proof = await connection.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(1) FROM Productos WHERE Id = @Id AND OfflineSyncId = @SyncId" + scope, parameters, transaction, cancellationToken: cancellationToken));
                // A count other than 1, for example 0 when the branch filter excludes the row,
                // throws out of the transaction body.
                if (proof != 1) throw new InvalidOperationException("No se pudo identificar el producto " + producto.Id + " de la nube con su identidad de sincronización; no se guardó nada.");
                return producto.Id;
            }, cancellationToken);
        }
        /// <summary>
        /// Shared runner for product writes: prepares the members, serializes per branch on SQLite,
        /// runs the body in a transaction and publishes price events afterwards.
        /// </summary>
        private async Task<T> RunProductWritesAtomicallyAsync<T>(
            List<(Producto Producto, bool IsUpdate)> members,
            Func<DbConnection, DbTransaction, ProductWriteContext, Task<T>> body,
            CancellationToken cancellationToken)
        {
            // Preparation runs once, before the loop, so a retry reuses the already prepared
            // products.
            foreach (var member in members)
                PrepareProductoForSave(member.Producto, member.IsUpdate);
            var sucursalId = GetScopedProductoSucursalId();
            var scopeBySucursal = ShouldScopeProductosBySucursal();
            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            // Compatibility is ensured before any lock is taken.
            await EnsureCompatibilityForWriteAsync(cancellationToken);
            var originalIds = members.Select(m => m.Producto.Id).ToList();
            // Snapshot of the branch numbers; the reset clears it along with the products' own
            // values.
            var originalNumeros = members.Select(m => m.Producto.NumeroSucursal).ToList();
            // This flag allows exactly one repair-and-retry; a second duplicate-number error is
            // not caught and propagates.
            var repairedNumeroSucursalSequence = false;
            // The loop ends only by returning a result or by an exception.
            while (true)
            {
                SemaphoreSlim seqLock = null;
                // El candado es in-process, así que en MySQL (servidor compartido por
                // varias máquinas) no impide duplicados entre máquinas; SQLite sí es
                // un único archivo local y el candado serializa de verdad.
                if (!isMySql)
                {
                    // One semaphore per branch key, created once and reused across calls; for
                    // example, branch 3 always locks "Productos_3".
                    seqLock = _sequenceLocks.GetOrAdd($"Productos_{sucursalId}", _ => new SemaphoreSlim(1, 1));
                    await seqLock.WaitAsync(cancellationToken);
                }
                try
                {
                    // A fresh context per attempt, so price events queued by a failed attempt are
                    // discarded.
                    var ctx = new ProductWriteContext
                    {
                        SucursalId = sucursalId,
                        ScopeBySucursal = scopeBySucursal,
                        IsMySql = isMySql,
                        IsTiendaNubeCloud = IsTiendaNubeCloudSyncEnabled
                    };
                    var retryResult = await this.RunInTransactionAsync(
                        (connection, transaction) => body(connection, transaction, ctx),
                        ProductWriteMySqlCommandTimeoutSeconds,
                        cancellationToken);
                    // Events are raised after the transaction call returns, so they reflect a
                    // finished write; on SQLite this still happens while the branch lock is held.
                    foreach (var producto in ctx.PriceEvents)
                    {
                        // A null barcode is published as an empty string.
                        var codigo = producto.CodigoBarra ?? string.Empty;
                        App.RaiseProductPriceChanged(codigo, producto.PrecioVenta, 1);
                        App.RaiseProductPriceChanged(codigo, producto.PrecioVenta2, 2);
                        App.RaiseProductPriceChanged(codigo, producto.PrecioVenta3, 3);
                        App.RaiseProductPriceChanged(codigo, producto.PrecioVenta4, 4);
                        App.RaiseProductPriceChanged(codigo, producto.PrecioVenta5, 5);
                    }
                    return retryResult;
                }
                catch (MySqlException ex) when (isMySql && !repairedNumeroSucursalSequence && IsProductoNumeroSucursalDuplicate(ex))
                {
                    // The filter only matches while no repair has been made. The reset runs before
                    // the finally releases the lock, and the next iteration takes the lock again.
                    repairedNumeroSucursalSequence = true;
                    await ResetNumeroSucursalAsync(members, originalNumeros, isMySql, sucursalId, cancellationToken);
                    continue;
                }
                catch (Exception ex) when (!isMySql && !repairedNumeroSucursalSequence && IsProductoNumeroSucursalDuplicateSqlite(ex))
                {
                    // SQLite counterpart of the MySQL duplicate handler, identified by its own
                    // duplicate check.
                    repairedNumeroSucursalSequence = true;
                    await ResetNumeroSucursalAsync(members, originalNumeros, isMySql, sucursalId, cancellationToken);
                    continue;
                }
                finally
                {
                    // seqLock is null on MySQL, so release happens only when a lock was actually
                    // taken.
                    seqLock?.Release();
                }
            }
        }
        // Repara la secuencia de números de la sucursal para reintentar la operación
        // completa de productos.
        private async Task ResetNumeroSucursalAsync(List<(Producto Producto, bool IsUpdate)> members, List<long?> originalNumeros, bool isMySql, int sucursalId, CancellationToken cancellationToken)
        {
            // Clears the caller's snapshot in place; the retry relies on the branch numbers being
            // unset.
            for (var i = 0; i < originalNumeros.Count; i++)
                originalNumeros[i] = null;
            // With NumeroSucursal cleared, the retried save does not resend the numbers that
            // collided.
            foreach (var member in members)
                member.Producto.NumeroSucursal = null;
            // Runs on its own connection through the retry helper, outside the failed transaction.
            await ExecuteWithRetryAsync(async connection =>
            {
                await SyncBranchSequenceFromCurrentMaxAsync(connection, isMySql, "Productos", sucursalId, null, cancellationToken);
                return true;
            }, cancellationToken, "ResetNumeroSucursalAsync");
        }
        // Guarda el OTP pendiente del email de recuperación: solo el hash, el
        // vencimiento y los intentos; nunca el OTP en claro.
        public async Task GuardarOtpEmailPendienteAsync(string emailNuevo, string otpHash, DateTime expiraUtc, CancellationToken ct = default)
        {
            // Null is treated as empty, and surrounding spaces are ignored before the empty check.
            emailNuevo = (emailNuevo ?? string.Empty).Trim();
            if (emailNuevo.Length == 0) throw new ArgumentException("El email de recuperación no puede estar vacío.", nameof(emailNuevo));
            // Reserves a resend slot first; the slot is returned only if storing the code fails,
            // so a successful save keeps it.
            var reserva = RecuperacionEmailReenvioLimiter.Reservar();
            try
            {
            await EnsureRecuperacionEmailTableAsync(ct);
            // Both times are stored as ISO 8601 round-trip strings in UTC, the format the verifier
            // parses with RoundtripKind.
            var expira = expiraUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            // Only the newest row (highest Id) is considered, here and in verification.
            var txt = (await QueryReadAsync<RecuperacionEmailInfo>("SELECT Id, Email, Verificado FROM RecuperacionEmail ORDER BY Id DESC LIMIT 1", new { }, ct)).FirstOrDefault();
            if (txt == null)
            {
                // Fila inicial (se crea junto con el primer email): aún no verificado.
                await ExecuteAsync("INSERT INTO RecuperacionEmail (Email, Verificado, OtpHash, OtpExpiraUtc, OtpIntentos, CreatedAtUtc, UpdatedAtUtc) VALUES (@Email, 0, @OtpHash, @Expira, 0, @Now, @Now)", new { Email = emailNuevo, OtpHash = otpHash, Expira = expira, Now = now }, ct);
            }
            else if (!txt.Verificado)
            {
                // Aún no verificado: se edita la misma fila; el email se actualiza junto con el OTP.
                await ExecuteAsync("UPDATE RecuperacionEmail SET Email = @Email, OtpHash = @OtpHash, OtpExpiraUtc = @Expira, OtpIntentos = 0, UpdatedAtUtc = @Now WHERE Id = @Id", new { Id = txt.Id, Email = emailNuevo, OtpHash = otpHash, Expira = expira, Now = now }, ct);
            }
            else
            {
                // Email ya verificado: el cambio queda pendiente con el prefijo ('chg:') en
                // OtpHash y el email vigente no se toca hasta confirmar el nuevo.
                await ExecuteAsync("UPDATE RecuperacionEmail SET OtpHash = @OtpHash, OtpExpiraUtc = @Expira, OtpIntentos = 0, UpdatedAtUtc = @Now WHERE Id = @Id", new { Id = txt.Id, OtpHash = PendingChangeOtpPrefix + otpHash, Expira = expira, Now = now }, ct);
            }
            }
            catch
            {
                // Gives the reservation back so a failed save does not count against the resend
                // limit, then rethrows the original exception.
                RecuperacionEmailReenvioLimiter.Cancelar(reserva);
                throw;
            }
        }
        // Confirma el OTP del email de recuperación. Si es correcto: guarda el email y lo
        // deja verificado (solo en ese caso vale para recuperar).
        public async Task<bool> ConfirmarEmailRecuperacionAsync(string otp, string emailNuevo, CancellationToken ct = default)
        {
            // An empty email fails without reading the row or using up an attempt.
            emailNuevo = (emailNuevo ?? string.Empty).Trim();
            if (emailNuevo.Length == 0) return false;
            return await VerificarOtpRecuperacionEmailCoreAsync(otp, emailNuevo, ct);
        }
        /// <summary>
        /// Shared check of the stored code. emailAConfirmar is the email to save on success; with
        /// null, a correct code is only consumed and nothing else changes.
        /// </summary>
        private async Task<bool> VerificarOtpRecuperacionEmailCoreAsync(string otp, string emailAConfirmar, CancellationToken ct)
        {
            await EnsureRecuperacionEmailTableAsync(ct);
            otp = (otp ?? string.Empty).Trim();
            // A blank code returns false without counting an attempt.
            if (string.IsNullOrEmpty(otp)) return false;
            var txt = (await QueryReadAsync<RecuperacionEmailInfo>("SELECT Id, Email, Verificado, OtpHash, OtpExpiraUtc, OtpIntentos FROM RecuperacionEmail ORDER BY Id DESC LIMIT 1", new { }, ct)).FirstOrDefault();
            if (txt == null || string.IsNullOrWhiteSpace(txt.OtpHash)) return false;
            // An unparseable or past expiry rejects the code without counting an attempt.
            if (!DateTime.TryParse(txt.OtpExpiraUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expira) || DateTime.UtcNow > expira.ToUniversalTime()) return false;
            // Un OTP con prefijo 'chg:' es un cambio pendiente de un email ya verificado;
            // solo se confirma junto con el email nuevo.
            var esCambioEmail = txt.OtpHash.StartsWith(PendingChangeOtpPrefix, StringComparison.Ordinal);
            // A pending change can only be confirmed together with the new address.
            if (esCambioEmail && emailAConfirmar == null) return false;
            // A code for an email not yet verified only confirms the same email it was sent to.
            if (!esCambioEmail && emailAConfirmar != null && !string.Equals((txt.Email ?? string.Empty).Trim(), emailAConfirmar, StringComparison.OrdinalIgnoreCase)) return false;
            // After five failures the code is locked out. At OtpIntentos 4 one more try is
            // allowed; a failure makes it 5, and every later call returns false until a new code
            // resets the counter to 0.
            if (txt.OtpIntentos >= 5) return false;
            // Strips the prefix so BCrypt sees the plain hash.
            var otpHashReal = esCambioEmail ? txt.OtpHash.Substring(PendingChangeOtpPrefix.Length) : txt.OtpHash;
            bool ok;
            // A malformed stored hash makes Verify throw, which counts as a wrong code.
            try { ok = BCrypt.Net.BCrypt.Verify(otp, otpHashReal); }
            catch { ok = false; }
            if (!ok)
            {
                // The increment runs in SQL on the stored value rather than writing back the value
                // read earlier.
                await ExecuteAsync("UPDATE RecuperacionEmail SET OtpIntentos = OtpIntentos + 1 WHERE Id = @Id", new { Id = txt.Id }, ct);
                return false;
            }
            // OTP correcto: se invalida; si hay un email a confirmar, se guarda y queda verificado.
            var nowChange = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            // Both branches clear the hash, expiry and counter, so a correct code works only once.
            if (emailAConfirmar == null)
                await ExecuteAsync("UPDATE RecuperacionEmail SET OtpHash = NULL, OtpExpiraUtc = NULL, OtpIntentos = 0, UpdatedAtUtc = @Now WHERE Id = @Id", new { Id = txt.Id, Now = nowChange }, ct);
            else
                await ExecuteAsync("UPDATE RecuperacionEmail SET Email = @Email, Verificado = 1, OtpHash = NULL, OtpExpiraUtc = NULL, OtpIntentos = 0, UpdatedAtUtc = @Now WHERE Id = @Id", new { Id = txt.Id, Email = emailAConfirmar, Now = nowChange }, ct);
            return true;
        }
        /// <summary>
        /// Creates the version-floor table on MySQL and the regional profile table on either
        /// engine, then seeds or checks the single profile row.
        /// </summary>
        private async Task EnsureBusinessRegionalProfileSchemaAsync(DbConnection connection, bool isMySql, CancellationToken cancellationToken)
        {
            if (isMySql)
            {
                await connection.ExecuteAsync(new CommandDefinition(@"
                    CREATE TABLE IF NOT EXISTS DatabaseVersionFloor (
                        Id TINYINT NOT NULL,
                        RequiredVersion VARCHAR(255) NOT NULL,
                        DeviceName VARCHAR(191) NULL,
                        UpdatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                        PRIMARY KEY (Id)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;", cancellationToken: cancellationToken));
            }
            var createSql = isMySql
                ? @"CREATE TABLE IF NOT EXISTS BusinessRegionalProfile (
                        Id INT NOT NULL PRIMARY KEY,
                        CountryCode CHAR(2) NULL,
                        Confirmed TINYINT(1) NOT NULL DEFAULT 0
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;"
                : @"CREATE TABLE IF NOT EXISTS BusinessRegionalProfile (
                        Id INTEGER NOT NULL PRIMARY KEY,
                        CountryCode TEXT NULL,
                        Confirmed INTEGER NOT NULL DEFAULT 0
                    );";
            await connection.ExecuteAsync(new CommandDefinition(createSql, cancellationToken: cancellationToken));

            // An existing row is only validated and synced, never reseeded.
            var existing = await connection.QueryFirstOrDefaultAsync<BusinessRegionalProfile>(new CommandDefinition(RegionalProfileSelectSql, cancellationToken: cancellationToken));
            if (existing != null)
            {
                // A confirmed row with an invalid country is logged as blocking and left
                // untouched, without syncing write protection.
                if (existing.Confirmed && !existing.IsConfigured)
                {
                    AppLog.Error("PaisNegocio", "PerfilRegionalInvalido",
                        "El perfil regional está confirmado con un país inválido; la aplicación no opera hasta corregirlo.",
                        new InvalidOperationException("CountryCode='" + (existing.CountryCode ?? "(null)") + "'"),
                        "BLOQUEADO");
                    return;
                }
                // A confirmed Uruguay profile raises the database version floor on every setup
                // pass.
                if (existing.Confirmed && string.Equals(existing.CountryCode, "UY", StringComparison.Ordinal))
                    await PromoteUruguayDatabaseVersionFloorAsync(connection, null, cancellationToken, false);
                await SyncSqliteWriteProtectionAsync(connection, null, existing, cancellationToken);
                return;
            }

            // The row is missing: the country is seeded from whether the database already holds
            // business data.
            var hasLegacyBusinessData = await HasLegacyBusinessDataAsync(connection, isMySql, cancellationToken);
            // A database with existing data is seeded as confirmed Argentina; a new one gets a
            // null, unconfirmed country to be chosen later.
            string seededCountry = hasLegacyBusinessData ? "AR" : null;
            var insertSql = isMySql
                ? @"INSERT IGNORE INTO BusinessRegionalProfile (Id, CountryCode, Confirmed) VALUES (1, @CountryCode, @Confirmed);"
                : @"INSERT OR IGNORE INTO BusinessRegionalProfile (Id, CountryCode, Confirmed) VALUES (1, @CountryCode, @Confirmed);";
            // INSERT IGNORE keeps a row another client may have created in the meantime. Write
            // protection below is synced from the seeded values, not from a reread.
            await connection.ExecuteAsync(new CommandDefinition(insertSql, new { CountryCode = seededCountry, Confirmed = seededCountry != null ? 1 : 0 }, cancellationToken: cancellationToken));
            await SyncSqliteWriteProtectionAsync(
                connection,
                null,
                new BusinessRegionalProfile { CountryCode = seededCountry, Confirmed = seededCountry != null },
                cancellationToken);
            AppLog.Info("PaisNegocio",
                "PerfilRegionalSembrado",
                seededCountry == null ? "Se creó el perfil regional pendiente de país para una base nueva." : "Se creó el perfil regional como Argentina confirmada para una base histórica.",
                "OK", null, null, null, null,
                new Dictionary<string, string>
                {
                    ["CountryCode"] = seededCountry ?? "(pendiente)",
                    ["Legacy"] = seededCountry == null ? "NO" : "SI"
                });
        }
        /// <summary>
        /// Checks Usuarios, Ventas, Productos and Clientes in that order, skipping missing tables.
        /// The first table with at least one row returns true.
        /// </summary>
        private async Task<bool> HasLegacyBusinessDataAsync(DbConnection connection, bool isMySql, CancellationToken cancellationToken)
        {
            foreach (var table in new[] { "Usuarios", "Ventas", "Productos", "Clientes" })
            {
                if (!await TableExistsForEngineAsync(connection, isMySql, table, cancellationToken)) continue;
                // The scalar is null when the table has no rows, so HasValue means at least one
                // row exists.
                var exists = await connection.ExecuteScalarAsync<int?>(new CommandDefinition("SELECT 1 FROM " + table + " LIMIT 1;", cancellationToken: cancellationToken));
                if (exists.HasValue) return true;
            }
            return false;
        }
        public async Task<BusinessRegionalProfile> GetBusinessRegionalProfileAsync(CancellationToken cancellationToken = default)
        {
            // Setup runs first, so the profile row has normally been seeded before it is read.
            await EnsureDatabaseSetupAsync(cancellationToken);
            return await ExecuteWithRetryAsync(async connection => await connection.QueryFirstOrDefaultAsync<BusinessRegionalProfile>(
                new CommandDefinition(RegionalProfileSelectSql, cancellationToken: cancellationToken)),
                cancellationToken, null, "GetBusinessRegionalProfileAsync", true, 0, null);
        }
        /// <summary>
        /// Confirms the business country once. It returns true only when the stored row ends up
        /// confirmed with this same country; for example, a stored confirmed "AR" with a request
        /// for "UY" returns false and changes nothing.
        /// </summary>
        public async Task<bool> SaveBusinessRegionalProfileAsync(string countryCode, CancellationToken cancellationToken = default)
        {
            var normalized = BusinessRegion.NormalizeCountryCode(countryCode);
            return await RunInTransactionAsync(async (connection, transaction) =>
            {
                // On MySQL the read locks the row for this transaction, so two devices confirming
                // at once are serialized.
                var existing = await ReadBusinessRegionalProfileForUpdateAsync(connection, transaction, cancellationToken);
                if (existing == null)
                {
                    var sql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
                        ? @"INSERT IGNORE INTO BusinessRegionalProfile (Id, CountryCode, Confirmed) VALUES (1, @CountryCode, 1);"
                        : @"INSERT OR IGNORE INTO BusinessRegionalProfile (Id, CountryCode, Confirmed) VALUES (1, @CountryCode, 1);";
                    await connection.ExecuteAsync(new CommandDefinition(sql, new { CountryCode = normalized }, transaction, cancellationToken: cancellationToken));
                    // Rereads after INSERT IGNORE, because the insert may have kept a different
                    // row written by another device.
                    var created = await ReadBusinessRegionalProfileForUpdateAsync(connection, transaction, cancellationToken);
                    // Si otro dispositivo ya guardó una fila distinta, INSERT IGNORE no la sobrescribe.
                    if (created == null || !created.Confirmed || !created.IsConfigured || !string.Equals(created.CountryCode, normalized, StringComparison.Ordinal))
                        return false;
                    // Only a newly confirmed Uruguay raises the version floor, inside the same
                    // transaction.
                    if (string.Equals(normalized, "UY", StringComparison.Ordinal))
                        await PromoteUruguayDatabaseVersionFloorAsync(connection, transaction, cancellationToken, true);
                    await SyncSqliteWriteProtectionAsync(connection, transaction, created, cancellationToken);
                    AppLog.Info("PaisNegocio", "PerfilRegionalConfirmado", "Se confirmó el país del negocio en la base compartida.", "OK", null, null, null, null, new Dictionary<string, string> { ["CountryCode"] = normalized });
                    return true;
                }
                if (existing.Confirmed)
                {
                    // A confirmed but invalid country throws instead of being overwritten.
                    if (!existing.IsConfigured)
                        throw new InvalidOperationException("El perfil regional de la base está confirmado con un país inválido. No se sobrescribe automáticamente; revisalo con soporte.");
                    // An already confirmed valid country is never changed: the result only reports
                    // whether it matches the request.
                    return string.Equals(existing.CountryCode, normalized, StringComparison.Ordinal);
                }
                // The WHERE clause lets the update proceed only if the row is still unconfirmed,
                // has no country, or already holds the requested one.
                var updateSql = @"UPDATE BusinessRegionalProfile
                       SET CountryCode = @CountryCode, Confirmed = 1
                       WHERE Id = 1 AND (Confirmed = 0 OR CountryCode IS NULL OR CountryCode = @CountryCode);";
                if (await connection.ExecuteAsync(new CommandDefinition(updateSql, new { CountryCode = normalized }, transaction, cancellationToken: cancellationToken)) == 0)
                {
                    // No row changed, so success depends on whether the current row already holds
                    // the same confirmed, valid country.
                    var current = await ReadBusinessRegionalProfileForUpdateAsync(connection, transaction, cancellationToken);
                    return current != null && current.Confirmed && current.IsConfigured && string.Equals(current.CountryCode, normalized, StringComparison.Ordinal);
                }
                if (string.Equals(normalized, "UY", StringComparison.Ordinal))
                    await PromoteUruguayDatabaseVersionFloorAsync(connection, transaction, cancellationToken, true);
                // Write protection is synced from the values just written rather than from a
                // reread.
                await SyncSqliteWriteProtectionAsync(connection, transaction, new BusinessRegionalProfile { CountryCode = normalized, Confirmed = true }, cancellationToken);
                AppLog.Info("PaisNegocio", "PerfilRegionalConfirmado", "Se confirmó el país del negocio en la base compartida.", "OK", null, null, null, null, new Dictionary<string, string> { ["CountryCode"] = normalized });
                return true;
            }, cancellationToken);
        }
        private async Task<BusinessRegionalProfile> ReadBusinessRegionalProfileForUpdateAsync(DbConnection connection, DbTransaction transaction, CancellationToken cancellationToken)
        {
            // MySQL uses the locking select; SQLite uses the plain select.
            var sql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase) ? RegionalProfileSelectForUpdateSql : RegionalProfileSelectSql;
            return await connection.QueryFirstOrDefaultAsync<BusinessRegionalProfile>(new CommandDefinition(sql, transaction: transaction, cancellationToken: cancellationToken));
        }
    }
}
