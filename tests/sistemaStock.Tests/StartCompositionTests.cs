using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    // Changes the issuer's CUIT in Settings, like the ARCA tests: they run one after the other.
    [Collection("AfipSettings")]
    public class StartCompositionTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("start-composition-").FullName;
        private readonly long _cuitAnterior = Properties.Settings.Default.CuitEmisor;

        public void Dispose()
        {
            PointIntegrationFactory.ResetForTests();
            Properties.Settings.Default.CuitEmisor = _cuitAnterior;
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private ServiceProvider ArmarServicios(string conexion = null, string motor = "SQLite", bool nube = false)
        {
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false)
                .Build();
            // Lo que el host (Host.CreateDefaultBuilder) ya pone: la configuración y el registro.
            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(configuration);
            services.AddLogging();
            StartupComposition.ConfigureServices(
                services, configuration, conexion ?? $"Data Source={Path.Combine(_dir, "database.db")}", motor, cloudMode: nube,
                () => new HttpClientHandler(), new Uri("http://127.0.0.1:9/"));
            return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
        }

        [Fact]
        public void Inicio_ArmaLosServicios_QueElProgramaPide()
        {
            using var provider = ArmarServicios();
            var db = provider.GetRequiredService<IDatabaseHelper>();
            Assert.IsType<DatabaseHelper>(db);
            // Como en OnStartup: la integración Point se configura sobre la base antes de usarla, y la
            // constancia de ARCA se arma con el CUIT del emisor.
            PointIntegrationFactory.Configure(new DbPointDatasetIdProvider(db));
            Properties.Settings.Default.CuitEmisor = 20123456786;

            Assert.Same(provider.GetRequiredService<IAfipService>(), provider.GetRequiredService<AfipServiceManager>());
            foreach (var tipo in new[]
            {
                typeof(ConnectionMonitor), typeof(PermissionService), typeof(ProductEventService), typeof(CajaBlindCountPolicy),
                typeof(ScaleService), typeof(ScalePresetService), typeof(ScaleLabelBarcodeProfileService), typeof(ScaleLabelBarcodeParser),
                typeof(CloudImageService), typeof(ICloudPlanService), typeof(ICloudConnectionService), typeof(MarketPriceSearchService),
                typeof(IPointBackendClient), typeof(IConstanciaInscripcionService), typeof(AfipQueueService), typeof(AfipHealthMonitorService),
                typeof(LeyendaFiscalRefreshService), typeof(LegalAcceptanceCoordinator), typeof(IAiSqlExecutor),
                typeof(IHttpClientFactory), typeof(IOptions<GeminiServiceSettings>), typeof(IOptions<AfipSettings>),
                typeof(IOptions<AccessControlSettings>)
            })
            {
                Assert.NotNull(provider.GetRequiredService(tipo));
            }

            // Sin Nube no hay continuidad offline: quien la pide recibe null y sigue en modo local.
            Assert.Null(provider.GetService<CloudOfflineRuntimeService>());
            Assert.Same(provider.GetRequiredService<ProductEventService>(), provider.GetRequiredService<ProductEventService>());
            // Sin clave de Gemini guardada en este equipo el asistente no se arma.
            if (!CloudSecretsConfig.HasGeminiApiKey())
                Assert.Contains("API Key de Gemini", Assert.ThrowsAny<InvalidOperationException>(() => provider.GetRequiredService<IGeminiService>()).Message);
        }

        [Fact]
        public void ClaveDeGeminiBorradaEnAjustes_ElServicioSeVuelveAArmarSinElla()
        {
            using var secretos = CloudSecretsConfig.UseSecretsFileForTests(Path.Combine(_dir, "cloud_secrets.dat"));
            using var provider = ArmarServicios();
            CloudSecretsConfig.SetGeminiApiKey("clave-de-prueba");
            Assert.NotNull(provider.GetRequiredService<IGeminiService>());

            // Como GeminiChatControl al ver otra versión de la clave: pide el servicio de nuevo.
            CloudSecretsConfig.ClearGeminiApiKey();

            Assert.Contains("API Key de Gemini", Assert.ThrowsAny<InvalidOperationException>(() => provider.GetRequiredService<IGeminiService>()).Message);
        }

        [Fact]
        public void InicioEnNube_ArrancaLaSubidaDeImagenesPendientes()
        {
            using var provider = ArmarServicios("Server=127.0.0.1;Port=9;Database=nube;User ID=prueba;Password=prueba;", "MySql", nube: true);
            Assert.Contains(provider.GetServices<Microsoft.Extensions.Hosting.IHostedService>(), s => s is CloudPendingImageUploadService);
        }
    }
}
