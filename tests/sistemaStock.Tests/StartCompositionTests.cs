using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    public class StartCompositionTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("start-composition-").FullName;

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void Inicio_ArmaLosServicios_QueElProgramaPide()
        {
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false)
                .Build();
            var services = new ServiceCollection();
            StartupComposition.ConfigureServices(
                services, configuration, $"Data Source={Path.Combine(_dir, "database.db")}", "SQLite", cloudMode: false,
                () => new HttpClientHandler(), new Uri("http://127.0.0.1:9/"));

            using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });

            Assert.IsType<DatabaseHelper>(provider.GetRequiredService<IDatabaseHelper>());
            Assert.Same(provider.GetRequiredService<IAfipService>(), provider.GetRequiredService<AfipServiceManager>());
            foreach (var tipo in new[]
            {
                typeof(ConnectionMonitor), typeof(PermissionService), typeof(ProductEventService), typeof(CajaBlindCountPolicy),
                typeof(ScaleService), typeof(ScalePresetService), typeof(ScaleLabelBarcodeProfileService), typeof(ScaleLabelBarcodeParser),
                typeof(CloudImageService), typeof(ICloudPlanService), typeof(ICloudConnectionService), typeof(MarketPriceSearchService),
                typeof(IPointBackendClient), typeof(IConstanciaInscripcionService), typeof(AfipQueueService), typeof(AfipHealthMonitorService),
                typeof(LeyendaFiscalRefreshService), typeof(LegalAcceptanceCoordinator), typeof(IAiSqlExecutor), typeof(IGeminiService),
                typeof(IHttpClientFactory), typeof(IOptions<GeminiServiceSettings>), typeof(IOptions<AfipSettings>),
                typeof(IOptions<AccessControlSettings>)
            })
            {
                Assert.NotNull(provider.GetRequiredService(tipo));
            }

            // Sin Nube no hay continuidad offline: quien la pide recibe null y sigue en modo local.
            Assert.Null(provider.GetService<CloudOfflineRuntimeService>());
            Assert.Same(provider.GetRequiredService<ProductEventService>(), provider.GetRequiredService<ProductEventService>());
        }
    }
}
