/*
 * Provides the shared database helpers: spotting constraint violations in exceptions, reporting
 * SQLite storage failures, checking a MySQL schema through INFORMATION_SCHEMA, adding missing
 * columns, and building branch-scoped filters and identifiers. Constraint detection walks the
 * exception chain and is static, so callers can use it without an instance. SQLite failure
 * handling uses instance state: the connection string, the database role and a set of failures
 * already reported. The MySQL probes combine into the CanSkip… checks, which return true only when
 * every required table and column is already present. The sucursal helpers read scoping from
 * SucursalContextHelper, so their SQL fragments and parameters must be used together.
 */
using sistemaStock.Models;
using MySqlConnector;
using Dapper;
using Microsoft.Data.Sqlite;
using System.Windows.Threading;
using System.Threading;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace sistemaStock.Helpers;

public partial class DatabaseHelper : IDatabaseHelper
{
	/// <summary>
	/// Walks the exception and every InnerException, so a violation wrapped by another layer still
	/// counts. It returns true on SQLite result code 19, on the listed MySQL error numbers, or on a
	/// message containing one of the known SQLite or MySQL constraint phrases. It returns false
	/// only when no exception in the chain matches.
	/// </summary>
	internal static bool EsErrorDeRestricciones(Exception ex)
	{
		Exception? current = ex;
		while (current != null)
		{
			if ((current is SqliteException sqliteException && sqliteException.SqliteErrorCode == 19) || (current is MySqlException mySqlException && (mySqlException.Number == 1062 || mySqlException.Number == 1451 || mySqlException.Number == 1452 || mySqlException.Number == 1048)))
			{
				return true;
			}
			// A null Message becomes empty, so the text checks cannot throw.
			string mensaje = current.Message ?? string.Empty;
			if (mensaje.Contains("UNIQUE constraint failed", StringComparison.OrdinalIgnoreCase) || mensaje.Contains("FOREIGN KEY constraint failed", StringComparison.OrdinalIgnoreCase) || mensaje.Contains("NOT NULL constraint failed", StringComparison.OrdinalIgnoreCase) || mensaje.Contains("Duplicate entry", StringComparison.OrdinalIgnoreCase) || mensaje.Contains("cannot be null", StringComparison.OrdinalIgnoreCase) || mensaje.Contains("a foreign key constraint fails", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			current = current.InnerException;
		}
		return false;
	}

	/// <summary>
	/// Handles a SQLite failure by logging it, sending an error report and raising
	/// OnConnectionError. Only the main database, identified by role and by its canonical path,
	/// also triggers the restart message on the UI thread.
	/// </summary>
	private void HandleSqliteCorruption(DbException ex, string operationLabel)
	{
		// The key combines role and data source. Only the first failure for a given key goes on to
		// log, report and notify; later failures for the same database return here.
		if (!_sqliteCorruptionReported.TryAdd(GetSqliteFailureReportKey(), 0))
		{
			return;
		}
		SqliteFailureKind failureKind = SqliteCorruptionHelper.ClassifyFailure(ex);
		// Both conditions are needed. A connection with the Main role whose path is not the
		// canonical main path is handled like a secondary database.
		bool actsAsMainDatabase = _databaseRole == SqliteDatabaseRole.Main && IsCanonicalMainDatabase();
		// NotADatabaseOrWrongKey gets the key-mismatch text. Every other failure kind gets the
		// generic runtime text.
		string friendlyMessage = ((failureKind == SqliteFailureKind.NotADatabaseOrWrongKey) ? SqliteCorruptionHelper.BuildKeyMismatchError() : SqliteCorruptionHelper.BuildRuntimeError());
		Dictionary<string, string?> parametros = new Dictionary<string, string?>
		{
			["Operation"] = operationLabel,
			["SqliteErrorCode"] = SqliteCorruptionHelper.TryGetSqliteErrorCode(ex)?.ToString(CultureInfo.InvariantCulture),
			["SqliteExtendedErrorCode"] = SqliteCorruptionHelper.TryGetSqliteExtendedErrorCode(ex)?.ToString(CultureInfo.InvariantCulture),
			["FailureKind"] = failureKind.ToString(),
			["DatabaseRole"] = _databaseRole.ToString(),
			["IsMainDatabase"] = (actsAsMainDatabase ? "SI" : "NO"),
			["FriendlyMessage"] = friendlyMessage
		};
		// Diagnostics are merged last, so a diagnostic key with the same name overwrites an entry
		// set above.
		foreach (KeyValuePair<string, string> diagnostic in SqliteCorruptionHelper.BuildDiagnostics(_connectionString))
		{
			parametros[diagnostic.Key] = diagnostic.Value;
		}
		AppLog.Error("DatabaseHelper", actsAsMainDatabase ? "SqliteCorrupta" : "SqliteFallaNoPrincipal", actsAsMainDatabase ? "La base SQLite principal no está disponible; la operación no se reintenta y la aplicación se reiniciará." : "Una base SQLite secundaria no está disponible; no se inicia la recuperación de la base principal.", ex, "FALLA", null, null, null, null, parametros);
		ErrorReportHelper.SendErrorReportAsync(ex);
		// A secondary database only raises the event. No restart is shown, so one bad auxiliary
		// file does not restart the application.
		if (!actsAsMainDatabase)
		{
			this.OnConnectionError?.Invoke(ex);
			return;
		}
		// Application.Current is null outside a running WPF application, and a dispatcher that is
		// shutting down cannot show UI. In those cases the message is skipped, but the event below
		// is still raised.
		Dispatcher uiDispatcher = System.Windows.Application.Current?.Dispatcher;
		if (uiDispatcher != null && !uiDispatcher.HasShutdownStarted && !uiDispatcher.HasShutdownFinished)
		{
			// On the UI thread the message runs immediately. From other threads BeginInvoke queues
			// it without blocking the caller, and the event can fire before the message appears.
			if (uiDispatcher.CheckAccess())
			{
				MostrarMensajeCorrupcionYReiniciar();
			}
			else
			{
				uiDispatcher.BeginInvoke(new Action(MostrarMensajeCorrupcionYReiniciar));
			}
		}
		this.OnConnectionError?.Invoke(ex);
	}

	/// <summary>
	/// Returns false when no data source can be read from the connection string.
	/// </summary>
	private bool IsCanonicalMainDatabase()
	{
		if (SecureSqliteDatabase.TryGetDataSource(_connectionString, out var dataSource))
		{
			return SecureSqliteDatabase.IsCanonicalMainDatabasePath(dataSource);
		}
		return false;
	}

	/// <summary>
	/// Normalizes the data source with Path.GetFullPath, so relative and absolute forms of the same
	/// file share one report key. If that call throws, the raw data source is used. Without a data
	/// source, the whole connection string is used.
	/// </summary>
	private string GetSqliteFailureReportKey()
	{
		if (SecureSqliteDatabase.TryGetDataSource(_connectionString, out var dataSource) && !string.IsNullOrWhiteSpace(dataSource))
		{
			try
			{
				dataSource = Path.GetFullPath(dataSource);
			}
			catch
			{
			}
			return $"{_databaseRole}|{dataSource}";
		}
		return $"{_databaseRole}|{_connectionString}";
	}

	/// <summary>
	/// Checks INFORMATION_SCHEMA for the column in the current DATABASE() and adds it only when the
	/// count is 0. The check binds the names as parameters. The ALTER statement inserts the table
	/// name, column name and definition into the SQL text as given.
	/// </summary>
	private static async Task EnsureMySqlColumnAsync(MySqlConnection connection, string tableName, string columnName, string columnDefinition, CancellationToken cancellationToken)
	{
		int existing = await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table AND COLUMN_NAME = @column", new
		{
			table = tableName,
			column = columnName
		}, null, null, null, CommandFlags.Buffered, cancellationToken));
		if (existing == 0)
		{
			await connection.ExecuteAsync(new CommandDefinition($"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDefinition};", null, null, null, null, CommandFlags.Buffered, cancellationToken));
		}
	}

	/// <summary>
	/// The optional transaction lets this check run inside a caller's open transaction on the same
	/// connection.
	/// </summary>
	private static async Task<bool> MySqlColumnExistsAsync(MySqlConnection connection, string tableName, string columnName, CancellationToken cancellationToken, DbTransaction? transaction = null)
	{
		return await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table AND COLUMN_NAME = @column", new
		{
			table = tableName,
			column = columnName
		}, transaction, null, null, CommandFlags.Buffered, cancellationToken)) > 0;
	}

	/// <summary>
	/// An empty or null list counts as present. Otherwise one COUNT query runs, and true requires
	/// the count to equal the number of names. For example, passing "Ventas" twice gives a count of
	/// 1 against a length of 2, which returns false.
	/// </summary>
	private static async Task<bool> MySqlTablesExistAsync(MySqlConnection connection, CancellationToken cancellationToken, params string[] tableNames)
	{
		if (tableNames == null || tableNames.Length == 0)
		{
			return true;
		}
		DynamicParameters parameters = new DynamicParameters();
		List<string> placeholders = new List<string>(tableNames.Length);
		for (int i = 0; i < tableNames.Length; i++)
		{
			string parameterName = $"table{i}";
			placeholders.Add("@" + parameterName);
			parameters.Add(parameterName, tableNames[i]);
		}
		// Placeholders are numbered @table0, @table1 and so on, matching the parameters added in
		// the loop.
		string sql = "SELECT COUNT(*)\r\n                            FROM INFORMATION_SCHEMA.TABLES\r\n                            WHERE TABLE_SCHEMA = DATABASE()\r\n                              AND TABLE_NAME IN (" + string.Join(", ", placeholders) + ");";
		return await connection.ExecuteScalarAsync<int>(new CommandDefinition(sql, parameters, null, null, null, CommandFlags.Buffered, cancellationToken)) == tableNames.Length;
	}

	private static async Task<bool> MySqlColumnsExistAsync(MySqlConnection connection, CancellationToken cancellationToken, params (string Table, string Column)[] columns)
	{
		if (columns == null || columns.Length == 0)
		{
			return true;
		}
		StringBuilder sql = new StringBuilder("SELECT TABLE_NAME, COLUMN_NAME\r\n                                          FROM INFORMATION_SCHEMA.COLUMNS\r\n                                          WHERE TABLE_SCHEMA = DATABASE()\r\n                                            AND (");
		DynamicParameters parameters = new DynamicParameters();
		for (int i = 0; i < columns.Length; i++)
		{
			if (i > 0)
			{
				sql.Append(" OR ");
			}
			string tableParam = $"table{i}";
			string columnParam = $"column{i}";
			sql.Append($"(TABLE_NAME = @{tableParam} AND COLUMN_NAME = @{columnParam})");
			parameters.Add(tableParam, columns[i].Table);
			parameters.Add(columnParam, columns[i].Column);
		}
		sql.Append(')');
		// Dapper maps the two selected columns by position into the tuple. The keys are joined
		// with "|" and compared without regard to case, so a difference in letter case reported by
		// the server still matches.
		HashSet<string> foundColumns = (await connection.QueryAsync<(string, string)>(new CommandDefinition(sql.ToString(), parameters, null, null, null, CommandFlags.Buffered, cancellationToken))).Select(row => row.Item1 + "|" + row.Item2).ToHashSet(StringComparer.OrdinalIgnoreCase);
		foreach (var (table, column) in columns)
		{
			if (!foundColumns.Contains(table + "|" + column))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Returns true only when the core tables and all listed columns exist. The optional tables
	/// NotasAfip, FacturasAfip and MovimientosCuentaCorriente are checked only when
	/// MySqlTableExistsAsync reports them, so a missing optional table does not block the fast
	/// path.
	/// </summary>
	private static async Task<bool> CanSkipCoreCompatibilityColumnsFastPathAsync(MySqlConnection connection, CancellationToken cancellationToken)
	{
		if (!(await MySqlTablesExistAsync(connection, cancellationToken, "Clientes", "Productos", "Ventas", "VentaItems", "Usuarios")))
		{
			return false;
		}
		if (!(await MySqlColumnsExistAsync(connection, cancellationToken, ("Clientes", "LimiteCredito"), ("Clientes", "Observaciones"), ("Clientes", "UpdatedAtUtc"), ("Productos", "VarianteAtributo1Nombre"), ("Productos", "VarianteAtributo2Nombre"), ("Productos", "ImagenKey"), ("Productos", "AlicuotaIva"), ("Productos", "StockMinimo"), ("Ventas", "SaldoFavor"), ("Ventas", "UpdatedAtUtc"), ("Ventas", "OfflineSyncId"), ("Ventas", "UltimaNotaAfipId"), ("VentaItems", "PrecioUnitarioVenta"), ("Usuarios", "SucursalId"))))
		{
			return false;
		}
		if ((await MySqlTableExistsAsync(connection, "NotasAfip", cancellationToken)) && !(await MySqlColumnsExistAsync(connection, cancellationToken, ("NotasAfip", "ModalidadCredito"), ("NotasAfip", "SaldoAFavorEnVentaId"))))
		{
			return false;
		}
		if ((await MySqlTableExistsAsync(connection, "FacturasAfip", cancellationToken)) && !(await MySqlColumnExistsAsync(connection, "FacturasAfip", "DomicilioReceptor", cancellationToken)))
		{
			return false;
		}
		if ((await MySqlTableExistsAsync(connection, "MovimientosCuentaCorriente", cancellationToken)) && !(await MySqlColumnsExistAsync(connection, cancellationToken, ("MovimientosCuentaCorriente", "MonedaId"), ("MovimientosCuentaCorriente", "MetodoPago"))))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Requires the branch, transfer and cash tables, then every listed column, including
	/// Ventas.CajaSesionId. Any missing item returns false.
	/// </summary>
	private static async Task<bool> CanSkipCajaSchemaFastPathAsync(MySqlConnection connection, CancellationToken cancellationToken)
	{
		if (!(await MySqlTablesExistAsync(connection, cancellationToken, "Sucursales", "StockPorSucursal", "TransferenciasSucursales", "TransferenciaSucursalItems", "CajaSesiones", "CajaCategorias", "CajaMovimientos", "CajaMovimientoItems")))
		{
			return false;
		}
		if (!(await MySqlColumnsExistAsync(connection, cancellationToken, ("Ventas", "CajaSesionId"), ("CajaSesiones", "SucursalId"), ("CajaSesiones", "SucursalNombre"), ("CajaSesiones", "TerminalId"), ("CajaSesiones", "TerminalNombre"), ("CajaSesiones", "MontoEsperadoCierre"), ("CajaSesiones", "MontoContadoCierre"), ("CajaSesiones", "DiferenciaCierre"), ("CajaSesiones", "ObservacionApertura"), ("CajaSesiones", "ObservacionCierre"), ("CajaSesiones", "UpdatedAtUtc"), ("CajaMovimientos", "SucursalId"), ("CajaMovimientos", "SucursalNombre"), ("CajaMovimientos", "CategoriaNombre"), ("CajaMovimientos", "MonedaId"), ("CajaMovimientos", "MonedaCotizacion"), ("CajaMovimientos", "Metodo"), ("CajaMovimientos", "ReferenciaExterna"), ("CajaMovimientos", "ProveedorId"), ("CajaMovimientos", "EmpleadoNombre"), ("CajaMovimientos", "EntidadNombreLibre"), ("CajaMovimientos", "ComprobanteAdjunto"), ("CajaMovimientos", "CreadoPorUsuarioId"), ("CajaMovimientos", "CreadoPorUsuarioNombre"), ("CajaMovimientos", "FechaCreacionUtc"), ("CajaMovimientos", "UpdatedAtUtc"))))
		{
			return false;
		}
		return true;
	}

	private static async Task<bool> CanSkipCloudOfflineSchemaFastPathAsync(MySqlConnection connection, CancellationToken cancellationToken)
	{
		// Outside cloud mode, or when offline-critical support is disabled, there is nothing to
		// check, so the fast path is allowed.
		if (!DbConfigHelper.IsCloudMode || !CloudSecretsConfig.GetOfflineCriticalEnabled(true))
		{
			return true;
		}
		if (!(await MySqlTablesExistAsync(connection, cancellationToken, "CloudOfflineLeases", "CloudOfflineSyncState", "CloudOfflineIdMap", "CloudOfflineOutbox")))
		{
			return false;
		}
		// Besides the four offline tables, each synced table must have its OfflineSyncId column.
		return await MySqlColumnsExistAsync(connection, cancellationToken, ("Clientes", "OfflineSyncId"), ("Ventas", "OfflineSyncId"), ("CajaSesiones", "OfflineSyncId"), ("CajaMovimientos", "OfflineSyncId"));
	}

	/// <summary>
	/// ExecuteScalar yields null when no row matches, which gives false. Any exception also gives
	/// false, so a missing SchemaPatches table reads as "patch not applied".
	/// </summary>
	private static async Task<bool> HasSchemaPatchAsync(DbConnection connection, string patchName, CancellationToken cancellationToken)
	{
		try
		{
			int? count = await connection.ExecuteScalarAsync<int?>(new CommandDefinition("SELECT 1 FROM SchemaPatches WHERE Nombre = @Nombre LIMIT 1;", new
			{
				Nombre = patchName
			}, null, null, null, CommandFlags.Buffered, cancellationToken));
			return count.HasValue;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Renames the columns PatchName to Nombre and AppliedAt to FechaAplicacion when the new names
	/// are absent. If Nombre already exists, the method returns before the FechaAplicacion check,
	/// so both renames only happen when Nombre is missing.
	/// </summary>
	private static async Task EnsureSchemaPatchesColumnsAsync(MySqlConnection connection, CancellationToken cancellationToken)
	{
		int nombreCount = await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS\r\n                WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'SchemaPatches' AND COLUMN_NAME = @column", new
		{
			column = "Nombre"
		}, null, null, null, CommandFlags.Buffered, cancellationToken));
		if (nombreCount > 0)
		{
			return;
		}
		int patchNameCount = await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS\r\n                WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'SchemaPatches' AND COLUMN_NAME = @column", new
		{
			column = "PatchName"
		}, null, null, null, CommandFlags.Buffered, cancellationToken));
		if (patchNameCount > 0)
		{
			// CHANGE COLUMN keeps the data while renaming, and redefines the column as
			// VARCHAR(191) NOT NULL.
			await connection.ExecuteAsync(new CommandDefinition("ALTER TABLE SchemaPatches CHANGE COLUMN PatchName Nombre VARCHAR(191) NOT NULL;", null, null, null, null, CommandFlags.Buffered, cancellationToken));
		}
		int fechaCount = await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS\r\n                WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'SchemaPatches' AND COLUMN_NAME = @column", new
		{
			column = "FechaAplicacion"
		}, null, null, null, CommandFlags.Buffered, cancellationToken));
		// The date column is renamed only when FechaAplicacion is missing and AppliedAt exists. If
		// neither exists, nothing is added.
		if (fechaCount == 0)
		{
			int appliedCount = await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS\r\n                WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'SchemaPatches' AND COLUMN_NAME = @column", new
			{
				column = "AppliedAt"
			}, null, null, null, CommandFlags.Buffered, cancellationToken));
			if (appliedCount > 0)
			{
				await connection.ExecuteAsync(new CommandDefinition("ALTER TABLE SchemaPatches CHANGE COLUMN AppliedAt FechaAplicacion DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP;", null, null, null, null, CommandFlags.Buffered, cancellationToken));
			}
		}
	}

	/// <summary>
	/// Looks the name up in sqlite_master with type 'table', so views and indexes with that name do
	/// not count.
	/// </summary>
	private static async Task<bool> SqliteTableExistsAsync(DbConnection connection, string tableName, CancellationToken cancellationToken)
	{
		return await connection.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name=@table;", new
		{
			table = tableName
		}, null, null, null, CommandFlags.Buffered, cancellationToken)) > 0;
	}

	private static async Task EnsureSqliteColumnsIfMissingAsync(DbConnection connection, string tableName, CancellationToken cancellationToken, params (string Name, string Definition)[] columns)
	{
		if (!(await SqliteTableExistsAsync(connection, tableName, cancellationToken)))
		{
			return;
		}
		HashSet<string> existingColumns = (await connection.QueryAsync(new CommandDefinition("PRAGMA table_info(" + tableName + ");", null, null, null, null, CommandFlags.Buffered, cancellationToken))).Select(delegate(dynamic row)
		{
			string name = row.name;
			return name;
		}).ToHashSet(StringComparer.OrdinalIgnoreCase);
		foreach (var (columnName, columnDefinition) in columns)
		{
			if (!existingColumns.Contains(columnName))
			{
				await connection.ExecuteAsync(new CommandDefinition($"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDefinition};", null, null, null, null, CommandFlags.Buffered, cancellationToken));
				// Adding the new name to the set stops a column listed twice in the input from
				// being altered twice.
				existingColumns.Add(columnName);
			}
		}
	}

	private static bool ShouldScopeOperationalDataBySucursal()
	{
		return SucursalContextHelper.ShouldScopeOperationalDataBySucursal();
	}

	private static int GetScopedOperationalSucursalId()
	{
		return SucursalContextHelper.GetScopedOperationalSucursalId();
	}

	/// <summary>
	/// Writes go to sucursal 1 when data is not scoped by branch, and to the scoped branch
	/// otherwise.
	/// </summary>
	private static int GetMasterDataWriteSucursalId()
	{
		if (!ShouldScopeOperationalDataBySucursal())
		{
			return 1;
		}
		return GetScopedOperationalSucursalId();
	}

	/// <summary>
	/// Trims the role and treats null as empty. When scoping is on, role "Cajero" in branch 3 gives
	/// the key "Cajero@Sucursal:3". When scoping is off, the trimmed role is returned as is.
	/// </summary>
	private static string GetScopedRolePermissionKey(string rol)
	{
		rol = (rol ?? string.Empty).Trim();
		if (!ShouldScopeOperationalDataBySucursal())
		{
			return rol;
		}
		return $"{rol}@Sucursal:{GetScopedOperationalSucursalId()}";
	}

	private static string BuildOperationalSucursalScopeClause(string alias, string parameterName = "SucursalId")
	{
		if (!ShouldScopeOperationalDataBySucursal())
		{
			return string.Empty;
		}
		return $"COALESCE({alias}.SucursalId, 1) = @{parameterName}";
	}

	/// <summary>
	/// Adds the parameter only under the same condition that makes the clause non-empty, keeping
	/// SQL and parameters in step.
	/// </summary>
	private static void AddOperationalSucursalScopeParameter(DynamicParameters parameters, string parameterName = "SucursalId")
	{
		if (ShouldScopeOperationalDataBySucursal())
		{
			parameters.Add(parameterName, GetScopedOperationalSucursalId(), DbType.Int32);
		}
	}

	/// <summary>
	/// A missing or non-positive number returns fallbackId. Otherwise the number is padded to at
	/// least six digits: code " ab " with 42 gives "AB-000042", and a blank code gives "000042".
	/// Numbers above 999999 keep all their digits.
	/// </summary>
	private static string BuildIdentificadorSucursal(string sucursalCodigo, long? numeroSucursal, long fallbackId)
	{
		if (!numeroSucursal.HasValue || numeroSucursal.Value <= 0)
		{
			return fallbackId.ToString();
		}
		string zeroPad = numeroSucursal.Value.ToString("000000");
		if (!string.IsNullOrWhiteSpace(sucursalCodigo))
		{
			return sucursalCodigo.Trim().ToUpperInvariant() + "-" + zeroPad;
		}
		return zeroPad;
	}
}
