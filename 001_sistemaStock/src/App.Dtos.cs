/*
 * Declares private data shapes nested in App: a pending stock batch with its item records, DTOs
 * for startup cloud configuration and cloud error replies, an exception for a suspended cloud
 * tenant, and result holders for an update authorization call and for full license validation.
 * Apart from the exception's default message, these types only hold values.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;

namespace sistemaStock
{
    public partial class App : Application
    {
        private partial record PendingStockItem(int ProductoId, decimal Cantidad);

        /// <summary>
        /// CloudCartIds defaults to null, so callers that omit it pass null rather than an empty
        /// list, and readers of the payload must handle null.
        /// </summary>
        private record PendingStockPayload(
            string DbEngine,
            string AppMode,
            string CloudAlias,
            int SucursalId,
            string CatalogMode,
            string DatabaseIdentity,
            List<PendingStockItem> Items,
            List<string> CloudCartIds = null
        );

        /// <summary>
        /// Host, Database, User and Password start as empty strings, while the optional settings
        /// stay null when unset, so an absent value can be told apart from a supplied one.
        /// </summary>
        private sealed class StartupCloudConfigDto
        {
            public string Host { get; set; } = string.Empty;
            public int Port { get; set; }
            public string Database { get; set; } = string.Empty;
            public string User { get; set; } = string.Empty;
            public string Password { get; set; } = string.Empty;
            public string SslMode { get; set; }
            public string SslCaPem { get; set; }
            public string SslVerify { get; set; }
            public string SignEndpoint { get; set; }
            public bool? OfflineCriticalEnabled { get; set; }
            public int? OfflineHistoryDays { get; set; }
            public string OfflineWriterPolicy { get; set; }
            public string PlanCode { get; set; }
            public string PlanName { get; set; }
            public string CountryCode { get; set; }
        }

        private sealed class StartupCloudErrorDto
        {
            public string Error { get; set; }
            public string Message { get; set; }
        }

        private sealed class CloudTenantSuspendedException : Exception
        {
            /// <summary>
            /// A null, empty or whitespace message is replaced by a fixed Spanish default, so the
            /// exception message is never blank.
            /// </summary>
            public CloudTenantSuspendedException(string message)
                : base(string.IsNullOrWhiteSpace(message) ? "Tu tenant de PRIRATO Nube esta suspendido." : message)
            {
            }
        }

        private sealed class SendUpdateAuthResult
        {
            public HttpResponseMessage Response { get; init; }
            /// <summary>
            /// Nullable, so the result can report that no elapsed time was recorded.
            /// </summary>
            public long? ElapsedMs { get; init; }
        }

        private sealed class FullLicenseValidationResult
        {
            /// <summary>
            /// updatesUntilUtc is optional and defaults to null; every value is assigned once here
            /// and exposed only through get-only properties.
            /// </summary>
            public FullLicenseValidationResult(bool canUse, string reason, string status, long? expireAt, int? daysLeft, DateTimeOffset? updatesUntilUtc = null)
            {
                CanUse = canUse;
                Reason = reason;
                Status = status;
                ExpireAt = expireAt;
                DaysLeft = daysLeft;
                UpdatesUntilUtc = updatesUntilUtc;
            }

            public bool CanUse { get; }
            public string Reason { get; }
            public string Status { get; }
            public long? ExpireAt { get; }
            public int? DaysLeft { get; }
            public DateTimeOffset? UpdatesUntilUtc { get; }
        }
    }
}
