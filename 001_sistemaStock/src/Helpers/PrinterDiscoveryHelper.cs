/*
 * Lists installed printers without letting a slow or failing print spooler block callers.
 * GetInstalledPrintersAsync goes through one shared DiscoveryRequest, which runs
 * GetInstalledPrinters on the thread pool, lets concurrent callers share an unfinished run and
 * waits at most five seconds. Failures and timeouts come back as a PrinterDiscoveryResult carrying
 * an error code and a user message instead of an exception; cancellation is the one exception
 * callers receive. BuildPrinterListSummary condenses a name list into one line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers
{
    internal static class PrinterDiscoveryHelper
    {
        /// <summary>
        /// These codes are compared ordinally by the IsRpcUnavailable and IsTransient properties of
        /// PrinterDiscoveryResult.
        /// </summary>
        internal const string RpcUnavailableErrorCode = "RPC_UNAVAILABLE";
        internal const string EnumerationErrorCode = "ENUMERATION_FAILED";
        internal const string EnumerationTimeoutErrorCode = "ENUMERATION_TIMEOUT";
        private static readonly TimeSpan DiscoveryDeadline = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Static and shared by all callers, so an enumeration started by one caller is reused by
        /// any other caller that arrives before it finishes.
        /// </summary>
        private static readonly DiscoveryRequest Discovery = new(GetInstalledPrinters, DiscoveryDeadline);

        internal static Task<PrinterDiscoveryResult> GetInstalledPrintersAsync(CancellationToken token = default)
            => Discovery.GetAsync(token);

        internal static string BuildPrinterListSummary(IReadOnlyList<string>? printers, int maxItems = 12)
        {
            if (printers == null || printers.Count == 0)
                return "(none)";

            // Blank names are dropped, the rest are trimmed, de-duplicated ignoring case and
            // sorted. A maxItems value below 1 still keeps one name.
            var nombres = printers
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(1, maxItems))
                .ToList();

            if (nombres.Count == 0)
                return "(none)";

            var resumen = string.Join(" | ", nombres);
            // The suffix counts every input entry not shown, including blanks and duplicates
            // removed above. For example, 15 distinct names with maxItems 12 give twelve names
            // followed by " | ...(+3)", and ["A", "a"] gives "A | ...(+1)".
            if (printers.Count > nombres.Count)
                resumen += $" | ...(+{printers.Count - nombres.Count})";

            return resumen;
        }

        internal static PrinterDiscoveryResult GetInstalledPrinters()
        {
            try
            {
                var nombres = new List<string>();
                var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Keeps the spooler's order and the first spelling of each name; a later name that
                // differs only in case is skipped.
                foreach (var rawPrinter in PrinterSettings.InstalledPrinters.Cast<string>())
                {
                    if (string.IsNullOrWhiteSpace(rawPrinter))
                        continue;

                    if (vistos.Add(rawPrinter))
                        nombres.Add(rawPrinter);
                }

                string? impresoraPredeterminada = null;
                // Reading the default printer can fail on its own. That failure leaves
                // DefaultPrinter null without turning the whole result into a failure.
                try
                {
                    impresoraPredeterminada = new PrinterSettings().PrinterName;
                }
                catch
                {
                }

                return new PrinterDiscoveryResult(nombres, defaultPrinter: impresoraPredeterminada);
            }
            catch (Exception ex)
            {
                // Any enumeration failure yields an empty list plus the exception. The RPC case
                // gets its own code and a message naming the print spooler and the RPC service.
                var esRpcCaido = IsRpcUnavailable(ex);
                var codigo = esRpcCaido ? RpcUnavailableErrorCode : EnumerationErrorCode;
                var mensajeUsuario = esRpcCaido
                    ? "No se pudieron consultar las impresoras instaladas porque Windows no puede comunicarse con la Cola de impresión o el servicio RPC."
                    : "No se pudieron consultar las impresoras instaladas.";
                return new PrinterDiscoveryResult(Array.Empty<string>(), mensajeUsuario, ex, codigo);
            }
        }

        internal static bool IsRpcUnavailable(Exception ex)
        {
            // Only the first Win32Exception found in the inner-exception chain is examined.
            var win32Exception = TryFindWin32Exception(ex);
            if (win32Exception == null)
                return false;

            // 1722 = RPC_S_SERVER_UNAVAILABLE, 1726 = RPC_S_CALL_FAILED.
            return win32Exception.NativeErrorCode == 1722 || win32Exception.NativeErrorCode == 1726;
        }

        private static Win32Exception? TryFindWin32Exception(Exception? ex)
        {
            while (ex != null)
            {
                if (ex is Win32Exception win32Exception)
                    return win32Exception;
                ex = ex.InnerException;
            }

            return null;
        }

        /// <summary>
        /// Coalesces concurrent requests: under the sync lock, at most one enumeration task is kept
        /// in flight. A new task starts only when none exists or the previous one has completed.
        /// </summary>
        internal sealed class DiscoveryRequest
        {
            private readonly Func<PrinterDiscoveryResult> enumerate;
            private readonly TimeSpan deadline;
            private readonly object sync = new();
            private Task<PrinterDiscoveryResult>? pending;

            internal DiscoveryRequest(Func<PrinterDiscoveryResult> enumerate, TimeSpan deadline)
            {
                this.enumerate = enumerate;
                this.deadline = deadline;
            }

            internal async Task<PrinterDiscoveryResult> GetAsync(CancellationToken token = default)
            {
                // An already-cancelled token throws before any enumeration starts. Cancellation
                // during the wait also surfaces from WaitAsync as an exception, since only
                // TimeoutException is caught.
                token.ThrowIfCancellationRequested();

                Task<PrinterDiscoveryResult> task;
                lock (sync)
                {
                    // The pending task is replaced whether the previous run succeeded or faulted.
                    // Every call after completion therefore enumerates afresh instead of returning
                    // a cached list.
                    if (pending is not { IsCompleted: false })
                        pending = Task.Run(enumerate);

                    task = pending;
                }

                try
                {
                    // The timeout ends only this caller's wait. The enumeration keeps running, and
                    // callers arriving before it completes attach to it with their own deadline.
                    return await task.WaitAsync(deadline, token).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    // The timeout result carries an exception, so Success is false, and its code
                    // makes IsTransient true.
                    return new PrinterDiscoveryResult(
                        Array.Empty<string>(),
                        "Windows todavía está buscando las impresoras. Volvé a intentar desde la configuración.",
                        new TimeoutException("Printer discovery deadline exceeded."),
                        EnumerationTimeoutErrorCode);
                }
            }
        }

        internal sealed class PrinterDiscoveryResult
        {
            public PrinterDiscoveryResult(
                IReadOnlyList<string> printers,
                string? userMessage = null,
                Exception? exception = null,
                string? errorCode = null,
                string? defaultPrinter = null)
            {
                Printers = printers;
                UserMessage = userMessage;
                Exception = exception;
                ErrorCode = errorCode;
                DefaultPrinter = defaultPrinter;
            }

            public IReadOnlyList<string> Printers { get; }
            public string? UserMessage { get; }
            public Exception? Exception { get; }
            public string? ErrorCode { get; }
            public string? DefaultPrinter { get; }
            /// <summary>
            /// Success depends only on Exception, not on whether printers were found; an empty list
            /// with no exception still counts as success.
            /// </summary>
            public bool Success => Exception == null;
            public bool IsRpcUnavailable => string.Equals(ErrorCode, RpcUnavailableErrorCode, StringComparison.Ordinal);
            public bool IsTransient => string.Equals(ErrorCode, EnumerationTimeoutErrorCode, StringComparison.Ordinal);
            /// <summary>
            /// Recomputed on every access, using the default limit of 12 names.
            /// </summary>
            public string PrinterListSummary => BuildPrinterListSummary(Printers);
        }
    }
}
