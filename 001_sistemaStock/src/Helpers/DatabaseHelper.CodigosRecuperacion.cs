/*
 * Stores and checks account-recovery data and repairs duplicated sale numbering. Recovery codes
 * are kept only as BCrypt hashes in CodigosRecuperacion and are retired by setting IsUsed rather
 * than by deleting rows. A conditional UPDATE consumes a code and a reverse UPDATE returns it,
 * while AlmacenamientoCodigosRecuperacionHelper keeps a local copy of the plain codes in step. The
 * recovery e-mail lives in RecuperacionEmail, where the newest row holds the OTP hash, its expiry
 * and an attempt counter. Most methods first ensure their table exists; the normalization routines
 * share a caller's open connection, and a helper creates indexes idempotently on MySQL or SQLite.
 */
using BCrypt.Net;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using QRCoder;
using sistemaStock.Models;
using System.Transactions;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Obtiene la factura AFIP asociada a una venta (si existe).
        /// </summary>
        public async Task<FacturaAfip?> GetFacturaAfipByVentaIdAsync(long ventaId, CancellationToken ct = default)
        {
            // One stopwatch is passed to both LogQuery calls, so both stages are measured from the
            // same starting point.
            var sw = Stopwatch.StartNew();
            await EnsureDatabaseSetupAsync(ct);
            LogQuery("Setup de base asegurado para buscar factura AFIP.", new Dictionary<string, string>
            {
                ["Stage"] = "EnsureDatabaseSetup"
            }, sw);

            // SELECT * is mapped onto FacturaAfip. No ORDER BY is given, so if several rows share
            // the VentaId, the row returned first is whichever the engine yields.
            var rows = await QueryReadAsync<FacturaAfip>(
                "SELECT * FROM FacturasAfip WHERE VentaId = @Id",
                new { Id = ventaId },
                ct,
                nameof(GetFacturaAfipByVentaIdAsync));

            LogQuery("Consulta de factura AFIP ejecutada.", new Dictionary<string, string>
            {
                ["Stage"] = "QueryFacturaAfip",
                ["Rows"] = rows.Count.ToString()
            }, sw);

            // Returns null when the sale has no invoice row; otherwise the first mapped row.
            return rows.FirstOrDefault();
        }

        public async Task<bool> TieneCodigosRecuperacionSinUsarAsync(int userId, CancellationToken ct = default)
        {
            await EnsureCodigosRecuperacionTableAsync(ct);
            // The count is read as a 64-bit scalar and turned into a yes/no answer; a user with no
            // rows at all gives 0 and therefore false.
            return await ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM CodigosRecuperacion WHERE UserId = @UserId AND IsUsed = 0",
                new { UserId = userId },
                ct,
                nameof(TieneCodigosRecuperacionSinUsarAsync)) > 0;
        }

        public async Task<List<CodigoRecuperacion>> ObtenerCodigosRecuperacionSinUsarAsync(int userId, CancellationToken ct = default)
        {
            await EnsureCodigosRecuperacionTableAsync(ct);
            // Returns an empty list when the user has no unused codes.
            // ConsumirCodigoRecuperacionAsync relies on this and calls it twice, before and after
            // inserting a rehashed code.
            return await QueryReadAsync<CodigoRecuperacion>(
                "SELECT Id, UserId, CodeHash, IsUsed FROM CodigosRecuperacion WHERE UserId = @UserId AND IsUsed = 0",
                new { UserId = userId },
                ct,
                nameof(ObtenerCodigosRecuperacionSinUsarAsync));
        }

        public async Task InsertarCodigosRecuperacionAsync(int userId, IEnumerable<string> codeHashes, CancellationToken ct = default)
        {
            await EnsureCodigosRecuperacionTableAsync(ct);
            // Each hash is inserted by its own statement outside any transaction, so a failure
            // partway keeps the rows already written. An empty sequence inserts nothing.
            foreach (var hash in codeHashes)
            {
                await ExecuteAsync(
                    "INSERT INTO CodigosRecuperacion (UserId, CodeHash, IsUsed) VALUES (@UserId, @CodeHash, 0)",
                    new { UserId = userId, CodeHash = hash },
                    ct,
                    nameof(InsertarCodigosRecuperacionAsync));
            }
        }

        /// <summary>
        /// Reemplaza todos los códigos sin usar del usuario por un juego recién generado.
        ///
        /// SEGURIDAD (anti-replay): los anteriores NUNCA se borran —quedan con <c>IsUsed = 1</c>—
        /// y se vacía la copia local encriptada. Esto evita que un juego filtrado siga siendo
        /// válido.
        /// </summary>
        public async Task ReemplazarCodigosRecuperacionAsync(int userId, IEnumerable<string> codeHashes, CancellationToken ct = default)
        {
            // The sequence is materialized once, so the emptiness check and the inserts inside the
            // transaction see the same hashes. A null argument throws before the database is
            // touched.
            var hashes = (codeHashes ?? throw new ArgumentNullException(nameof(codeHashes))).ToList();
            // An empty set is rejected because the transaction would otherwise retire every unused
            // code and add none, leaving the user with no usable code.
            if (hashes.Count == 0)
            {
                throw new ArgumentException("Se necesita al menos un código nuevo para reemplazar el juego anterior.", nameof(codeHashes));
            }

            await EnsureCodigosRecuperacionTableAsync(ct);

            // Baja lógica de los sin usar + alta del juego nuevo, atómico: o queda el juego
            // entero o queda el viejo entero. Sin esto, borrar viejo / insertar nuevo por
            // separado dejaría, ante una falla a mitad, un usuario sin códigos de recuperación.
            await RunInTransactionAsync<int>(async (conn, tx) =>
            {
                // Retires every still-unused code of this user in one statement; rows already used
                // are not touched.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE CodigosRecuperacion SET IsUsed = 1 WHERE UserId = @UserId AND IsUsed = 0",
                    new { UserId = userId },
                    tx,
                    cancellationToken: ct));

                // The inserts run on the same transaction as the UPDATE, so a rollback undoes both
                // together.
                foreach (var hash in hashes)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        "INSERT INTO CodigosRecuperacion (UserId, CodeHash, IsUsed) VALUES (@UserId, @CodeHash, 0)",
                        new { UserId = userId, CodeHash = hash },
                        tx,
                        cancellationToken: ct));
                }

                // The integer result is not used; it only satisfies the return type of the
                // delegate passed to RunInTransactionAsync<int>.
                return 0;
            }, ct);

            // Ya están invalidados en BD: vaciar la copia local es una defensa en profundidad
            // y no debe tumbar la regeneración por un fallo de E/S.
            try
            {
                // Reached only after the transaction completes; if the transaction throws, the
                // local copy is left as it was.
                AlmacenamientoCodigosRecuperacionHelper.LimpiarCodigos();
            }
            catch (Exception ex)
            {
                // The exception is logged with its message and swallowed, so the method still
                // returns normally.
                AppLog.Advertencia("Seguridad", "CodigosRecuperacion", "No se pudo vaciar la copia local de los codigos anulados.", "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = ex.Message });
            }
        }

        /// <summary>
        /// Verifica un código consumiéndolo mediante <see cref="ConsumirCodigoRecuperacionAsync"/>:
        /// si es válido queda marcado como usado.
        /// </summary>
        public async Task<bool> VerificarCodigoRecuperacionAsync(int userId, string code, CancellationToken ct = default)
        {
            // Gives true only when a code was actually consumed. The consumed record is discarded
            // here, so callers of this method cannot hand it to DevolverCodigoRecuperacionAsync.
            return await ConsumirCodigoRecuperacionAsync(userId, code, ct) != null;
        }

        /// <summary>
        /// Tries the database hashes first and then the local plain copy. It returns a record
        /// holding the row Id, the user and the removed local entry, which
        /// DevolverCodigoRecuperacionAsync can use to undo the consumption.
        /// </summary>
        public async Task<CodigoRecuperacionConsumido?> ConsumirCodigoRecuperacionAsync(int userId, string code, CancellationToken ct = default)
        {
            // Normalizes input so that, for example, " ab12 " and "AB12" match the same code;
            // local entries are normalized the same way before comparison. A null code throws
            // here.
            code = code.Trim().ToUpperInvariant();
            await EnsureCodigosRecuperacionTableAsync(ct);

            // Each unused row costs one BCrypt verification, so the work grows with the number of
            // unused codes the user holds.
            var unusedCodes = await ObtenerCodigosRecuperacionSinUsarAsync(userId, ct);
            foreach (var cr in unusedCodes)
            {
                // Verify hashes the candidate with the salt stored in each row's hash, so matching
                // is done row by row and cannot be pushed into the SQL query.
                if (BCrypt.Net.BCrypt.Verify(code, cr.CodeHash))
                {
                    // The conditional UPDATE can lose to a concurrent consumer of the same row; in
                    // that case the loop simply moves on to the remaining rows.
                    if (await MarcarCodigoRecuperacionUsadoAsync(cr.Id, ct))
                    {
                        // The entry is looked up before it is removed so its exact stored text can
                        // be put back if the consumption is later returned.
                        var entradaLocalQuitada = AlmacenamientoCodigosRecuperacionHelper.BuscarEntrada(code);
                        AlmacenamientoCodigosRecuperacionHelper.QuitarCodigo(code);
                        return new CodigoRecuperacionConsumido(cr.Id, userId, entradaLocalQuitada);
                    }
                }
            }

            // Validamos también contra la copia encriptada local para poder marcar el código
            // como usado aunque no esté en la base.
            var localCodes = AlmacenamientoCodigosRecuperacionHelper.CargarCodigos();
            // Reached only when no database row was matched and consumed.
            foreach (var plain in localCodes)
            {
                var normalized = plain.Trim().ToUpperInvariant();
                // The comparison is plain string equality on the normalized forms.
                if (normalized == code)
                {
                    // A local entry whose code already has a used row in the database is not
                    // accepted.
                    var usados = await QueryReadAsync<CodigoRecuperacion>(
                        "SELECT Id, UserId, CodeHash, IsUsed FROM CodigosRecuperacion WHERE UserId = @UserId AND IsUsed = 1",
                        new { UserId = userId },
                        ct,
                        nameof(ConsumirCodigoRecuperacionAsync));
                    // A match against any used row means the code was already spent, for example
                    // through the database path, while its local entry survived. That case is
                    // refused.
                    if (usados.Any(r => BCrypt.Net.BCrypt.Verify(code, r.CodeHash)))
                    {
                        return null;
                    }

                    // BCrypt uses a fresh random salt, so this hash never equals an existing one
                    // as a string. That is why the new row is found by verification below instead
                    // of by hash equality.
                    var rehash = BCrypt.Net.BCrypt.HashPassword(normalized);
                    // The code is inserted as unused so it can go through the same conditional
                    // marking used in the first phase.
                    await InsertarCodigosRecuperacionAsync(userId, new[] { rehash }, ct);

                    // Buscar el recién insertado y marcarlo como usado
                    var refreshed = await ObtenerCodigosRecuperacionSinUsarAsync(userId, ct);
                    // Takes the first unused row that verifies, which is the row just inserted
                    // unless another unused row already held the same code.
                    var newEntry = refreshed.FirstOrDefault(r => BCrypt.Net.BCrypt.Verify(code, r.CodeHash));
                    if (newEntry != null)
                    {
                        // If the marking fails, the loop continues and the method ends with null;
                        // the row inserted above stays unused.
                        if (await MarcarCodigoRecuperacionUsadoAsync(newEntry.Id, ct))
                        {
                            AlmacenamientoCodigosRecuperacionHelper.QuitarCodigo(code);
                            // Unlike the database path, the restorable entry here is the local
                            // string as stored, before normalization.
                            return new CodigoRecuperacionConsumido(newEntry.Id, userId, plain);
                        }
                    }
                }
            }

            // Null means no database hash was consumed and no local entry was accepted.
            return null;
        }

        public async Task<bool> DevolverCodigoRecuperacionAsync(CodigoRecuperacionConsumido consumido, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(consumido);

            await EnsureCodigosRecuperacionTableAsync(ct);
            // The row is reset only if it belongs to the recorded user and is still used, so a
            // second return of the same record changes nothing.
            var filas = await ExecuteNonQueryAsync(
                "UPDATE CodigosRecuperacion SET IsUsed = 0 WHERE Id = @Id AND UserId = @UserId AND IsUsed = 1",
                new { Id = consumido.CodigoId, UserId = consumido.UserId },
                ct,
                operationName: nameof(DevolverCodigoRecuperacionAsync));
            // When no row was reset, the local copy is left untouched and false is returned.
            if (filas <= 0)
            {
                return false;
            }

            // The local entry is restored only when the record carries a non-blank one.
            if (!string.IsNullOrWhiteSpace(consumido.EntradaLocalQuitada))
            {
                AlmacenamientoCodigosRecuperacionHelper.RestaurarEntrada(consumido.EntradaLocalQuitada);
            }

            return true;
        }

        public async Task<bool> MarcarCodigoRecuperacionUsadoAsync(int codeId, CancellationToken ct = default)
        {
            await EnsureCodigosRecuperacionTableAsync(ct);
            // Atomico: solo marca si seguia sin usar.
            var filas = await ExecuteNonQueryAsync(
                "UPDATE CodigosRecuperacion SET IsUsed = 1 WHERE Id = @Id AND IsUsed = 0",
                new { Id = codeId },
                ct,
                operationName: nameof(MarcarCodigoRecuperacionUsadoAsync));
            // True only for the call whose UPDATE changed the row.
            return filas > 0;
        }

        public async Task EnsureRecuperacionEmailTableAsync(CancellationToken cancellationToken = default)
        {
            // Opens its own connection, which await using disposes when the method ends, separate
            // from any connection the caller holds.
            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            // Any engine name other than MySql, compared without regard to case, gets SQLite
            // column syntax.
            var isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            var identityType = isMySql ? "INT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
            var textType = isMySql ? "VARCHAR(255)" : "TEXT";
            var intType = isMySql ? "TINYINT" : "INTEGER";
            // Table options are appended after the closing parenthesis and are used only on MySQL.
            var mysqlOptions = isMySql
                ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci"
                : "";

            // CREATE TABLE IF NOT EXISTS makes the call safe to repeat, and most methods below run
            // it before every access. Dates are stored as text holding the round-trip strings
            // written by the methods below.
            await connection.ExecuteAsync(new CommandDefinition(
                $"""
                CREATE TABLE IF NOT EXISTS RecuperacionEmail (
                    Id {identityType},
                    Email {textType} NOT NULL,
                    Verificado {intType} NOT NULL DEFAULT 0,
                    OtpHash {textType} NULL,
                    OtpExpiraUtc {textType} NULL,
                    OtpIntentos {intType} NOT NULL DEFAULT 0,
                    CreatedAtUtc {textType} NULL,
                    UpdatedAtUtc {textType} NULL
                ){mysqlOptions};
                """,
                cancellationToken: cancellationToken));
        }

        public async Task<RecuperacionEmailInfo?> ObtenerRecuperacionEmailAsync(CancellationToken ct = default)
        {
            await EnsureRecuperacionEmailTableAsync(ct);
            // ORDER BY Id DESC LIMIT 1 selects the newest row; an empty table yields null.
            var rows = await QueryReadAsync<RecuperacionEmailInfo>(
                "SELECT Id, Email, Verificado FROM RecuperacionEmail ORDER BY Id DESC LIMIT 1",
                new { },
                ct,
                nameof(ObtenerRecuperacionEmailAsync));
            return rows.FirstOrDefault();
        }

        /// <summary>
        /// Id de la fila de <c>RecuperacionEmail</c> o null si no existe.
        /// </summary>
        private async Task<int?> ObtenerRecuperacionEmailRowIdAsync(CancellationToken ct)
        {
            // Uses the same newest-row rule as ObtenerRecuperacionEmailAsync, so reads and updates
            // address the same row.
            return await ExecuteScalarAsync<int?>(
                "SELECT Id FROM RecuperacionEmail ORDER BY Id DESC LIMIT 1",
                new { },
                ct,
                nameof(ObtenerRecuperacionEmailRowIdAsync));
        }

        /// <summary>
        /// Guarda la huella del OTP y su vencimiento.
        /// - Si aún no existe fila y <paramref name="crearSiNoExiste"/> es false no hace nada.
        /// - Al reenviar, reinicia el contador de intentos para no bloquear al usuario tras fallos
        ///   del intento previo.
        /// </summary>
        public async Task GuardarOtpRecuperacionEmailAsync(string email, string otpHash, DateTime expiraUtc, bool crearSiNoExiste, CancellationToken ct = default)
        {
            await EnsureRecuperacionEmailTableAsync(ct);
            // ToUniversalTime leaves Utc values as they are and converts Local and Unspecified
            // values as local time. The invariant round-trip format then writes an ISO 8601
            // string.
            var expira = expiraUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            // The row is looked up before any reservation, so the early return below happens
            // without touching the resend limiter.
            var rowId = await ObtenerRecuperacionEmailRowIdAsync(ct);
            if (rowId is null && !crearSiNoExiste)
            {
                return; // No existe ninguna fila: no se siembra un registro sin verificar.
            }

            // La reserva marca el tiempo en que se permitió el reenvío; hay que revertirla si la
            // escritura falla, porque si no la cooldown arranca pero no quedó ningún código
            // pendiente.
            var reserva = RecuperacionEmailReenvioLimiter.Reservar();
            try
            {
                // Three outcomes: with no row, a new unverified row is inserted. With a row and
                // crearSiNoExiste, the e-mail and OTP are both overwritten. Otherwise only the OTP
                // changes. Each outcome sets the attempt counter to 0, and Verificado is left as
                // it is on updates.
                if (rowId is null)
                {
                    await ExecuteAsync(
                        "INSERT INTO RecuperacionEmail (Email, Verificado, OtpHash, OtpExpiraUtc, OtpIntentos, CreatedAtUtc, UpdatedAtUtc) VALUES (@Email, 0, @OtpHash, @Expira, 0, @Now, @Now)",
                        new { Email = email, OtpHash = otpHash, Expira = expira, Now = now },
                        ct,
                        nameof(GuardarOtpRecuperacionEmailAsync));
                }
                else if (crearSiNoExiste)
                {
                    await ExecuteAsync(
                        "UPDATE RecuperacionEmail SET Email = @Email, OtpHash = @OtpHash, OtpExpiraUtc = @Expira, OtpIntentos = 0, UpdatedAtUtc = @Now WHERE Id = @Id",
                        new { Id = rowId, Email = email, OtpHash = otpHash, Expira = expira, Now = now },
                        ct,
                        nameof(GuardarOtpRecuperacionEmailAsync));
                }
                else
                {
                    await ExecuteAsync(
                        "UPDATE RecuperacionEmail SET OtpHash = @OtpHash, OtpExpiraUtc = @Expira, OtpIntentos = 0, UpdatedAtUtc = @Now WHERE Id = @Id",
                        new { Id = rowId, OtpHash = otpHash, Expira = expira, Now = now },
                        ct,
                        nameof(GuardarOtpRecuperacionEmailAsync));
                }
            }
            catch
            {
                // The reservation is undone only on failure; on success it stays in place. A bare
                // throw rethrows the original exception with its stack trace.
                RecuperacionEmailReenvioLimiter.Cancelar(reserva);
                throw;
            }
        }

        /// <summary>
        /// Verifica el OTP de recuperación.
        /// </summary>
        public async Task<bool> VerificarOtpRecuperacionEmailAsync(string otp, CancellationToken ct = default)
        {
            return await VerificarOtpRecuperacionEmailCoreAsync(otp, null, ct);
        }

        /// <summary>
        /// Marca la dirección de recuperación como verificada e invalida el OTP pendiente.
        /// </summary>
        public async Task MarcarEmailVerificadoAsync(CancellationToken ct = default)
        {
            await EnsureRecuperacionEmailTableAsync(ct);
            var rowId = await ObtenerRecuperacionEmailRowIdAsync(ct);
            // With no row there is nothing to mark, and the method returns without any effect or
            // error.
            if (rowId is null)
            {
                return;
            }

            // One statement sets Verificado and clears the OTP hash, expiry and attempts together,
            // so none of these fields is left half-updated.
            await ExecuteAsync(
                "UPDATE RecuperacionEmail SET Verificado = 1, OtpHash = NULL, OtpExpiraUtc = NULL, OtpIntentos = 0, UpdatedAtUtc = @Now WHERE Id = @Id",
                new { Id = rowId, Now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
                ct,
                nameof(MarcarEmailVerificadoAsync));
        }

        /// <summary>
        /// Runs three repair passes on the caller's connection in a fixed order: internal sale
        /// numbers, AFIP fields on sales, then the invoice table.
        /// </summary>
        private async Task NormalizeExistingDataAsync(DbConnection conn, bool isMySql, CancellationToken ct)
        {
            await NormalizeNumeroInternoAsync(conn, isMySql, ct);
            await NormalizeAfipComprobantesAsync(conn, ct);
            await NormalizeFacturasAfipAsync(conn, ct);
        }

        private async Task NormalizeNumeroInternoAsync(DbConnection conn, bool isMySql, CancellationToken ct)
        {
            // Null SucursalId is treated as branch 1, and null or empty numbers are ignored. Only
            // pairs of branch and number that occur more than once are returned.
            var duplicados = await conn.QueryAsync<(int SucursalId, string Numero)>(new CommandDefinition(
                """
                SELECT COALESCE(SucursalId, 1) AS SucursalId, NumeroInterno
                                    FROM Ventas
                                    WHERE NumeroInterno IS NOT NULL AND NumeroInterno <> ''
                                    GROUP BY COALESCE(SucursalId, 1), NumeroInterno
                                    HAVING COUNT(*) > 1
                """,
                cancellationToken: ct));

            foreach (var dup in duplicados)
            {
                var ventasDuplicadas = await conn.QueryAsync<long>(new CommandDefinition(
                    """
                    SELECT Id
                                            FROM Ventas
                                            WHERE NumeroInterno = @Numero
                                              AND COALESCE(SucursalId, 1) = @SucursalId
                                            ORDER BY Id
                    """,
                    new { Numero = dup.Numero, SucursalId = dup.SucursalId },
                    cancellationToken: ct));

                // The lowest Id keeps its number and every later Id is renumbered. For example,
                // sales 5, 9 and 12 sharing a number: 5 stays, while 9 and 12 each get a new one.
                var ids = ventasDuplicadas.ToList();
                for (int i = 1; i < ids.Count; i++)
                {
                    // A new number is requested again for each row, after the previous UPDATE,
                    // rather than computed once for the whole group.
                    var nuevoNum = await GetNextNumeroInternoAsync(conn, isMySql, ct);
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE Ventas SET NumeroInterno = @Nuevo WHERE Id = @Id",
                        new { Nuevo = nuevoNum, Id = ids[i] },
                        cancellationToken: ct));
                }
            }
        }

        private async Task NormalizeAfipComprobantesAsync(DbConnection conn, CancellationToken ct)
        {
            // Sales with no AFIP voucher number are skipped. The others are grouped by type, point
            // of sale and number.
            var duplicados = await conn.QueryAsync<(int Tipo, int Pto, long Nro)>(new CommandDefinition(
                @"SELECT TipoComprobanteAfip AS Tipo, PuntoVentaAfip AS Pto, NumeroComprobanteAfip AS Nro
                                    FROM Ventas
                                    WHERE NumeroComprobanteAfip IS NOT NULL
                                    GROUP BY TipoComprobanteAfip, PuntoVentaAfip, NumeroComprobanteAfip
                                    HAVING COUNT(*) > 1",
                cancellationToken: ct));

            foreach (var dup in duplicados)
            {
                var ventas = await conn.QueryAsync<long>(new CommandDefinition(
                    "SELECT Id FROM Ventas WHERE TipoComprobanteAfip=@Tipo AND PuntoVentaAfip=@Pto AND NumeroComprobanteAfip=@Nro ORDER BY Id",
                    new { dup.Tipo, dup.Pto, dup.Nro },
                    cancellationToken: ct));

                var ids = ventas.ToList();
                for (int i = 1; i < ids.Count; i++)
                {
                    // In each duplicated group, every sale except the lowest Id loses its voucher
                    // fields together with its CAE and CAE due date, so no sale keeps a CAE
                    // without its voucher.
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE Ventas SET TipoComprobanteAfip=NULL, PuntoVentaAfip=NULL, NumeroComprobanteAfip=NULL, Cae=NULL, CaeVencimiento=NULL WHERE Id=@Id",
                        new { Id = ids[i] },
                        cancellationToken: ct));
                }
            }
        }

        private async Task NormalizeFacturasAfipAsync(DbConnection conn, CancellationToken ct)
        {
            var duplicados = await conn.QueryAsync<(int TipoCbte, int PtoVta, long NroCbte)>(new CommandDefinition(
                @"SELECT TipoCbte, PtoVta, NroCbte
                                    FROM FacturasAfip
                                    GROUP BY TipoCbte, PtoVta, NroCbte
                                    HAVING COUNT(*) > 1",
                cancellationToken: ct));

            foreach (var dup in duplicados)
            {
                var ventaIds = await conn.QueryAsync<long>(new CommandDefinition(
                    "SELECT VentaId FROM FacturasAfip WHERE TipoCbte=@Tipo AND PtoVta=@Pto AND NroCbte=@Nro ORDER BY VentaId",
                    new { Tipo = dup.TipoCbte, Pto = dup.PtoVta, Nro = dup.NroCbte },
                    cancellationToken: ct));

                // Duplicates are resolved per sale, not per row. For VentaIds 3, 3 and 7, Distinct
                // gives [3, 7], so the rows of sale 7 are deleted and both rows of sale 3 remain.
                var ids = ventaIds.Distinct().ToList();
                for (int i = 1; i < ids.Count; i++)
                {
                    // Deletes every invoice row of that sale, including any row outside the
                    // duplicated voucher.
                    await conn.ExecuteAsync(new CommandDefinition(
                        "DELETE FROM FacturasAfip WHERE VentaId=@VentaId",
                        new { VentaId = ids[i] },
                        cancellationToken: ct));
                }
            }
        }

        /// <summary>
        /// Index, table and column names are written straight into the SQL text because identifiers
        /// cannot be bound as parameters. A missing table makes the call do nothing.
        /// </summary>
        private async Task CreateIndexSafeAsync(DbConnection conn, bool isMySql, string indexName, string tableName, string columnList, bool unique = false, CancellationToken ct = default)
        {
            if (isMySql)
            {
                // The table check runs only when the connection really is a MySqlConnection;
                // otherwise the method goes straight to the index lookup.
                if (conn is MySqlConnection mysqlConn && !await MySqlTableExistsAsync(mysqlConn, tableName, ct))
                    return;

                // Check existence
                var checkSql = """

                                                SELECT COUNT(*) 
                                                FROM information_schema.statistics 
                                                WHERE table_schema = DATABASE() 
                                                  AND table_name = @Table 
                                                  AND index_name = @Idx;
                        """;
                // information_schema.statistics holds one row per indexed column, so any count
                // above zero means the index already exists in the current schema.
                var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(checkSql, new { Table = tableName, Idx = indexName }, cancellationToken: ct));
                if (count == 0)
                {
                    // Reached only when no index of that name exists on the table.
                    var createSql = $"{(unique ? "CREATE UNIQUE INDEX" : "CREATE INDEX")} {indexName} ON {tableName}({columnList});";
                    await conn.ExecuteAsync(new CommandDefinition(createSql, cancellationToken: ct));
                }
            }
            else
            {
                // As in the MySQL branch, the table check runs only for a SQLite connection.
                if (IsSqliteConnection(conn) && !await SqliteTableExistsAsync(conn, tableName, ct))
                    return;

                var create = $"{(unique ? "CREATE UNIQUE INDEX" : "CREATE INDEX")} IF NOT EXISTS {indexName} ON {tableName}({columnList});";
                int attempt = 0;
                // A schema-changed error is retried at most twice, after 50 ms and then 100 ms; a
                // third such error, or any other exception, propagates.
                while (true)
                {
                    try
                    {
                        await conn.ExecuteAsync(new CommandDefinition(create, cancellationToken: ct));
                        break;
                    }
                    catch (SQLiteException ex) when (ex.ResultCode == SQLiteErrorCode.Schema && attempt < 2)
                    {
                        attempt++;
                        await Task.Delay(50 * attempt, ct);
                    }
                    catch (SQLiteException ex) when (ex.ResultCode == SQLiteErrorCode.Error && ex.Message.IndexOf("no such table", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Ocurre cuando la tabla todavía no existe; se ignora el error.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the single product Id in a one-element array and reuses the multi-product query
        /// with the same date range.
        /// </summary>
        public Task<IEnumerable<VentaItem>> GetVentasPorProductoAsync(int productoId, DateTime desde, DateTime hasta) =>
            GetVentasPorProductosAsync(new[] { productoId }, desde, hasta);
    }
}
