/*
 * Loads the list of cloud plans from two remote JSON sources tried in order, and returns the first
 * non-empty list. If both fail, it returns a built-in list of three plans. Plan limits are kept as
 * display text, and PlanLimitsDto turns them into integers by reading the leading number. All
 * requests share one static HttpClient with a 5-second timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using sistemaStock.Helpers;

namespace sistemaStock.Services
{
    public class CloudPlanService : ICloudPlanService
    {
        /// <summary>
        /// Shared by every call, and the 5-second timeout applies to each request. Two slow sources
        /// can therefore delay the fallback by about ten seconds.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// Tried in this order. The second source is used only when the first throws or yields no
        /// plans.
        /// </summary>
        private static readonly string[] PlanUrls =
        {
            "https://vendor.example/planes-nube.json",
            "https://www.vendor.example/planes-nube.json"
        };

        /// <summary>
        /// Per-source errors, including HTTP status failures, timeouts and malformed JSON, are
        /// caught here and never leave this method; the next source or the built-in list is used
        /// instead.
        /// </summary>
        public async Task<List<CloudPlanDto>> FetchPlansAsync()
        {
            Exception? lastError = null;
            foreach (var url in PlanUrls)
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.UserAgent.ParseAdd("PRIRATO/1.4 (+https://vendor.example)");
                    request.Headers.Accept.ParseAdd("application/json");
                    request.Headers.Accept.ParseAdd("text/plain");
                    request.Headers.Accept.ParseAdd("*/*");
                    request.Headers.Referrer = new Uri("https://vendor.example/");
                    // No-cache asks any cache along the way for a fresh copy of the list.
                    request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
                    {
                        NoCache = true
                    };

                    // Returns once the headers arrive, and the body is then read in full below. A
                    // non-success status throws and moves on to the next source.
                    using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();

                    string jsonString = await response.Content.ReadAsStringAsync();

                    // Case-insensitive matching lets keys such as "name" or "Name" both fill the
                    // same property.
                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    };

                    var plans = JsonSerializer.Deserialize<List<CloudPlanDto>>(jsonString, options);
                    // A null result or an empty array is treated like a failure, so the next
                    // source or the built-in list is used.
                    if (plans != null && plans.Any())
                    {
                        return plans;
                    }

                    lastError = new InvalidOperationException("La respuesta de planes nube llegó vacía o no se pudo deserializar.");
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    // Continue to the next source and fallback locally if both fail.
                }
            }

            // Once both sources have failed, lastError holds the last failure, and only its type
            // name is logged.
            if (lastError != null)
            {
                AppLog.Advertencia("Cloud", "Planes", "No se pudieron cargar los planes cloud; se usan los planes integrados.", "FALLBACK", extra: new Dictionary<string, string> { ["ExceptionType"] = lastError.GetType().Name });
            }

            // Safe local fallback plans if the remote JSON couldn't be accessed
            return GetFallbackPlans();
        }

        private static List<CloudPlanDto> GetFallbackPlans()
        {
            // Prices are display strings. Limits go through ParseLimit, so "15.000 Productos"
            // yields 15000.
            return new List<CloudPlanDto>
            {
                new CloudPlanDto
                {
                    Name = "Plan Emprendedor",
                    Price = "$20.000",
                    Limits = new PlanLimitsDto
                    {
                        Prod = "1.000 Productos",
                        Img = "500 Imágenes",
                        Conn = "2 Conexiones"
                    },
                    Features = new List<string>
                    {
                        "Panel Web incluido",
                        "Acceso remoto al sistema",
                        "Sincronización de datos en la nube",
                        "Backups automáticos",
                        "Mantenimiento básico del sistema",
                        "Actualizaciones de seguridad incluidas"
                    },
                    Recommended = false
                },
                new CloudPlanDto
                {
                    Name = "Plan Profesional",
                    Price = "$25.000",
                    Limits = new PlanLimitsDto
                    {
                        Prod = "5.000 Productos",
                        Img = "2.000 Imágenes",
                        Conn = "5 Conexiones"
                    },
                    Features = new List<string>
                    {
                        "Todo lo incluido en el Plan Emprendedor",
                        "Mantenimiento preventivo y optimización del sistema",
                        "Backups con historial ampliado",
                        "Mayor estabilidad y rendimiento"
                    },
                    Recommended = true
                },
                new CloudPlanDto
                {
                    Name = "Plan Corporativo",
                    Price = "$30.000",
                    Limits = new PlanLimitsDto
                    {
                        Prod = "15.000 Productos",
                        Img = "5.000 Imágenes",
                        Conn = "10 Conexiones"
                    },
                    Features = new List<string>
                    {
                        "Todo lo incluido en el Plan Profesional",
                        "Mantenimiento avanzado del sistema",
                        "Preparado para múltiples sucursales",
                        "Control centralizado de la información",
                        "Acompañamiento técnico ante situaciones críticas"
                    },
                    Recommended = false
                }
            };
        }
    }

    public class CloudPlanDto
    {
        public string? Name { get; set; }
        public string? Price { get; set; }
        public PlanLimitsDto? Limits { get; set; }
        public List<string>? Features { get; set; }
        /// <summary>
        /// Nullable so a plan without the field can be told apart from one marked false.
        /// </summary>
        public bool? Recommended { get; set; }
    }

    public class PlanLimitsDto
    {
        public string? Prod { get; set; }
        public string? Img { get; set; }
        public string? Conn { get; set; }

        /// <summary>
        /// Computed on every read from the text. A value of 0 means the text was empty or its first
        /// word is not a number.
        /// </summary>
        public int ProductLimit => ParseLimit(Prod);
        public int ImageLimit => ParseLimit(Img);
        public int ConnectionLimit => ParseLimit(Conn);

        /// <summary>
        /// Takes the text before the first space, strips dots and commas as thousands separators,
        /// then parses it. For example, "2.000 Imágenes" becomes "2.000", then "2000", then 2000.
        /// Null or empty text, a leading space, a non-numeric first word or a value beyond int
        /// range all give 0.
        /// </summary>
        private static int ParseLimit(string? raw)
        {
            if (string.IsNullOrEmpty(raw)) return 0;
            // Example: "1.000 Productos" -> extract 1000
            try
            {
                string numPart = raw.Split(' ')[0].Replace(".", "").Replace(",", "");
                if (int.TryParse(numPart, out int val)) return val;
            }
            catch { }
            return 0;
        }
    }
}
