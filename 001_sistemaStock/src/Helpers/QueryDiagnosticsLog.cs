using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace sistemaStock.Helpers;

/// <summary>
/// Registro de consultas lentas o fallidas para el diagnóstico: se juntan en memoria y
/// <see cref="Flush"/> las agrega al archivo del día en %LocalAppData%\JalraFen\PRIRATO\logs, con el
/// SQL saneado.
/// </summary>
internal static class QueryDiagnosticsLog
{
    internal const long UmbralLentaMs = 500;
    private const int MaxPendientes = 500;
    private const int MaxSql = 400;
    private static readonly ConcurrentQueue<string> Pendientes = new();

    internal static void Record(string engine, string sql, long elapsedMs, int? affectedRows, bool success)
    {
        if (success && elapsedMs < UmbralLentaMs) return;
        if (Pendientes.Count >= MaxPendientes) Pendientes.TryDequeue(out _);

        var texto = SafeLogRedactor.RedactText((sql ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim());
        if (texto.Length > MaxSql) texto = texto[..MaxSql] + "…";
        Pendientes.Enqueue(string.Join(" | ",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
            engine ?? "-",
            success ? "OK" : "FALLA",
            elapsedMs.ToString(CultureInfo.InvariantCulture) + " ms",
            affectedRows?.ToString(CultureInfo.InvariantCulture) ?? "-",
            texto));
    }

    internal static void Flush()
    {
        if (Pendientes.IsEmpty) return;
        var lineas = new StringBuilder();
        while (Pendientes.TryDequeue(out var linea))
            lineas.AppendLine(linea);

        try
        {
            var carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalraFen", "PRIRATO", "logs");
            Directory.CreateDirectory(carpeta);
            File.AppendAllText(Path.Combine(carpeta, $"consultas-{DateTime.Now:yyyyMMdd}.log"), lineas.ToString(), Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.WriteEmergency("QueryDiagnosticsLog.Flush=" + ex.GetType().Name);
        }
    }
}
