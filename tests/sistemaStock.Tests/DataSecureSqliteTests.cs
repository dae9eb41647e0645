using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// La base local cifrada, abierta como la abre el arranque (la clave va directa: el archivo de
    /// clave usa DPAPI, que solo existe en Windows).
    /// </summary>
    public sealed class DataSecureSqliteTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("data-secure-").FullName;

        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private string Abrir(byte clave) => SecureSqliteDatabase.EnsureMainDatabase(
            _dir, Path.Combine(_dir, "database.db"), Path.Combine(_dir, "database.db.enc"),
            Path.Combine(_dir, "dbkey.dat"), Enumerable.Repeat(clave, 32).ToArray());

        [Fact]
        public async Task BaseLocal_SeGuardaCifrada_YOtraClaveNoLaAbre()
        {
            var db = new DatabaseHelper(Abrir(7), "SQLite");
            await db.EnsureDatabaseSetupAsync();
            await db.SaveClienteAsync(new Cliente { RazonSocial = "Almacén Norte", Nombre = "Almacén Norte" }, false);
            Assert.NotNull(await db.GetClientePorRazonSocialAsync("Almacén Norte"));
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

            var cabecera = new byte[15];
            using (var archivo = File.OpenRead(Path.Combine(_dir, SecureSqliteDatabase.SecureDatabaseFileName)))
                archivo.ReadExactly(cabecera);
            Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(cabecera));

            Assert.Throws<SqliteRecoveryRequiredException>(() => Abrir(9));
        }
    }
}
