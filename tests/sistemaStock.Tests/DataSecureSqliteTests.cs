/*
 * Checks that the main SQLite database is stored encrypted when it is opened through
 * SecureSqliteDatabase.EnsureMainDatabase. It also checks that a different key is refused, and
 * that a file encrypted under the older text form of the key is migrated and opened. Each test
 * works in its own temporary directory and builds its key by repeating one byte 32 times.
 * Connection pools are cleared before the files are touched, so no pooled handle keeps them open.
 */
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
        /// <summary>
        /// Each test gets a fresh directory because xUnit creates one class instance per test, so
        /// tests never share database files.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("data-secure-").FullName;

        public void Dispose()
        {
            // Pooled connections can hold the files open, so clearing them first lets the delete
            // go through; an IOException that still happens is ignored so cleanup never fails a
            // test.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Returns the connection string that EnsureMainDatabase yields for these four paths.
        /// Calling it with 7 and then 9 gives two different 32-byte keys for the same files.
        /// </summary>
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
            // Releases the pooled connection so the file can be read raw and then reopened with
            // another key.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

            // A plain SQLite file begins with the 15 ASCII bytes "SQLite format 3". Reading
            // exactly that many bytes and finding something else shows the stored file is not
            // plain SQLite.
            var cabecera = new byte[15];
            using (var archivo = File.OpenRead(Path.Combine(_dir, SecureSqliteDatabase.SecureDatabaseFileName)))
                archivo.ReadExactly(cabecera);
            Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(cabecera));

            // Reopening the same files with a different key must raise
            // SqliteRecoveryRequiredException rather than open or recreate the database.
            Assert.Throws<SqliteRecoveryRequiredException>(() => Abrir(9));
        }

        [Fact]
        public void BaseLocal_CifradaConLaClaveAnterior_SeMigraYAbre()
        {
            // La clave anterior era la misma clave en Base64, como texto.
            var ruta = Path.Combine(_dir, SecureSqliteDatabase.SecureDatabaseFileName);
            // Builds a URI data source with SQLCipher parameters, passing the key as the escaped
            // Base64 text of the same 32 bytes.
            var origen = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = new Uri(ruta).AbsoluteUri + "?cipher=sqlcipher&legacy=4&key="
                    + Uri.EscapeDataString(Convert.ToBase64String(Enumerable.Repeat((byte)7, 32).ToArray())),
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate,
                Cache = Microsoft.Data.Sqlite.SqliteCacheMode.Private
            }.ToString();
            using (var conexion = SecureSqliteDatabase.CreateConnection(origen))
            {
                conexion.Open();
                using var comando = conexion.CreateCommand();
                comando.CommandText = "CREATE TABLE Clientes (Id INTEGER PRIMARY KEY, RazonSocial TEXT); INSERT INTO Clientes (RazonSocial) VALUES ('Almacén Norte');";
                comando.ExecuteNonQuery();
            }
            // Drops the pooled connection so EnsureMainDatabase meets a closed file.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

            // Opening with the raw key must find the row that was written under the text key,
            // which shows the migration kept the data.
            using var abierta = SecureSqliteDatabase.CreateConnection(Abrir(7));
            abierta.Open();
            using var consulta = abierta.CreateCommand();
            consulta.CommandText = "SELECT RazonSocial FROM Clientes;";
            Assert.Equal("Almacén Norte", consulta.ExecuteScalar());
        }
    }
}
