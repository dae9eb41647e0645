using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;
using MySqlConnector;
using Newtonsoft.Json;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Respaldo de la base MySQL configurada en un archivo JSON: la definición de cada tabla y sus
    /// filas. La restauración recrea las tablas y vuelve a insertar las filas con parámetros.
    /// </summary>
    internal static class MySqlBackupHelper
    {
        private sealed class TableBackup
        {
            public string Name { get; set; } = string.Empty;
            public string CreateSql { get; set; } = string.Empty;
            public List<Dictionary<string, object?>> Rows { get; set; } = new();
        }

        private static string BuildConnectionString()
        {
            var config = DbConfigHelper.GetEffectiveMySqlConfig();
            return new MySqlConnectionStringBuilder
            {
                Server = config.Host,
                Port = (uint)(config.Port > 0 ? config.Port : 3306),
                Database = config.Database,
                UserID = config.User,
                Password = config.Password,
                AllowUserVariables = true
            }.ConnectionString;
        }

        /// <summary>La base MySQL configurada responde.</summary>
        public static bool IsDatabaseReady()
        {
            try
            {
                using var connection = new MySqlConnection(BuildConnectionString());
                connection.Open();
                return connection.ExecuteScalar<int>("SELECT 1;") == 1;
            }
            catch (Exception ex) when (ex is MySqlException or InvalidOperationException or ArgumentException)
            {
                return false;
            }
        }

        public static void CreateBackup(string destinationPath)
        {
            if (string.IsNullOrWhiteSpace(destinationPath))
                throw new ArgumentException("Falta el archivo de destino del respaldo.", nameof(destinationPath));

            using var connection = new MySqlConnection(BuildConnectionString());
            connection.Open();
            var tablas = connection.Query<string>(
                "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE' ORDER BY TABLE_NAME;").ToList();

            var respaldo = new List<TableBackup>();
            foreach (var tabla in tablas)
            {
                var create = connection.QuerySingle<(string Table, string Create)>($"SHOW CREATE TABLE `{tabla}`;");
                var filas = connection.Query($"SELECT * FROM `{tabla}`;")
                    .Select(fila => ((IDictionary<string, object?>)fila).ToDictionary(c => c.Key, c => c.Value))
                    .ToList();
                respaldo.Add(new TableBackup { Name = tabla, CreateSql = create.Create, Rows = filas });
            }

            // The file is written next to its destination and then moved, so a failed write never
            // leaves a half backup under the final name.
            var temporal = destinationPath + ".tmp";
            File.WriteAllText(temporal, JsonConvert.SerializeObject(respaldo, Formatting.None));
            File.Move(temporal, destinationPath, overwrite: true);
            AppLog.Info("Respaldo", "MySqlCrearRespaldo", "Respaldo MySQL creado.", "OK",
                extra: new Dictionary<string, string> { ["Tablas"] = respaldo.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }

        /// <summary>
        /// Reemplaza las tablas de la base configurada por las del respaldo, dentro de una
        /// transacción para las filas.
        /// </summary>
        public static void RestoreBackup(string sourcePath)
        {
            if (!File.Exists(sourcePath))
                throw new FileNotFoundException("No se encontró el archivo de respaldo.", sourcePath);

            var respaldo = JsonConvert.DeserializeObject<List<TableBackup>>(File.ReadAllText(sourcePath))
                ?? throw new InvalidDataException("El archivo de respaldo está vacío o no es válido.");

            using var connection = new MySqlConnection(BuildConnectionString());
            connection.Open();
            connection.Execute("SET FOREIGN_KEY_CHECKS = 0;");
            try
            {
                foreach (var tabla in respaldo)
                {
                    connection.Execute($"DROP TABLE IF EXISTS `{tabla.Name}`;");
                    connection.Execute(tabla.CreateSql);
                }

                using var transaction = connection.BeginTransaction();
                foreach (var tabla in respaldo.Where(t => t.Rows.Count > 0))
                {
                    var columnas = tabla.Rows[0].Keys.ToList();
                    var sql = $"INSERT INTO `{tabla.Name}` ({string.Join(", ", columnas.Select(c => "`" + c + "`"))}) " +
                              $"VALUES ({string.Join(", ", columnas.Select((_, i) => "@p" + i))});";
                    foreach (var fila in tabla.Rows)
                    {
                        var parametros = new DynamicParameters();
                        for (int i = 0; i < columnas.Count; i++)
                            parametros.Add("p" + i, fila.TryGetValue(columnas[i], out var valor) ? valor : null);
                        connection.Execute(sql, parametros, transaction);
                    }
                }
                transaction.Commit();
            }
            finally
            {
                connection.Execute("SET FOREIGN_KEY_CHECKS = 1;");
            }

            AppLog.Info("Respaldo", "MySqlRestaurarRespaldo", "Respaldo MySQL restaurado.", "OK",
                extra: new Dictionary<string, string> { ["Tablas"] = respaldo.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }
    }
}
