/*
 * Accumulates per-statement counters in a process-wide dictionary keyed by engine and compacted
 * SQL. Record updates the counters and logs slow calls at once. Flush logs the ten statements with
 * the highest total time and clears everything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Estadísticas de las consultas a la base durante la sesión: cantidad, tiempo total y
    /// máximo, y fallas por sentencia. Una consulta lenta se registra al momento; el resumen de
    /// las más costosas se escribe al cerrar.
    /// </summary>
    internal static class QueryDiagnosticsLog
    {
        /// <summary>
        /// A call taking 2000 ms or more is logged as slow, whether or not it succeeded.
        /// </summary>
        private const long SlowQueryThresholdMs = 2000L;
        private const int MaxSqlLength = 160;
        private const int TopEntries = 10;

        private sealed class Stats
        {
            public long Count;
            public long Failures;
            public long TotalMs;
            public long MaxMs;
            public long Rows;
        }

        /// <summary>
        /// Entries are created atomically by GetOrAdd; the plain fields inside each Stats are
        /// guarded by locking that instance.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Stats> StatsBySql = new(StringComparer.Ordinal);

        public static void Record(string engine, string sql, long elapsedMs, int? rows, bool success)
        {
            // Statements that differ only in whitespace, or that share their first 160 compacted
            // characters, share one entry.
            var key = engine + "|" + Compact(sql);
            var stats = StatsBySql.GetOrAdd(key, _ => new Stats());
            lock (stats)
            {
                stats.Count++;
                stats.TotalMs += elapsedMs;
                stats.MaxMs = Math.Max(stats.MaxMs, elapsedMs);
                // A null row count adds nothing.
                stats.Rows += rows ?? 0;
                if (!success)
                    stats.Failures++;
            }

            if (elapsedMs >= SlowQueryThresholdMs)
            {
                AppLog.Advertencia("DatabaseHelper", "ConsultaLenta", "Consulta lenta a la base de datos.", success ? "LENTO" : "FALLA",
                    duracionMs: elapsedMs,
                    extra: new Dictionary<string, string>
                    {
                        ["Motor"] = engine,
                        ["Sql"] = Compact(sql),
                        ["Filas"] = rows?.ToString(CultureInfo.InvariantCulture) ?? string.Empty
                    });
            }
        }

        /// <summary>Escribe las sentencias de mayor tiempo acumulado y vacía las estadísticas.</summary>
        public static void Flush()
        {
            // Snapshots the counters and then clears them, so the next summary counts from zero.
            var snapshot = StatsBySql.ToArray();
            StatsBySql.Clear();
            if (snapshot.Length == 0)
                return;

            var extra = new Dictionary<string, string>();
            int posicion = 1;
            foreach (var (key, stats) in snapshot.OrderByDescending(e => e.Value.TotalMs).Take(TopEntries))
            {
                // Each value reads like "12x total=3400ms max=900ms fallas=0 filas=240 " followed
                // by the key, ranked by total time.
                extra[$"Top{posicion++}"] = string.Create(CultureInfo.InvariantCulture,
                    $"{stats.Count}x total={stats.TotalMs}ms max={stats.MaxMs}ms fallas={stats.Failures} filas={stats.Rows} {key}");
            }

            AppLog.Info("DatabaseHelper", "ResumenConsultas", "Resumen de consultas de la sesión.", "OK",
                extra: extra);
        }

        private static string Compact(string sql)
        {
            // A null separator array splits on any whitespace; rejoining with single spaces turns
            // "SELECT *\n  FROM t" into "SELECT * FROM t". Null SQL becomes empty.
            var compact = string.Join(" ", (sql ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            return compact.Length <= MaxSqlLength ? compact : compact.Substring(0, MaxSqlLength);
        }
    }
}
