using System.Data;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Dapper TypeHandler para decimal.
    /// SQLite devuelve REAL como Double, lo que provoca conversiones incorrectas.
    /// Este handler convierte explícitamente el valor a Decimal mediante
    /// Convert.ToDecimal.
    /// </summary>
    public class DecimalHandler : Dapper.SqlMapper.TypeHandler<decimal>
    {
        /// <summary>
        /// Always sent as DbType.Decimal, whatever the provider.
        /// </summary>
        public override void SetValue(IDbDataParameter parameter, decimal value)
        {
            parameter.Value = value;
            parameter.DbType = DbType.Decimal;
        }

        /// <summary>
        /// Convert.ToDecimal also accepts Double from SQLite REAL columns; null gives 0, and values
        /// outside the decimal range throw OverflowException.
        /// </summary>
        public override decimal Parse(object? value)
            => Convert.ToDecimal(value);
    }

    public class NullableDecimalHandler : Dapper.SqlMapper.TypeHandler<decimal?>
    {
        public override void SetValue(IDbDataParameter parameter, decimal? value)
        {
            parameter.Value = value.HasValue ? (object)value.Value : DBNull.Value;
            parameter.DbType = DbType.Decimal;
        }

        /// <summary>
        /// Null and DBNull give null instead of the 0 that the non-nullable handler returns.
        /// </summary>
        public override decimal? Parse(object? value)
            => value == null || value is DBNull ? null : Convert.ToDecimal(value);
    }
}
