/*
 * Reads product variant rows and shared image references from the Productos table, and cuts
 * product text to fixed lengths before saving when the engine is MySql. GetVariantesAsync builds
 * one parameterized query from whichever optional filters are set. It limits rows to the current
 * sucursal when ShouldScopeOperationalDataBySucursal asks for it, and returns them through
 * QueryReadAsync. The two shared-image lookups search other rows with the same barcode, and
 * optionally the same talle and color, for a stored image. NormalizeProductoTextForPersistence
 * runs TrimForMySql over each text field of a Producto.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Null or empty filters add no condition. The base WHERE 1=1 lets every filter simply
        /// append its own AND clause.
        /// </summary>
        public async Task<IList<Producto>> GetVariantesAsync(string? codigoBarra = null, string? articulo = null, string? marca = null, string? categoria = null, string? talle = null, string? color = null, bool soloConStock = false, bool soloSinCodigo = false, CancellationToken cancellationToken = default, bool ignorarFiltroCodigo = false)
        {
            StringBuilder sql = new StringBuilder(@"SELECT Id, SucursalId, NumeroSucursal, Articulo, Marca, Categoria, Talle, Color, CodigoBarra, PadreID, PrecioVenta,
                                         PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5,
                                         CAST(Cantidad AS DECIMAL(18,3)) AS Cantidad, PrecioUnitario,
                                         VarianteAtributo1Nombre, VarianteAtributo2Nombre, AlicuotaIva, IvaGestionPorcentaje, VentaPorPeso,
                                         CAST(ToleranciaPeso AS DECIMAL(18,3)) AS ToleranciaPeso, ImagenPath, ImagenUrl
                                 FROM Productos WHERE 1=1");
            DynamicParameters p = new DynamicParameters();

            // COALESCE(SucursalId, 1) counts rows with a null SucursalId as sucursal 1, so they
            // show up when sucursal 1 is in scope.
            if (ShouldScopeOperationalDataBySucursal())
            {
                sql.Append(" AND COALESCE(SucursalId, 1) = @SucursalId");
                p.Add("SucursalId", GetScopedOperationalSucursalId(), DbType.Int32);
            }

            // ignorarFiltroCodigo leaves the barcode out of the match, so rows are found by the
            // other filters whatever code they carry.
            if (!string.IsNullOrEmpty(codigoBarra) && !ignorarFiltroCodigo)
            {
                // When the barcode is the only filter (no articulo, marca, categoria, talle, color
                // or soloSinCodigo), the match widens to children of the coded row. Example: a
                // parent with Id 5 has code "X", so rows with PadreID 5 come back too, even with
                // no code of their own. With any other filter set, only rows carrying that exact
                // code match.
                if (!(!string.IsNullOrEmpty(articulo) || !string.IsNullOrEmpty(marca) || !string.IsNullOrEmpty(categoria) || !string.IsNullOrEmpty(talle) || !string.IsNullOrEmpty(color) || soloSinCodigo))
                {
                    string sucursalFilter = ShouldScopeOperationalDataBySucursal()
                        ? " AND COALESCE(SucursalId, 1) = @SucursalId"
                        : string.Empty;
                    // The subquery repeats the sucursal condition so the parent is looked up
                    // within the same scope. It reuses the @SucursalId and @CodigoBarra values
                    // that are each bound once.
                    sql.Append($" AND (CodigoBarra = @CodigoBarra OR PadreID IN (SELECT Id FROM Productos WHERE CodigoBarra = @CodigoBarra{sucursalFilter}))");
                }
                else
                {
                    sql.Append(" AND CodigoBarra = @CodigoBarra");
                }
                p.Add("CodigoBarra", codigoBarra, DbType.String);
            }

            if (!string.IsNullOrEmpty(articulo))
            {
                sql.Append(" AND Articulo = @Articulo");
                p.Add("Articulo", articulo, DbType.String);
            }

            if (!string.IsNullOrEmpty(marca))
            {
                // This condition is only added for a non-empty value, so a row whose Marca is null
                // never matches it. The same holds for categoria, talle and color below.
                sql.Append(" AND IFNULL(Marca,'')=IFNULL(@Marca,'')");
                p.Add("Marca", marca, DbType.String);
            }

            if (!string.IsNullOrEmpty(categoria))
            {
                sql.Append(" AND IFNULL(Categoria,'')=IFNULL(@Categoria,'')");
                p.Add("Categoria", categoria, DbType.String);
            }

            if (!string.IsNullOrEmpty(talle))
            {
                sql.Append(" AND IFNULL(Talle,'')=IFNULL(@Talle,'')");
                p.Add("Talle", talle, DbType.String);
            }

            if (!string.IsNullOrEmpty(color))
            {
                sql.Append(" AND IFNULL(Color,'')=IFNULL(@Color,'')");
                p.Add("Color", color, DbType.String);
            }

            if (soloSinCodigo)
            {
                sql.Append(" AND (CodigoBarra IS NULL OR CodigoBarra = '')");
            }
            if (soloConStock)
            {
                // Weighed items may dip below zero within their tolerance. Example: ToleranciaPeso
                // 0.05 keeps a row with Cantidad -0.02. A null tolerance means Cantidad must be
                // strictly positive.
                sql.Append(" AND Cantidad > -COALESCE(ToleranciaPeso,0)");
            }

            // Oldest registration first, with Id breaking ties, so rows registered at the same
            // moment keep a fixed order.
            sql.Append(" ORDER BY FechaRegistro ASC, Id ASC");

            return await QueryReadAsync<Producto>(sql.ToString(), p, cancellationToken);
        }

        public async Task<string?> GetSharedImagePathAsync(string codigoBarra, string? talle, string? color, int excludeId, bool matchTalleColor, CancellationToken cancellationToken = default)
        {
            // A blank barcode returns null without touching the database.
            if (string.IsNullOrWhiteSpace(codigoBarra))
            {
                return null;
            }

            string normalizedCode = codigoBarra!.Trim(); // non-null in this overload by earlier guard
            // Null talle or color become empty strings. Columns are compared through
            // COALESCE(...,''), so null and empty stored values both match an empty request.
            string normalizedTalle = (talle ?? string.Empty).Trim();
            string normalizedColor = (color ?? string.Empty).Trim();

            StringBuilder sql = new StringBuilder(@"SELECT ImagenPath
                FROM Productos
                WHERE CodigoBarra = @CodigoBarra
                  AND Id <> @ExcludeId
                  AND COALESCE(ImagenPath,'') <> ''");

            DynamicParameters p = new DynamicParameters();
            p.Add("CodigoBarra", normalizedCode, DbType.String);
            p.Add("ExcludeId", excludeId, DbType.Int32);

            if (matchTalleColor)
            {
                p.Add("Talle", normalizedTalle, DbType.String);
                p.Add("Color", normalizedColor, DbType.String);
                sql.Append(@" AND COALESCE(Talle,'') = COALESCE(@Talle,'')
                  AND COALESCE(Color,'') = COALESCE(@Color,'')");
            }

            // Only the 25 newest candidates are considered.
            sql.Append(" ORDER BY Id DESC LIMIT 25;");

            List<string> rows = await QueryReadAsync<string>(sql.ToString(), p, cancellationToken);
            // The newest path whose resolved form points to an existing file wins.
            foreach (string? path in rows)
            {
                string? resolved = ResolveStoredImagePath(path);
                if (!string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved))
                {
                    return resolved;
                }
            }

            // If no resolved path exists on disk, the resolved form of the newest non-blank path
            // is returned anyway. The result is null when there are no rows.
            return ResolveStoredImagePath(rows.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path)));
        }

        public async Task<string?> GetSharedImageUrlAsync(string codigoBarra, string? talle, string? color, int excludeId, bool matchTalleColor, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(codigoBarra))
            {
                return null;
            }

            string normalizedCode = codigoBarra!.Trim(); // non-null in this overload by earlier guard
            string normalizedTalle = (talle ?? string.Empty).Trim();
            string normalizedColor = (color ?? string.Empty).Trim();

            StringBuilder sql = new StringBuilder(@"SELECT ImagenUrl
                FROM Productos
                WHERE CodigoBarra = @CodigoBarra
                  AND Id <> @ExcludeId
                  AND COALESCE(ImagenUrl,'') <> ''");

            DynamicParameters p = new DynamicParameters();
            p.Add("CodigoBarra", normalizedCode, DbType.String);
            p.Add("ExcludeId", excludeId, DbType.Int32);

            if (matchTalleColor)
            {
                p.Add("Talle", normalizedTalle, DbType.String);
                p.Add("Color", normalizedColor, DbType.String);
                sql.Append(@" AND COALESCE(Talle,'') = COALESCE(@Talle,'')
                  AND COALESCE(Color,'') = COALESCE(@Color,'')");
            }

            sql.Append(" ORDER BY Id DESC LIMIT 25;");

            List<string> rows = await QueryReadAsync<string>(sql.ToString(), p, cancellationToken);
            // URLs are not checked for reachability. The newest non-blank one is returned trimmed,
            // or null if none is found.
            string? found = rows.FirstOrDefault(url => !string.IsNullOrWhiteSpace(url));
            return string.IsNullOrWhiteSpace(found)
                ? null
                : found!.Trim();
        }

        private static string? TrimForMySql(string? value, int maxLength)
        {
            // Null, empty or whitespace-only values come back as null.
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
            }

            string trimmed = value.Trim();
            // Trims, then cuts to maxLength and removes whitespace left at the cut. Example: "ab
            // cd" with maxLength 3 becomes "ab " and then "ab".
            return trimmed.Length <= maxLength ? trimmed : trimmed.Substring(0, maxLength).TrimEnd();
        }

        private void NormalizeProductoTextForPersistence(Producto producto)
        {
            if (producto == null)
            {
                return;
            }

            // The engine name is compared case-insensitively. Any engine other than MySql leaves
            // the product unchanged.
            if (!_engine.Equals("MySql", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Articulo falls back to an empty string rather than null, while blank values in the
            // other fields become null. Articulo and CodigoBarra are cut at 191 characters, and
            // the rest at 255.
            producto.Articulo = TrimForMySql(producto.Articulo, 191) ?? string.Empty;
            producto.Marca = TrimForMySql(producto.Marca, 255);
            producto.CodigoBarra = TrimForMySql(producto.CodigoBarra, 191);
            producto.Categoria = TrimForMySql(producto.Categoria, 255);
            producto.Dato = TrimForMySql(producto.Dato, 255);
            producto.UnidadMedida = TrimForMySql(producto.UnidadMedida, 255);
            producto.Talle = TrimForMySql(producto.Talle, 255);
            producto.Color = TrimForMySql(producto.Color, 255);
            producto.VarianteAtributo1Nombre = TrimForMySql(producto.VarianteAtributo1Nombre, 255);
            producto.VarianteAtributo2Nombre = TrimForMySql(producto.VarianteAtributo2Nombre, 255);
            producto.ImagenPath = TrimForMySql(producto.ImagenPath, 255);
            producto.ImagenUrl = TrimForMySql(producto.ImagenUrl, 255);
            producto.ImagenKey = TrimForMySql(producto.ImagenKey, 255);
        }
    }
}
