/*
 * Dapper type handlers that store DateTime values as UTC and hand them back in the machine's local
 * time. On write, a UTC value is kept, a local one is converted, and one with no Kind is taken as
 * local and converted. MySQL parameters get the UTC value with a DateTime type, while any other
 * provider gets the round-trip "o" text. On read, a DateTime, a DateTimeOffset or a non-blank
 * string is normalized to UTC and then converted to local time. The nullable handler also maps
 * null and DBNull, and reuses the static helpers of the non-nullable one.
 */
using System.Data;
using System.Globalization;

namespace sistemaStock.Helpers
{
    public class DateTimeUtcHandler : Dapper.SqlMapper.TypeHandler<DateTime>
    {
        public override void SetValue(IDbDataParameter parameter, DateTime value)
        {
            // A value with no Kind is read as local here. NormalizeDateTime instead reads the same
            // kind of value as UTC, so the two directions treat it differently.
            var valueUtc = value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime()
            };
            if (parameter is MySqlConnector.MySqlParameter mysqlParam)
            {
                mysqlParam.Value = valueUtc;              // MySQL: se guarda en UTC
                mysqlParam.MySqlDbType = MySqlConnector.MySqlDbType.DateTime;
            }
            else
            {
                // The value has Kind Utc here, so the "o" text ends in 'Z'. That lets
                // ParseFromString see an explicit offset when the value comes back.
                parameter.Value = valueUtc.ToString("o", CultureInfo.InvariantCulture);
                parameter.DbType = DbType.String;
            }
        }

        public override DateTime Parse(object? value)
        {
            DateTime utc;
            switch (value)
            {
                case DateTime dt:
                    utc = NormalizeDateTime(dt);
                    break;
                case DateTimeOffset dto:
                    utc = dto.UtcDateTime;
                    break;
                case string s when !string.IsNullOrWhiteSpace(s):
                    utc = ParseFromString(s);
                    break;
                default:
                    // Null, DBNull, blank strings and any other type throw, because this handler
                    // has no way to return "no value".
                    throw new DataException($"No se pudo convertir el valor '{value}' a DateTime UTC.");
            }
            // The conversion uses the zone of the machine running the code, so the same stored
            // value can show different hours on different machines.
            return utc.ToLocalTime();   // Se devuelve en hora local.
        }

        // Mantener Kind=Utc cuando ya lo es; convertir Local→Utc; un valor sin Kind se toma como UTC.
        internal static DateTime NormalizeDateTime(DateTime value) => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

        internal static DateTime ParseFromString(string text)
        {
            static bool HasExplicitOffset(string value)
            {
                if (value.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
                    return true;

                // Solo inspeccionamos el componente de tiempo; un '-' del año (p.ej. "2026-07-28") no cuenta como offset.
                var timeStart = value.IndexOf('T');
                if (timeStart < 0) timeStart = value.IndexOf(' ');
                if (timeStart >= 0)
                {
                    // A '+' after the time part, or a '-' followed by a digit such as
                    // "10:00-03:00", counts as an offset.
                    if (value.IndexOf('+', timeStart + 1) >= 0)
                        return true;
                    var dash = value.IndexOf('-', timeStart + 1);
                    if (dash >= 0 && dash + 1 < value.Length && char.IsDigit(value[dash + 1]))
                        return true;
                }

                // This also matches "UTC" or "GMT" anywhere in the text, even when there is no 'T'
                // or space separator.
                return value.Contains("UTC", StringComparison.OrdinalIgnoreCase)
                    || value.Contains("GMT", StringComparison.OrdinalIgnoreCase);
            }

            // Texts with their own offset go through DateTimeOffset so that offset is applied. If
            // that parse fails, the code falls through to the UTC-assuming parses below.
            if (HasExplicitOffset(text)
                && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var offsetParsed))
                return offsetParsed.UtcDateTime;

            // Text with no offset is taken as UTC. Invariant culture is tried first and the
            // current culture only second, so ambiguous day/month orders follow the invariant
            // reading.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var invariantParsed))
                return DateTime.SpecifyKind(invariantParsed, DateTimeKind.Utc);

            if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var currentCultureParsed))
                return DateTime.SpecifyKind(currentCultureParsed, DateTimeKind.Utc);

            throw new DataException($"No se pudo convertir la cadena '{text}' a DateTime UTC.");
        }
    }

    public class NullableDateTimeUtcHandler : Dapper.SqlMapper.TypeHandler<DateTime?>
    {
        public override void SetValue(IDbDataParameter parameter, DateTime? value)
        {
            // A null value is written as DBNull so the column stores NULL.
            if (value is null)
            {
                parameter.Value = DBNull.Value;
                return;
            }
            var valueUtc = value.Value.Kind switch
            {
                DateTimeKind.Utc => value.Value,
                DateTimeKind.Local => value.Value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value.Value, DateTimeKind.Local).ToUniversalTime()
            };
            if (parameter is MySqlConnector.MySqlParameter mysqlParam)
            {
                mysqlParam.Value = valueUtc;
                mysqlParam.MySqlDbType = MySqlConnector.MySqlDbType.DateTime;
            }
            else
            {
                parameter.Value = valueUtc.ToString("o", CultureInfo.InvariantCulture);
                parameter.DbType = DbType.String;
            }
        }

        public override DateTime? Parse(object? value)
        {
            // Only null and DBNull map to null; a blank string still reaches the default case and
            // throws.
            if (value is null or DBNull)
                return null;

            DateTime utc;
            switch (value)
            {
                case DateTime dt:
                    utc = DateTimeUtcHandler.NormalizeDateTime(dt);
                    break;
                case DateTimeOffset dto:
                    utc = dto.UtcDateTime;
                    break;
                case string s when !string.IsNullOrWhiteSpace(s):
                    utc = DateTimeUtcHandler.ParseFromString(s);
                    break;
                default:
                    throw new DataException($"No se pudo convertir el valor '{value}' a DateTime UTC nullable.");
            }
            return utc.ToLocalTime();   // Se devuelve en hora local.
        }
    }
}
