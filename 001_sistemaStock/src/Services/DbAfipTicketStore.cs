/*
 * Keeps the latest WSAA login ticket in the afip_tickets table, one row per environment and
 * service, so every PC reading the same database shares it. Each public method runs its work
 * inside a transaction from the database helper and first creates the table if it is missing, so
 * no setup call is needed before the first load, save or delete. Loading turns the stored XML back
 * into a LoginTicket, saving replaces the row, and deleting removes it.
 */
using System.Data.Common;
using Dapper;
using MySqlConnector;
using sistemaStock.Helpers;

namespace sistemaStock.Services
{
    /// <summary>
    /// Guarda en la base (tabla afip_tickets) el último ticket de acceso de WSAA por ambiente
    /// ("prod"/"homo") y servicio, para que todas las PCs lo compartan.
    /// </summary>
    public sealed class DbAfipTicketStore
    {
        private readonly IDatabaseHelper _db;

        public DbAfipTicketStore(IDatabaseHelper db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Devuelve el ticket guardado, o null si no hay ninguno.
        /// </summary>
        public async Task<LoginTicket> LoadAsync(string environment, string service, CancellationToken ct = default)
        {
            // Table creation and the select share one transaction, so the first load on a fresh
            // database finds an empty table instead of failing on a missing one.
            string xml = await _db.RunInTransactionAsync(async (conn, tx) =>
            {
                await EnsureTableAsync(conn, tx, ct);
                return await conn.QueryFirstOrDefaultAsync<string>(new CommandDefinition(
                    "SELECT xml FROM afip_tickets WHERE environment=@Environment AND service=@Service;",
                    new { Environment = environment, Service = service }, tx, cancellationToken: ct));
            }, ct);

            // No row, or a blank xml value, comes back as null; any other text is handed to
            // LoginTicket.Parse.
            return string.IsNullOrWhiteSpace(xml) ? null : LoginTicket.Parse(xml);
        }

        /// <summary>
        /// Reemplaza el ticket del ambiente y servicio.
        /// </summary>
        public Task SaveAsync(string environment, string service, string xml, DateTime expiration, CancellationToken ct = default)
            => _db.RunInTransactionAsync<object>(async (conn, tx) =>
            {
                await EnsureTableAsync(conn, tx, ct);
                // The expiration is converted to UTC before storing, so every PC reads the same
                // instant whatever its local time zone.
                var p = new { Environment = environment, Service = service, Xml = xml, Expiration = expiration.ToUniversalTime() };
                // Deleting and then inserting within one transaction replaces the row; a second
                // plain insert would be rejected by the primary key on environment and service.
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM afip_tickets WHERE environment=@Environment AND service=@Service;", p, tx, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO afip_tickets (environment, service, xml, expiration) VALUES (@Environment, @Service, @Xml, @Expiration);",
                    p, tx, cancellationToken: ct));
                // The generic helper needs a return value, and null stands for no result.
                return null;
            }, ct);

        /// <summary>
        /// Borra el ticket del ambiente y servicio (al cambiar de certificado o de CUIT).
        /// </summary>
        public Task DeleteAsync(string environment, string service, CancellationToken ct = default)
            => _db.RunInTransactionAsync<object>(async (conn, tx) =>
            {
                await EnsureTableAsync(conn, tx, ct);
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM afip_tickets WHERE environment=@Environment AND service=@Service;",
                    new { Environment = environment, Service = service }, tx, cancellationToken: ct));
                return null;
            }, ct);

        private static Task EnsureTableAsync(DbConnection conn, DbTransaction tx, CancellationToken ct)
        {
            // MySQL connections get typed columns and utf8mb4; any other connection gets an
            // all-TEXT table with the same primary key.
            string sql = conn is MySqlConnection
                ? "CREATE TABLE IF NOT EXISTS afip_tickets (environment VARCHAR(20) NOT NULL, service VARCHAR(50) NOT NULL, xml LONGTEXT NOT NULL, expiration DATETIME NOT NULL, PRIMARY KEY(environment, service)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;"
                : "CREATE TABLE IF NOT EXISTS afip_tickets (environment TEXT NOT NULL, service TEXT NOT NULL, xml TEXT NOT NULL, expiration TEXT NOT NULL, PRIMARY KEY(environment, service));";
            return conn.ExecuteAsync(new CommandDefinition(sql, transaction: tx, cancellationToken: ct));
        }
    }
}
