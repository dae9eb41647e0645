using System;
using System.IO;
using System.Linq;
using System.Threading;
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

        /// <summary>Base sin datos salvo la venta que ya guardó el comprobante 6/3/125.</summary>
        private sealed class BaseConUnaVentaFacturada : NullDatabaseHelper, IDatabaseHelper
        {
            public new Task<long?> GetVentaIdPorAfipAsync(int tipo, int puntoVenta, long numero, CancellationToken cancellationToken = default)
                => Task.FromResult<long?>(tipo == 6 && puntoVenta == 3 && numero == 125 ? 10 : null);
        }

        public void Dispose()
        {
            try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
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

            var rec = await journal.ReconciliarAsync(new BaseConUnaVentaFacturada(), Cuit, false, DateTime.UtcNow);

            Assert.Equal(125, Assert.Single(rec.Cerradas).Numero);
            // El 126 no está en la base: se avisa y se conserva; el 127 es reciente y no se toca.
            Assert.Equal(126, Assert.Single(rec.SinRegistrar).Numero);
            Assert.Equal(new long[] { 126, 127 }, journal.Listar(Cuit, false).Select(e => e.Numero));
            Assert.Contains("00003-00000126", AfipEmisionJournal.ConstruirAvisoSinRegistrar(rec.SinRegistrar));

            journal.MarcarPersistida(Cuit, false, 6, 3, 127);
            Assert.Equal(126, Assert.Single(journal.Listar(Cuit, false)).Numero);
        }
    }
}
