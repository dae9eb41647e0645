/*
 * Stores an ARCA receipt for a sale in FacturasAfip without ever replacing a different receipt the
 * sale already holds. PersistAsync first reads the sale's row under the caller's connection and
 * optional transaction. If that row's fiscal identity agrees, it updates the row; if there is no
 * row, it inserts one. A duplicate-key failure on the insert leads to a second read, on MySQL
 * through FOR SHARE. That read ends in an update, an error naming the sale that owns the number,
 * or a plain failure. The helper never commits or rolls back; the caller owns the transaction.
 */
using System.Data.Common;
using Dapper;
using MySqlConnector;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Thrown when the sale's stored receipt conflicts with the incoming one. Because it derives from
/// InvalidOperationException, handlers written for that type still catch it.
/// </summary>
internal sealed class AfipVentaFacturaDistintaException : InvalidOperationException
{
    public AfipVentaFacturaDistintaException(FacturaAfip existente, FacturaAfip entrante, Exception? inner = null)
        : base($"La venta {entrante.VentaId} ya tiene registrado el comprobante ARCA {Describir(existente)}, distinto del comprobante {Describir(entrante)}.", inner)
    {
        // Both receipts are kept so the caller can show or log what was stored against what was
        // attempted.
        Existente = existente;
        Entrante = entrante;
    }

    /// <summary>El comprobante que la venta ya tiene guardado.</summary>
    public FacturaAfip Existente { get; }

    /// <summary>El comprobante que se intentó guardar.</summary>
    public FacturaAfip Entrante { get; }

    /// <summary>
    /// The CAE is added only when Cae has a value, so a receipt without a CAE is still described by
    /// its type, point of sale and number.
    /// </summary>
    private static string Describir(FacturaAfip factura)
        => $"tipo {factura.TipoCbte}, punto de venta {factura.PtoVta}, número {factura.NroCbte}"
           + (factura.Cae.HasValue ? $", CAE {factura.Cae}" : string.Empty);

    /// <summary>
    /// Adds the operator instruction to the base message built in the constructor.
    /// </summary>
    public string MensajeUsuario => $"{Message} Se conservó el pendiente para revisión; no lo descartes ni vuelvas a emitirlo.";
}

internal static class AfipFacturaPersistenceHelper
{
    /// <summary>
    /// Matches on VentaId alone and rewrites every column, including the fiscal identity. Run it
    /// only after HasCompatibleFiscalIdentity has passed, or it would overwrite a stored CAE.
    /// </summary>
    private const string UpdateSql = """
            UPDATE FacturasAfip SET
                PtoVta=@PtoVta,
                TipoCbte=@TipoCbte,
                NroCbte=@NroCbte,
                Cae=@Cae,
                VtoCae=@VtoCae,
                PdfPath=@PdfPath,
                FechaEmisionCbte=@FechaEmisionCbte,
                TotalIVA=@TotalIVA,
                TotalNeto=@TotalNeto,
                TotalCbte=@TotalCbte,
                Resultado=@Resultado,
                Observaciones=@Observaciones,
                Concepto=@Concepto,
                DocTipoReceptor=@DocTipoReceptor,
                DocNroReceptor=@DocNroReceptor,
                NombreReceptor=@NombreReceptor,
                CondicionIVAReceptor=@CondicionIVAReceptor,
                MonedaId=@MonedaId,
                MonedaCotizacion=@MonedaCotizacion,
                DomicilioReceptor=@DomicilioReceptor
            WHERE VentaId=@VentaId;
            """;

    /// <summary>
    /// The trailing semicolon is stripped by LatestCommitted before FOR SHARE is appended.
    /// </summary>
    private const string SelectByVentaSql = """
            SELECT *
            FROM FacturasAfip
            WHERE VentaId=@VentaId
            LIMIT 1;
            """;

    private const string InsertSql = """
            INSERT INTO FacturasAfip (
                VentaId, PtoVta, TipoCbte, NroCbte, Cae, VtoCae, PdfPath, FechaEmisionCbte,
                TotalIVA, TotalNeto, TotalCbte, Resultado, Observaciones, Concepto,
                DocTipoReceptor, DocNroReceptor, NombreReceptor, CondicionIVAReceptor,
                MonedaId, MonedaCotizacion, DomicilioReceptor
            ) VALUES (
                @VentaId, @PtoVta, @TipoCbte, @NroCbte, @Cae, @VtoCae, @PdfPath, @FechaEmisionCbte,
                @TotalIVA, @TotalNeto, @TotalCbte, @Resultado, @Observaciones, @Concepto,
                @DocTipoReceptor, @DocNroReceptor, @NombreReceptor, @CondicionIVAReceptor,
                @MonedaId, @MonedaCotizacion, @DomicilioReceptor
            );
            """;

    /// <summary>
    /// Finds which sale owns a type, point of sale and number combination. It is used only after a
    /// duplicate insert when no row exists for this sale.
    /// </summary>
    private const string FindVentaByNumeroSql = """
            SELECT VentaId
            FROM FacturasAfip
            WHERE TipoCbte=@TipoCbte AND PtoVta=@PtoVta AND NroCbte=@NroCbte
            LIMIT 1;
            """;

    /// <summary>
    /// Persiste una factura ARCA sin pisar nunca un comprobante distinto ya guardado para la venta:
    /// 1) busca la factura de la venta bajo la transacción activa; si existe y es compatible, la actualiza;
    /// 2) si no existe, intenta el INSERT;
    /// 3) si el INSERT encuentra un duplicado, vuelve a leer la factura de la venta (en MySQL, la última
    ///    versión confirmada) y, si aparece y es compatible, la actualiza;
    /// 4) si no aparece, informa a qué venta pertenece ese comprobante o, si no pertenece a ninguna,
    ///    falla sin insertar.
    /// </summary>
    internal static async Task PersistAsync(DbConnection conn, DbTransaction? tx, FacturaAfip factura, CancellationToken ct)
    {
        // Nunca se sobreescribe silenciosamente el CAE de una venta con otro comprobante.
        var existing = await GetByVentaIdAsync(conn, tx, factura.VentaId, ct);
        // A null result means the sale has no stored receipt yet, so the insert path follows.
        if (existing is not null)
        {
            if (!HasCompatibleFiscalIdentity(existing, factura))
                throw new AfipVentaFacturaDistintaException(existing, factura);

            // Returning here skips the insert, so a sale with a row never reaches the duplicate
            // handling.
            await conn.ExecuteAsync(new CommandDefinition(UpdateSql, factura, transaction: tx, cancellationToken: ct));
            return;
        }

        try
        {
            // This can collide with a concurrent writer or with another sale's receipt number; the
            // catch below separates the two cases.
            await conn.ExecuteAsync(new CommandDefinition(InsertSql, factura, transaction: tx, cancellationToken: ct));
        }
        catch (Exception ex) when (IsDuplicateConstraint(ex))
        {
            // En MySQL el snapshot de la transacción puede no ver la fila concurrente: se relee la
            // última versión confirmada.
            bool latest = conn is MySqlConnection;
            // Under a repeatable-read snapshot the first read could miss a row committed
            // meanwhile. The second read takes the latest committed version on MySQL; other
            // connections repeat the plain query.
            var duplicate = await GetByVentaIdAsync(conn, tx, factura.VentaId, ct, latestCommitted: latest);
            if (duplicate is not null)
            {
                if (!HasCompatibleFiscalIdentity(duplicate, factura))
                    throw new AfipVentaFacturaDistintaException(duplicate, factura, ex);

                await conn.ExecuteAsync(new CommandDefinition(UpdateSql, factura, transaction: tx, cancellationToken: ct));
                return;
            }

            // ExecuteScalarAsync returns null when no row matches, which leaves owner without a
            // value.
            var owner = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                latest ? LatestCommitted(FindVentaByNumeroSql) : FindVentaByNumeroSql, new { factura.TipoCbte, factura.PtoVta, factura.NroCbte }, transaction: tx, cancellationToken: ct));
            // If the owner is this same sale, or there is no owner, execution falls through to the
            // generic failure below.
            if (owner.HasValue && owner.Value != factura.VentaId)
                throw new InvalidOperationException($"El comprobante ARCA {DescribeComprobante(factura)} ya está asociado a la venta {owner.Value}, no a la venta {factura.VentaId}.", ex);

            throw new InvalidOperationException($"No se pudo persistir la factura ARCA de la venta {factura.VentaId} después de detectar un duplicado en la base de datos. Revisá la integridad del esquema o la secuencia de claves.", ex);
        }
    }

    /// <summary>
    /// The latestCommitted flag only swaps in the FOR SHARE variant; the query, parameter and
    /// transaction stay the same.
    /// </summary>
    private static async Task<FacturaAfip?> GetByVentaIdAsync(DbConnection conn, DbTransaction? tx, long ventaId, CancellationToken ct, bool latestCommitted = false)
        => await conn.QueryFirstOrDefaultAsync<FacturaAfip>(new CommandDefinition(
            latestCommitted ? LatestCommitted(SelectByVentaSql) : SelectByVentaSql, new { VentaId = ventaId }, transaction: tx, cancellationToken: ct));

    // Con MySQL, FOR SHARE lee la última versión confirmada en lugar del snapshot de la transacción.
    private static string LatestCommitted(string sql) => sql.TrimEnd().TrimEnd(';') + " FOR SHARE;";

    /// <summary>
    /// Typed checks come first. Any other exception counts as a duplicate only when its message
    /// matches MessageLooksLikeDuplicate.
    /// </summary>
    private static bool IsDuplicateConstraint(Exception ex)
        => ex switch
        {
            MySqlException { Number: 1062 } => true,
            System.Data.SQLite.SQLiteException sqlite when sqlite.ResultCode == System.Data.SQLite.SQLiteErrorCode.Constraint || (int)sqlite.ResultCode == 1555 || (int)sqlite.ResultCode == 2067 => true,
            DbException dbex when MessageLooksLikeDuplicate(dbex.Message) => true,
            _ when MessageLooksLikeDuplicate(ex.Message) => true,
            _ => false,
        };

    /// <summary>
    /// The match is a case-insensitive substring test, and an empty or whitespace message never
    /// matches.
    /// </summary>
    private static bool MessageLooksLikeDuplicate(string message)
        => !string.IsNullOrWhiteSpace(message) && (message.Contains("Duplicate", StringComparison.OrdinalIgnoreCase) || message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase) || message.Contains("PRIMARY", StringComparison.OrdinalIgnoreCase));

    private static string DescribeComprobante(FacturaAfip factura)
        => $"tipo {factura.TipoCbte}, punto de venta {factura.PtoVta}, número {factura.NroCbte}";

    /// <summary>
    /// A field conflicts only when both sides have a value, so nulls act as wildcards. For example,
    /// a stored row with NroCbte null and an incoming 120 is compatible, and the update fills it
    /// in. VtoCae must match exactly, including case.
    /// </summary>
    private static bool HasCompatibleFiscalIdentity(FacturaAfip existing, FacturaAfip incoming)
    {
        if (existing.TipoCbte.HasValue && incoming.TipoCbte.HasValue && existing.TipoCbte.Value != incoming.TipoCbte.Value) return false;
        if (existing.PtoVta.HasValue && incoming.PtoVta.HasValue && existing.PtoVta.Value != incoming.PtoVta.Value) return false;
        if (existing.NroCbte.HasValue && incoming.NroCbte.HasValue && existing.NroCbte.Value != incoming.NroCbte.Value) return false;
        if (existing.Cae.HasValue && incoming.Cae.HasValue && existing.Cae.Value != incoming.Cae.Value) return false;
        if (!string.IsNullOrWhiteSpace(existing.VtoCae) && !string.IsNullOrWhiteSpace(incoming.VtoCae) && !string.Equals(existing.VtoCae, incoming.VtoCae, StringComparison.Ordinal)) return false;
        return true;
    }
}
