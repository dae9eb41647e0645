/*
 * Wraps ProductKeywordSearchHelper.Normalize as a SQLite function named by Name, returning an
 * empty string when the first argument is missing, null or DBNull.
 */
using System;
using System.Data.SQLite;
using sistemaStock.Helpers;

namespace sistemaStock.Helpers;

internal sealed class SqliteProductKeywordSearchFunction : SQLiteFunction
{
    internal const string Name = "prirato_normalize";

    public override object Invoke(object[] args)
    {
        if (args.Length == 0 || args[0] is null || args[0] == DBNull.Value)
            return string.Empty;

        return ProductKeywordSearchHelper.Normalize(args[0].ToString());
    }
}
