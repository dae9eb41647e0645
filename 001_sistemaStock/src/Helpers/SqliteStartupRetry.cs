using System;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Dapper;

namespace sistemaStock.Helpers;

/// <summary>Alcance por operación del reintento de arranque (hilo o flujo async).
/// La instrumentación nunca altera el resultado de la etapa.</summary>
internal static class SqliteStartupScope
{
    /// <summary>
    /// Mutable holder so that closing a scope is seen by every flow that captured the same window,
    /// including child tasks that copied the AsyncLocal value.
    /// </summary>
    private sealed class Window
    {
        /// <summary>
        /// Volatile because Dispose may run on a different thread than the one reading IsActive.
        /// </summary>
        public volatile bool Closed;
        public Action<SqliteStartupStageReport>? Observer;
    }

    // La ventana viaja con el flujo async aunque la continuación corra en otro hilo del pool.
    private static readonly AsyncLocal<Window?> current = new();

    internal static bool IsActive
    {
        get
        {
            var window = current.Value;
            return window is not null && !window.Closed;
        }
    }

    /// <summary>
    /// Scopes nest: the previous window is restored on Dispose, so an inner Begin never ends the
    /// outer scope early.
    /// </summary>
    internal static IDisposable Begin(Action<SqliteStartupStageReport>? observer = null)
    {
        var previous = current.Value;
        var window = new Window { Observer = observer };
        current.Value = window;
        return new Closing(previous, window);
    }

    /// Notifica al observador del alcance con protección total frente a fallos del observador.
    internal static void Report(SqliteStartupStageReport report)
    {
        // A closed window counts as inactive even if an async child still holds it, so no reports
        // arrive after Dispose.
        var observer = IsActive ? current.Value?.Observer : null;
        if (observer is null)
        {
            return;
        }
        try
        {
            observer(report);
        }
        catch (Exception)
        {
            // La telemetría es descartable; nunca debe alterar el resultado de la etapa.
        }
    }

    private sealed class Closing : IDisposable
    {
        private readonly Window? previous;
        private readonly Window window;
        private int disposed;

        public Closing(Window? previous, Window window)
        {
            this.previous = previous;
            this.window = window;
        }

        public void Dispose()
        {
            // Only the first Dispose acts; a second call would restore a stale previous window
            // over a newer scope.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }
            window.Closed = true;
            current.Value = previous;
        }
    }
}

/// <summary>Datos descartables de cada etapa instrumentada del arranque.</summary>
internal readonly struct SqliteStartupStageReport
{
    public SqliteStartupStageReport(string stage, int attempts, long elapsedMs, bool retried)
    {
        Stage = stage;
        Attempts = attempts;
        ElapsedMs = elapsedMs;
        Retried = retried;
    }

    public string Stage { get; }
    public int Attempts { get; }
    public long ElapsedMs { get; }
    public bool Retried { get; }
}

/// <summary>Reintento de las etapas de arranque ante BUSY/LOCKED. Solo actúa dentro del
/// alcance activo de una etapa instrumentada; fuera del alcance ejecuta una sola vez.</summary>
internal static class SqliteStartupRetry
{
    internal const int MaxAttempts = 6;
    internal const string StageApertura = "AperturaConexion";
    internal const string StageJournalModeWal = "JournalModeWal";
    internal const string StageClavesForaneas = "ClavesForaneas";
    internal const string StageIntegridad = "VerificacionIntegridad";
    /// <summary>
    /// With NextDelay, attempts 1 to 5 wait 250, 500, 1000, 2000 and 2000 ms, about 5.75 s at most
    /// before the sixth and last attempt.
    /// </summary>
    private static readonly TimeSpan FirstDelay = TimeSpan.FromMilliseconds(250);
    private const int MaxDelayMs = 2000;
    internal const int SafeCommandTimeoutSeconds = 5;

    /// <summary>Pragmas de sesión del arranque instrumentado: synchronous=FULL y un
    /// busy_timeout de 5 s.</summary>
    internal const string SessionPragmasSql = "PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000;";

    internal static bool IsBusyOrLocked(Exception exception)
    {
        return SqliteCorruptionHelper.ClassifyFailure(exception) == SqliteFailureKind.Locked;
    }

    /// <summary>Nombre del código SQLITE_BUSY/SQLITE_LOCKED hallado en la cadena de excepciones;
    /// null si no hay ninguno.</summary>
    internal static string? CodeName(Exception exception)
    {
        // Walks the whole InnerException chain, because the SQLite error may be wrapped by Dapper
        // or by the caller.
        for (var current = exception; current is not null; current = current.InnerException!)
        {
            var code = SqliteCorruptionHelper.TryGetSqliteErrorCode(current);
            // The mask keeps the primary code in the low byte, so extended codes such as 261 (5 +
            // 256) still count as BUSY.
            if (code is not null && (code.Value & 0xff) == 5)
            {
                return "SQLITE_BUSY";
            }
            if (code is not null && (code.Value & 0xff) == 6)
            {
                return "SQLITE_LOCKED";
            }
        }
        return null;
    }

    /// <summary>Abre la conexión; un fallo BUSY/LOCKED de apertura cierra la conexión y
    /// reintenta hasta SqliteStartupRetry.MaxAttempts intentos. Fuera de una etapa instrumentada
    /// delega a openConnection de inmediato.</summary>
    internal static async Task OpenWithRetryAsync(DbConnection connection,
        Func<DbConnection, CancellationToken, Task> openConnection, CancellationToken cancellationToken)
    {
        // Outside a scope there is no retry, no timeout cap and no report, and exceptions pass
        // through as thrown.
        if (!SqliteStartupScope.IsActive)
        {
            await openConnection(connection, cancellationToken).ConfigureAwait(false);
            return;
        }

        var sw = Stopwatch.StartNew();
        var attempt = 1;
        while (true)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                await openConnection(connection, cancellationToken).ConfigureAwait(false);
                ReportSafely(StageApertura, attempt, sw.ElapsedMilliseconds);
                return;
            }
            catch (Exception ex) when (IsBusyOrLocked(ex) && attempt < MaxAttempts && SqliteStartupScope.IsActive)
            {
                // The connection is closed before the wait so the next openConnection starts from
                // a closed state.
                CloseQuietly(connection);
                await Task.Delay(NextDelay(attempt), cancellationToken).ConfigureAwait(false);
                attempt++;
            }
            catch (Exception ex) when (IsBusyOrLocked(ex))
            {
                throw new SqliteStartupBusyException(StageApertura, CodeName(ex), attempt, ex);
            }
        }
    }

    /// <summary>Límite de tiempo del proveedor acotado (5 s) durante la apertura dentro del alcance;
    /// la restauración ocurre en <see cref="IDisposable.Dispose"/>.</summary>
    internal static IDisposable? LimitProviderTimeoutWhileOpening(DbConnection connection)
    {
        // Only the Microsoft.Data.Sqlite connection has DefaultTimeout; null tells the caller
        // there is nothing to restore.
        if (!SqliteStartupScope.IsActive || connection is not Microsoft.Data.Sqlite.SqliteConnection typed)
        {
            return null;
        }
        try
        {
            var original = typed.DefaultTimeout;
            typed.DefaultTimeout = SafeCommandTimeoutSeconds;
            return new RestoreProviderTimeout(typed, original);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private sealed class RestoreProviderTimeout : IDisposable
    {
        private readonly Microsoft.Data.Sqlite.SqliteConnection connection;
        private readonly int original;

        public RestoreProviderTimeout(Microsoft.Data.Sqlite.SqliteConnection connection, int original)
        {
            this.connection = connection;
            this.original = original;
        }

        public void Dispose()
        {
            try
            {
                // Restoring is best-effort so that Dispose in a finally block cannot hide the
                // exception of the open.
                connection.DefaultTimeout = original;
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>Ejecuta un comando SQL con timeout de 5 s y se reintenta solo ante
    /// BUSY/LOCKED dentro de la ventana corta de arranque. Fuera de una etapa instrumentada ejecuta
    /// una sola vez con el timeout por defecto.</summary>
    internal static Task ExecuteSafeAsync(DbConnection connection, string sql, string stage,
        CancellationToken cancellationToken)
    {
        return RunSafeAsync(stage, token => Dapper.SqlMapper.ExecuteAsync(connection,
            new CommandDefinition(sql, cancellationToken: token, commandTimeout: SafeCommandTimeoutOrNull())), cancellationToken);
    }

    /// <summary>Ejecuta un SELECT escalar con la misma ventana segura que
    /// <see cref="ExecuteSafeAsync"/>: timeout 5 s solo dentro de la ventana de arranque y
    /// reintento solo ante BUSY/LOCKED.</summary>
    internal static Task<T> ExecuteSafeScalarAsync<T>(DbConnection connection, string sql, string stage,
        CancellationToken cancellationToken)
    {
        return RunSafeAsync(stage, token => Dapper.SqlMapper.ExecuteScalarAsync<T>(connection,
            new CommandDefinition(sql, cancellationToken: token, commandTimeout: SafeCommandTimeoutOrNull())), cancellationToken);
    }

    /// <summary>Reintento genérico de una etapa arbitraria (p. ej. PRAGMA foreign_keys).</summary>
    internal static async Task RunStageAsync(string stage, Func<CancellationToken, Task> run,
        CancellationToken cancellationToken)
    {
        if (!SqliteStartupScope.IsActive)
        {
            await run(cancellationToken).ConfigureAwait(false);
            return;
        }

        var sw = Stopwatch.StartNew();
        var attempt = 1;
        while (true)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                await run(cancellationToken).ConfigureAwait(false);
                ReportSafely(stage, attempt, sw.ElapsedMilliseconds);
                return;
            }
            catch (SqliteStartupBusyException)
            {
                throw;
            }
            catch (Exception ex) when (IsBusyOrLocked(ex) && attempt < MaxAttempts && SqliteStartupScope.IsActive)
            {
                await Task.Delay(NextDelay(attempt), cancellationToken).ConfigureAwait(false);
                attempt++;
            }
            catch (Exception ex) when (IsBusyOrLocked(ex))
            {
                throw new SqliteStartupBusyException(stage, CodeName(ex), attempt, ex);
            }
        }
    }

    /// <summary>Texto de los intentos para informes: el número de intentos, o "sin reintento"
    /// si no hay dato.</summary>
    internal static string IntentosParaReporte(int? attempts)
    {
        // Null, zero and negative counts all give "sin reintento".
        return attempts is > 0 ? attempts.Value.ToString(CultureInfo.InvariantCulture) : "sin reintento";
    }

    internal static TimeSpan NextDelay(int attempt)
    {
        // Doubling from 250 ms, capped at 2000 ms: attempt 3 gives 250 × 4 = 1000 ms.
        var delayMs = Math.Min(FirstDelay.TotalMilliseconds * Math.Pow(2, attempt - 1), MaxDelayMs);
        return TimeSpan.FromMilliseconds(delayMs);
    }

    internal static int? SafeCommandTimeoutOrNull()
    {
        // Null leaves Dapper on the provider's default command timeout outside the scope.
        return SqliteStartupScope.IsActive ? SafeCommandTimeoutSeconds : null;
    }

    /// <summary>
    /// Unlike RunStageAsync, this has no clause that rethrows SqliteStartupBusyException
    /// separately.
    /// </summary>
    private static async Task<T> RunSafeAsync<T>(string stage, Func<CancellationToken, Task<T>> run,
        CancellationToken cancellationToken)
    {
        if (!SqliteStartupScope.IsActive)
        {
            return await run(cancellationToken).ConfigureAwait(false);
        }

        var sw = Stopwatch.StartNew();
        var attempt = 1;
        while (true)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var result = await run(cancellationToken).ConfigureAwait(false);
                ReportSafely(stage, attempt, sw.ElapsedMilliseconds);
                return result;
            }
            catch (Exception ex) when (IsBusyOrLocked(ex) && attempt < MaxAttempts && SqliteStartupScope.IsActive)
            {
                await Task.Delay(NextDelay(attempt), cancellationToken).ConfigureAwait(false);
                attempt++;
            }
            catch (Exception ex) when (IsBusyOrLocked(ex))
            {
                throw new SqliteStartupBusyException(stage, CodeName(ex), attempt, ex);
            }
        }
    }

    /// <summary>Notifica al observador del alcance con protección total: un fallo del
    /// observador jamás altera el resultado de la etapa.</summary>
    private static void ReportSafely(string stage, int attempt, long elapsedMs)
    {
        SqliteStartupScope.Report(new SqliteStartupStageReport(stage, attempt, elapsedMs, attempt > 1));
    }

    private static void CloseQuietly(DbConnection connection)
    {
        try
        {
            connection.Close();
        }
        catch (Exception)
        {
        }
    }
}
