/*
 * Estimates current database size, image count and bytes, and user count, then maps that usage to
 * the smallest plan tier whose limits all hold. AnalyzeAsync gathers the measurements one after
 * another and passes the combined summary to RecommendPlan. Database size depends on the provider
 * behind the connection. Image bytes come from local files, or from HEAD requests in cloud mode.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public record PlanUsageSummary(long DatabaseBytes, int ImageCount, long ImageBytes, int ActiveUsers);

    public record PlanRecommendation(string PlanName, PlanUsageSummary Usage);

    public class PlanAnalyzerService
    {
        private readonly IDatabaseHelper _db;
        private readonly IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// Tiers are ordered smallest to largest, which RecommendPlan relies on. Arguments are
        /// name, max database bytes, max images, max image bytes and max users; Basico allows 256
        /// MiB of database, 2,000 images, 2 GiB of images and 3 users.
        /// </summary>
        private static readonly IReadOnlyList<PlanDefinition> DefaultPlans = new[]
        {
            new PlanDefinition("Basico", 256L * 1024 * 1024, 2_000, 2L * 1024 * 1024 * 1024, 3),
            new PlanDefinition("Pro", 1024L * 1024 * 1024, 10_000, 10L * 1024 * 1024 * 1024, 10),
            new PlanDefinition("Empresa", 5L * 1024 * 1024 * 1024, 50_000, 50L * 1024 * 1024 * 1024, 25)
        };

        public PlanAnalyzerService(IDatabaseHelper db, IHttpClientFactory httpClientFactory)
        {
            _db = db;
            _httpClientFactory = httpClientFactory;
        }

        public async Task<PlanRecommendation> AnalyzeAsync(CancellationToken cancellationToken = default)
        {
            var dbSize = await GetDatabaseSizeAsync(cancellationToken);
            var (imageCount, imageBytes) = await GetImageUsageAsync(cancellationToken);
            var activeUsers = await _db.GetUserCountAsync(cancellationToken);

            var usage = new PlanUsageSummary(dbSize, imageCount, imageBytes, activeUsers);
            var plan = RecommendPlan(usage);
            return new PlanRecommendation(plan, usage);
        }

        /// <summary>
        /// Returns the first tier in which every measured value is at or below its limit. For
        /// example, 300 MiB of database, 500 images, 1 GiB of images and 2 users fails Basico on
        /// database size and gets Pro. If Empresa is also exceeded, the fixed name Enterprise is
        /// returned.
        /// </summary>
        private string RecommendPlan(PlanUsageSummary usage)
        {
            foreach (var plan in DefaultPlans)
            {
                if (usage.DatabaseBytes <= plan.MaxDbBytes &&
                    usage.ImageCount <= plan.MaxImages &&
                    usage.ImageBytes <= plan.MaxImageBytes &&
                    usage.ActiveUsers <= plan.MaxUsers)
                {
                    return plan.Name;
                }
            }

            return "Enterprise";
        }

        private async Task<long> GetDatabaseSizeAsync(CancellationToken cancellationToken)
        {
            await using var conn = _db.GetConnection();
            await conn.OpenAsync(cancellationToken);

            // For SQLite the size is the file length on disk, or 0 when the data source can't be
            // read from the connection string or the file does not exist.
            if (conn is SQLiteConnection || conn is Microsoft.Data.Sqlite.SqliteConnection)
            {
                if (!SecureSqliteDatabase.TryGetDataSource(_db.GetConnectionString(), out var path))
                {
                    return 0;
                }

                return File.Exists(path) ? new FileInfo(path).Length : 0;
            }

            if (conn is MySqlConnection)
            {
                var builder = new MySqlConnectionStringBuilder(_db.GetConnectionString());
                var databaseName = builder.Database;
                // Sums data and index bytes of all tables in the schema named by the connection
                // string; COALESCE yields 0 when the schema has no tables.
                var sql = @"SELECT COALESCE(SUM(data_length + index_length), 0)
                                     FROM information_schema.tables
                                     WHERE table_schema = @Db;";
                return await conn.ExecuteScalarAsync<long>(new CommandDefinition(sql, new { Db = databaseName }, cancellationToken: cancellationToken));
            }

            // Any other provider reports 0.
            return 0;
        }

        private async Task<(int Count, long TotalBytes)> GetImageUsageAsync(CancellationToken cancellationToken)
        {
            // Cloud mode reads URLs and any other mode reads file paths. Because column is one of
            // two literals, the interpolated SQL stays fixed.
            var isCloud = string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);
            var column = isCloud ? "ImagenUrl" : "ImagenPath";
            var sql = $"SELECT {column} FROM Productos WHERE COALESCE({column}, '') <> '';";
            var images = await _db.QueryAsync<string>(sql, null, cancellationToken);

            // Blank entries are dropped, values trimmed and then deduplicated ignoring case, so
            // two products sharing one image count once.
            var validImages = images
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (validImages.Count == 0)
            {
                return (0, 0);
            }

            if (!isCloud)
            {
                long total = 0;
                foreach (var path in validImages)
                {
                    var producto = new Producto { ImagenPath = path };
                    var resolved = producto.ImagenPath;
                    // Missing files still count toward the image count but add no bytes.
                    if (!string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved))
                    {
                        total += new FileInfo(resolved).Length;
                    }
                }

                return (validImages.Count, total);
            }

            var client = _httpClientFactory.CreateClient();
            // At most six HEAD requests run at once, and totals are added with Interlocked because
            // tasks complete concurrently.
            var semaphore = new SemaphoreSlim(6);
            long totalBytes = 0;
            var count = validImages.Count;

            var tasks = validImages.Select(async url =>
            {
                await semaphore.WaitAsync(cancellationToken);
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Head, url);
                    using var response = await client.SendAsync(request, cancellationToken);
                    // Responses without Content-Length and failed requests add nothing, while the
                    // returned count still includes every distinct URL.
                    if (response.Content.Headers.ContentLength.HasValue)
                    {
                        Interlocked.Add(ref totalBytes, response.Content.Headers.ContentLength.Value);
                    }
                }
                catch
                {
                    // Ignore network errors to keep analysis resilient.
                }
                finally
                {
                    semaphore.Release();
                }
            });

            await Task.WhenAll(tasks);
            return (count, totalBytes);
        }

        private sealed record PlanDefinition(string Name, long MaxDbBytes, int MaxImages, long MaxImageBytes, int MaxUsers);
    }
}
