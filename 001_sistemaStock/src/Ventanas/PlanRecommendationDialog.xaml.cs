/*
 * Counts the local products, and the products that have an image path or URL, and fetches plan
 * offers from the cloud plan service once the window has rendered. It then recommends the
 * cheapest-fitting plan and highlights it in the list. The two counts, the plan list and the
 * recommended name are fields shared across the steps, so the order is fixed: counting, then
 * mapping the plans, then DetermineRecommendedPlan, then binding and UpdateUI. When no plan
 * service is registered, the list and texts stay as the XAML left them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Dapper;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Microsoft.Data.Sqlite;
using sistemaStock.Helpers;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class PlanRecommendationDialog : System.Windows.Window
    {
        private int _productCount = 0;
        private int _imageCount = 0;
        /// <summary>
        /// Still shown after UpdateUI when the cloud returns no plans, because
        /// DetermineRecommendedPlan then finds nothing to recommend.
        /// </summary>
        private string _recommendedPlanName = "Plan Emprendedor"; // default fallback
        private List<PlanViewModel> _currentPlans = new();

        /// <summary>
        /// Resuelve un brush de tema por su clave dinámica (<see cref="FindResource"/> lanza
        /// <see cref="System.Windows.ResourceReferenceKeyNotFoundException"/> si la clave no existe).
        /// </summary>
        private static System.Windows.Media.Brush ThemeBrush(string key, System.Windows.Media.Brush fallback)
        {
            // A missing key gives null from TryFindResource, and a resource that is not a Brush
            // gives null from the cast, so both fall back; a null Application.Current does too.
            return System.Windows.Application.Current?.TryFindResource(key) as System.Windows.Media.Brush ?? fallback;
        }

        public PlanRecommendationDialog()
        {
            InitializeComponent();
            this.ContentRendered += OnContentRendered;
        }

        /// <summary>
        /// There is no catch here, so a failure while fetching plans leaves this async void handler
        /// after the finally block has still repositioned the window.
        /// </summary>
        private async void OnContentRendered(object? sender, EventArgs e)
        {
            try
            {
                // 1. Count local products and images
                await CountProductsAndImagesAsync();

                // 2. Fetch plans from cloud
                var cloudPlanService = App.ServiceProvider?.GetService<ICloudPlanService>();
                if (cloudPlanService != null)
                {
                    var plansDto = await cloudPlanService.FetchPlansAsync();

                    // Missing limit texts read "Sin límite" and null features give empty text;
                    // features ["A","B"] become "✓ A\n✓ B". The DTO is kept in Source because the
                    // recommendation needs its numeric limits.
                    _currentPlans = plansDto.Select(dto => new PlanViewModel
                    {
                        Name = dto.Name,
                        Price = dto.Price,
                        IsBestSeller = dto.Recommended == true,
                        FeaturesText = string.Join("\n", dto.Features?.Select(f => "✓ " + f) ?? Array.Empty<string>()),
                        ProductLimitText = dto.Limits?.Prod ?? "Sin límite",
                        ImageLimitText = dto.Limits?.Img ?? "Sin límite",
                        ConnectionLimitText = dto.Limits?.Conn ?? "Sin límite",
                        Source = dto,
                        BackgroundBrush = ThemeBrush("FondoDatosNube", System.Windows.Media.Brushes.White)
                    }).ToList();

                    // PlanViewModel raises no change notifications, so the highlight brushes must
                    // be set before the list is bound on the next line.
                    DetermineRecommendedPlan();

                    lstPlans.ItemsSource = _currentPlans;
                    UpdateUI();
                    await Task.Delay(10);
                }
            }
            finally
            {
                // Re-verificación en cada apertura: los pasos de arriba pudieron tardar y dejar
                // la ventana parcialmente fuera del área visible.
                // force:false: si el usuario ya ajustó la posición manualmente, se respeta.
                sistemaStock.Helpers.WindowWorkAreaHelper.EnsureVisible(this, force: false);
            }
        }

        /// <summary>
        /// Any exception resets both counts to zero. If the app helper is absent and prirato.db
        /// does not exist, the counts keep their earlier values, which start at zero.
        /// </summary>
        private async Task CountProductsAndImagesAsync()
        {
            try
            {
                // 1. Intentar contar a través del dbHelper de la app
                var dbHelper = App.ServiceProvider?.GetService<IDatabaseHelper>();
                // NullDatabaseHelper is treated like no helper at all, so the direct SQLite file
                // is tried instead.
                if (dbHelper != null && !(dbHelper is NullDatabaseHelper))
                {
                    using var conn = dbHelper.GetConnection();
                    await conn.OpenAsync();
                    
                    _productCount = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM Productos");

                    // A product with both an ImagenPath and an ImagenUrl is counted once, since
                    // this counts rows and not images.
                    var imgSql = @"
                        SELECT COUNT(*) 
                        FROM Productos 
                        WHERE (ImagenPath IS NOT NULL AND ImagenPath != '') 
                           OR (ImagenUrl IS NOT NULL AND ImagenUrl != '')";
                    _imageCount = await conn.ExecuteScalarAsync<int>(imgSql);
                }
                else
                {
                    // 2. Fallback a SQLite directo en la ruta de trabajo
                    var dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prirato.db");
                    if (File.Exists(dbPath))
                    {
                        await using var conn = sistemaStock.Helpers.SecureSqliteDatabase.CreateConnection($"Data Source={dbPath}");
                        await conn.OpenAsync();

                        _productCount = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM Productos");
                        _imageCount = await conn.ExecuteScalarAsync<int>(
                            "SELECT COUNT(*) FROM Productos WHERE (ImagenPath IS NOT NULL AND ImagenPath != '') OR (ImagenUrl IS NOT NULL AND ImagenUrl != '')");
                    }
                }
            }
            catch (Exception)
            {
                // Both counts are cleared together, so a failure after the product count does not
                // leave a mismatched pair.
                _productCount = 0;
                _imageCount = 0;
            }
        }

        private void DetermineRecommendedPlan()
        {
            PlanViewModel? recommended = null;
            // Plans are ordered by ascending product limit, and plans without limits sort as 0.
            // For 120 products and 30 images with limits 100, 500 and 2000, the loop skips 100 and
            // picks 500 if its image limit is at least 30.
            var sortedPlans = _currentPlans.OrderBy(p => p.Source?.Limits?.ProductLimit ?? 0).ToList();

            foreach (var plan in sortedPlans)
            {
                var limits = plan.Source?.Limits;
                // Plans with null limits never match here; they can only be reached through the
                // fallback below.
                if (limits != null && limits.ProductLimit >= _productCount && limits.ImageLimit >= _imageCount)
                {
                    recommended = plan;
                    break;
                }
            }

            if (recommended == null)
            {
                // When nothing covers both counts, the plan with the highest product limit is the
                // last in the sorted list and is chosen.
                recommended = sortedPlans.LastOrDefault();
            }

            if (recommended != null)
            {
                _recommendedPlanName = recommended.Name ?? "Plan Desconocido";

                // Highlight recommended plan
                var highlightBrush = ThemeBrush("DataGridRowHighlightBrush", System.Windows.Media.Brushes.LightGray);
                var normalBrush = ThemeBrush("FondoDatosNube", System.Windows.Media.Brushes.White);

                foreach (var plan in _currentPlans)
                {
                    // The comparison is by reference, so only the chosen instance gets the
                    // highlight and every other plan is reset to the normal brush.
                    plan.BackgroundBrush = plan == recommended ? highlightBrush : normalBrush;
                }
            }
        }

        private void UpdateUI()
        {
            // "N0" uses the current culture's grouping and no decimals: 12345 shows as "12.345"
            // under Spanish cultures.
            txtProductCount.Text = _productCount.ToString("N0");
            txtImageCount.Text = _imageCount.ToString("N0");
            txtRecommendation.Text = $"Te recomendamos el {_recommendedPlanName}";
        }

        /// <summary>
        /// The host, port, database and credentials come from the effective MySQL configuration.
        /// The port is cast to uint, and connecting gives up after five seconds.
        /// </summary>
        private static string BuildMySqlConnectionString()
        {
            var config = DbConfigHelper.GetEffectiveMySqlConfig();
            var builder = new MySqlConnectionStringBuilder
            {
                Server = config.Host,
                Port = (uint)config.Port,
                Database = config.Database,
                UserID = config.User,
                Password = config.Password,
                ConnectionTimeout = 5
            };
            return builder.ConnectionString;
        }

        private void BtnReservar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var webInfoUrl = "https://vendor.example/prirato/nube";
                // UseShellExecute hands the address to the default browser. Any failure is
                // swallowed, and the dialog closes either way.
                Process.Start(new ProcessStartInfo
                {
                    FileName = webInfoUrl,
                    UseShellExecute = true
                });
            }
            catch { }
            
            this.Close();
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }

    /// <summary>
    /// Holds display-ready strings for one plan row. BackgroundBrush is rewritten by
    /// DetermineRecommendedPlan.
    /// </summary>
    public class PlanViewModel
    {
        public string Name { get; set; }
        public string Price { get; set; }
        public string ProductLimitText { get; set; }
        public string ImageLimitText { get; set; }
        public string ConnectionLimitText { get; set; }
        public string FeaturesText { get; set; }
        public bool IsBestSeller { get; set; }
        public System.Windows.Media.Brush? BackgroundBrush { get; set; }
        public CloudPlanDto? Source { get; set; }
    }
}
