/*
 * Fills the dependency-injection container once at startup. It binds option sections, registers
 * plain and named HTTP clients, and then picks the database layer: a cloud-mode path backed by an
 * offline runtime, or a direct DatabaseHelper. Most services are singletons. Several registrations
 * use factory lambdas so one instance serves more than one service type. Hosted services are only
 * registered here and are started by the host.
 */
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock
{
    /// <summary>
    /// Servicios que el programa resuelve por <c>App.ServiceProvider</c>, armados sobre la conexión
    /// que eligió el inicio (SQLite local, MySQL de la red o Nube) y las opciones de appsettings.json.
    /// </summary>
    internal static class StartupComposition
    {
        /// <summary>
        /// connectionString and engine feed both the connection monitor and the database layer.
        /// cloudMode chooses which IDatabaseHelper implementation is registered.
        /// </summary>
        internal static void ConfigureServices(
            IServiceCollection services,
            IConfiguration configuration,
            string connectionString,
            string engine,
            bool cloudMode,
            Func<HttpMessageHandler> licenseHandler,
            Uri demoValidationBaseUri)
        {
            // Each settings type is bound to its named section of the configuration, and consumers
            // read it through IOptions.
            services.Configure<GeminiServiceSettings>(configuration.GetSection("GeminiService"));
            services.Configure<AfipSettings>(configuration.GetSection("Afip"));
            services.Configure<AfipQueueSettings>(configuration.GetSection("AfipQueue"));
            services.Configure<AccessControlSettings>(configuration.GetSection("AccessControl"));
            services.Configure<LegalDocumentsSettings>(configuration.GetSection("LegalDocuments"));

            // Registers IHttpClientFactory with its default unnamed client. The named clients
            // below are requested by name.
            services.AddHttpClient();
            // The handler delegate is invoked by the factory whenever it builds a new primary
            // handler for this named client, so each handler comes from the caller-supplied
            // function.
            services.AddHttpClient("LicenseUpdateAuth").ConfigurePrimaryHttpMessageHandler(licenseHandler);
            // This client shares the same handler source, but every request resolves relative URIs
            // against the demo validation base address.
            services.AddHttpClient("LicenseCheckerDemo", client => client.BaseAddress = demoValidationBaseUri)
                .ConfigurePrimaryHttpMessageHandler(licenseHandler);

            // Base de datos: en Nube las operaciones pasan por la continuidad offline (espejo local).
            services.AddSingleton(_ => new ConnectionMonitor(connectionString, engine, TimeSpan.FromSeconds(15)));
            // In cloud mode, IDatabaseHelper is built on top of the offline runtime service rather
            // than directly on the connection string.
            if (cloudMode)
            {
                // Registered as a singleton so the hosted-service registration below resolves this
                // same instance instead of creating a second runtime.
                services.AddSingleton(sp => new CloudOfflineRuntimeService(connectionString, sp.GetRequiredService<ConnectionMonitor>()));
                // El host arranca su ciclo de fondo (copia local, permiso offline, sincronización).
                services.AddHostedService(sp => sp.GetRequiredService<CloudOfflineRuntimeService>());
                // The hybrid helper is created from the shared runtime instance when
                // IDatabaseHelper is first resolved.
                services.AddSingleton<IDatabaseHelper>(sp =>
                    CloudOfflineHybridDatabaseHelper.Create(sp.GetRequiredService<CloudOfflineRuntimeService>()));
                // Al inicio sube las imágenes de productos que siguen pendientes para la Nube.
                services.AddHostedService(sp => new CloudPendingImageUploadService(
                    () => sp.GetRequiredService<IDatabaseHelper>(),
                    sp.GetRequiredService<CloudImageService>(),
                    () => CloudPendingImageUploadService.IsCloudOnline(
                        sp.GetRequiredService<CloudOfflineRuntimeService>(), sp.GetRequiredService<ConnectionMonitor>())));
            }
            else
            {
                // Outside cloud mode, the database helper talks directly to the chosen engine,
                // sharing the singleton connection monitor.
                services.AddSingleton<IDatabaseHelper>(sp =>
                    new DatabaseHelper(connectionString, engine, sp.GetRequiredService<ConnectionMonitor>()));
            }

            // Respaldo automático: el host lo arranca; el propio servicio decide por rol y motor.
            services.AddHostedService<BackupSchedulerService>();

            // These singletons are built by the container from their constructor dependencies.
            services.AddSingleton<PermissionService>();
            services.AddSingleton<ProductEventService>();
            services.AddSingleton<CajaBlindCountPolicy>();

            services.AddSingleton<ScaleService>();
            services.AddSingleton<ScalePresetService>();
            services.AddSingleton<ScaleLabelBarcodeProfileService>();
            services.AddSingleton<ScaleLabelBarcodeParser>();

            services.AddSingleton<CloudImageService>();
            services.AddSingleton<ICloudPlanService, CloudPlanService>();
            services.AddSingleton<ICloudConnectionService, CloudConnectionService>();
            services.AddSingleton<MarketPriceSearchService>();
            // Returns the value of PointIntegrationFactory.BackendClient at the moment
            // IPointBackendClient is first resolved.
            services.AddSingleton<IPointBackendClient>(_ => PointIntegrationFactory.BackendClient);

            services.AddSingleton<DbAfipTicketStore>();
            services.AddSingleton<AfipServiceManager>();
            // Forwarding to the AfipServiceManager registration makes IAfipService and
            // AfipServiceManager share one instance.
            services.AddSingleton<IAfipService>(sp => sp.GetRequiredService<AfipServiceManager>());
            services.AddSingleton<IConstanciaInscripcionService, ConstanciaInscripcionService>();
            services.AddSingleton<AfipQueueService>();
            services.AddSingleton<AfipHealthMonitorService>();
            services.AddSingleton<LeyendaFiscalRefreshService>();

            services.AddSingleton<LegalDocumentsProvider>();
            services.AddSingleton<LegalAcceptanceService>();
            services.AddSingleton<LegalAcceptanceCoordinator>();

            // Takes the Gemini settings value once, when the singleton executor is created.
            services.AddSingleton<IAiSqlExecutor>(sp => new AiSqlExecutor(sp.GetRequiredService<IDatabaseHelper>(), sp.GetRequiredService<IOptions<GeminiServiceSettings>>().Value));
            // Transient, so every resolution reads the stored API key again; a key saved or
            // cleared later affects the next instance. A missing key becomes an empty string.
            services.AddTransient<IGeminiService>(sp => new GeminiService(
                CloudSecretsConfig.GetGeminiApiKey() ?? string.Empty,
                sp.GetRequiredService<IDatabaseHelper>(),
                sp.GetRequiredService<IAiSqlExecutor>(),
                sp.GetRequiredService<IOptions<GeminiServiceSettings>>(),
                new LocalSupportKnowledgeService(),
                sp.GetRequiredService<PermissionService>()));
        }
    }
}
