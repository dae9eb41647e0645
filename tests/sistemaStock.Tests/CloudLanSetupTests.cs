/*
 * Tests setting up a LAN connection: a connection code that round-trips and rejects altered text.
 * It also covers the MySQL config the installer writes and reads back, and the inspection of a
 * machine that already runs another MySQL service.
 */
using sistemaStock.Helpers;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    public class CloudLanSetupTests
    {
        [Fact]
        public void CodigoDeConexion_SeArmaYSeLeeIgual()
        {
            // The fields are host, port, database, user and password.
            var info = new LanConnectionInfo("192.168.1.20", 3307, "prirato", "cajero", "Cl4ve-Segura");

            var code = LanConnectionCode.Create(info);

            Assert.StartsWith("SICO1-", code);
            // A code that starts with "SICO1-" still parses when lowercased, and the parsed record
            // equals the original by value.
            Assert.True(LanConnectionCode.TryParse(code.ToLowerInvariant(), out var leido, out var error), error);
            Assert.Equal(info, leido);
        }

        [Fact]
        public void CodigoDeConexion_Alterado_SeRechaza()
        {
            var code = LanConnectionCode.Create(new LanConnectionInfo("10.0.0.5", 3306, "prirato", "prirato", "abc"));
            // Changes only the last character, to '1' if it was '0' and to '0' otherwise. The
            // changed code must fail to parse and give a null result.
            var alterado = code[..^1] + (code[^1] == '0' ? '1' : '0');

            Assert.False(LanConnectionCode.TryParse(alterado, out var leido, out _));
            Assert.Null(leido);
        }

        [Fact]
        public void MyIni_DeLaInstalacion_GuardaRutasYPuerto()
        {
            // The predicate always returns false, and the result is asserted to be non-null.
            var folders = MySqlServerSetup.ChooseFolders(@"C:\Program Files", @"C:\ProgramData", _ => false)!;

            var ini = MySqlServerSetup.BuildIni(folders, 3307, "256M");

            // Paths are written with forward slashes inside quotes. The server listens on all
            // interfaces so that other machines can connect.
            Assert.Contains("basedir=\"C:/Program Files/MySQL/MySQL Server 8.0\"", ini);
            Assert.Contains("bind-address=0.0.0.0", ini);
            // Splitting on CRLF and reading the port back returns 3307, the same value that was
            // written.
            Assert.Equal(3307, MySqlServerSetup.ParseMysqldPort(ini.Split("\r\n")));
        }

        [Fact]
        public void Inspeccion_ConMySqlAjeno_ReservaSuPuertoYEligeOtro()
        {
            var dir = Directory.CreateTempSubdirectory("cloud-mysql-");
            try
            {
                var ajenoIni = Path.Combine(dir.FullName, "my.ini");
                File.WriteAllLines(ajenoIni, new[] { "[mysqld]", "port=3306" });
                // Fakes the machine: a single service called MySQL80 whose defaults file sets port
                // 3306, with every other prerequisite met and every port free.
                var env = new MySqlSetupEnvironment
                {
                    ListServices = () => new[] { ("MySQL80", $"\"C:\\mysql\\bin\\mysqld.exe\" --defaults-file=\"{ajenoIni}\" MySQL80") },
                    FindConfigPath = name => name == "MySQL80" ? ajenoIni : null,
                    IsVisualCppInstalled = () => true,
                    IsAdministrator = () => true,
                    WindowsVersion = () => new Version(10, 0, 19045),
                    FreeBytes = () => 5_000_000_000L,
                    IsPortFree = _ => true
                };

                var inspection = MySqlServerSetup.Inspect(env);

                // The existing service is reported as foreign. 3307 is suggested because 3306 is
                // taken by it, and no port is reported for the app's own server.
                Assert.Equal(MySqlInstallState.ForeignMysqlService, inspection.State);
                Assert.Equal(3307, inspection.SuggestedPort);
                Assert.Null(inspection.PriratoPort);
                // The defaults file path is read from the service command line's --defaults-file
                // argument, quotes included.
                Assert.Equal(ajenoIni, MySqlSetupEnvironment.ParseDefaultsFile(env.ListServices()[0].PathName));
            }
            finally
            {
                // Deleted in finally so the temporary ini goes away even when an assertion fails.
                dir.Delete(true);
            }
        }
    }
}
