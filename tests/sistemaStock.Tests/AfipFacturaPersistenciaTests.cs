/*
 * Tests AfipFacturaPersistenceHelper.PersistAsync against a FacturasAfip table in a temporary
 * SQLite file. Each test saves one authorized invoice built by Autorizada and then tries a second
 * write. Saving the same response again leaves a single row. A different voucher for the same sale
 * throws AfipVentaFacturaDistintaException and keeps the stored CAE. Reusing the number for
 * another sale throws InvalidOperationException naming the sale that owns it. The helper receives
 * the open connection with a null transaction.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using sistemaStock.Helpers;
using sistemaStock.Models;
using Xunit;

namespace sistemaStock.Tests
{
    public class AfipFacturaPersistenciaTests : IDisposable
    {
        private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"afip-facturas-{Guid.NewGuid():N}.db");
        /// <summary>
        /// The connection stays open for the whole test. Dispose closes it and clears the pools so
        /// the file can be deleted.
        /// </summary>
        private readonly SQLiteConnection _conn;

        public AfipFacturaPersistenciaTests()
        {
            _conn = new SQLiteConnection($"Data Source={_dbPath}");
            _conn.Open();
            // The two UNIQUE constraints allow one invoice per sale and one sale per voucher type,
            // point of sale and number. The tests cover a clash on each of them.
            _conn.Execute(@"CREATE TABLE FacturasAfip (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, VentaId INTEGER NOT NULL UNIQUE,
                PtoVta INTEGER, TipoCbte INTEGER, NroCbte INTEGER, Cae INTEGER, VtoCae TEXT, PdfPath TEXT,
                FechaEmisionCbte TEXT, TotalIVA NUMERIC, TotalNeto NUMERIC, TotalCbte NUMERIC, Resultado TEXT,
                Observaciones TEXT, Concepto INTEGER, DocTipoReceptor INTEGER, DocNroReceptor INTEGER,
                NombreReceptor TEXT, CondicionIVAReceptor INTEGER, MonedaId TEXT, MonedaCotizacion NUMERIC,
                DomicilioReceptor TEXT, UNIQUE (TipoCbte, PtoVta, NroCbte));");
        }

        public void Dispose()
        {
            _conn.Dispose();
            SQLiteConnection.ClearAllPools();
            try { File.Delete(_dbPath); } catch (IOException) { }
        }

        /// <summary>
        /// Only the sale, the voucher number and the CAE vary between calls. The totals stay
        /// consistent, 1000 + 210 = 1210, with result "A".
        /// </summary>
        private static FacturaAfip Autorizada(long ventaId, long numero, long cae) => new()
        {
            VentaId = ventaId,
            PtoVta = 3,
            TipoCbte = 6,
            NroCbte = numero,
            Cae = cae,
            VtoCae = "20260330",
            FechaEmisionCbte = "20260320",
            TotalNeto = 1000m,
            TotalIVA = 210m,
            TotalCbte = 1210m,
            Resultado = "A",
            Concepto = 1,
            DocTipoReceptor = 99,
            DocNroReceptor = 0,
            CondicionIVAReceptor = 5
        };

        [Fact]
        public async Task RespuestaConCae_QuedaGuardadaEnLaVenta()
        {
            await AfipFacturaPersistenceHelper.PersistAsync(_conn, null, Autorizada(10, 125, 74123456789012), CancellationToken.None);
            // Guardar otra vez la misma respuesta (reintento tras un corte) no duplica la fila.
            await AfipFacturaPersistenceHelper.PersistAsync(_conn, null, Autorizada(10, 125, 74123456789012), CancellationToken.None);

            var guardada = await _conn.QuerySingleAsync<FacturaAfip>("SELECT * FROM FacturasAfip WHERE VentaId = 10");
            Assert.Equal(74123456789012, guardada.Cae);
            Assert.Equal(125, guardada.NroCbte);
            Assert.Equal("20260330", guardada.VtoCae);
            Assert.Equal(1210m, guardada.TotalCbte);
            // After the repeated save the table still holds one row.
            Assert.Equal(1, await _conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM FacturasAfip"));
        }

        [Fact]
        public async Task OtroComprobanteParaLaMismaVenta_NoPisaElCaeGuardado()
        {
            await AfipFacturaPersistenceHelper.PersistAsync(_conn, null, Autorizada(10, 125, 74123456789012), CancellationToken.None);

            var ex = await Assert.ThrowsAsync<AfipVentaFacturaDistintaException>(() =>
                AfipFacturaPersistenceHelper.PersistAsync(_conn, null, Autorizada(10, 126, 74999999999999), CancellationToken.None));
            Assert.Contains("no lo descartes", ex.MensajeUsuario);
            // The rejected write for voucher 126 leaves the original CAE in place.
            Assert.Equal(74123456789012, await _conn.ExecuteScalarAsync<long>("SELECT Cae FROM FacturasAfip WHERE VentaId = 10"));
        }

        [Fact]
        public async Task NumeroYaUsadoPorOtraVenta_InformaLaVentaDuena()
        {
            await AfipFacturaPersistenceHelper.PersistAsync(_conn, null, Autorizada(10, 125, 74123456789012), CancellationToken.None);

            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                AfipFacturaPersistenceHelper.PersistAsync(_conn, null, Autorizada(11, 125, 74123456789012), CancellationToken.None));
            // Sale 11 reuses type 6, point of sale 3 and number 125, which sale 10 already holds.
            Assert.Contains("ya está asociado a la venta 10", ex.Message);
        }
    }
}
