using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// La bitácora de CAE autorizados: se registra apenas ARCA aprueba y se cierra cuando la base
    /// ya tiene el comprobante.
    /// </summary>
    public class AfipEmisionJournalTests : IDisposable
    {
        private const long Cuit = 20123456786;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), $"afip-journal-{Guid.NewGuid():N}");
        private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"afip-journal-{Guid.NewGuid():N}.db");

        public void Dispose()
        {
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
            foreach (var f in new[] { _dbPath, _dbPath + "-wal", _dbPath + "-shm" })
                try { File.Delete(f); } catch (IOException) { }
        }

        private static AfipEmisionJournalEntry Cae(long numero, DateTime registrado) => new(
            Cuit, false, 6, 3, numero, 74123456789000 + numero, "20260330", "20260320", 1210m, "Venta", "V-" + numero, registrado);

        [Fact]
        public async Task CaeAutorizado_QuedaRegistrado_YSeCierraCuandoLaVentaLoGuarda()
        {
            var journal = new AfipEmisionJournal(_dir);
            var hace10Min = DateTime.UtcNow.AddMinutes(-10);
            Assert.True(journal.TryRegistrar(Cae(125, hace10Min)));
            Assert.True(journal.TryRegistrar(Cae(126, hace10Min.AddSeconds(1))));
            Assert.True(journal.TryRegistrar(Cae(127, DateTime.UtcNow)));
            // Registrar dos veces el mismo número no lo duplica.
            Assert.True(journal.TryRegistrar(Cae(125, hace10Min)));
            Assert.Equal(new long[] { 125, 126, 127 }, journal.Listar(Cuit, false).Select(e => e.Numero));
            Assert.Empty(journal.Listar(Cuit, true));

            var db = new DatabaseHelper($"Data Source={_dbPath}");
            await db.EnsureDatabaseSetupAsync();
            await db.ExecuteAsync("INSERT INTO Ventas (Total, TotalFinal) VALUES (1210, 1210);");
            var ventaId = await db.ExecuteScalarAsync<long>("SELECT MAX(Id) FROM Ventas;");
            await db.UpdateVentaAfipDataAsync(ventaId, 6, 3, 125, 74123456789125, "20260330");

            var rec = await journal.ReconciliarAsync(db, Cuit, false, DateTime.UtcNow);

            Assert.Equal(125, Assert.Single(rec.Cerradas).Numero);
            // El 126 no está en la base: se avisa y se conserva; el 127 es reciente y no se toca.
            Assert.Equal(126, Assert.Single(rec.SinRegistrar).Numero);
            Assert.Equal(new long[] { 126, 127 }, journal.Listar(Cuit, false).Select(e => e.Numero));
            Assert.Contains("00003-00000126", AfipEmisionJournal.ConstruirAvisoSinRegistrar(rec.SinRegistrar));
        }
    }
}
