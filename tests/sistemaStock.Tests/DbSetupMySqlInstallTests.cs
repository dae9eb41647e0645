/*
 * Runs the MySQL setup runner against a fake machine described by MySqlSetupEnvironment. Delegates
 * report the services, admin rights, Windows version, free disk space and port state, the folders
 * sit under a temporary directory, and downloads go through a replaceable HTTP handler. The tests
 * cover refusal on low disk space, a failed download that leaves no folders, the request and
 * result crossing a named pipe for elevation, a process cut off at its time limit, and the LAN
 * firewall rule update. Small in-memory fakes defined at the end stand in for HTTP, progress
 * reporting and the firewall store.
 */
using System.IO.Pipes;
using System.Net;
using sistemaStock.Helpers;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    public class DbSetupMySqlInstallTests : IDisposable
    {
        private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("dbsetup-");

        /// <summary>
        /// Deletes the temporary tree recursively, including any folders the runner created.
        /// </summary>
        public void Dispose() => _dir.Delete(true);

        /// <summary>Una PC Windows 10 con permisos, sin MySQL, con las carpetas en un directorio temporal.</summary>
        private MySqlSetupEnvironment Env(long freeBytes, HttpMessageHandler handler = null, bool admin = true) => new()
        {
            ListServices = () => Array.Empty<(string, string)>(),
            IsVisualCppInstalled = () => true,
            IsAdministrator = () => admin,
            WindowsVersion = () => new Version(10, 0, 19045),
            FreeBytes = () => freeBytes,
            IsPortFree = _ => true,
            ProgramFilesDir = Path.Combine(_dir.FullName, "ProgramFiles"),
            CommonDataDir = Path.Combine(_dir.FullName, "ProgramData"),
            WorkDir = Path.Combine(_dir.FullName, "work"),
            ZipSources = new[] { new Uri("http://127.0.0.1/mysql.zip") },
            HttpHandler = handler,
            RetryDelay = TimeSpan.FromMilliseconds(1),
        };

        /// <summary>
        /// Only the app password is set and the other fields keep their defaults; the download test
        /// expects port 3306 to come back in the result.
        /// </summary>
        private static MySqlSetupRequest Request() => new() { AppPassword = "Clave-De-La-App1" };

        [Fact]
        public async Task Instalacion_SinEspacioEnDisco_NoTocaNada()
        {
            // 500 MB free is below the 1,2 GB the message must name, so the runner stops before it
            // creates the Program Files folder.
            var result = await new MySqlSetupRunner(Env(freeBytes: 500_000_000)).RunAsync(Request(), null, CancellationToken.None);

            Assert.False(result.Ok);
            Assert.Equal("Falta espacio en disco", result.Title);
            Assert.Contains("1,2 GB", result.Message);
            Assert.False(Directory.Exists(Path.Combine(_dir.FullName, "ProgramFiles")));
        }

        [Fact]
        public async Task Instalacion_SinDescarga_FallaEnElPasoDescargaSinDejarCarpetas()
        {
            var pasos = new List<MySqlSetupProgress>();
            // Every request answers 404, and Calls counts how many requests were made.
            var handler = new FixedStatusHandler(HttpStatusCode.NotFound);

            // 5 GB free passes the disk check, so the run gets as far as the download step.
            var result = await new MySqlSetupRunner(Env(freeBytes: 5_000_000_000, handler))
                .RunAsync(Request(), new SyncProgress(pasos.Add), CancellationToken.None);

            Assert.False(result.Ok);
            Assert.Equal(MySqlSetupStep.Download, result.FailedStep);
            Assert.Equal(3306, result.Port);
            // The failure message must not echo the app password from the request.
            Assert.DoesNotContain("Clave-De-La-App1", result.Message);
            Assert.Equal(1, handler.Calls);   // un 404 no se reintenta en la misma fuente
            // The first progress report must already be the download step.
            Assert.Equal(MySqlSetupStep.Download, pasos[0].Step);
            Assert.False(Directory.Exists(Path.Combine(_dir.FullName, "ProgramFiles", "MySQL")));
        }

        [Fact]
        public async Task Elevacion_ElPedidoYElResultadoCruzanPorElPipe()
        {
            // A random pipe name keeps concurrent runs from colliding.
            var name = "dbsetup-test-" + Guid.NewGuid().ToString("N");
            await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            // The wait for a connection starts before the client connects and is awaited
            // afterwards, so both ends are joined before any data flows.
            var connecting = server.WaitForConnectionAsync();
            await client.ConnectAsync();
            await connecting;

            // admin: false makes the runner fail on permissions, so the result is known without
            // installing anything.
            var runner = new MySqlSetupRunner(Env(freeBytes: 5_000_000_000, admin: false));
            // ServeAsync acts as the elevated side on the client end, while ExchangeAsync sends
            // the request from the server end and reads the result back. The served task must
            // return false alongside the failed result.
            var child = Task.Run(() => MySqlSetupElevation.ServeAsync(client, runner));
            var result = await MySqlSetupElevation.ExchangeAsync(server, Request(), null, CancellationToken.None);

            Assert.False(await child);
            Assert.False(result.Ok);
            Assert.Equal("Faltan permisos de administrador", result.Title);
        }

        [Fact]
        public async Task Proceso_QueNoTermina_SeCortaAlVencerElPlazo()
        {
            // The commands use /bin/sh, so the test returns early on Windows.
            if (OperatingSystem.IsWindows()) return;
            var reloj = System.Diagnostics.Stopwatch.StartNew();

            // The first command would sleep for 30 seconds but gets a 500 ms limit. The second
            // exits with code 3 well within its 20 seconds.
            var colgado = await MySqlSetupEnvironment.RunProcessAsync("/bin/sh", "-c \"echo inicio; sleep 30\"", TimeSpan.FromMilliseconds(500), CancellationToken.None);
            var normal = await MySqlSetupEnvironment.RunProcessAsync("/bin/sh", "-c \"echo listo; exit 3\"", TimeSpan.FromSeconds(20), CancellationToken.None);

            Assert.True(colgado.TimedOut);
            // Total time stays under 20 seconds only if the hung process was cut off at its limit
            // rather than waited out.
            Assert.True(reloj.Elapsed < TimeSpan.FromSeconds(20));
            Assert.False(normal.TimedOut);
            Assert.Equal(3, normal.ExitCode);
            Assert.Contains("listo", normal.Output);
        }

        [Fact]
        public void Firewall_EnRedPublica_AbreLaReglaYAvisa()
        {
            // The current profiles include public, which the result must report as PublicNetwork.
            var store = new MemoryFirewallStore { CurrentProfiles = LanFirewallRule.ProfilePrivate | LanFirewallRule.ProfilePublic };
            // The store starts with a rule for port 3306 plus a copy of it under the legacy name
            // built from the service name.
            store.Add(LanFirewallRule.Expected(3306));
            store.Add(LanFirewallRule.Expected(3306) with { Name = LanFirewallRule.LegacyRuleName("MySQLPRIRATO") });

            // Applying for port 3307 must leave exactly one rule, on 3307 and limited to
            // LocalSubnet, so both earlier rules end up removed or replaced.
            var result = LanFirewallRule.Apply(store, 3307, "MySQLPRIRATO");

            Assert.True(result.Opened);
            Assert.True(result.PublicNetwork);
            var regla = Assert.Single(store.Rules);
            Assert.Equal(3307, regla.Port);
            Assert.Equal("LocalSubnet", regla.RemoteAddresses);
        }

        /// <summary>
        /// Returns the same status for every request and counts the calls; Interlocked keeps the
        /// count correct if requests arrive from several threads.
        /// </summary>
        private sealed class FixedStatusHandler : HttpMessageHandler
        {
            private readonly HttpStatusCode _status;
            public int Calls;

            public FixedStatusHandler(HttpStatusCode status) => _status = status;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Interlocked.Increment(ref Calls);
                return Task.FromResult(new HttpResponseMessage(_status));
            }
        }

        /// <summary>
        /// Calls the action at once on the reporting thread, unlike Progress&lt;T&gt;, which posts
        /// to a captured context. This way the list is already filled when RunAsync returns.
        /// </summary>
        private sealed class SyncProgress : IProgress<MySqlSetupProgress>
        {
            private readonly Action<MySqlSetupProgress> _report;
            public SyncProgress(Action<MySqlSetupProgress> report) => _report = report;
            public void Report(MySqlSetupProgress value) => _report(value);
        }

        /// <summary>
        /// Keeps rules in a list and matches names ignoring case. RemoveAll returns how many rules
        /// it removed.
        /// </summary>
        private sealed class MemoryFirewallStore : IFirewallRuleStore
        {
            public readonly List<FirewallRuleSpec> Rules = new();
            public int CurrentProfiles { get; set; }

            public int RemoveAll(string name) =>
                Rules.RemoveAll(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

            public void Add(FirewallRuleSpec rule) => Rules.Add(rule);

            public IReadOnlyList<FirewallRuleSpec> Find(string name) =>
                Rules.Where(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }
}
