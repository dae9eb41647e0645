using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Respaldo de la base MySQL configurada en un archivo .sql hecho con el mysqldump del servidor.
    /// La restauración rechaza un volcado incompleto, guarda antes una copia de lo que hay, carga el
    /// archivo con el cliente mysql y, si la carga falla, vuelve a cargar esa copia.
    /// </summary>
    internal static class MySqlBackupHelper
    {
        /// <summary>Tiempo máximo de cada corrida de mysqldump o mysql.</summary>
        private static readonly TimeSpan TiempoMaximo = TimeSpan.FromMinutes(15);

        /// <summary>mysqldump escribe esta línea al final sólo cuando terminó el volcado completo.</summary>
        private const string MarcaDeFin = "-- Dump completed";

        private static readonly Regex EjecutableServidorRegex = new(
            "^\\s*(?:\"(?<exe>[^\"]*?(?:mysqld|mariadbd)(?:\\.exe)?)\"|(?<exe>\\S*?(?:mysqld|mariadbd)(?:\\.exe)?))(?:\\s|$)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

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

            // The dump is written next to its destination and then moved, so a failed dump never
            // leaves a half backup under the final name.
            var temporal = destinationPath + ".tmp";
            Volcar(FindTool("mysqldump"), temporal);
            File.Move(temporal, destinationPath, overwrite: true);
            AppLog.Info("Respaldo", "MySqlCrearRespaldo", "Respaldo MySQL creado.", "OK",
                extra: new Dictionary<string, string> { ["Archivo"] = destinationPath });
        }

        /// <summary>
        /// Reemplaza los datos de la base configurada por los del volcado. Antes guarda una copia de
        /// lo que hay y, si la carga falla, la vuelve a cargar.
        /// </summary>
        public static void RestoreBackup(string sourcePath)
        {
            if (!File.Exists(sourcePath))
                throw new FileNotFoundException("No se encontró el archivo de respaldo.", sourcePath);
            if (!DumpCompleto(sourcePath))
                throw new InvalidDataException("El respaldo MySQL está incompleto y no se restauró.");

            // Both tools are looked up before anything is touched.
            var mysqldump = FindTool("mysqldump");
            var mysql = FindTool("mysql");
            var copia = Path.Combine(Path.GetTempPath(), $"PRIRATO_mysql_antes_de_restaurar_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.sql");
            Volcar(mysqldump, copia);
            try
            {
                Cargar(mysql, sourcePath);
            }
            catch (Exception ex)
            {
                try
                {
                    Cargar(mysql, copia);
                }
                catch (Exception exCopia)
                {
                    AppLog.Error("Respaldo", "MySqlRestaurarRespaldo", "La restauración MySQL falló y no se pudo reponer la copia previa.", exCopia, "FALLA",
                        extra: new Dictionary<string, string> { ["Copia"] = copia, ["Error"] = ex.Message });
                    throw new InvalidOperationException(
                        $"La restauración MySQL falló ({ex.Message}) y no se pudieron reponer los datos anteriores. La copia de seguridad quedó en: {copia}", ex);
                }

                BorrarSinFallar(copia);
                AppLog.Advertencia("Respaldo", "MySqlRestaurarRespaldo", "La restauración MySQL falló y se repusieron los datos anteriores.", "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = ex.Message });
                throw new InvalidOperationException($"La restauración MySQL falló y se repusieron los datos que había antes. {ex.Message}", ex);
            }

            BorrarSinFallar(copia);
            AppLog.Info("Respaldo", "MySqlRestaurarRespaldo", "Respaldo MySQL restaurado.", "OK",
                extra: new Dictionary<string, string> { ["Archivo"] = sourcePath });
        }

        /// <summary>El volcado termina con la línea que mysqldump escribe al completar.</summary>
        private static bool DumpCompleto(string archivo)
        {
            using var stream = File.OpenRead(archivo);
            stream.Seek(Math.Max(0, stream.Length - 512), SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            var cola = reader.ReadToEnd().TrimEnd();
            return cola[(cola.LastIndexOf('\n') + 1)..].StartsWith(MarcaDeFin, StringComparison.Ordinal);
        }

        private static void Volcar(string mysqldump, string archivo)
        {
            try
            {
                var (codigo, error) = Ejecutar(mysqldump, null, "--single-transaction", "--routines", "--triggers", "--no-tablespaces",
                    "--result-file=" + archivo);
                if (codigo != 0)
                    throw new InvalidOperationException($"mysqldump terminó con el código {codigo}: {error}");
                if (!DumpCompleto(archivo))
                    throw new InvalidDataException("El respaldo MySQL no terminó correctamente y se descartó.");
            }
            catch
            {
                BorrarSinFallar(archivo);
                throw;
            }
        }

        private static void Cargar(string mysql, string archivo)
        {
            var (codigo, error) = Ejecutar(mysql, archivo);
            if (codigo != 0)
                throw new InvalidOperationException($"mysql terminó con el código {codigo}: {error}");
        }

        /// <summary>
        /// Corre la herramienta contra la base configurada (la contraseña va en MYSQL_PWD, no en la
        /// línea de comandos) y, si hay entrada, le pasa ese archivo. Al vencer el plazo la termina.
        /// </summary>
        private static (int Codigo, string Error) Ejecutar(string herramienta, string? entrada, params string[] argumentos)
        {
            var config = DbConfigHelper.GetEffectiveMySqlConfig();
            var inicio = new ProcessStartInfo(herramienta)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = entrada != null,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            inicio.ArgumentList.Add("--protocol=TCP");
            inicio.ArgumentList.Add("--host=" + config.Host);
            inicio.ArgumentList.Add("--port=" + config.Port);
            inicio.ArgumentList.Add("--user=" + config.User);
            inicio.ArgumentList.Add("--default-character-set=utf8mb4");
            foreach (var argumento in argumentos)
                inicio.ArgumentList.Add(argumento);
            inicio.ArgumentList.Add(config.Database);
            inicio.Environment["MYSQL_PWD"] = config.Password;

            using var proceso = Process.Start(inicio)!;
            var salida = proceso.StandardOutput.ReadToEndAsync();
            var error = proceso.StandardError.ReadToEndAsync();
            var copia = entrada == null ? Task.CompletedTask : Task.Run(() =>
            {
                // The client stops at the first failing statement and closes its input.
                try
                {
                    using (var origen = File.OpenRead(entrada))
                        origen.CopyTo(proceso.StandardInput.BaseStream);
                    proceso.StandardInput.Close();
                }
                catch (IOException) { }
            });
            if (!proceso.WaitForExit(TiempoMaximo))
            {
                try { proceso.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                proceso.WaitForExit();
                throw new TimeoutException(
                    $"{Path.GetFileNameWithoutExtension(herramienta)} superó el tiempo máximo de {TiempoMaximo.TotalMinutes:0} minutos y se detuvo.");
            }
            Task.WaitAll(salida, error, copia);
            return (proceso.ExitCode, error.Result.Trim());
        }

        /// <summary>
        /// La herramienta de MySQL/MariaDB en el PATH o en la carpeta bin del servidor (la del
        /// ejecutable de su servicio de Windows).
        /// </summary>
        private static string FindTool(string nombre)
        {
            var archivo = OperatingSystem.IsWindows() ? nombre + ".exe" : nombre;
            return CarpetasDeHerramientas().Select(c => Path.Combine(c, archivo)).FirstOrDefault(File.Exists)
                ?? throw new FileNotFoundException(
                    $"No se encontró la herramienta '{nombre}'. Verifica que MySQL esté instalado y que el directorio bin esté agregado a PATH.", archivo);
        }

        /// <summary>Las carpetas del PATH y, sólo si ahí no estaba, las bin de los servidores instalados.</summary>
        private static IEnumerable<string> CarpetasDeHerramientas()
        {
            foreach (var carpeta in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                         .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                yield return carpeta.Trim('"');
            if (!OperatingSystem.IsWindows())
                yield break;

            IReadOnlyList<(string Name, string PathName)> servicios;
            try
            {
                servicios = MySqlSetupEnvironment.CreateDefault().ListServices();
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Respaldo", "BuscarHerramientaMySql", $"No se pudieron leer los servicios de esta PC: {ex.GetType().Name}");
                servicios = Array.Empty<(string, string)>();
            }
            foreach (var servicio in servicios)
            {
                if (ServerBinFolder(servicio.PathName) is string bin)
                    yield return bin;
            }
        }

        /// <summary>La carpeta del mysqld/mariadbd que arranca un servicio; null si el servicio no es de MySQL.</summary>
        private static string? ServerBinFolder(string? servicePathName)
        {
            var match = EjecutableServidorRegex.Match(servicePathName ?? string.Empty);
            return match.Success ? Path.GetDirectoryName(match.Groups["exe"].Value) : null;
        }

        private static void BorrarSinFallar(string archivo)
        {
            try { File.Delete(archivo); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
