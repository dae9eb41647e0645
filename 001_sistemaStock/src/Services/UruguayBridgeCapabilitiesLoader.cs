/*
 * Fetches the list of bridge-backed markets through a replaceable source delegate and records it
 * in UruguayMarketCatalog. The catalog is set on success and cleared on any failure except
 * caller-requested cancellation. LoadAsync wraps that fetch in an availability result. It turns
 * errors into a Failed status carrying the exception message instead of throwing; only
 * cancellation the caller asked for propagates. BuildStatusText turns a result into a Spanish user
 * message listing the service-backed display names read from the catalog, so the text reflects the
 * state left by the last load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace sistemaStock.Services
{
    public static class UruguayBridgeCapabilitiesLoader
    {
        /// <summary>
        /// Fetch delegate shared by every caller; it starts as LoadFromServiceAsync and
        /// RestoreDefaultSource puts that default back after it is replaced.
        /// </summary>
        internal static Func<CancellationToken, Task<IReadOnlyList<string>>>? Source { get; set; }
            = LoadFromServiceAsync;

        internal static void RestoreDefaultSource()
        {
            Source = LoadFromServiceAsync;
        }

        public static async Task<IReadOnlyList<string>> LoadMarketsAsync(
            CancellationToken token = default)
        {
            try
            {
                var workers = await Source!(token).ConfigureAwait(false);
                // The catalog is updated before returning, so a later BuildStatusText lists these
                // workers.
                sistemaStock.Helpers.UruguayMarketCatalog.SetServiceAvailability(workers);
                return workers;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // Any other failure clears the catalog's service availability before rethrowing,
                // so markets from an earlier load are not kept.
                sistemaStock.Helpers.UruguayMarketCatalog.ClearServiceAvailability();
                throw;
            }
        }

        public static async Task<UruguayBridgeAvailabilityResult> LoadAsync(
            CancellationToken token = default)
        {
            try
            {
                var workers = await LoadMarketsAsync(token).ConfigureAwait(false);

                // An empty list means the service answered but offers no markets, which maps to
                // Unavailable rather than Failed.
                return workers.Count > 0
                    ? new UruguayBridgeAvailabilityResult(
                        UruguayBridgeAvailabilityStatus.Available,
                        workers,
                        null)
                    : new UruguayBridgeAvailabilityResult(
                        UruguayBridgeAvailabilityStatus.Unavailable,
                        workers,
                        null);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (UruguayBridgeMarketException ex) when (ex.IsRecoverable)
            {
                // Both handlers build the same result: a recoverable bridge exception and any
                // other exception alike become Failed, with an empty market list and the message
                // as Detail.
                return new UruguayBridgeAvailabilityResult(
                    UruguayBridgeAvailabilityStatus.Failed,
                    Array.Empty<string>(),
                    ex.Message);
            }
            catch (Exception ex)
            {
                return new UruguayBridgeAvailabilityResult(
                    UruguayBridgeAvailabilityStatus.Failed,
                    Array.Empty<string>(),
                    ex.Message);
            }
        }

        public static string? BuildStatusText(UruguayBridgeAvailabilityResult? result)
        {
            if (result is null)
                return null;

            var names = sistemaStock.Helpers.UruguayMarketCatalog.GetServiceBackedDisplayNames();
            // With an empty catalog the placeholder fills the parentheses, giving "El servicio de
            // comercios (del servicio) ...".
            var listed = names.Count > 0 ? string.Join(", ", names) : "del servicio";

            // Available, and any other status value, yields null, so no message is produced.
            return result.Status switch
            {
                UruguayBridgeAvailabilityStatus.Unavailable =>
                    $"El servicio de comercios ({listed}) no tiene comercios disponibles en este momento.",
                UruguayBridgeAvailabilityStatus.Failed =>
                    $"No se pudo consultar el servicio de comercios ({listed}). Se conservan los comercios directos; reintentá en unos minutos.",
                _ => null
            };
        }

        private static Task<IReadOnlyList<string>> LoadFromServiceAsync(CancellationToken token)
        {
            // Resolved on every call from the app-wide provider; a missing provider or an
            // unregistered service throws a recoverable bridge exception, which LoadAsync reports
            // as Failed.
            var service = App.ServiceProvider?.GetService<MarketPriceSearchService>();
            if (service is null)
                throw new UruguayBridgeMarketException(
                    "El servicio de comparación no está disponible para consultar capacidades.",
                    isRecoverable: true);

            return service.LoadBridgeCapabilitiesAsync(token);
        }
    }
}
