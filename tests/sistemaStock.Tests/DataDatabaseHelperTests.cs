/*
 * Exercises DatabaseHelper against throwaway SQLite files, and against a MySQL server when the
 * SISTEMASTOCK_TEST_MYSQL variable names one. It also exercises the backup helpers and the backup
 * scheduler. Each test gets its own temporary folder, and SQLite tests usually open the helper
 * through OpenAsync so the schema exists before any operation. The MySQL helpers write connection
 * details into the shared Properties.Settings.Default, and Dispose puts the captured values back
 * so later tests see the original settings. Stock, sale and cash-register tests chain several
 * helper calls in the order the program uses, then assert the resulting balances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using sistemaStock.Helpers;
using sistemaStock.Models;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// DatabaseHelper sobre un archivo SQLite temporal, creado como lo crea el programa.
    /// </summary>
    public sealed class DataDatabaseHelperTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh directory and
        /// never sees another test's database files.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("data-db-").FullName;

        /// <summary>
        /// Every helper in a test points at a file inside _dir; passing a different name, as the
        /// backup test does, keeps a second database beside the default one.
        /// </summary>
        private DatabaseHelper NewHelper(string file = "stock.db") =>
            new DatabaseHelper($"Data Source={Path.Combine(_dir, file)}", "SQLite");

        /// <summary>Como al arrancar el programa: el esquema se asegura antes de operar.</summary>
        private async Task<DatabaseHelper> OpenAsync()
        {
            var db = NewHelper();
            await db.EnsureDatabaseSetupAsync();
            return db;
        }

        // La base MySQL que leen los respaldos sale de Settings: se deja como estaba.
        private readonly (string, int, string, string, string, string) _mySqlAnterior = (
            Properties.Settings.Default.DbHost, Properties.Settings.Default.DbPort, Properties.Settings.Default.DbName,
            Properties.Settings.Default.DbUser, Properties.Settings.Default.DbPassword, Properties.Settings.Default.AppMode);

        /// <summary>
        /// Runs after each test: restores the settings captured at construction, then removes the
        /// temporary folder.
        /// </summary>
        public void Dispose()
        {
            var s = Properties.Settings.Default;
            (s.DbHost, s.DbPort, s.DbName, s.DbUser, s.DbPassword, s.AppMode) = _mySqlAnterior;
            // Pooled SQLite connections can keep the database file open, which would make the
            // directory delete fail; clearing the pools first releases them.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            // A folder that still cannot be deleted is left behind rather than failing a test that
            // already passed.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Builds one string per schema object as "type:name:sql", for example
        /// "table:Productos:CREATE TABLE ...". The fixed ordering lets two snapshots be compared
        /// element by element. Names starting with sqlite_ are engine-managed, such as the sequence
        /// table created by AUTOINCREMENT, and are left out.
        /// </summary>
        private static async Task<List<string>> SchemaAsync(DatabaseHelper db)
        {
            await using var conn = db.GetConnection();
            await conn.OpenAsync();
            return (await conn.QueryAsync<string>(
                "SELECT type || ':' || name || ':' || COALESCE(sql, '') FROM sqlite_master WHERE name NOT LIKE 'sqlite_%' ORDER BY type, name")).ToList();
        }

        // Sin código de barras: el guardado de un producto con código avisa el precio a las vistas
        // abiertas por App, que necesita WPF.
        private static Producto NuevoProducto(string articulo, decimal cantidad) => new()
        {
            Articulo = articulo,
            Marca = "Prueba",
            Cantidad = cantidad,
            PrecioUnitario = 50m,
            PrecioVenta = 100m,
            AlicuotaIva = 21m
        };

        [Fact]
        public async Task Esquema_SeCreaCompleto_YRepetirElSetupNoCambiaNada()
        {
            // The schema is built, captured, rebuilt and captured again; the two snapshots must be
            // identical.
            var db = NewHelper();
            await db.EnsureDatabaseSetupAsync();
            var primero = await SchemaAsync(db);

            // The helper remembers that setup already ran; without this reset the second
            // EnsureDatabaseSetupAsync would not rebuild anything and the comparison would prove
            // nothing.
            db.ResetSetupState();
            await db.EnsureDatabaseSetupAsync();
            var segundo = await SchemaAsync(db);

            // The trailing colon in the prefix makes the name match exactly, so for instance
            // "Ventas" cannot be satisfied by a row for "VentasX".
            foreach (var tabla in new[] { "Productos", "Ventas", "VentaItems", "Clientes", "Usuarios", "CajaSesiones", "Remitos", "NotasAfip", "SchemaPatches", "VentaStockOperaciones" })
                Assert.Contains(primero, s => s.StartsWith("table:" + tabla + ":", StringComparison.Ordinal));
            Assert.Equal(primero, segundo);
        }

        [Fact]
        public async Task PendienteAfipDeUnaTablaVieja_SeConservaAlRehacerLaTabla()
        {
            // A product and a sale are created first so the hand-made AfipPendientes row can refer
            // to an existing sale id.
            var db = await OpenAsync();
            int id = await db.SaveProductoAsync(NuevoProducto("Gorra", 5m), false);
            long ventaId = await db.InsertVentaConItemsAsync(
                "Efectivo", 0m, 100m, null, "Ticket", null, null, null, null, null, null, null, null, null, null,
                null, null, "PES", 1m, 100m, 0m, 0m, null, null, null, null, null, null, null, null, null,
                new[] { new VentaItemInsertRequest { ProductoId = id, Articulo = "Gorra", Cantidad = 1m, PrecioVentaUnitario = 100m, CostoUnitarioAlVender = 50m } });
            await using (var conn = db.GetConnection())
            {
                await conn.OpenAsync();
                // Tabla de una versión vieja: estado en texto y sin Intentos, FechaCreacion ni UltimoIntento.
                await conn.ExecuteAsync(@"DROP TABLE AfipPendientes;
                    CREATE TABLE AfipPendientes (Id INTEGER PRIMARY KEY AUTOINCREMENT, VentaId INTEGER NOT NULL, RequestJson TEXT NOT NULL,
                        EstadoTexto TEXT NULL, UltimoError TEXT NULL, NumeroCbte INTEGER NULL, Cae INTEGER NULL, VtoCae TEXT NULL);
                    INSERT INTO AfipPendientes (VentaId, RequestJson, EstadoTexto, UltimoError) VALUES (@VentaId, '{}', 'Error', 'Sin conexión');", new { VentaId = ventaId });
            }

            // Setup is forced to run again on top of the old-style table, as it would when the
            // program starts over an older database.
            db.ResetSetupState();
            await db.EnsureDatabaseSetupAsync();

            await using var leer = db.GetConnection();
            await leer.OpenAsync();
            // The expected tuple shows the conversion: the text state 'Error' comes back as
            // numeric Estado 1, the new Intentos column starts at 0, and the error text survives
            // unchanged.
            var fila = await leer.QuerySingleAsync<(long VentaId, long Estado, long Intentos, string UltimoError)>(
                "SELECT VentaId, Estado, Intentos, UltimoError FROM AfipPendientes");
            Assert.Equal((ventaId, 1L, 0L, "Sin conexión"), fila);
        }

        [Fact]
        public async Task Producto_SeGuarda_SeEncuentra_YSuStockSeAjusta()
        {
            var db = await OpenAsync();
            var producto = NuevoProducto("Remera", 10m);
            // The false argument is passed on every save in this file; the test only checks that
            // the returned id finds the product again.
            int id = await db.SaveProductoAsync(producto, false);

            var leido = await db.GetProductoPorIdAsync(id);
            Assert.NotNull(leido);
            Assert.Equal("Remera", leido.Articulo);
            Assert.Equal(100m, leido.PrecioVenta);

            // UpdateStockAsync adds the delta and returns the new quantity: 10 + 3 = 13, and
            // GetStockAsync reads the same value back.
            Assert.Equal(13m, await db.UpdateStockAsync(id, 3m));
            Assert.Equal(13m, await db.GetStockAsync(id));
        }

        [Fact]
        public async Task Venta_ConItems_BajaElStock_YLiberarUnaOperacionLoDevuelve()
        {
            var db = await OpenAsync();
            int id = await db.SaveProductoAsync(NuevoProducto("Pantalon", 10m), false);

            // El carrito reserva el stock y la operación de la venta lo registra; la venta lo
            // consume al completarse.
            await db.CreateVentaStockOperationAsync("op-venta", new[] { (id, -2m) });
            await db.UpdateStocksForCartAsync(new[] { (id, -2m) });
            await db.MarkVentaStockOperationAppliedAsync("op-venta");
            long ventaId = await db.InsertVentaConItemsAsync(
                "Efectivo", 0m, 200m, null, "Ticket", null, null, null, null, null, null, null, null, null, null,
                null, null, "PES", 1m, 200m, 0m, 0m, null, null, null, null, null, null, null, null, null,
                new[] { new VentaItemInsertRequest { ProductoId = id, Articulo = "Pantalon", Cantidad = 2m, PrecioVentaUnitario = 100m, CostoUnitarioAlVender = 50m } });
            await db.CompleteVentaStockOperationAsync("op-venta", ventaId);

            Assert.True(ventaId > 0);
            // Stock ends at 10 - 2 = 8, not 6, so inserting the sale itself does not subtract the
            // two units again once the cart has moved them.
            Assert.Equal(8m, await db.GetStockAsync(id));
            var (venta, items) = await db.GetVentaCompletaAsync(ventaId);
            Assert.NotNull(venta);
            Assert.Single(items);

            // Una operación aplicada que no llega a venta devuelve el stock una sola vez.
            await db.CreateVentaStockOperationAsync("op-abandonada", new[] { (id, -3m) });
            await db.UpdateStocksForCartAsync(new[] { (id, -3m) });
            await db.MarkVentaStockOperationAppliedAsync("op-abandonada");
            // After a second reservation of 3 the stock is 8 - 3 = 5.
            Assert.Equal(5m, await db.GetStockAsync(id));
            await db.ReleaseVentaStockOperationAsync("op-abandonada");
            // Releasing twice must give back the 3 units only once: the expected 8 rules out the
            // 11 that a double release would leave.
            await db.ReleaseVentaStockOperationAsync("op-abandonada");
            Assert.Equal(8m, await db.GetStockAsync(id));
        }

        [Fact]
        public async Task ItemsDeUnaVentaSincronizada_SeInsertanUnaSolaVez_YUnaCargaParcialSeRechaza()
        {
            var db = await OpenAsync();
            int id = await db.SaveProductoAsync(NuevoProducto("Medias", 10m), false);
            var item = new VentaItemInsertRequest { ProductoId = id, Articulo = "Medias", Cantidad = 1m, PrecioVentaUnitario = 100m, CostoUnitarioAlVender = 50m };
            // The sale is inserted with no items so the idempotent batch call is the only thing
            // that adds lines.
            long ventaId = await db.InsertVentaConItemsAsync(
                "Efectivo", 0m, 100m, null, "Ticket", null, null, null, null, null, null, null, null, null, null,
                null, null, "PES", 1m, 100m, 0m, 0m, null, null, null, null, null, null, null, null, null,
                Array.Empty<VentaItemInsertRequest>());

            await db.EnsureVentaItemsBatchIdempotentAsync(ventaId, new[] { item });
            // Repeating the same one-item batch leaves a single line.
            await db.EnsureVentaItemsBatchIdempotentAsync(ventaId, new[] { item });
            Assert.Single((await db.GetVentaCompletaAsync(ventaId)).items);

            // A batch of two when one line already exists is rejected with
            // InvalidOperationException instead of adding only the missing line.
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.EnsureVentaItemsBatchIdempotentAsync(ventaId, new[] { item, item }));
        }

        [Fact]
        public async Task DentroDelArranque_LaAperturaDeLaBaseSeInformaComoEtapa()
        {
            // Each stage report is collected through the callback handed to
            // SqliteStartupScope.Begin; the scope covers only the setup call inside the using
            // block.
            var etapas = new List<SqliteStartupStageReport>();
            using (SqliteStartupScope.Begin(etapas.Add))
                await NewHelper().EnsureDatabaseSetupAsync();

            // A first-time open of a new file is expected to succeed on attempt 1 with no retry.
            Assert.Contains(etapas, e => e.Stage == SqliteStartupRetry.StageApertura && e.Attempts == 1 && !e.Retried);
        }

        [Fact]
        public async Task RemitoCobradoEnCuentaCorriente_SeAsientaUnaVez_YNoDejaSaldo()
        {
            var db = await OpenAsync();
            var cliente = new Cliente { RazonSocial = "Cliente de prueba", Nombre = "Cliente de prueba" };
            await db.SaveClienteAsync(cliente, false);

            // Both calls carry the same operation key "op-remito". The second must add nothing, as
            // the movement count below shows.
            await db.FinalizarRemitoCuentaCorrienteAsync(cliente.Id, 7, 1500m, "Ticket", "0001-00000010", "CUENTA_CORRIENTE", "op-remito");
            await db.FinalizarRemitoCuentaCorrienteAsync(cliente.Id, 7, 1500m, "Ticket", "0001-00000010", "CUENTA_CORRIENTE", "op-remito");

            var movimientos = await db.GetMovimientosCuentaCorrienteAsync(cliente.Id);
            // One charge of 1500 and one payment of -1500 are recorded, so the customer balance
            // nets to 0.
            Assert.Equal(2, movimientos.Count);
            Assert.Contains(movimientos, m => m.TipoMovimiento == TipoMovimientoCuenta.Venta && m.Importe == 1500m);
            Assert.Contains(movimientos, m => m.TipoMovimiento == TipoMovimientoCuenta.Pago && m.Importe == -1500m);
            Assert.Equal(0m, await db.GetSaldoClienteAsync(cliente.Id));
        }

        [Fact]
        public async Task RemitoDeUnaVentaSinCliente_SeGuarda()
        {
            var db = await OpenAsync();
            int id = await db.SaveProductoAsync(NuevoProducto("Caja", 10m), false);
            long ventaId = await db.InsertVentaConItemsAsync(
                "Efectivo", 0m, 300m, null, "Ticket", null, null, null, null, null, null, null, null, null, null,
                null, null, "PES", 1m, 300m, 0m, 0m, null, null, null, null, null, null, null, null, null,
                new[] { new VentaItemInsertRequest { ProductoId = id, Articulo = "Caja", Cantidad = 3m, PrecioVentaUnitario = 100m, CostoUnitarioAlVender = 50m } });
            // The sale line id is needed so the remito item can name the line it comes from.
            var linea = Assert.Single((await db.GetVentaCompletaAsync(ventaId)).items);

            // Como lo arma GenerarRemitoVentaWindow sin cliente identificado: ClienteId 0.
            long remitoId = await db.InsertRemitoAsync(new Remito
            {
                Origen = RemitoOrigen.Venta, Estado = RemitoEstado.Emitido, VentaOrigenId = ventaId, ClienteId = 0,
                Items = { new RemitoItem { ProductoId = id, VentaItemOrigenId = linea.Id, Articulo = "Caja", Cantidad = 2m, PrecioUnitario = 100m, Importe = 200m } }
            });

            var remito = await db.GetRemitoAsync(remitoId);
            Assert.Equal(0, remito.ClienteId);
            Assert.Equal(2m, Assert.Single(remito.Items).Cantidad);
        }

        [Fact]
        public async Task ReservaDelCarrito_SinStockSuficiente_SeRechaza()
        {
            var db = await OpenAsync();
            int id = await db.SaveProductoAsync(NuevoProducto("Campera", 1m), false);

            // With 1 unit in stock, a reservation of 2 throws StockInsuficienteException and
            // leaves the stock at 1, not -1.
            await Assert.ThrowsAsync<StockInsuficienteException>(() => db.UpdateStocksForCartAsync(new[] { (id, -2m) }));
            Assert.Equal(1m, await db.GetStockAsync(id));
        }

        [Fact]
        public async Task CajaAbierta_LaAperturaMenosUnRetiroEnEfectivoEsLaCajaEsperada()
        {
            var db = await OpenAsync();
            await db.AddUserAsync(new User { Username = "cajera", PasswordHash = "x", Role = "Administrador" });
            var usuario = await db.GetUserByUsernameAsync("cajera");
            // Terminal T2 keeps this session apart from the one opened on T1 in the other cash
            // test.
            long sesionId = await db.AbrirCajaSesionAsync(new CajaSesion { UsuarioId = usuario.Id, MontoApertura = 1000m, TerminalId = "T2" });
            await db.SaveCajaMovimientoAsync(new CajaMovimiento { CajaSesionId = sesionId, Tipo = "Retiro", Monto = 150m, Metodo = "Efectivo", Fecha = DateTime.UtcNow });

            var resumen = await db.GetResumenCajaSesionActivaAsync(await db.GetCajaSesionActivaAsync(usuario.Id, null, "T2"));
            Assert.Equal(150m, resumen.TotalRetiros);
            // Expected cash is opening minus cash withdrawals: 1000 - 150 = 850.
            Assert.Equal(850m, resumen.CajaEsperada);
        }

        // El cierre arma el reporte de la caja con el usuario en sesión (App.CurrentUser).
        [WindowsFact]
        public async Task Caja_SeAbreYSeCierra()
        {
            var db = await OpenAsync();
            await db.AddUserAsync(new User { Username = "cajero", PasswordHash = "x", Role = "Administrador" });
            var usuario = await db.GetUserByUsernameAsync("cajero");

            long sesionId = await db.AbrirCajaSesionAsync(new CajaSesion { UsuarioId = usuario.Id, MontoApertura = 1000m, TerminalId = "T1" });
            var abierta = await db.GetCajaSesionActivaAsync(usuario.Id, null, "T1");
            // The active session for this user and terminal must be the one just opened.
            Assert.Equal(sesionId, abierta?.Id);

            // Sin ventas ni movimientos la caja esperada es la apertura; contar 980 deja -20.
            await db.CerrarCajaSesionAsync(sesionId, 980m, "Cierre de prueba");
            Assert.Null(await db.GetCajaSesionActivaAsync(usuario.Id, null, "T1"));
            var cerrada = (await db.GetCajaSesionesAsync()).Single(s => s.Id == sesionId);
            Assert.Equal("Cerrada", cerrada.Estado);
            Assert.Equal(1000m, cerrada.MontoEsperadoCierre);
            Assert.Equal(980m, cerrada.MontoContadoCierre);
            // The difference is counted minus expected: 980 - 1000 = -20.
            Assert.Equal(-20m, cerrada.DiferenciaCierre);
        }

        [Fact]
        public async Task Respaldo_SeRestaura_YUnoDanadoNoTocaLosDatosActuales()
        {
            // El respaldo lleva una base con un producto; la carpeta de datos tiene otra base.
            var origen = NewHelper("origen.db");
            // The source database gets one product named "Respaldada", which is what the restored
            // file is checked for at the end.
            await origen.EnsureDatabaseSetupAsync();
            await origen.SaveProductoAsync(NuevoProducto("Respaldada", 4m), false);
            // Pools are cleared so no connection keeps origen.db open while it is copied into the
            // zip.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            string copia = Path.Combine(_dir, "copia.zip");
            using (var zip = ZipFile.Open(copia, ZipArchiveMode.Create))
                zip.CreateEntryFromFile(Path.Combine(_dir, "origen.db"), "Datos/database.db");
            // The damaged archive has the same entry path, but its content is plain text, not a
            // database.
            string danada = Path.Combine(_dir, "danada.zip");
            using (var zip = ZipFile.Open(danada, ZipArchiveMode.Create))
                using (var w = new StreamWriter(zip.CreateEntry("Datos/database.db").Open()))
                    w.Write("no es una base");

            string datos = Directory.CreateDirectory(Path.Combine(_dir, "datos")).FullName;
            string actual = Path.Combine(datos, "database.db");
            string config = Path.Combine(_dir, "user.config");
            // The current data file holds a known text so the test can tell whether the failed
            // restore touched it.
            File.WriteAllText(actual, "datos actuales");
            // Builds the extraction step the restore helper runs, bound to one archive; it
            // overwrites the current data file at actual.
            Action extraer(ZipArchive zip) => () => zip.GetEntry("Datos/database.db")!.ExtractToFile(actual, true);

            // Restoring the damaged archive must throw BackupDatabaseInvalidException, and the
            // current file must keep its original text afterwards.
            using (var zip = ZipFile.OpenRead(danada))
                Assert.Throws<BackupHelper.BackupDatabaseInvalidException>(() =>
                    BackupHelper.RestoreWithValidationAndSafetyCopy(zip, datos, config, null, extraer(zip)));
            Assert.Equal("datos actuales", File.ReadAllText(actual));

            // Restoring the valid archive replaces the current file with the source database.
            using (var zip = ZipFile.OpenRead(copia))
                BackupHelper.RestoreWithValidationAndSafetyCopy(zip, datos, config, null, extraer(zip));
            // The restored file is opened directly, without DatabaseHelper, so no setup step can
            // alter or create data before the count.
            await using var conn = new System.Data.SQLite.SQLiteConnection($"Data Source={actual}");
            await conn.OpenAsync();
            Assert.Equal(1L, await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM Productos WHERE Articulo = 'Respaldada'"));
        }

        [Fact]
        public void RespaldoAutomatico_LaProximaPasadaCuentaDesdeElUltimoIntento_YNuncaNoSePrograma()
        {
            var respaldo = new DateTime(2026, 1, 31, 10, 0, 0);
            // The last attempt is 5 minutes after the last backup, so the two possible starting
            // points give different answers.
            var intento = respaldo.AddMinutes(5);

            // With an attempt recorded, the hourly period counts from the attempt: attempt + 1
            // hour, not backup + 1 hour.
            Assert.True(Services.BackupSchedulerService.TryGetNextAutomaticExecution(respaldo, intento, "Cada 1 hora", out var proxima));
            Assert.Equal(intento.AddHours(1), proxima);
            // With DateTime.MinValue as the attempt, the monthly period counts from the backup
            // itself. The surrounding spaces in the frequency text are tolerated. A backup on the
            // last day of a long month lands on the last day of the shorter next month.
            Assert.True(Services.BackupSchedulerService.TryGetNextAutomaticExecution(respaldo, DateTime.MinValue, " mensualmente ", out proxima));
            Assert.Equal(new DateTime(2026, 2, 28, 10, 0, 0), proxima);
            // "Nunca" yields false, so no next run is scheduled.
            Assert.False(Services.BackupSchedulerService.TryGetNextAutomaticExecution(respaldo, intento, "Nunca", out _));
        }

        [Fact]
        public void RespaldoAutomatico_LaRetencionBorraLosMasViejos_YNoTocaOtrosArchivos()
        {
            string carpeta = Directory.CreateDirectory(Path.Combine(_dir, "respaldos")).FullName;
            // The folder holds three automatic .sicobak backups, an automatic .sql file and a
            // manual .sicobak file.
            foreach (var nombre in new[] { "auto_backup_20260101_100000.sicobak", "auto_backup_20260102_100000.sicobak", "auto_backup_20260103_100000.sicobak", "auto_backup_20260101_090000.sql", "manual.sicobak" })
                File.WriteAllText(Path.Combine(carpeta, nombre), "x");

            // Keeping 2 of the three automatic .sicobak backups deletes exactly one, the oldest by
            // the timestamp in its name. The .sql file has another extension and the manual file
            // lacks the prefix, so neither is deleted.
            Assert.Equal(1, Services.BackupSchedulerService.ApplyRetention(carpeta, "sicobak", 2, null, DateTime.UtcNow));
            // GetFiles does not guarantee an order, so the names are sorted ordinally before
            // comparison.
            Assert.Equal(
                new[] { "auto_backup_20260101_090000.sql", "auto_backup_20260102_100000.sicobak", "auto_backup_20260103_100000.sicobak", "manual.sicobak" },
                Directory.GetFiles(carpeta).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public async Task CodigoDeRecuperacion_SeConsumeUnaSolaVez()
        {
            var db = await OpenAsync();
            await db.AddUserAsync(new User { Username = "admin", PasswordHash = "x", Role = "Administrador" });
            var usuario = await db.GetUserByUsernameAsync("admin");
            // Two hashes are stored for the user, so two unused codes are expected back.
            await db.InsertarCodigosRecuperacionAsync(usuario.Id, new[] { "hash-1", "hash-2" });

            var codigos = await db.ObtenerCodigosRecuperacionSinUsarAsync(usuario.Id);
            Assert.Equal(2, codigos.Count);

            // Marking a code used returns true the first time and false the second, so a code can
            // be consumed only once.
            Assert.True(await db.MarcarCodigoRecuperacionUsadoAsync(codigos[0].Id));
            Assert.False(await db.MarcarCodigoRecuperacionUsadoAsync(codigos[0].Id));
            Assert.Single(await db.ObtenerCodigosRecuperacionSinUsarAsync(usuario.Id));
        }

        /// <summary>
        /// Rama MySQL/MariaDB: la conexión viene de SISTEMASTOCK_TEST_MYSQL (la base de prueba que
        /// arma .ci/run en 127.0.0.1). Sin la variable no hay servidor y la prueba no corre.
        /// </summary>
        [Fact]
        public async Task MySql_EsquemaIdempotente()
        {
            // All assertions run inside EsquemaMySqlAsync; without the environment variable it
            // returns null and the test passes without a server.
            await EsquemaMySqlAsync();
            // Clears pooled MySQL connections opened during setup so they do not stay open after
            // the test.
            MySqlConnector.MySqlConnection.ClearAllPools();
        }

        // En MySQL cada escritura pasa por el control de versión compartido de App.
        [WindowsFact]
        public async Task MySql_UnaVentaBajaElStock()
        {
            // A null helper means no server was configured, and the test ends there.
            var db = await EsquemaMySqlAsync();
            if (db == null)
                return;
            int id = await db.SaveProductoAsync(NuevoProducto("Zapatilla", 10m), false);
            await db.CreateVentaStockOperationAsync("op-mysql", new[] { (id, -4m) });
            await db.UpdateStocksForCartAsync(new[] { (id, -4m) });
            await db.MarkVentaStockOperationAppliedAsync("op-mysql");
            // Same sequence as the SQLite sale test; the stock must end at 10 - 4 = 6.
            long ventaId = await db.InsertVentaConItemsAsync(
                "Efectivo", 0m, 400m, null, "Ticket", null, null, null, null, null, null, null, null, null, null,
                null, null, "PES", 1m, 400m, 0m, 0m, null, null, null, null, null, null, null, null, null,
                new[] { new VentaItemInsertRequest { ProductoId = id, Articulo = "Zapatilla", Cantidad = 4m, PrecioVentaUnitario = 100m, CostoUnitarioAlVender = 50m } });
            await db.CompleteVentaStockOperationAsync("op-mysql", ventaId);

            Assert.Equal(6m, await db.GetStockAsync(id));
            var (venta, items) = await db.GetVentaCompletaAsync(ventaId);
            Assert.NotNull(venta);
            Assert.Single(items);
            MySqlConnector.MySqlConnection.ClearAllPools();
        }

        [Fact]
        public void MySql_RespaldoYRestauracion_DevuelvenLasFilas()
        {
            using var conn = TablaMySqlDePrueba();
            if (conn == null)
                return;
            var archivo = Path.Combine(_dir, "respaldo.sql");
            // CreateBackup reads the server details from Settings, which TablaMySqlDePrueba has
            // just set.
            MySqlBackupHelper.CreateBackup(archivo);
            // Es el volcado SQL completo de mysqldump que la pantalla guarda como .sql.
            Assert.Contains("-- Dump completed", File.ReadAllText(archivo));
            // The rows are deleted so only the restore can bring "uno" and "dos" back.
            conn.Execute("DELETE FROM RespaldoPrueba");

            MySqlBackupHelper.RestoreBackup(archivo);
            Assert.Equal(new[] { "uno", "dos" }, conn.Query<string>("SELECT Nombre FROM RespaldoPrueba ORDER BY Id"));
        }

        [Fact]
        public void MySql_RespaldoCortado_NoSeRestaura()
        {
            using var conn = TablaMySqlDePrueba();
            if (conn == null)
                return;
            var archivo = Path.Combine(_dir, "respaldo.sql");
            // Same setup, but the dump is cut to half its length before restoring.
            MySqlBackupHelper.CreateBackup(archivo);
            var texto = File.ReadAllText(archivo);
            // The range keeps the first half of the characters, so the end of the dump is lost.
            File.WriteAllText(archivo, texto[..(texto.Length / 2)]);

            // The cut dump is rejected with InvalidDataException and the table keeps its two rows.
            Assert.Throws<InvalidDataException>(() => MySqlBackupHelper.RestoreBackup(archivo));
            Assert.Equal(2, conn.ExecuteScalar<int>("SELECT COUNT(*) FROM RespaldoPrueba"));
        }

        [Fact]
        public void MySql_CargaQueFallaAMitad_ReponeLoQueHabia()
        {
            using var conn = TablaMySqlDePrueba();
            if (conn == null)
                return;
            var archivo = Path.Combine(_dir, "respaldo.sql");
            MySqlBackupHelper.CreateBackup(archivo);
            // Row 3 exists only after the backup, so the final check can tell restored data from
            // the data present before the restore.
            conn.Execute("INSERT INTO RespaldoPrueba VALUES (3, 'tres')");
            // Falla después de que el volcado ya borró y volvió a crear la tabla.
            var texto = File.ReadAllText(archivo);
            // Places a primary-key duplicate (Id 1 twice) just before the dump's own insert for
            // the table, so the load fails after the table was recreated.
            File.WriteAllText(archivo, texto.Insert(texto.IndexOf("INSERT INTO `RespaldoPrueba`", StringComparison.Ordinal),
                "INSERT INTO `RespaldoPrueba` VALUES (1,'uno'),(1,'repetido');\n"));

            // The failed load surfaces as InvalidOperationException, and the table ends with the
            // three rows it had before the restore, including "tres", not the two from the backup.
            Assert.Throws<InvalidOperationException>(() => MySqlBackupHelper.RestoreBackup(archivo));
            Assert.Equal(new[] { "uno", "dos", "tres" }, conn.Query<string>("SELECT Nombre FROM RespaldoPrueba ORDER BY Id"));
        }

        // Settings apuntan a la base de prueba, que queda con una tabla de dos filas; null sin servidor.
        private static MySqlConnector.MySqlConnection TablaMySqlDePrueba()
        {
            // The same environment variable decides for every MySQL test whether a server is
            // available.
            var connectionString = Environment.GetEnvironmentVariable("SISTEMASTOCK_TEST_MYSQL");
            if (string.IsNullOrWhiteSpace(connectionString))
                return null;
            // The connection string is split into the fields Settings stores. Port is cast to int
            // because the builder exposes it unsigned. AppMode is set to "Local".
            var cs = new MySqlConnector.MySqlConnectionStringBuilder(connectionString);
            var s = Properties.Settings.Default;
            (s.DbHost, s.DbPort, s.DbName, s.DbUser, s.DbPassword, s.AppMode) = (cs.Server, (int)cs.Port, cs.Database, cs.UserID, cs.Password, "Local");

            // The open connection is returned to the caller, whose using statement disposes it.
            var conn = new MySqlConnector.MySqlConnection(connectionString);
            conn.Open();
            // Recreating the table gives every test the same two starting rows, whatever an
            // earlier run left behind.
            conn.Execute("DROP TABLE IF EXISTS RespaldoPrueba; CREATE TABLE RespaldoPrueba (Id INT PRIMARY KEY, Nombre VARCHAR(40) NOT NULL); " +
                         "INSERT INTO RespaldoPrueba VALUES (1, 'uno'), (2, 'dos');");
            return conn;
        }

        // The schema is made twice on the server and comes out the same; null without a server.
        private static async Task<DatabaseHelper> EsquemaMySqlAsync()
        {
            // Returns null without a server so callers can skip their checks.
            var connectionString = Environment.GetEnvironmentVariable("SISTEMASTOCK_TEST_MYSQL");
            if (string.IsNullOrWhiteSpace(connectionString))
                return null;

            // Every table in the current database is dropped, so setup starts from an empty
            // schema.
            await using (var limpiar = new MySqlConnector.MySqlConnection(connectionString))
            {
                await limpiar.OpenAsync();
                var tablas = (await limpiar.QueryAsync<string>("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE()")).ToList();
                // Foreign key checks are off while dropping, so the tables can go in any order
                // even when others reference them; they are switched back on afterwards.
                await limpiar.ExecuteAsync("SET FOREIGN_KEY_CHECKS = 0");
                foreach (var tabla in tablas)
                    await limpiar.ExecuteAsync($"DROP TABLE IF EXISTS `{tabla}`");
                await limpiar.ExecuteAsync("SET FOREIGN_KEY_CHECKS = 1");
            }

            // Lists every column as "Table.Column:type", ordered so two listings can be compared
            // row by row.
            const string columnasSql = "SELECT CONCAT(TABLE_NAME, '.', COLUMN_NAME, ':', COLUMN_TYPE) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() ORDER BY TABLE_NAME, COLUMN_NAME";
            var db = new DatabaseHelper(connectionString, "MySql");
            // El esquema ya asegurado en esta conexión queda recordado: las tablas se borraron arriba.
            db.ResetSetupState();
            await db.EnsureDatabaseSetupAsync();
            var primero = await db.QueryReadAsync<string>(columnasSql);
            db.ResetSetupState();
            await db.EnsureDatabaseSetupAsync();
            // A Productos.Cantidad column must exist, proving the first pass created the tables,
            // and the second pass must leave every column and type unchanged.
            Assert.Contains(primero, c => c.StartsWith("Productos.Cantidad:", StringComparison.Ordinal));
            Assert.Equal(primero, await db.QueryReadAsync<string>(columnasSql));

            // The helper is returned with the schema in place so a caller can run further
            // operations against it.
            return db;
        }
    }
}
