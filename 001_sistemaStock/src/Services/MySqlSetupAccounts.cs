// MySqlSetupAccounts.cs - cuentas y base del motor del asistente de instalación:
// SqlStatement (los statements del plan) y ejecución con la contraseña vía
// parámetro.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;

namespace sistemaStock.Services;

/// Un statement del plan: el texto SQL más qué placeholders de contraseña usa.
internal sealed record SqlStatement(
    string Text,
    bool UsesRootPassword = false,
    bool UsesAppPassword = false);

/// <summary>
/// Statement order matters: each plan runs top to bottom on one connection.
/// </summary>
internal static class MySqlSetupAccounts
{
    private const string RootPasswordParameter = "@rootPwd";
    private const string AppPasswordParameter = "@appPwd";

    /// Instancia nueva: se fija primero la clave de root@localhost; después
    /// root@127.0.0.1, la base y el usuario de la app.
    internal static IReadOnlyList<SqlStatement> FreshStatements(string database, string appUser)
    {
        var statements = new List<SqlStatement>
        {
            new("ALTER USER 'root'@'localhost' IDENTIFIED BY @rootPwd", UsesRootPassword: true),
        };
        statements.AddRange(RootLoopbackStatements());
        statements.AddRange(AppStatements(database, appUser));
        return statements;
    }

    /// Reutilización (el modo decide la UI): la existente ya tiene root@localhost;
    /// se añade root@127.0.0.1 y el usuario de la app.
    internal static IReadOnlyList<SqlStatement> ReuseStatements(string database, string appUser)
    {
        var statements = new List<SqlStatement>(RootLoopbackStatements());
        statements.AddRange(AppStatements(database, appUser));
        return statements;
    }

    private static IEnumerable<SqlStatement> RootLoopbackStatements()
    {
        // CREATE USER IF NOT EXISTS leaves an existing account's password alone. The ALTER that
        // follows sets it in both cases.
        yield return new("CREATE USER IF NOT EXISTS 'root'@'127.0.0.1' IDENTIFIED BY @rootPwd", UsesRootPassword: true);
        yield return new("ALTER USER 'root'@'127.0.0.1' IDENTIFIED BY @rootPwd", UsesRootPassword: true);
        yield return new("GRANT ALL PRIVILEGES ON *.* TO 'root'@'127.0.0.1' WITH GRANT OPTION");
    }

    private static IEnumerable<SqlStatement> AppStatements(string database, string appUser)
    {
        // Names can't be parameters, so they're escaped into the text. Passwords always go through
        // parameters.
        var db = EscapeIdentifier(database);
        var user = EscapeLiteral(appUser);
        yield return new($"CREATE DATABASE IF NOT EXISTS `{db}` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci");
        // Host '%' lets the app user connect from any host. The same CREATE and then ALTER pairing
        // applies here.
        yield return new($"CREATE USER IF NOT EXISTS '{user}'@'%' IDENTIFIED BY @appPwd", UsesAppPassword: true);
        yield return new($"ALTER USER '{user}'@'%' IDENTIFIED BY @appPwd", UsesAppPassword: true);
        yield return new($"GRANT ALL PRIVILEGES ON `{db}`.* TO '{user}'@'%'");
    }

    /// Nombre entre comillas invertidas: se duplican las que traiga.
    private static string? EscapeIdentifier(string? value) => value?.Replace("`", "``");

    /// Texto entre comillas simples: se escapan barras invertidas y comillas.
    private static string? EscapeLiteral(string? value) => value?.Replace("\\", "\\\\").Replace("'", "''");

    /// Ejecuta los statements uno por uno sobre una conexión ya abierta; la contraseña
    /// va por MySqlParameter.
    /// <paramref name="applied"/> avisa por statement aplicado (el asistente lo
    /// muestra en el detalle de instalación).
    internal static async Task ExecuteAsync(
        MySqlConnection connection,
        IEnumerable<SqlStatement> statements,
        string rootPassword,
        string appPassword,
        Action<SqlStatement>? applied,
        CancellationToken ct)
    {
        foreach (var statement in statements)
        {
            await using var command = new MySqlCommand(statement.Text, connection);
            // Parameters are added only when the statement is flagged, so the flag must match the
            // placeholder in its text.
            if (statement.UsesRootPassword) command.Parameters.AddWithValue(RootPasswordParameter, rootPassword);
            if (statement.UsesAppPassword) command.Parameters.AddWithValue(AppPasswordParameter, appPassword);
            // An exception stops the loop, and earlier statements stay applied. applied fires only
            // after a statement succeeds.
            await command.ExecuteNonQueryAsync(ct);
            applied?.Invoke(statement);
        }
    }
}
