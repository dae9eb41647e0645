/*
 * Counts products and products with images in a SQLite or MySQL source, so the totals can be
 * checked against plan limits. Builds the scope state for a migration: an optional sucursal filter
 * and an optional history cutoff, with the SQL predicate fragments and Dapper parameter object
 * that go with them. Converts raw row values, read as dictionaries, into typed strings, numbers
 * and dates. Row lookups go through GetValue and GetPreferredString, which match column names
 * case-insensitively and pass the column they used to UpdateMigrationContext. Numeric and date
 * parsing tries the invariant culture first and the current culture second.
 */
using MySqlConnector;
using Dapper;
using System.IO;
using System.Data.SQLite;
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace sistemaStock.Helpers
{
    public static partial class DatabaseMigrator
    {
        private static async Task<(int productCount, int imageCount)> GetSqliteProductCountsAsync(SQLiteConnection sqlite)
        {
            int productCount = await sqlite.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM Productos;");
            var productColumns = (await sqlite.QueryAsync<string>("SELECT name FROM pragma_table_info('Productos');")).ToList();
            bool hasImagenUrl = productColumns.Any(c => c.Equals("ImagenUrl", StringComparison.OrdinalIgnoreCase));
            bool hasImagenPath = productColumns.Any(c => c.Equals("ImagenPath", StringComparison.OrdinalIgnoreCase));
            if (!hasImagenUrl && !hasImagenPath) {
                return (productCount, 0);
            }
            var conditions = new List<string>();
            if (hasImagenUrl) conditions.Add("IFNULL(ImagenUrl,'') <> ''");
            if (hasImagenPath) conditions.Add("IFNULL(ImagenPath,'') <> ''");
            // With both columns present the filter is "IFNULL(ImagenUrl,'') <> '' OR
            // IFNULL(ImagenPath,'') <> ''", so a product that has both values set is counted once.
            // Only the fixed fragments built above go into the interpolated SQL.
            string condition = string.Join(" OR ", conditions);
            int imageCount = await sqlite.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM Productos WHERE {condition};");
            return (productCount, imageCount);
        }

        /// <summary>
        /// MySQL counterpart of the SQLite count. Column existence comes from information_schema,
        /// limited to the current database and the two image column names. Here values made only of
        /// spaces are not counted, because TRIM empties them before LENGTH is checked.
        /// </summary>
        private static async Task<(int productCount, int imageCount)> GetMySqlProductCountsAsync(MySqlConnection conn)
        {
            int productCount = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM Productos;");
            var productColumns = (await conn.QueryAsync<string>(@"
                SELECT column_name
                FROM information_schema.columns
                WHERE table_schema = DATABASE() AND table_name = 'Productos' AND column_name IN ('ImagenUrl','ImagenPath');")).ToList();
            bool hasImagenUrl = productColumns.Any(c => c.Equals("ImagenUrl", StringComparison.OrdinalIgnoreCase));
            bool hasImagenPath = productColumns.Any(c => c.Equals("ImagenPath", StringComparison.OrdinalIgnoreCase));
            if (!hasImagenUrl && !hasImagenPath) {
                return (productCount, 0);
            }
            var conditions = new List<string>();
            if (hasImagenUrl) conditions.Add("(ImagenUrl IS NOT NULL AND LENGTH(TRIM(ImagenUrl)) > 0)");
            if (hasImagenPath) conditions.Add("(ImagenPath IS NOT NULL AND LENGTH(TRIM(ImagenPath)) > 0)");
            string condition = string.Join(" OR ", conditions);
            int imageCount = await conn.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM Productos WHERE {condition};");
            return (productCount, imageCount);
        }

        /// <summary>
        /// Sucursal scoping is on only when the flag is true and SucursalId is positive; otherwise
        /// SucursalId falls back to 1. A cutoff is set only for HistoryDays &gt; 0: 30 gives UtcNow
        /// minus 30 days, passed through DateTimeUtcHandler. Null options give an unscoped state
        /// with SucursalId 1 and no cutoff.
        /// </summary>
        private static MigrationScopeState CreateMigrationScope(MigrationScopeOptions? options)
        {
            bool scopeBySucursal = options?.ScopeBySucursal == true && options.SucursalId > 0;
            var scope = new MigrationScopeState {
                ScopeBySucursal = scopeBySucursal,
                SucursalId = scopeBySucursal ? options!.SucursalId : 1,
                HistoryDays = options?.HistoryDays,
                HistoryCutoffUtc = options?.HistoryDays is > 0
                    ? DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow.AddDays(-options.HistoryDays.Value))
                    : null
            };
            return scope;
        }

        private static string BuildScopedSucursalPredicate(string columnName)
        {
            return $"COALESCE({columnName}, 1) = @SucursalId";
        }

        private static string BuildHistoryPredicate(MigrationScopeState scope, string columnName)
        {
            if (!scope.HistoryCutoffUtc.HasValue)
            {
                return "1=1";
            }
            return $"{columnName} >= @HistoryCutoffUtc";
        }

        private static object? BuildScopeParameters(MigrationScopeState scope)
        {
            if (scope.ScopeBySucursal && scope.HistoryCutoffUtc.HasValue)
            {
                return new { SucursalId = scope.SucursalId, HistoryCutoffUtc = scope.HistoryCutoffUtc.Value };
            }
            if (scope.ScopeBySucursal)
            {
                return new { SucursalId = scope.SucursalId };
            }
            if (scope.HistoryCutoffUtc.HasValue)
            {
                return new { HistoryCutoffUtc = scope.HistoryCutoffUtc.Value };
            }
            return null;
        }

        /// <summary>
        /// Adds the value only if it converts to a positive int. Null, unparsable values, zero and
        /// negatives are ignored, and the HashSet drops duplicates.
        /// </summary>
        private static void AddPositiveId(HashSet<int> target, object? rawValue)
        {
            int normalized = NormalizeInt(rawValue);
            if (normalized > 0)
            {
                target.Add(normalized);
            }
        }

        /// <summary>
        /// A null or non-positive limit means no limit. Products are checked before images, and the
        /// first limit exceeded is reported to progress and then thrown. For example, MaxProducts
        /// 500 with 620 products throws, and the image count is never checked. N0 adds group
        /// separators in the current culture.
        /// </summary>
        private static void EnsurePlanCapacityOrThrow(PlanLimitInfo limits, (int productCount, int imageCount) sourceCounts, IProgress<string>? progress)
        {
            int maxProducts = limits.MaxProducts ?? 0;
            int maxImages = limits.MaxImages ?? 0;
            if (maxProducts > 0 && sourceCounts.productCount > maxProducts)
            {
                string message = $"Limite de productos del plan: {maxProducts:N0}. Productos a migrar: {sourceCounts.productCount:N0}.";
                progress?.Report(message);
                throw new InvalidOperationException(message);
            }
            if (maxImages > 0 && sourceCounts.imageCount > maxImages)
            {
                string message = $"Limite de imagenes del plan: {maxImages:N0}. Productos con imagen a migrar: {sourceCounts.imageCount:N0}.";
                progress?.Report(message);
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Tries columnName, then each alternative in order, all case-insensitively. Returns the
        /// first value that is not null, DBNull or a blank string. If every column found is empty,
        /// returns the last one found, which can itself be null, DBNull or blank; returns null when
        /// no column exists. Example: Nombre="" and RazonSocial="ACME" with
        /// ("Nombre","RazonSocial") yields "ACME".
        /// </summary>
        private static object? GetValue(IDictionary<string, object> row, string columnName, params string[] alternativeNames)
        {
            object? lastMatch = null;
            foreach (var candidateName in EnumerateColumnCandidates(columnName, alternativeNames))
            {
                if (!TryGetValueInsensitive(row, candidateName, out var value))
                {
                    continue;
                }
                lastMatch = value;
                // Each column found updates the context, so it ends on the returned column or on
                // the last empty one tried.
                UpdateMigrationContext(row, candidateName);
                if (value == null || value is DBNull)
                {
                    continue;
                }
                if (value is string text && string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }
                return value;
            }
            return lastMatch;
        }

        /// <summary>
        /// The primary name is always yielded, even if blank. Blank alternatives are skipped, and
        /// an explicit null array yields only the primary name.
        /// </summary>
        private static IEnumerable<string> EnumerateColumnCandidates(string columnName, params string[] alternativeNames)
        {
            yield return columnName;
            if (alternativeNames == null) yield break;
            foreach (var candidate in alternativeNames)
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                yield return candidate;
            }
        }

        /// <summary>
        /// The first pass returns the first column whose trimmed text is non-empty. If none has
        /// text, the second pass finds the first existing column only to point the context at it.
        /// Its normalized value is then necessarily null. The result is also null when no names are
        /// given or none of the columns exist.
        /// </summary>
        private static string? GetPreferredString(IDictionary<string, object> row, params string[] columnNames)
        {
            if (columnNames == null || columnNames.Length == 0) return null;
            foreach (var columnName in columnNames)
            {
                if (!TryGetValueInsensitive(row, columnName, out var value)) continue;
                var normalized = NormalizeOptionalString(value);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    UpdateMigrationContext(row, columnName);
                    return normalized;
                }
            }
            // Reached only when every existing column is blank, so this pass only sets the context
            // and returns null.
            foreach (var columnName in columnNames)
            {
                if (!TryGetValueInsensitive(row, columnName, out var value)) continue;
                UpdateMigrationContext(row, columnName);
                return NormalizeOptionalString(value);
            }
            return null;
        }

        /// <summary>
        /// Falls back through Nombre, Contacto and Direccion before generating "Proveedor migrado
        /// {Id}".
        /// </summary>
        private static string BuildRequiredProveedorNombre(IDictionary<string, object> row)
        {
            return BuildRequiredString(row, "Proveedores", "Nombre", MaxVarcharLarge, "Proveedor migrado {0}", "Nombre", "Contacto", "Direccion");
        }

        private static string BuildRequiredClienteNombre(IDictionary<string, object> row)
        {
            return BuildRequiredString(row, "Clientes", "Nombre", MaxVarcharLarge, "Cliente migrado {0}", "Nombre", "RazonSocial");
        }

        /// <summary>
        /// The same fallback as the cliente Nombre but with the column order reversed, and cut to
        /// MaxVarcharIdx instead of MaxVarcharLarge.
        /// </summary>
        private static string BuildRequiredClienteRazonSocial(IDictionary<string, object> row)
        {
            return BuildRequiredString(row, "Clientes", "RazonSocial", MaxVarcharIdx, "Cliente migrado {0}", "RazonSocial", "Nombre");
        }

        /// <summary>
        /// Takes the first non-blank value among preferredColumns, trimmed and cut to maxLength. If
        /// none exists, it builds a placeholder from fallbackFormat and the row Id, and logs an
        /// auto-correction warning. Example: a Clientes row with Id 42 and blank Nombre and
        /// RazonSocial yields "Cliente migrado 42".
        /// </summary>
        private static string BuildRequiredString(
            IDictionary<string, object> row,
            string tableName,
            string columnName,
            int maxLength,
            string fallbackFormat,
            params string[] preferredColumns)
        {
            string normalized = TruncateString(GetPreferredString(row, preferredColumns), maxLength) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }

            UpdateMigrationContext(row, columnName);
            // A missing, non-numeric or non-positive Id is formatted as 0, so the placeholder
            // still has a number.
            int rowId = NormalizeInt(GetValue(row, "Id"));
            string fallbackValue = TruncateString(
                string.Format(
                    CultureInfo.InvariantCulture,
                    fallbackFormat,
                    rowId > 0 ? rowId : 0),
                maxLength) ?? string.Format(CultureInfo.InvariantCulture, fallbackFormat, rowId > 0 ? rowId : 0);

            AppLog.Advertencia(
                "Migracion",
                "NormalizarCampoObligatorio",
                "Se completo un campo obligatorio vacio durante la migracion.",
                "AUTO_CORREGIDO",
                null,
                null,
                null,
                null,
                new Dictionary<string, string?> {
                    ["Tabla"] = tableName,
                    ["Columna"] = columnName,
                    ["RowId"] = rowId > 0 ? rowId.ToString(CultureInfo.InvariantCulture) : null,
                    ["ValorFallback"] = fallbackValue
                });

            return fallbackValue;
        }

        /// <summary>
        /// The exact-key lookup runs first and uses the dictionary's own comparer. If it misses, a
        /// linear scan compares keys ignoring case and returns the first match in key order. The
        /// out value is null when nothing matches.
        /// </summary>
        private static bool TryGetValueInsensitive(IDictionary<string, object> row, string columnName, out object? value)
        {
            if (row.TryGetValue(columnName, out value))
            {
                return true;
            }

            foreach (var key in row.Keys)
            {
                if (string.Equals(key, columnName, StringComparison.OrdinalIgnoreCase))
                {
                    value = row[key];
                    return true;
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Null and DBNull give null. Anything else is converted with ToString and trimmed, and
        /// blank text becomes null. Example: "  abc " gives "abc", and the number 0 gives "0".
        /// </summary>
        private static string? NormalizeOptionalString(object? value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }

            string text = value.ToString()?.Trim() ?? string.Empty;
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        /// <summary>
        /// Keeps the first maxLength UTF-16 chars; null passes through unchanged.
        /// </summary>
        private static string? TruncateString(string? value, int maxLength)
        {
            if (value == null) return null;
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        /// <summary>
        /// Keeps only the file name, so a stored full path like "C:\img\p1.jpg" becomes "p1.jpg" on
        /// Windows. Blank input gives null.
        /// </summary>
        private static string? NormalizeImagenPath(object? value)
        {
            string? normalized = NormalizeOptionalString(value);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return Path.GetFileName(normalized);
            }
            return null;
        }

        /// <summary>
        /// Keeps only absolute http or https URLs and returns the trimmed original text. Relative
        /// paths, file paths, which parse as file: URIs, and other schemes give null.
        /// </summary>
        private static string? NormalizeImagenUrl(object? value)
        {
            string? normalized = NormalizeOptionalString(value);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return null;
            }
            if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
            {
                if (string.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
                {
                    return normalized;
                }
            }
            return null;
        }

        /// <summary>
        /// Null and DBNull give defaultValue. Numeric types are widened, and strings are parsed
        /// with NumberStyles.Any, invariant culture first and current culture second. A bool gives
        /// 1 or 0. Other values go to Convert.ToDecimal, so a string that fails both parses throws
        /// FormatException, and NaN or out-of-range doubles throw OverflowException.
        /// </summary>
        private static decimal NormalizeDecimal(object? value, decimal defaultValue = 0m, int? scale = null)
        {
            decimal normalized;

            if (value is null || value is DBNull)
            {
                normalized = defaultValue;
            }
            else
            {
                normalized = value switch
                {
                    decimal decimalValue => decimalValue,
                    double doubleValue => Convert.ToDecimal(doubleValue),
                    float floatValue => Convert.ToDecimal(floatValue),
                    long longValue => longValue,
                    int intValue => intValue,
                    short shortValue => shortValue,
                    byte byteValue => byteValue,
                    string text when decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) => parsed,
                    string text when decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out var parsed) => parsed,
                    bool boolValue => boolValue ? 1m : 0m,
                    _ => Convert.ToDecimal(value, CultureInfo.InvariantCulture)
                };
            }

            // When scale is set, banker's rounding applies to the default too: 2.345 at scale 2
            // gives 2.34, and 2.355 gives 2.36.
            return scale.HasValue
                ? Math.Round(normalized, scale.Value, MidpointRounding.ToEven)
                : normalized;
        }

        /// <summary>
        /// Keeps null and DBNull as null instead of using 0, and otherwise converts like
        /// NormalizeDecimal.
        /// </summary>
        private static decimal? NormalizeNullableDecimal(object? value, int? scale = null)
        {
            if (value is null || value is DBNull)
            {
                return null;
            }

            return NormalizeDecimal(value, 0m, scale);
        }

        /// <summary>
        /// Normally returns a boxed decimal. If decimal conversion overflows or fails to cast or
        /// parse, it falls back to double rounding for a finite double, a finite float or an
        /// invariant-parsable string, and rethrows in any other case. Example: the double 1e30
        /// exceeds decimal's range, so Math.Round(1e30, 2) is returned as a double. Callers
        /// therefore get either type.
        /// </summary>
        private static object? NormalizeNullableDoubleColumn(object? value, int scale = 2)
        {
            if (value is null || value is DBNull)
            {
                return null;
            }

            try
            {
                return NormalizeDecimal(value, 0m, scale);
            }
            catch (Exception ex) when (ex is OverflowException or InvalidCastException or FormatException)
            {
                if (value is double doubleValue && double.IsFinite(doubleValue))
                {
                    return Math.Round(doubleValue, scale, MidpointRounding.ToEven);
                }

                if (value is float floatValue && float.IsFinite(floatValue))
                {
                    return Math.Round((double)floatValue, scale, MidpointRounding.ToEven);
                }

                if (value is string text && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedDouble) && double.IsFinite(parsedDouble))
                {
                    return Math.Round(parsedDouble, scale, MidpointRounding.ToEven);
                }

                throw;
            }
        }

        /// <summary>
        /// Any nonzero number gives 1, and null gives 0 through the default. Example: "-1" gives 1
        /// and "0.0" gives 0. An unparsable string throws from NormalizeDecimal.
        /// </summary>
        private static int NormalizeFlag(object? value)
        {
            return NormalizeDecimal(value) != 0m ? 1 : 0;
        }

        /// <summary>
        /// A missing or unconvertible value gives 0.
        /// </summary>
        private static int NormalizeInt(object? value) => NormalizeNullableInt(value) ?? 0;

        private static int NormalizeInt(object? value, int defaultValue) => NormalizeNullableInt(value) ?? defaultValue;

        /// <summary>
        /// Null, DBNull, blank or unparsable strings, and failures in the default branch give null.
        /// Decimal and double go through Convert.ToInt32, which rounds half to even (2.5 gives 2,
        /// 3.5 gives 4) and throws outside the int range.
        /// </summary>
        private static int? NormalizeNullableInt(object? value)
        {
            switch (value)
            {
                case null or DBNull:
                    return null;
                case int intValue:
                    return intValue;
                case long longValue:
                    return (int)longValue;
                case short shortValue:
                    return shortValue;
                case byte byteValue:
                    return byteValue;
                case sbyte sbyteValue:
                    return sbyteValue;
                case ushort ushortValue:
                    return ushortValue;
                // A uint or ulong above int.MaxValue skips these cases. The default branch then
                // gets OverflowException from Convert.ToInt32 and returns null.
                case uint uintValue when uintValue <= int.MaxValue:
                    return (int)uintValue;
                case ulong ulongValue when ulongValue <= int.MaxValue:
                    return (int)ulongValue;
                case decimal decimalValue:
                    return Convert.ToInt32(decimalValue);
                case double doubleValue:
                    return Convert.ToInt32(doubleValue);
                case float floatValue:
                    return Convert.ToInt32(floatValue);
                case bool boolValue:
                    return boolValue ? 1 : 0;
                // Strings are tried as an integer, then a decimal, then a double, each invariant
                // first. Example: "1,234.6" fails the integer parse, which allows no separators,
                // then parses as decimal 1234.6 and gives 1235. "1e3" reaches the double parse and
                // gives 1000.
                case string text:
                    var trimmed = text.Trim();
                    if (string.IsNullOrEmpty(trimmed))
                    {
                        return null;
                    }
                    if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ||
                        int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out parsed))
                    {
                        return parsed;
                    }
                    if (decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedDecimal) ||
                        decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.CurrentCulture, out parsedDecimal))
                    {
                        return Convert.ToInt32(parsedDecimal);
                    }
                    if (double.TryParse(trimmed, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsedDouble) ||
                        double.TryParse(trimmed, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out parsedDouble))
                    {
                        return Convert.ToInt32(parsedDouble);
                    }
                    return null;
                // Other IConvertible values go through Convert.ToInt32. A FormatException retries
                // a decimal parse of ToString, and an overflow gives null. Other exceptions
                // propagate.
                default:
                    try
                    {
                        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                        var fallback = value.ToString()?.Trim();
                        if (string.IsNullOrEmpty(fallback))
                        {
                            return null;
                        }
                        if (decimal.TryParse(fallback, NumberStyles.Number, CultureInfo.InvariantCulture, out var fallbackDecimal) ||
                            decimal.TryParse(fallback, NumberStyles.Number, CultureInfo.CurrentCulture, out fallbackDecimal))
                        {
                            return Convert.ToInt32(fallbackDecimal);
                        }
                        return null;
                    }
                    catch (OverflowException)
                    {
                        return null;
                    }
            }
        }

        /// <summary>
        /// Same shape as NormalizeNullableInt but for long. A decimal is cast, which truncates
        /// toward zero (2.9m gives 2), while doubles and floats round half to even through
        /// Convert.ToInt64. Strings have no double-parse step, so "1e3" gives null. Unsigned types
        /// go through the default branch.
        /// </summary>
        private static long? NormalizeNullableLong(object? value)
        {
            switch (value)
            {
                case null or DBNull:
                    return null;
                case long longValue:
                    return longValue;
                case int intValue:
                    return intValue;
                case short shortValue:
                    return shortValue;
                case byte byteValue:
                    return byteValue;
                case decimal decimalValue:
                    return (long)decimalValue;
                case double doubleValue:
                    return Convert.ToInt64(doubleValue);
                case float floatValue:
                    return Convert.ToInt64(floatValue);
                case bool boolValue:
                    return boolValue ? 1L : 0L;
                case string text:
                    var trimmed = text.Trim();
                    if (string.IsNullOrEmpty(trimmed))
                    {
                        return null;
                    }
                    if (long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ||
                        long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out parsed))
                    {
                        return parsed;
                    }
                    if (decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedDecimal) ||
                        decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.CurrentCulture, out parsedDecimal))
                    {
                        return (long)parsedDecimal;
                    }
                    return null;
                default:
                    try
                    {
                        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException)
                    {
                        var fallback = value.ToString()?.Trim();
                        if (string.IsNullOrEmpty(fallback))
                        {
                            return null;
                        }
                        if (decimal.TryParse(fallback, NumberStyles.Number, CultureInfo.InvariantCulture, out var fallbackDecimal) ||
                            decimal.TryParse(fallback, NumberStyles.Number, CultureInfo.CurrentCulture, out fallbackDecimal))
                        {
                            return (long)fallbackDecimal;
                        }
                        return null;
                    }
                    catch (OverflowException)
                    {
                        return null;
                    }
            }
        }

        /// <summary>
        /// A DateTime is returned as-is, keeping its Kind. Strings are parsed invariant first and
        /// then current culture; text with no zone is taken as local time, and text with an offset
        /// is converted to local time. Blank strings and other values go through
        /// Convert.ToDateTime, and any exception there gives null.
        /// </summary>
        private static DateTime? NormalizeDateTime(object? value)
        {
            if (value is null || value is DBNull)
            {
                return null;
            }

            switch (value)
            {
                case DateTime dt:
                    return dt;
                case string text when !string.IsNullOrWhiteSpace(text):
                    if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsedInvariant))
                    {
                        return parsedInvariant;
                    }
                    if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var parsedCurrent))
                    {
                        return parsedCurrent;
                    }
                    return null;
                default:
                    try
                    {
                        return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        return null;
                    }
            }
        }

        /// <summary>
        /// Null when the value cannot be read as a date. Otherwise the parsed value is passed
        /// through DateTimeUtcHandler.NormalizeDateTime.
        /// </summary>
        private static DateTime? NormalizeNullableUtc(object? value)
        {
            DateTime? parsed = NormalizeDateTime(value);
            if (!parsed.HasValue)
            {
                return null;
            }
            return DateTimeUtcHandler.NormalizeDateTime(parsed.Value);
        }

        /// <summary>
        /// A missing or unparsable value falls back to the current UTC time. The "o" format writes
        /// ISO 8601 round-trip text with seven fractional digits and a Kind suffix.
        /// </summary>
        private static string NormalizeUtcStringForSqlite(object? value)
        {
            DateTime utc = NormalizeNullableUtc(value) ?? DateTimeUtcHandler.NormalizeDateTime(DateTime.UtcNow);
            return utc.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same format as NormalizeUtcStringForSqlite, but a missing or unparsable value stays
        /// null.
        /// </summary>
        private static string? NormalizeNullableUtcStringForSqlite(object? value)
        {
            DateTime? utc = NormalizeNullableUtc(value);
            return utc.HasValue ? utc.Value.ToString("o", CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Unlike the UTC helpers, the value is formatted as "yyyy-MM-dd HH:mm:ss", with no zone,
        /// no fraction and no UTC step. Text that cannot be parsed as a date is kept as its trimmed
        /// original, or null if blank.
        /// </summary>
        private static string? NormalizeFechaRegistroForSqlite(object? value)
        {
            if (value is null || value is DBNull)
            {
                return null;
            }

            DateTime? parsed = NormalizeDateTime(value);
            return parsed.HasValue
                ? parsed.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                : NormalizeOptionalString(value);
        }
    }
}
