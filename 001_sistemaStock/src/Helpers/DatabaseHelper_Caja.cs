/*
 * Holds the cash-register (caja) part of DatabaseHelper: currency checks and conversion for cash
 * movements, a user filter for caja queries, date conversion for display, and the DDL for the
 * caja, branch-stock and branch-transfer tables. Each table builder returns MySQL or non-MySQL DDL
 * from one template by swapping column types. The parameterless EnsureCajaSchemaAsync runs the
 * schema work once per instance, guarded by a semaphore and a flag that later calls read. Writes
 * go through ValidarMonedaCajaParaEscritura, and reads that consolidate amounts go through
 * ToArsMovimiento, which throws a tagged exception when a row cannot be expressed in the local
 * currency.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using System.Data.Common;

namespace sistemaStock.Helpers;

public partial class DatabaseHelper
{
    /// <summary>
    /// Delegates to GananciaFechaNormSql, so caja date expressions are built the same way as that
    /// method's output.
    /// </summary>
    private string CajaFechaTextoSql(string expression) => GananciaFechaNormSql(expression);

    private static string CajaUsuarioScopeSql(string sesionColumn, string vendedorColumn, string parameter = "@VendedorId")
        => $"({parameter} IS NULL OR {sesionColumn} IN (SELECT cs_u.Id FROM CajaSesiones cs_u WHERE cs_u.UsuarioId = {parameter}) OR ({sesionColumn} IS NULL AND {vendedorColumn} = {parameter}))";

    /// <summary>Convierte una fecha de caja a hora de Argentina para mostrarla.</summary>
    private static DateTime NormalizeCajaDateForDisplay(DateTime value)
        => value == default ? value : ArgentinaTimeHelper.ToArgentinaTime(value);

    /// <summary>
    /// Nullable overload: null stays null, and any value goes through the non-nullable overload, so
    /// default is again left unshifted.
    /// </summary>
    private static DateTime? NormalizeCajaDateForDisplay(DateTime? value)
        => value.HasValue ? NormalizeCajaDateForDisplay(value.Value) : null;

    /// <summary>
    /// Tags the exception's Data with MarcaMovimientoSinConversion = true, so code that catches it
    /// can tell a conversion failure apart from other InvalidOperationExceptions.
    /// </summary>
    private static InvalidOperationException MovimientoSinConversion(string mensaje)
        => new(mensaje) { Data = { [MarcaMovimientoSinConversion] = true } };

    /// <summary>Convierte el monto de un movimiento a la moneda local usando su cotización.</summary>
    internal static decimal ToArsMovimiento(string monedaId, decimal cotizacion, decimal monto)
    {
        // A zero amount returns before any currency check, so even an unknown currency yields 0
        // instead of throwing.
        if (monto == 0) return 0m;
        var moneda = NormalizeCajaMoneda(monedaId);
        if (SaleAmountsHelper.IsUsd(moneda))
        {
            // A rate of 1 or less is rejected, which includes a row left at the MonedaCotizacion
            // column default of 1. With USD, rate 1000 and amount 5, the result is
            // RoundCaja(5000).
            if (cotizacion <= 1m)
                throw MovimientoSinConversion("El movimiento en " + moneda + " no tiene una cotización histórica válida (" + cotizacion + "): no se puede consolidar en la moneda local.");
            return RoundCaja(monto * cotizacion);
        }
        // A local-currency amount is only rounded; its rate is ignored.
        if (SaleAmountsHelper.IsLocal(moneda)) return RoundCaja(monto);
        // Any currency that is neither USD nor local ends here with the tagged exception.
        throw MovimientoSinConversion("El movimiento está en la moneda '" + moneda + "' y el negocio configurado es " + BusinessRegion.DisplayName + ": no se puede consolidar en la moneda local.");
    }

    /// <summary>Valida la moneda y la cotización antes de registrar un movimiento de caja.</summary>
    internal static void ValidarMonedaCajaParaEscritura(string monedaId, decimal cotizacion)
    {
        // The checks below use the normalized code, but the error message shows the raw monedaId
        // as received.
        var moneda = NormalizeCajaMoneda(monedaId);
        // Only these four codes pass. The region checks below narrow them further: PES and USD are
        // allowed in either region, UYU only for Uruguay, and ARS only for Argentina.
        if (moneda != "PES" && moneda != "ARS" && moneda != "UYU" && moneda != "USD")
            throw new InvalidOperationException("La moneda '" + monedaId + "' no es válida para registrar el movimiento de caja.");
        if (string.Equals(moneda, "UYU", StringComparison.OrdinalIgnoreCase) && !BusinessRegion.IsUruguay)
            throw new InvalidOperationException("Un negocio argentino no registra movimientos de caja en pesos uruguayos (UYU).");
        if (string.Equals(moneda, "ARS", StringComparison.OrdinalIgnoreCase) && !BusinessRegion.IsArgentina)
            throw new InvalidOperationException("Un negocio uruguayo no registra movimientos de caja en pesos argentinos (ARS).");
        // Same threshold as in ToArsMovimiento. A USD movement with a rate of 1 or less is refused
        // at write time, so it cannot later fail consolidation.
        if (SaleAmountsHelper.IsUsd(moneda) && cotizacion <= 1m)
            throw new InvalidOperationException("Ingresá una cotización válida para registrar dólares.");
    }

    /// <summary>
    /// Sessions table. Deleting a user cascades to their sessions, and from there to their
    /// movements and the movements' items.
    /// </summary>
    private string BuildCajaSesionesCreateTableSql(bool isMySql)
    {
        // The MySQL branch uses AUTO_INCREMENT; the other branch uses the INTEGER PRIMARY KEY
        // AUTOINCREMENT form. Dates become TEXT outside MySQL.
        string idDef = isMySql ? "INT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
        // With utf8mb4 (up to 4 bytes per character), 191 characters take at most 764 bytes.
        string textDef = isMySql ? "VARCHAR(191)" : "TEXT";
        string secondDef = isMySql ? "VARCHAR(255)" : "TEXT";
        string dateDef = isMySql ? "DATETIME" : "TEXT";
        // Only MySQL gets the engine and charset clause; the other branch appends nothing.
        string engine = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : string.Empty;

        // CREATE TABLE IF NOT EXISTS leaves an existing table as it is, so columns added here do
        // not reach tables that were already created.
        return $@"
                CREATE TABLE IF NOT EXISTS CajaSesiones (
                    Id {idDef},
                    UsuarioId INT NOT NULL,
                    SucursalId INT NOT NULL DEFAULT 1,
                    SucursalNombre {secondDef} NULL,
                    TerminalId {textDef} NULL,
                    TerminalNombre {secondDef} NULL,
                    Estado {textDef} NOT NULL DEFAULT 'Abierta',
                    FechaApertura {dateDef} NOT NULL,
                    FechaCierre {dateDef} NULL,
                    MontoApertura DECIMAL(31,2) NOT NULL DEFAULT 0,
                    MontoEsperadoCierre DECIMAL(31,2) NOT NULL DEFAULT 0,
                    MontoContadoCierre DECIMAL(31,2) NULL,
                    DiferenciaCierre DECIMAL(31,2) NOT NULL DEFAULT 0,
                    ObservacionApertura {secondDef} NULL,
                    ObservacionCierre {secondDef} NULL,
                    UpdatedAtUtc {dateDef} NULL,
                    FOREIGN KEY (UsuarioId) REFERENCES Usuarios(Id) ON DELETE CASCADE
                ){engine};";
    }

    /// <summary>
    /// Categories table. Activo defaults to 1 and EsSistema to 0, stored as TINYINT(1) or INTEGER
    /// flags.
    /// </summary>
    private string BuildCajaCategoriasCreateTableSql(bool isMySql)
    {
        string idDef = isMySql ? "INT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
        string textDef = isMySql ? "VARCHAR(191)" : "TEXT";
        string secondDef = isMySql ? "VARCHAR(255)" : "TEXT";
        string boolDef = isMySql ? "TINYINT(1)" : "INTEGER";
        string engine = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : string.Empty;

        return $@"
                CREATE TABLE IF NOT EXISTS CajaCategorias (
                    Id {idDef},
                    TipoMovimiento {textDef} NOT NULL,
                    Nombre {secondDef} NOT NULL,
                    Activo {boolDef} NOT NULL DEFAULT 1,
                    EsSistema {boolDef} NOT NULL DEFAULT 0,
                    Orden INT NOT NULL DEFAULT 0
                ){engine};";
    }

    /// <summary>
    /// Movements table. In MySQL, the referenced tables (CajaSesiones, CajaCategorias, Proveedores,
    /// Usuarios) must already exist when this runs.
    /// </summary>
    private string BuildCajaMovimientosCreateTableSql(bool isMySql)
    {
        string idDef = isMySql ? "INT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
        string textDef = isMySql ? "VARCHAR(191)" : "TEXT";
        string secondDef = isMySql ? "VARCHAR(255)" : "TEXT";
        string dateDef = isMySql ? "DATETIME" : "TEXT";
        string engine = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : string.Empty;

        // Amounts are kept to 2 decimals and rates to 4. Deleting a category, supplier or user
        // sets the reference to NULL and keeps the movement, while deleting its session deletes
        // it.
        return $@"
                CREATE TABLE IF NOT EXISTS CajaMovimientos (
                    Id {idDef},
                    CajaSesionId INT NOT NULL,
                    SucursalId INT NOT NULL DEFAULT 1,
                    SucursalNombre {secondDef} NULL,
                    Tipo {textDef} NOT NULL,
                    CategoriaId INT NULL,
                    CategoriaNombre {secondDef} NULL,
                    Monto DECIMAL(31,2) NOT NULL DEFAULT 0,
                    MonedaId {textDef} NOT NULL DEFAULT 'PES',
                    MonedaCotizacion DECIMAL(31,4) NOT NULL DEFAULT 1,
                    Metodo {secondDef} NULL,
                    Fecha {dateDef} NOT NULL,
                    Observacion TEXT NULL,
                    ReferenciaExterna {secondDef} NULL,
                    ProveedorId INT NULL,
                    EmpleadoNombre {secondDef} NULL,
                    EntidadNombreLibre {secondDef} NULL,
                    ComprobanteAdjunto TEXT NULL,
                    CreadoPorUsuarioId INT NULL,
                    CreadoPorUsuarioNombre {secondDef} NULL,
                    FechaCreacionUtc {dateDef} NULL,
                    UpdatedAtUtc {dateDef} NULL,
                    FOREIGN KEY (CajaSesionId) REFERENCES CajaSesiones(Id) ON DELETE CASCADE,
                    FOREIGN KEY (CategoriaId) REFERENCES CajaCategorias(Id) ON DELETE SET NULL,
                    FOREIGN KEY (ProveedorId) REFERENCES Proveedores(Id) ON DELETE SET NULL,
                    FOREIGN KEY (CreadoPorUsuarioId) REFERENCES Usuarios(Id) ON DELETE SET NULL
                ){engine};";
    }

    /// <summary>
    /// Product lines of a movement. Cantidad keeps 3 decimals for items sold by weight, and the
    /// cost is stored as a snapshot taken at that time.
    /// </summary>
    private string BuildCajaMovimientoItemsCreateTableSql(bool isMySql)
    {
        string idDef = isMySql ? "INT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
        string secondDef = isMySql ? "VARCHAR(255)" : "TEXT";
        string boolDef = isMySql ? "TINYINT(1)" : "INTEGER";
        string engine = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : string.Empty;

        // Deleting a product only clears ProductoId; Articulo and the variants stay as text on the
        // line.
        return $@"
                CREATE TABLE IF NOT EXISTS CajaMovimientoItems (
                    Id {idDef},
                    CajaMovimientoId INT NOT NULL,
                    ProductoId INT NULL,
                    Articulo {secondDef} NOT NULL,
                    Variante1 {secondDef} NULL,
                    Variante2 {secondDef} NULL,
                    Cantidad DECIMAL(18,3) NOT NULL DEFAULT 0,
                    CostoUnitarioSnapshot DECIMAL(31,2) NOT NULL DEFAULT 0,
                    CostoTotal DECIMAL(31,2) NOT NULL DEFAULT 0,
                    VentaPorPeso {boolDef} NOT NULL DEFAULT 0,
                    UnidadMedida {secondDef} NULL,
                    FOREIGN KEY (CajaMovimientoId) REFERENCES CajaMovimientos(Id) ON DELETE CASCADE,
                    FOREIGN KEY (ProductoId) REFERENCES Productos(Id) ON DELETE SET NULL
                ){engine};";
    }

    /// <summary>
    /// Branches table. Both timestamps default to CURRENT_TIMESTAMP on either engine.
    /// </summary>
    private string BuildSucursalesCreateTableSql(bool isMySql)
    {
        string idDef = isMySql ? "INT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
        string textDef = isMySql ? "VARCHAR(191)" : "TEXT";
        string secondDef = isMySql ? "VARCHAR(255)" : "TEXT";
        string boolDef = isMySql ? "TINYINT(1)" : "INTEGER";
        string dateDef = isMySql ? "DATETIME" : "TEXT";
        string defaultNow = isMySql ? "CURRENT_TIMESTAMP" : "CURRENT_TIMESTAMP";
        string engine = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : string.Empty;

        return $@"
                CREATE TABLE IF NOT EXISTS Sucursales (
                    Id {idDef},
                    Nombre {secondDef} NOT NULL,
                    Codigo {textDef} NOT NULL,
                    Activa {boolDef} NOT NULL DEFAULT 1,
                    EsPrincipal {boolDef} NOT NULL DEFAULT 0,
                    PuntoVentaAfip INT NULL,
                    Domicilio {secondDef} NULL,
                    CondicionFiscal {secondDef} NULL,
                    CreatedAtUtc {dateDef} NOT NULL DEFAULT {defaultNow},
                    UpdatedAtUtc {dateDef} NOT NULL DEFAULT {defaultNow}
                ){engine};";
    }

    /// <summary>
    /// Per-branch stock. A row is removed when either its product or its branch is deleted.
    /// </summary>
    private string BuildStockPorSucursalCreateTableSql(bool isMySql)
    {
        string idDef = isMySql ? "INT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
        string dateDef = isMySql ? "DATETIME" : "TEXT";
        string defaultNow = isMySql ? "CURRENT_TIMESTAMP" : "CURRENT_TIMESTAMP";
        string engine = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : string.Empty;

        return $@"
                CREATE TABLE IF NOT EXISTS StockPorSucursal (
                    Id {idDef},
                    ProductoId INT NOT NULL,
                    SucursalId INT NOT NULL,
                    Cantidad DECIMAL(18,3) NOT NULL DEFAULT 0,
                    UpdatedAtUtc {dateDef} NOT NULL DEFAULT {defaultNow},
                    FOREIGN KEY (ProductoId) REFERENCES Productos(Id) ON DELETE CASCADE,
                    FOREIGN KEY (SucursalId) REFERENCES Sucursales(Id) ON DELETE CASCADE
                ){engine};";
    }

    /// <summary>
    /// Transfer header between two branches. Estado starts as 'Pendiente', and the send and receive
    /// dates stay NULL until they are filled in.
    /// </summary>
    private string BuildTransferenciasSucursalesCreateTableSql(bool isMySql)
    {
        string idDef = isMySql ? "INT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
        string textDef = isMySql ? "VARCHAR(191)" : "TEXT";
        string dateDef = isMySql ? "DATETIME" : "TEXT";
        string defaultNow = isMySql ? "CURRENT_TIMESTAMP" : "CURRENT_TIMESTAMP";
        string engine = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : string.Empty;

        return $@"
                CREATE TABLE IF NOT EXISTS TransferenciasSucursales (
                    Id {idDef},
                    SucursalOrigenId INT NOT NULL,
                    SucursalDestinoId INT NOT NULL,
                    Estado {textDef} NOT NULL DEFAULT 'Pendiente',
                    Observacion TEXT NULL,
                    CreadoPorUsuarioId INT NULL,
                    FechaSolicitudUtc {dateDef} NOT NULL DEFAULT {defaultNow},
                    FechaEnvioUtc {dateDef} NULL,
                    FechaRecepcionUtc {dateDef} NULL,
                    UpdatedAtUtc {dateDef} NOT NULL DEFAULT {defaultNow},
                    FOREIGN KEY (SucursalOrigenId) REFERENCES Sucursales(Id) ON DELETE CASCADE,
                    FOREIGN KEY (SucursalDestinoId) REFERENCES Sucursales(Id) ON DELETE CASCADE,
                    FOREIGN KEY (CreadoPorUsuarioId) REFERENCES Usuarios(Id) ON DELETE SET NULL
                ){engine};";
    }

    /// <summary>
    /// Transfer lines. Unlike movement items, ProductoId is required and cascades, so deleting a
    /// product deletes its transfer lines.
    /// </summary>
    private string BuildTransferenciaSucursalItemsCreateTableSql(bool isMySql)
    {
        string idDef = isMySql ? "INT AUTO_INCREMENT PRIMARY KEY" : "INTEGER PRIMARY KEY AUTOINCREMENT";
        string secondDef = isMySql ? "VARCHAR(255)" : "TEXT";
        string engine = isMySql ? " ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci" : string.Empty;

        return $@"
                CREATE TABLE IF NOT EXISTS TransferenciaSucursalItems (
                    Id {idDef},
                    TransferenciaId INT NOT NULL,
                    ProductoId INT NOT NULL,
                    Articulo {secondDef} NOT NULL,
                    Variante1 {secondDef} NULL,
                    Variante2 {secondDef} NULL,
                    Cantidad DECIMAL(18,3) NOT NULL DEFAULT 0,
                    CostoUnitarioSnapshot DECIMAL(31,2) NOT NULL DEFAULT 0,
                    FOREIGN KEY (TransferenciaId) REFERENCES TransferenciasSucursales(Id) ON DELETE CASCADE,
                    FOREIGN KEY (ProductoId) REFERENCES Productos(Id) ON DELETE CASCADE
                ){engine};";
    }

    /// <summary>
    /// Runs the schema work at most once per instance. Concurrent first callers wait on the
    /// semaphore, and only one of them does the work.
    /// </summary>
    private async Task EnsureCajaSchemaAsync(CancellationToken cancellationToken = default)
    {
        // Fast path: once the flag is set, later calls skip the lock entirely.
        if (_cajaSchemaEnsured) return;

        // If cancelled while waiting, this throws before the try block, so Release is never called
        // on a semaphore that was not acquired.
        await _cajaSchemaLock.WaitAsync(cancellationToken);
        try
        {
            // Checked again because another caller may have finished the work while this one was
            // waiting.
            if (_cajaSchemaEnsured) return;

            await using var connection = GetConnection();
            await OpenConnectionAsync(connection, cancellationToken);
            bool isMySql = _engine.Equals("MySql", StringComparison.OrdinalIgnoreCase);
            // Passes the open connection and the engine choice to the overload that does the
            // actual schema work.
            await EnsureCajaSchemaAsync(connection, isMySql, cancellationToken);
            // Set only after the schema call returns, so a failure leaves the flag false and the
            // next call tries again.
            _cajaSchemaEnsured = true;
        }
        finally
        {
            // Released in finally, so an exception or cancellation during the schema work does not
            // leave later callers blocked.
            _cajaSchemaLock.Release();
        }
    }
}
