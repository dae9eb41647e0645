/*
 * Tests offline Cloud continuity on a temporary SQLite copy. The runtime decides for each database
 * call whether to use the copy, to deny it, or to queue a command in the outbox, and writing needs
 * a granted writer lease. The outbox removes duplicate operations, keeps the user id, and can
 * retry or dismiss blocked rows. Its failure classification and report are tested as pure
 * functions.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// La continuidad offline de la Nube sobre una copia local SQLite temporal: qué corre en la copia
    /// local sin conexión, la cola de operaciones (outbox) y las decisiones sobre operaciones bloqueadas.
    /// </summary>
    public sealed class CloudOfflineOutboxTests : IDisposable
    {
        /// <summary>
        /// A separate directory per test instance, so each test's SQLite copy is new.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("cloud-offline-").FullName;

        public CloudOfflineOutboxTests()
        {
            // The provider is static and set again in each constructor. The outbox rows are
            // expected to store this user id of 7.
            CloudOfflineRuntimeService.CurrentUserIdProvider = () => 7;
        }

        public void Dispose()
        {
            // Both SQLite libraries in use keep connection pools, and both are cleared so the
            // files are released before the directory is deleted. A delete that still fails with
            // IOException is ignored.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>La Nube apunta a esta PC; sin monitor, la conexión la decide el runtime.</summary>
        private static CloudOfflineRuntimeService NuevoRuntime()
            => new("Server=127.0.0.1;Port=3306;Database=prueba;Uid=prueba;Pwd=prueba;", null,
                tenantAlias: "prueba", enabled: true, historyDays: 90, writerPolicy: "single_device_per_branch");

        /// <summary>
        /// Builds the local copy with both the normal and the offline schema. It then sets the
        /// runtime's private fields by reflection, which is the only way these tests make the copy
        /// ready and, optionally, grant the lease. Each field name must match the runtime exactly:
        /// GetField returns null for an unknown name, and SetValue then throws
        /// NullReferenceException. A lease renewal time of now keeps the lease current.
        /// </summary>
        private async Task<DatabaseHelper> CopiaLocalAsync(CloudOfflineRuntimeService runtime, bool conPermiso)
        {
            var mirror = new DatabaseHelper($"Data Source={Path.Combine(_dir, "mirror.db")}", "SQLite");
            await mirror.EnsureDatabaseSetupAsync();
            await mirror.EnsureCloudOfflineSchemaReadyAsync();
            var type = typeof(CloudOfflineRuntimeService);
            void Set(string field, object? value) =>
                type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(runtime, value);
            Set("_mirrorDb", mirror);
            Set("_mirrorReady", true);
            if (conPermiso)
            {
                Set("_writerLeaseGranted", true);
                Set("_lastLeaseRenewedUtc", (DateTime?)DateTime.UtcNow);
            }
            return mirror;
        }

        /// <summary>
        /// If SaveClienteAsync does not set the Id, the highest Id in Clientes is read back, so the
        /// outbox link check below has a real row.
        /// </summary>
        private static async Task<Cliente> ClienteLocalAsync(DatabaseHelper mirror)
        {
            var cliente = new Cliente { Nombre = "Ana", RazonSocial = "Ana Pérez", TipoDoc = "DNI", NroDoc = "30111222" };
            await mirror.SaveClienteAsync(cliente, false);
            if (cliente.Id <= 0)
                cliente.Id = await mirror.ExecuteScalarAsync<int>("SELECT MAX(Id) FROM Clientes");
            return cliente;
        }

        [Fact]
        public async Task SinConexion_LeeDeLaCopiaLocal_YEscribeSoloConPermiso()
        {
            var runtime = NuevoRuntime();
            // Marking the connection as lost is what sends the following calls to offline rules.
            runtime.MarkConnectionLostFromInvocationFailure();
            Assert.False(runtime.IsConnected);

            // The argument array copies the method's parameter list: the id, then the cancellation
            // token. Without a copy, a read is refused and reported as offline-unavailable rather
            // than a denied write.
            var sinCopia = runtime.ResolveInvocation(nameof(IDatabaseHelper.GetProductoPorIdAsync), new object?[] { 1, CancellationToken.None });
            Assert.False(sinCopia.Allowed);
            Assert.True(sinCopia.OfflineUnavailable);

            await CopiaLocalAsync(runtime, conPermiso: false);
            var lectura = runtime.ResolveInvocation(nameof(IDatabaseHelper.GetProductoPorIdAsync), new object?[] { 1, CancellationToken.None });
            Assert.True(lectura.Allowed);
            Assert.True(lectura.UseLocal);

            // With a copy but no lease, reads go local, while a save is refused and flagged
            // WriteDenied.
            var escritura = runtime.ResolveInvocation(nameof(IDatabaseHelper.SaveClienteAsync), new object?[] { new Cliente(), false, CancellationToken.None });
            Assert.False(escritura.Allowed);
            Assert.True(escritura.WriteDenied);
        }

        [Fact]
        public async Task ConPermisoOffline_LaEscrituraVaALaCopiaYDejaSuComando()
        {
            var runtime = NuevoRuntime();
            runtime.MarkConnectionLostFromInvocationFailure();
            await CopiaLocalAsync(runtime, conPermiso: true);

            // With the lease, the save runs on the copy and the plan names the outbox command to
            // record afterwards. After a refresh, the snapshot reports writable offline mode.
            var plan = runtime.ResolveInvocation(nameof(IDatabaseHelper.SaveClienteAsync), new object?[] { new Cliente(), true, CancellationToken.None });

            Assert.True(plan.Allowed);
            Assert.True(plan.UseLocal);
            Assert.Equal(CloudOfflineCommandKind.ClientUpsert, plan.PostCommandKind);
            Assert.Equal(CloudOfflineMode.OfflineWritable, (await SnapshotAsync(runtime)).Mode);
        }

        [Fact]
        public async Task SqlCrudaSinConexion_SoloSobreLasTablasDeLaCopia()
        {
            var runtime = NuevoRuntime();
            runtime.MarkConnectionLostFromInvocationFailure();
            await CopiaLocalAsync(runtime, conPermiso: true);

            // The arguments copy ExecuteAsync's parameters: SQL text, parameters, token and a last
            // string. Raw SQL on the runtime's own sync-state table is allowed offline, while the
            // same kind of write to Productos is refused.
            var propia = runtime.ResolveInvocation(nameof(IDatabaseHelper.ExecuteAsync),
                new object?[] { "UPDATE CloudOfflineSyncState SET StateValue = @V WHERE StateKey = @K", null, CancellationToken.None, "" });
            var ajena = runtime.ResolveInvocation(nameof(IDatabaseHelper.ExecuteAsync),
                new object?[] { "UPDATE Productos SET Cantidad = 0", null, CancellationToken.None, "" });

            Assert.True(propia.Allowed);
            Assert.False(ajena.Allowed);
        }

        [Fact]
        public async Task GuardarClienteOffline_EncolaUnaSolaOperacionPorCliente()
        {
            var runtime = NuevoRuntime();
            // The connection is never marked as lost here. AfterOfflineInvocationAsync is called
            // directly with the lease and copy ready.
            var mirror = await CopiaLocalAsync(runtime, conPermiso: true);
            var cliente = await ClienteLocalAsync(mirror);
            var args = new object?[] { cliente, true, CancellationToken.None };

            // Recording the same client twice leaves a single pending row, because the dedupe key
            // is the command type plus the client's sync id.
            await runtime.AfterOfflineInvocationAsync(nameof(IDatabaseHelper.SaveClienteAsync), args, null, CloudOfflineCommandKind.ClientUpsert);
            await runtime.AfterOfflineInvocationAsync(nameof(IDatabaseHelper.SaveClienteAsync), args, null, CloudOfflineCommandKind.ClientUpsert);

            var filas = await mirror.QueryAsync<(string CommandType, string Status, string EntitySyncId, string DedupeKey, int? UsuarioId)>(
                "SELECT CommandType, Status, EntitySyncId, DedupeKey, UsuarioId FROM CloudOfflineOutbox");
            var fila = Assert.Single(filas);
            Assert.Equal("CLIENT_UPSERT", fila.CommandType);
            Assert.Equal("pending", fila.Status);
            Assert.Equal("CLIENT_UPSERT:" + fila.EntitySyncId, fila.DedupeKey);
            Assert.Equal(7, fila.UsuarioId);
            // The same sync id is written back onto the client's row, which links the local record
            // to its queued command. The snapshot counts that one row as pending.
            Assert.Equal(fila.EntitySyncId, await mirror.ExecuteScalarAsync<string>("SELECT OfflineSyncId FROM Clientes WHERE Id = @Id", new { cliente.Id }));
            Assert.Equal(1, runtime.Snapshot.PendingCommands);
        }

        [Fact]
        public async Task OperacionBloqueadaPorCorte_SePuedeReintentarYVuelveALaCola()
        {
            var runtime = NuevoRuntime();
            var mirror = await CopiaLocalAsync(runtime, conPermiso: true);
            var cliente = await ClienteLocalAsync(mirror);
            await runtime.AfterOfflineInvocationAsync(nameof(IDatabaseHelper.SaveClienteAsync),
                new object?[] { cliente, true, CancellationToken.None }, null, CloudOfflineCommandKind.ClientUpsert);
            // Sets the row to blocked after 6 attempts with a connection-reset error, so the block
            // comes from a network cut, not a data conflict.
            await mirror.ExecuteAsync("UPDATE CloudOfflineOutbox SET Status = 'blocked', Attempts = 6, LastError = 'connection reset by peer'");

            // An empty id array is passed to the lookup, and the single blocked row comes back. It
            // is retryable and described as a client operation.
            var bloqueadas = await runtime.GetBlockedCommandDetailsAsync(Array.Empty<long>());
            var bloqueada = Assert.Single(bloqueadas);
            Assert.True(bloqueada.PuedeReintentar);
            Assert.StartsWith("Cliente del ", bloqueada.Descripcion);

            // Retrying returns the number of rows requeued, and the row goes back to pending with
            // its attempts reset to 0.
            Assert.Equal(1, await runtime.RetryBlockedCommandsAsync(bloqueadas));

            var (status, attempts) = (await mirror.QueryAsync<(string Status, int Attempts)>(
                "SELECT Status, Attempts FROM CloudOfflineOutbox")).Single();
            Assert.Equal("pending", status);
            Assert.Equal(0, attempts);
            // La decisión ya tomada no se repite sobre la fila que cambió.
            await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.DismissBlockedCommandsAsync(bloqueadas));
        }

        [Fact]
        public async Task HistorialSinConexion_SeLeeDeLaCopiaYDiceQueQuedaPendiente()
        {
            var runtime = NuevoRuntime();
            var mirror = await CopiaLocalAsync(runtime, conPermiso: false);
            // DedupeKey reuses the operation id, so the three rows do not collide.
            const string insert = "INSERT INTO CloudOfflineOutbox (OperationId, EntitySyncId, TenantAlias, SucursalId, DeviceId, CommandType, PayloadJson, Status, DedupeKey) " +
                                  "VALUES (@Op, @Sync, 'prueba', 1, 'pc', @Command, '{}', @Status, @Op)";
            // The rows are a blocked sale, a pending client and a synced sale.
            await mirror.ExecuteAsync(insert, new { Op = "a", Sync = "venta1", Command = "SALE_CREATE", Status = "blocked" });
            await mirror.ExecuteAsync(insert, new { Op = "b", Sync = "cliente1", Command = "CLIENT_UPSERT", Status = "pending" });
            await mirror.ExecuteAsync(insert, new { Op = "c", Sync = "venta2", Command = "SALE_CREATE", Status = "synced" });
            runtime.MarkConnectionLostFromInvocationFailure();

            // The delegate returns the state unchanged, so what is asserted is what the runtime
            // read from the copy.
            var estado = await runtime.ReadHistoryAsync((db, state) => Task.FromResult(state), CancellationToken.None, true);

            Assert.True(estado.Local);
            Assert.Equal(1, estado.Pending);
            Assert.Equal(1, estado.Blocked);
            // The blocked sale is listed with its status, while the pending client operation does
            // not appear in Operations.
            Assert.Equal("blocked", Assert.Single(estado.Operations, op => op.Key == "venta1").Value);
            Assert.DoesNotContain("cliente1", estado.Operations.Keys);
        }

        [Fact]
        public void FallasDelReplay_ConflictoBloquea_CorteNoCuentaIntento()
        {
            // A message about an update conflict blocks the command.
            Assert.Equal(CloudOfflineRuntimeService.OutboxFailureKind.Blocked,
                CloudOfflineRuntimeService.ClassifyOutboxFailure("CLIENT_UPSERT",
                    new InvalidOperationException("Conflicto de actualización: el cliente local 3 fue modificado en nube.")));
            // A cancellation counts as connectivity and, going by the test name, uses up no
            // attempt.
            Assert.Equal(CloudOfflineRuntimeService.OutboxFailureKind.Connectivity,
                CloudOfflineRuntimeService.ClassifyOutboxFailure("SALE_CREATE", new OperationCanceledException()));
            // Any other error counts as an attempt.
            Assert.Equal(CloudOfflineRuntimeService.OutboxFailureKind.Counted,
                CloudOfflineRuntimeService.ClassifyOutboxFailure("SALE_CREATE", new InvalidOperationException("La venta offline todavía no tiene items persistidos.")));
        }

        [Fact]
        public void ReintentoControlado_SoloPorCorteYEnComandosConDatosConservados()
        {
            // The command type is matched without regard to case or a trailing space. A timeout
            // message qualifies for a controlled retry.
            Assert.True(CloudOfflineRuntimeService.IsControlledRetry("sale_create ", "The command timeout expired after 30s"));
            // A message that mentions a conflict is excluded even when it also mentions a timeout.
            // CAJA_SESSION_OPEN never qualifies, even after a connection reset.
            Assert.False(CloudOfflineRuntimeService.IsControlledRetry("SALE_CREATE", "Conflicto: timeout expired"));
            Assert.False(CloudOfflineRuntimeService.IsControlledRetry("CAJA_SESSION_OPEN", "connection reset"));
        }

        [Fact]
        public void InformeDeBloqueadas_DaElMotivoDeCadaOperacion()
        {
            // Each row gives the operation id, command type, sync id, time, attempts and last
            // error.
            var informe = CloudOfflineRuntimeService.BuildBlockedReport(new[]
            {
                new CloudOfflineRuntimeService.OfflineOutboxRowView("op1", "client_upsert", "s1", DateTime.UtcNow, 1, "Conflicto de actualización"),
                new CloudOfflineRuntimeService.OfflineOutboxRowView("op2", "SALE_CREATE", "s2", DateTime.UtcNow, 6, "error desconocido")
            });

            // A conflict error is reported as "conflicto", and an unknown error after 6 attempts
            // as "reintentos_agotados". Command types are written in upper case.
            Assert.Contains("\"reason\":\"conflicto\"", informe);
            Assert.Contains("\"reason\":\"reintentos_agotados\"", informe);
            Assert.Contains("\"commandType\":\"CLIENT_UPSERT\"", informe);
        }

        /// <summary>
        /// Refreshes first, because the Snapshot property on its own may still hold the state from
        /// before the last change.
        /// </summary>
        private static async Task<CloudOfflineSnapshot> SnapshotAsync(CloudOfflineRuntimeService runtime)
        {
            await runtime.RefreshSnapshotFromExternalStateChangeAsync();
            return runtime.Snapshot;
        }
    }
}
