/*
 * Copies remito headers and their items from a source connection to a destination during a
 * database migration, optionally filtered to one branch through the migration scope, then fills in
 * sales' links to their originating remito. It also copies per-branch correlative counters with an
 * upsert that never lowers a destination counter. It checks and applies the regional profile
 * (country code plus confirmed flag), raising the destination's version floor for a confirmed UY
 * profile. It reads the destination's plan limits and the source's product counts to check
 * capacity before migrating. ValidateRegionalProfileTransportAsync returns the profile that
 * ApplyRegionalProfileTransportAsync expects, and its error messages assume it runs before any
 * data is copied.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using Dapper;
using ClosedXML.Excel;
using MySqlConnector;
using sistemaStock.Models;
using sistemaStock.Services;

using SQLiteConnection = System.Data.SQLite.SQLiteConnection;
using SQLiteTransaction = System.Data.SQLite.SQLiteTransaction;

namespace sistemaStock.Helpers
{
    public static partial class DatabaseMigrator
    {
        /// <summary>
        /// Copies only when the Remitos table answers a query on both sides; if either probe fails,
        /// nothing is copied, including items and sale links. Headers are inserted before items so
        /// item RemitoId values point at headers that already carry the same Id as in the source.
        /// </summary>
        private static async Task CopyRemitosAsync(IDbConnection source, IDbConnection destination, IProgress<string>? progress, MigrationScopeOptions? scopeOptions = null)
        {
            if (!await ProbeTablaRemitoAsync(source, "Remitos")) return;
            if (!await ProbeTablaRemitoAsync(destination, "Remitos")) return;

            var scope = CreateMigrationScope(scopeOptions);
            // The same filter and parameter object are reused for the item query; when the scope
            // is off the parameter is null and the SELECT runs unfiltered.
            var whereClause = scope.ScopeBySucursal ? " WHERE SucursalId = @ScopeSucursalId" : string.Empty;
            object? scopeParam = scope.ScopeBySucursal ? new { ScopeSucursalId = scope.SucursalId } : null;

            // 1. Remitos (cabeceras)
            progress?.Report("Copiando Remitos...");
            SetMigrationTable("Remitos");
            // Dapper's non-generic QueryAsync yields dynamic rows that implement
            // IDictionary<string, object>, which is what the cast below relies on.
            var remitos = await source.QueryAsync($"SELECT * FROM Remitos{whereClause};", scopeParam);
            foreach (var row in remitos)
            {
                var dict        = (IDictionary<string, object?>)row;
                int id          = NormalizeInt(GetValue(dict, "Id"));
                // SucursalId is given 1 as its fallback, while Id has no fallback argument.
                int sucursalId  = NormalizeInt(GetValue(dict, "SucursalId"), defaultValue: 1);
                long? numeroSuc = NormalizeNullableLong(GetValue(dict, "NumeroSucursal"));
                // OfflineSyncId is normalized and then capped at 64 characters before insert.
                string? offlineId = TruncateString(NormalizeOptionalString(GetValue(dict, "OfflineSyncId")), 64);

                // Ids are copied explicitly rather than generated, keeping source keys. Fallbacks
                // are applied per column. A null FechaHora becomes the local clock at migration
                // time. A null NumeroInterno becomes an empty string. MonedaId defaults to "ARS"
                // before being cut to 16 characters. MonedaCotizacion falls back to 1 at scale 6.
                // Origen, Estado and ListaPrecioId fall back to 1. Observaciones, Leyenda and
                // MotivoAnulacion are passed without length truncation.
                await destination.ExecuteAsync(@"
            INSERT INTO Remitos
            (Id, SucursalId, NumeroSucursal, OfflineSyncId, FechaHora, UpdatedAtUtc,
             NumeroInterno, NumeroInternoOriginal, Origen, Estado, ImpactaStock, VentaOrigenId,
             MostrarPrecios, MonedaId, MonedaCotizacion, Subtotal, Descuento, Recargo, TotalFinal, ListaPrecioId,
             ClienteId, RazonSocialReceptor, TipoDocReceptor, NroDocReceptor, CondicionIvaReceptor, DomicilioEntrega,
              FechaEntrega, ReceptorNombre, ReceptorDocumento, Transportista, Vehiculo, Patente, CantidadBultos, OrdenCompra, Observaciones, Leyenda,
             EmisorRazonSocial, EmisorDomicilio, EmisorCondicionIva, EmisorBusinessName, EmisorBusinessAddress,
             EmisorIngresosBrutos, EmisorProvincia, EmisorCuit, EmisorInicioActividades, VendedorId,
             AnuladoPorUsuarioId, AnuladoEn, MotivoAnulacion, ConvertidoEn)
            VALUES
            (@Id,@SucursalId,@NumeroSucursal,@OfflineSyncId,@FechaHora,@UpdatedAtUtc,
             @NumeroInterno,@NumeroInternoOriginal,@Origen,@Estado,@ImpactaStock,@VentaOrigenId,
             @MostrarPrecios,@MonedaId,@MonedaCotizacion,@Subtotal,@Descuento,@Recargo,@TotalFinal,@ListaPrecioId,
             @ClienteId,@RazonSocialReceptor,@TipoDocReceptor,@NroDocReceptor,@CondicionIvaReceptor,@DomicilioEntrega,
              @FechaEntrega,@ReceptorNombre,@ReceptorDocumento,@Transportista,@Vehiculo,@Patente,@CantidadBultos,@OrdenCompra,@Observaciones,@Leyenda,
             @EmisorRazonSocial,@EmisorDomicilio,@EmisorCondicionIva,@EmisorBusinessName,@EmisorBusinessAddress,
             @EmisorIngresosBrutos,@EmisorProvincia,@EmisorCuit,@EmisorInicioActividades,@VendedorId,
             @AnuladoPorUsuarioId,@AnuladoEn,@MotivoAnulacion,@ConvertidoEn);", new
                {
                    Id                      = id,
                    SucursalId              = sucursalId,
                    NumeroSucursal          = numeroSuc,
                    OfflineSyncId           = offlineId,
                    FechaHora               = NormalizeDateTime(GetValue(dict, "FechaHora")) ?? DateTime.Now,
                    UpdatedAtUtc            = NormalizeDateTime(GetValue(dict, "UpdatedAtUtc")),
                    NumeroInterno           = TruncateString(NormalizeOptionalString(GetValue(dict, "NumeroInterno")), MaxVarcharLarge) ?? string.Empty,
                    NumeroInternoOriginal   = TruncateString(NormalizeOptionalString(GetValue(dict, "NumeroInternoOriginal")), MaxVarcharLarge),
                    Origen                  = NormalizeInt(GetValue(dict, "Origen"), defaultValue: 1),
                    Estado                  = NormalizeInt(GetValue(dict, "Estado"), defaultValue: 1),
                    ImpactaStock            = NormalizeFlag(GetValue(dict, "ImpactaStock")),
                    VentaOrigenId           = NormalizeNullableLong(GetValue(dict, "VentaOrigenId")),
                    MostrarPrecios          = NormalizeFlag(GetValue(dict, "MostrarPrecios")),
                    MonedaId                = TruncateString(NormalizeOptionalString(GetValue(dict, "MonedaId")) ?? "ARS", 16),
                    MonedaCotizacion        = NormalizeDecimal(GetValue(dict, "MonedaCotizacion"), 1m, scale: 6),
                    Subtotal                = NormalizeDecimal(GetValue(dict, "Subtotal"), scale: 2),
                    Descuento               = NormalizeDecimal(GetValue(dict, "Descuento"), scale: 2),
                    Recargo                 = NormalizeDecimal(GetValue(dict, "Recargo"), scale: 2),
                    TotalFinal              = NormalizeDecimal(GetValue(dict, "TotalFinal"), scale: 2),
                    ListaPrecioId           = NormalizeInt(GetValue(dict, "ListaPrecioId"), defaultValue: 1),
                    ClienteId               = NormalizeNullableInt(GetValue(dict, "ClienteId")),
                    RazonSocialReceptor     = TruncateString(NormalizeOptionalString(GetValue(dict, "RazonSocialReceptor")), MaxVarcharLarge),
                    TipoDocReceptor         = NormalizeNullableInt(GetValue(dict, "TipoDocReceptor")),
                    NroDocReceptor          = TruncateString(NormalizeOptionalString(GetValue(dict, "NroDocReceptor")), 32),
                    CondicionIvaReceptor    = TruncateString(NormalizeOptionalString(GetValue(dict, "CondicionIvaReceptor")), MaxVarcharLarge),
                    DomicilioEntrega        = TruncateString(NormalizeOptionalString(GetValue(dict, "DomicilioEntrega")), MaxVarcharLarge),
                    FechaEntrega            = NormalizeDateTime(GetValue(dict, "FechaEntrega")),
                    ReceptorNombre          = TruncateString(NormalizeOptionalString(GetValue(dict, "ReceptorNombre")), MaxVarcharLarge),
                    ReceptorDocumento       = TruncateString(NormalizeOptionalString(GetValue(dict, "ReceptorDocumento")), 32),
                    Transportista           = TruncateString(NormalizeOptionalString(GetValue(dict, "Transportista")), MaxVarcharLarge),
                    Vehiculo                = TruncateString(NormalizeOptionalString(GetValue(dict, "Vehiculo")), MaxVarcharLarge),
                    Patente                 = TruncateString(NormalizeOptionalString(GetValue(dict, "Patente")), 32),
                    CantidadBultos          = NormalizeNullableInt(GetValue(dict, "CantidadBultos")),
                    OrdenCompra             = TruncateString(NormalizeOptionalString(GetValue(dict, "OrdenCompra")), MaxVarcharLarge),
                    Observaciones           = NormalizeOptionalString(GetValue(dict, "Observaciones")),
                    Leyenda                 = NormalizeOptionalString(GetValue(dict, "Leyenda")),
                    EmisorRazonSocial       = TruncateString(NormalizeOptionalString(GetValue(dict, "EmisorRazonSocial")), MaxVarcharLarge),
                    EmisorDomicilio         = TruncateString(NormalizeOptionalString(GetValue(dict, "EmisorDomicilio")), MaxVarcharLarge),
                    EmisorCondicionIva      = TruncateString(NormalizeOptionalString(GetValue(dict, "EmisorCondicionIva")), MaxVarcharLarge),
                    EmisorBusinessName      = TruncateString(NormalizeOptionalString(GetValue(dict, "EmisorBusinessName")), MaxVarcharLarge),
                    EmisorBusinessAddress   = TruncateString(NormalizeOptionalString(GetValue(dict, "EmisorBusinessAddress")), MaxVarcharLarge),
                    EmisorIngresosBrutos    = TruncateString(NormalizeOptionalString(GetValue(dict, "EmisorIngresosBrutos")), MaxVarcharLarge),
                    EmisorProvincia         = TruncateString(NormalizeOptionalString(GetValue(dict, "EmisorProvincia")), MaxVarcharLarge),
                    EmisorCuit              = TruncateString(NormalizeOptionalString(GetValue(dict, "EmisorCuit")), 32),
                    EmisorInicioActividades = TruncateString(NormalizeOptionalString(GetValue(dict, "EmisorInicioActividades")), 32),
                    VendedorId              = NormalizeNullableInt(GetValue(dict, "VendedorId")),
                    AnuladoPorUsuarioId     = NormalizeNullableInt(GetValue(dict, "AnuladoPorUsuarioId")),
                    AnuladoEn               = NormalizeDateTime(GetValue(dict, "AnuladoEn")),
                    MotivoAnulacion         = NormalizeOptionalString(GetValue(dict, "MotivoAnulacion")),
                    ConvertidoEn            = NormalizeDateTime(GetValue(dict, "ConvertidoEn"))
                });
            }

            // 2. RemitoItems
            if (!await ProbeTablaRemitoAsync(source, "RemitoItems")) return;
            // Only the source is probed for RemitoItems before copying; the destination table is
            // assumed to exist once Remitos passed its probe.
            progress?.Report("Copiando RemitoItems...");
            SetMigrationTable("RemitoItems");
            // Items are filtered by their own SucursalId column, not by their parent header, so
            // the scoped header and item sets match only when both carry the same branch value.
            var remitoItems = await source.QueryAsync($"SELECT * FROM RemitoItems{(scope.ScopeBySucursal ? " WHERE SucursalId = @ScopeSucursalId" : string.Empty)};", scopeParam);
            foreach (var row in remitoItems)
            {
                var dict = (IDictionary<string, object?>)row;
                // Articulo falls back to an empty string. Decimal scales differ by column:
                // Cantidad keeps 3 places, PrecioUnitario 6, and amounts, VAT rate and cost keep
                // 2. RemitoId has no fallback argument.
                await destination.ExecuteAsync(@"
            INSERT INTO RemitoItems
            (Id, RemitoId, SucursalId, ProductoId, VentaItemOrigenId, Articulo, Marca, Categoria, CodigoBarra,
             Cantidad, PrecioUnitario, Importe, ListaPrecioId, VentaPorPeso, UnidadMedida,
             Talle, Color, VarianteAtributo1Nombre, VarianteAtributo2Nombre,
             AlicuotaIvaAplicada, MontoIvaItem, CostoUnitario)
            VALUES
            (@Id,@RemitoId,@SucursalId,@ProductoId,@VentaItemOrigenId,@Articulo,@Marca,@Categoria,@CodigoBarra,
             @Cantidad,@PrecioUnitario,@Importe,@ListaPrecioId,@VentaPorPeso,@UnidadMedida,
             @Talle,@Color,@VarianteAtributo1Nombre,@VarianteAtributo2Nombre,
             @AlicuotaIvaAplicada,@MontoIvaItem,@CostoUnitario);", new
                {
                    Id                   = NormalizeInt(GetValue(dict, "Id")),
                    RemitoId             = NormalizeInt(GetValue(dict, "RemitoId")),
                    SucursalId           = NormalizeInt(GetValue(dict, "SucursalId"), defaultValue: 1),
                    ProductoId           = NormalizeNullableInt(GetValue(dict, "ProductoId")),
                    VentaItemOrigenId    = NormalizeNullableLong(GetValue(dict, "VentaItemOrigenId")),
                    Articulo             = TruncateString(NormalizeOptionalString(GetValue(dict, "Articulo")), MaxVarcharLarge) ?? string.Empty,
                    CodigoBarra          = TruncateString(NormalizeOptionalString(GetValue(dict, "CodigoBarra")), MaxVarcharLarge),
                    Cantidad             = NormalizeDecimal(GetValue(dict, "Cantidad"), scale: 3),
                    PrecioUnitario       = NormalizeDecimal(GetValue(dict, "PrecioUnitario"), scale: 6),
                    Importe              = NormalizeDecimal(GetValue(dict, "Importe"), scale: 2),
                    ListaPrecioId        = NormalizeInt(GetValue(dict, "ListaPrecioId"), defaultValue: 1),
                    VentaPorPeso         = NormalizeFlag(GetValue(dict, "VentaPorPeso")),
                    UnidadMedida         = TruncateString(NormalizeOptionalString(GetValue(dict, "UnidadMedida")), MaxVarcharLarge),
                    Talle                = TruncateString(NormalizeOptionalString(GetValue(dict, "Talle")), MaxVarcharLarge),
                    Color                = TruncateString(NormalizeOptionalString(GetValue(dict, "Color")), MaxVarcharLarge),
                    Marca                = TruncateString(NormalizeOptionalString(GetValue(dict, "Marca")), MaxVarcharLarge),
                    Categoria            = TruncateString(NormalizeOptionalString(GetValue(dict, "Categoria")), MaxVarcharLarge),
                    VarianteAtributo1Nombre = TruncateString(NormalizeOptionalString(GetValue(dict, "VarianteAtributo1Nombre")), MaxVarcharLarge),
                    VarianteAtributo2Nombre = TruncateString(NormalizeOptionalString(GetValue(dict, "VarianteAtributo2Nombre")), MaxVarcharLarge),
                    AlicuotaIvaAplicada  = NormalizeDecimal(GetValue(dict, "AlicuotaIvaAplicada"), scale: 2),
                    MontoIvaItem         = NormalizeDecimal(GetValue(dict, "MontoIvaItem"), scale: 2),
                    CostoUnitario        = NormalizeDecimal(GetValue(dict, "CostoUnitario"), scale: 2)
                });
            }

            // 3. Vínculo venta→remito de origen
            await CopyVentasRemitoOrigenLinksAsync(source, destination, progress);
        }

        /// <summary>True si <paramref name="tableName"/> existe en la base.</summary>
        private static async Task<bool> ProbeTablaRemitoAsync(IDbConnection connection, string tableName)
        {
            // Any exception counts as "table absent", so a connection or permission error also
            // makes the caller skip the copy silently.
            try
            {
                // The count itself is discarded; only whether the statement succeeds matters. The
                // table name is interpolated into the SQL, so callers pass fixed literals.
                await connection.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM {tableName};");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets RemitoOrigenId on destination sales from the source, for every source sale with a
        /// link; it takes no scope argument, so branch filtering does not apply here.
        /// </summary>
        private static async Task CopyVentasRemitoOrigenLinksAsync(IDbConnection source, IDbConnection destination, IProgress<string>? progress)
        {
            bool hasColumn;
            // The probe query fails when Ventas or its RemitoOrigenId column does not exist in the
            // source, which ends the step without error.
            try { await source.ExecuteScalarAsync<int>("SELECT COUNT(RemitoOrigenId) FROM Ventas WHERE RemitoOrigenId IS NOT NULL;"); hasColumn = true; }
            catch { hasColumn = false; }
            if (!hasColumn) return;

            progress?.Report("Conciliando Ventas.RemitoOrigenId...");
            SetMigrationTable("Ventas");
            // Dapper maps the two selected columns into the value tuple by position, so the SELECT
            // column order must match the tuple.
            var links = await source.QueryAsync<(long Id, long RemitoOrigenId)>(
                "SELECT Id, RemitoOrigenId FROM Ventas WHERE RemitoOrigenId IS NOT NULL;");
            foreach (var link in links)
            {
                // The IS NULL guard means a destination sale that already has a link keeps it; a
                // sale Id missing from the destination simply updates zero rows.
                await destination.ExecuteAsync(
                    "UPDATE Ventas SET RemitoOrigenId = @RemitoOrigenId WHERE Id = @Id AND RemitoOrigenId IS NULL;",
                    new { link.Id, link.RemitoOrigenId });
            }
        }

        /// <summary>
        /// Copies branch correlative counters; when the source table is missing,
        /// TableExistsOrReportAsync decides and the step returns without copying.
        /// </summary>
        private static async Task CopyCorrelativosSucursalAsync(IDbConnection source, IDbConnection destination, IProgress<string>? progress, MigrationScopeOptions? scopeOptions = null)
        {
            progress?.Report("Copiando CorrelativosSucursal...");
            SetMigrationTable("CorrelativosSucursal");

            var scope = CreateMigrationScope(scopeOptions);
            if (!await TableExistsOrReportAsync(source, "CorrelativosSucursal", progress)) return;

            // The scoped form binds the branch as @SucursalId, a different parameter name from the
            // remito queries.
            var rows = await source.QueryAsync(scope.ScopeBySucursal
                ? "SELECT Tabla, SucursalId, UltimoNumero FROM CorrelativosSucursal WHERE SucursalId = @SucursalId;"
                : "SELECT Tabla, SucursalId, UltimoNumero FROM CorrelativosSucursal;",
                scope.ScopeBySucursal ? new { SucursalId = scope.SucursalId } : null);

            // MySQL and TransactionBoundConnection take the ON DUPLICATE KEY form, SQLite takes ON
            // CONFLICT(Tabla, SucursalId), and any other engine throws before a row is written.
            // Either form keeps the higher of the destination and source values, so a destination
            // counter never moves backwards.
            string sql = destination is MySqlConnection or TransactionBoundConnection ? @"
            INSERT INTO CorrelativosSucursal (Tabla, SucursalId, UltimoNumero)
            VALUES (@Tabla, @SucursalId, @UltimoNumero)
            ON DUPLICATE KEY UPDATE UltimoNumero = GREATEST(UltimoNumero, VALUES(UltimoNumero));"
                : destination is SQLiteConnection ? @"
            INSERT INTO CorrelativosSucursal (Tabla, SucursalId, UltimoNumero)
            VALUES (@Tabla, @SucursalId, @UltimoNumero)
            ON CONFLICT(Tabla, SucursalId) DO UPDATE SET UltimoNumero = MAX(UltimoNumero, excluded.UltimoNumero);"
                : throw new NotSupportedException("Motor de base de datos no soportado para CorrelativosSucursal.");

            // Example: destination holds UltimoNumero 150 for a given Tabla and branch and the
            // source has 120; the upsert keeps 150. With source 200 it becomes 200.
            foreach (var row in rows)
            {
                var dict = (IDictionary<string, object?>)row;
                // Tabla is cut to 64 characters, a missing SucursalId falls back to 1 and a null
                // UltimoNumero becomes 0, which the GREATEST/MAX upsert can never use to lower an
                // existing counter.
                var parametros = new
                {
                    Tabla        = TruncateString(NormalizeOptionalString(GetValue(dict, "Tabla")) ?? string.Empty, 64),
                    SucursalId   = NormalizeInt(GetValue(dict, "SucursalId"), defaultValue: 1),
                    UltimoNumero = NormalizeNullableLong(GetValue(dict, "UltimoNumero")) ?? 0L
                };

                // Rows with a blank Tabla are skipped rather than written under an empty key.
                if (string.IsNullOrWhiteSpace(parametros.Tabla)) continue;
                await destination.ExecuteAsync(sql, parametros);
            }
        }

        /// <summary>
        /// Reads both profiles and rejects four conflicting combinations, returning the source
        /// profile otherwise. Example: source "AR" confirmed and destination "UY" confirmed throws
        /// naming Uruguay as the destination and Argentina as the source. Passing cases include
        /// both unconfirmed, and source confirmed with destination unconfirmed.
        /// </summary>
        private static async Task<RegionalProfileTransport> ValidateRegionalProfileTransportAsync(IDbConnection source, IDbConnection destination)
        {
            var sourceProfile      = await ReadRegionalProfileTransportAsync(source);
            var destinationProfile = await ReadRegionalProfileTransportAsync(destination);

            // A confirmed profile whose stored code is anything other than AR or UY reaches here
            // as null, because NormalizeRegionalCountryCode discards unknown codes.
            if (sourceProfile.Confirmed && sourceProfile.CountryCode == null)
            {
                throw new InvalidOperationException(
                    "El perfil regional del origen está confirmado con un país inválido. Corregilo antes de migrar; no se copiaron datos.");
            }

            if (destinationProfile.Confirmed && destinationProfile.CountryCode == null)
            {
                throw new InvalidOperationException(
                    "El perfil regional del destino está confirmado con un país inválido. Corregilo antes de migrar; no se copiaron datos.");
            }

            // Ordinal comparison is sufficient since both codes are already trimmed and
            // upper-cased.
            if (sourceProfile.Confirmed && destinationProfile.Confirmed &&
                !string.Equals(sourceProfile.CountryCode, destinationProfile.CountryCode, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"La base de destino ya pertenece a {DescribeRegionalCountry(destinationProfile.CountryCode)} y el origen es {DescribeRegionalCountry(sourceProfile.CountryCode)}. " +
                    "La migración se canceló antes de copiar datos.");
            }

            if (destinationProfile.Confirmed && !sourceProfile.Confirmed)
            {
                throw new InvalidOperationException(
                    "La base de destino tiene país confirmado y el origen todavía no. Definí el país del origen antes de migrar; no se copiaron datos.");
            }

            return sourceProfile;
        }

        private static async Task<RegionalProfileTransport> ReadRegionalProfileTransportAsync(IDbConnection connection)
        {
            // A database without the profile table is treated as an Argentina profile that is
            // already confirmed.
            if (!await TableExistsAsync(connection, "BusinessRegionalProfile"))
            {
                // Sin tabla de perfil regional: se asume Argentina confirmada.
                return new RegionalProfileTransport("AR", true);
            }

            var row = await connection.QueryFirstOrDefaultAsync<RegionalProfileRow>(
                "SELECT CountryCode, Confirmed FROM BusinessRegionalProfile WHERE Id = 1 LIMIT 1;");
            // The table exists but holds no row with Id 1: the profile is treated as unconfirmed
            // with no country, which validation lets through.
            if (row == null)
            {
                return new RegionalProfileTransport(null, false);
            }

            return new RegionalProfileTransport(NormalizeRegionalCountryCode(row.CountryCode), row.Confirmed);
        }

        /// <summary>
        /// Trims and upper-cases, then keeps only the two supported codes. Example: " uy " gives
        /// "UY", "Ar" gives "AR", "BR" or null gives null.
        /// </summary>
        private static string? NormalizeRegionalCountryCode(string? countryCode)
        {
            var normalized = (countryCode ?? string.Empty).Trim().ToUpperInvariant();
            return normalized is "AR" or "UY" ? normalized : null;
        }

        /// <summary>
        /// Any code other than AR or UY, including null, is described with the generic
        /// unknown-country phrase.
        /// </summary>
        private static string DescribeRegionalCountry(string? countryCode) =>
            countryCode switch
            {
                "AR" => "Argentina",
                "UY" => "Uruguay",
                _ => "un país desconocido"
            };

        /// <summary>
        /// Overwrites the destination's single profile row (Id 1) with the given profile, so the
        /// profile should first pass ValidateRegionalProfileTransportAsync.
        /// </summary>
        private static async Task ApplyRegionalProfileTransportAsync(IDbConnection destination, RegionalProfileTransport profile, IProgress<string>? progress)
        {
            progress?.Report("Copiando BusinessRegionalProfile...");
            SetMigrationTable("BusinessRegionalProfile");

            // The upsert uses MySQL's ON DUPLICATE KEY UPDATE syntax, unlike the correlatives
            // step, which also has a SQLite branch. Confirmed is written as 1 or 0.
            await destination.ExecuteAsync(@"
            INSERT INTO BusinessRegionalProfile (Id, CountryCode, Confirmed)
            VALUES (1, @CountryCode, @Confirmed)
            ON DUPLICATE KEY UPDATE
                CountryCode = VALUES(CountryCode),
                Confirmed = VALUES(Confirmed);", new
            {
                CountryCode = profile.CountryCode,
                Confirmed = profile.Confirmed ? 1 : 0
            });

            // Only a confirmed UY profile raises the destination's minimum version; AR or
            // unconfirmed profiles leave the floor untouched.
            if (profile.Confirmed && string.Equals(profile.CountryCode, "UY", StringComparison.Ordinal))
            {
                await EnsureUyVersionFloorOnDestinationAsync(destination);
            }
        }

        /// <summary>
        /// There is no try/catch here, so a failing query on DatabaseVersionFloor propagates to the
        /// caller.
        /// </summary>
        private static async Task EnsureUyVersionFloorOnDestinationAsync(IDbConnection destination)
        {
            const string required = "1.7.0.0";
            var existingText = await destination.ExecuteScalarAsync<string?>(
                "SELECT RequiredVersion FROM DatabaseVersionFloor WHERE Id = 1;");
            if (Version.TryParse((existingText ?? string.Empty).Trim(), out var existingVersion) &&
                Version.TryParse(required, out var requiredVersion) &&
                existingVersion >= requiredVersion)
            {
                return; // contrato monótono: nunca se degrada
            }

            // Single-row upsert on Id 1 that stamps a fixed device label and the database's
            // current timestamp.
            await destination.ExecuteAsync(@"
            INSERT INTO DatabaseVersionFloor (Id, RequiredVersion, DeviceName, UpdatedAt)
            VALUES (1, @RequiredVersion, 'MigracionPais', CURRENT_TIMESTAMP)
            ON DUPLICATE KEY UPDATE
                RequiredVersion = VALUES(RequiredVersion),
                DeviceName = VALUES(DeviceName),
                UpdatedAt = CURRENT_TIMESTAMP;", new { RequiredVersion = required });
        }

        /// <summary>
        /// Used when the source is SQLite. The limits come from the destination, and the product
        /// and image counts come from the source.
        /// </summary>
        private static async Task EnsurePlanCapacityBeforeMigrationAsync(SQLiteConnection sqlite, MySqlConnection destConn, IProgress<string>? progress)
        {
            // Without readable limits the check is skipped entirely and the migration proceeds.
            var limits = await TryGetPlanLimitsAsync(destConn);
            if (limits is null)
                return;

            var (activeProducts, activeImages) = await GetSqliteProductCountsAsync(sqlite);
            EnsurePlanCapacityOrThrow(limits, (activeProducts, activeImages), progress);
        }

        /// <summary>
        /// Same check for a MySQL-to-MySQL migration; only the source counting query differs from
        /// the SQLite overload.
        /// </summary>
        private static async Task EnsurePlanCapacityBeforeMigrationAsync(MySqlConnection sourceConn, MySqlConnection destConn, IProgress<string>? progress)
        {
            var limits = await TryGetPlanLimitsAsync(destConn);
            if (limits is null)
                return;

            var (activeProducts, activeImages) = await GetMySqlProductCountsAsync(sourceConn);
            EnsurePlanCapacityOrThrow(limits, (activeProducts, activeImages), progress);
        }

        /// <summary>
        /// Returns null, which callers treat as "no limit check", when TenantLimits is absent from
        /// the current schema or when any query throws.
        /// </summary>
        private static async Task<PlanLimitInfo?> TryGetPlanLimitsAsync(MySqlConnection conn)
        {
            try
            {
                // information_schema is filtered by DATABASE(), so only the schema this connection
                // is using counts, not another schema with the same table name.
                var tableExists = await conn.ExecuteScalarAsync<int>(@"SELECT COUNT(*)
                    FROM information_schema.tables
                    WHERE table_schema = DATABASE()
                      AND table_name = 'TenantLimits';");
                if (tableExists <= 0)
                    return null;

                // QueryFirstOrDefaultAsync into a value tuple yields a default tuple when no Id 1
                // row exists, so both limits come back null rather than the method returning null.
                var row = await conn.QueryFirstOrDefaultAsync<(int? MaxProducts, int? MaxImages)>(
                    "SELECT MaxProducts, MaxImages FROM TenantLimits WHERE Id = 1;");

                // Example: a row with MaxProducts 500 and MaxImages null gives a PlanLimitInfo
                // carrying 500 and null; a missing row gives null and null.
                return new PlanLimitInfo(row.MaxProducts, row.MaxImages);
            }
            catch
            {
                return null;
            }
        }
    }
}
