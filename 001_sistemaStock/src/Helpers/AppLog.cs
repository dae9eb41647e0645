namespace sistemaStock.Helpers
{
    public static class AppLog
    {
        private const int RetencionDias = 15;
        private static readonly object _sync = new object();

        private static string _logDirectory;
        private static DateTime _ultimoCleanupUtc = DateTime.MinValue;

        private const long MaxFileBytes = 8L * 1024 * 1024;
        private const long MaxDirectoryBytes = 128L * 1024 * 1024;

        private static string _usuario = "SIN_USUARIO";
        private static string _negocio = "SIN_NEGOCIO";
        private static readonly string _sessionId = Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Exception, IncidentIdentity> IncidentIds = new();
        public static string GetIncidentId(Exception ex) => IncidentIds.GetValue(ex, _ => new IncidentIdentity()).Id;

        public static event Action<Exception, string, string, string, string>? IncidentRecorded;
        public static event Action<Exception, IncidentObservation>? IncidentObserved;
        public static bool IsDegraded { get; private set; }
        public static string? LastFailure { get; private set; }
        public static string SessionId => _sessionId;
        public static string Context => $"Usuario={Sanitize(_usuario)}; Negocio={Sanitize(_negocio)}";

        public static void Initialize()
        {
            Info("Sistema", "InicioAplicacion", "Se inicia la aplicacion");
        }

        public static void Shutdown()
        {
            Info("Sistema", "CierreAplicacion", "Se cierra la aplicacion");
        }

        public static void SetUsuario(string? usuario)
        {
            _usuario = string.IsNullOrWhiteSpace(usuario) ? "SIN_USUARIO" : usuario.Trim();
        }

        public static void SetNegocio(string? negocio)
        {
            _negocio = string.IsNullOrWhiteSpace(negocio) ? "SIN_NEGOCIO" : negocio.Trim();
        }

        public static string GetLogDirectory()
        {
            try
            {
                EnsureLogDirectory();
                return _logDirectory!;
            }
            catch (Exception diagnosticsException)
            {
                IsDegraded = true;
                LastFailure = diagnosticsException.GetType().Name;
                WriteEmergency($"LogDirectory={LastFailure}");
                var tempFallback = Path.Combine(Path.GetTempPath(), "PRIRATO", IsTestProcess ? "TestEmergency" : "Emergency");
                Directory.CreateDirectory(tempFallback);
                return tempFallback;
            }
        }

        public static IEnumerable<FileInfo> ListLogFiles(DateTime desde, DateTime hasta)
        {
            var carpeta = new DirectoryInfo(GetLogDirectory());
            if (!carpeta.Exists) return Enumerable.Empty<FileInfo>();

            var desdeDate = desde.Date;
            var hastaDate = hasta.Date;

            return carpeta.EnumerateFiles()
                .Where(file =>
                    (file.Name.StartsWith("log-", StringComparison.OrdinalIgnoreCase) && file.Extension == ".txt")
                    || (file.Name.StartsWith("db-query-stats-", StringComparison.OrdinalIgnoreCase) && file.Extension == ".jsonl")
                    || (file.Name.StartsWith("operaciones-inconclusas-", StringComparison.OrdinalIgnoreCase) && file.Extension == ".json")
                    || file.Name == "operaciones-en-curso.json")
                .Where(file =>
                {
                    var fecha = ParseLogDate(file.Name) ?? file.LastWriteTime.Date;
                    return fecha >= desdeDate && fecha <= hastaDate;
                })
                .OrderByDescending(file => ParseLogDate(file.Name) ?? DateTime.MinValue)
                .ThenByDescending(file => file.Name)
                .ToArray();
        }

        public static DateTime? ParseLogDate(string fileName)
        {
            if (!fileName.StartsWith("log-", StringComparison.OrdinalIgnoreCase))
                return null;

            if (fileName.Length < "log-00-00-0000".Length)
                return null;

            var text = fileName.Substring(4, 10);

            if (DateTime.TryParseExact(text, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fecha))
                return fecha.Date;

            return null;
        }

        public static void Info(string modulo,
                                string accion,
                                string descripcion,
                                string? resultado = null,
                                string? operacionId = null,
                                string? entidad = null,
                                string? entidadId = null,
                                long? duracionMs = null,
                                IDictionary<string, string>? extra = null)
        {
            Write("INFO", modulo, accion, descripcion, resultado, operacionId, entidad, entidadId, duracionMs, null, extra);
        }

        public static void Advertencia(string modulo,
                                       string accion,
                                       string descripcion,
                                       string? resultado = null,
                                       string? operacionId = null,
                                       string? entidad = null,
                                       string? entidadId = null,
                                       long? duracionMs = null,
                                       IDictionary<string, string>? extra = null)
        {
            Write("ADVERTENCIA", modulo, accion, descripcion, resultado, operacionId, entidad, entidadId, duracionMs, null, extra);
        }

        public static void Error(string modulo,
                                 string accion,
                                 string descripcion,
                                 Exception ex,
                                 string? resultado = null,
                                 string? operacionId = null,
                                 string? entidad = null,
                                 string? entidadId = null,
                                 long? duracionMs = null,
                                 IDictionary<string, string>? extra = null)
        {
            Write("ERROR", modulo, accion, descripcion, resultado, operacionId, entidad, entidadId, duracionMs, ex, extra);
        }

        public static void Critico(string modulo,
                                   string accion,
                                   string descripcion,
                                   Exception ex,
                                   string? resultado = null,
                                   string? operacionId = null,
                                   string? entidad = null,
                                   string? entidadId = null,
                                   long? duracionMs = null,
                                   IDictionary<string, string>? extra = null)
        {
            Write("CRITICO", modulo, accion, descripcion, resultado, operacionId, entidad, entidadId, duracionMs, ex, extra);
        }

        private static void Write(string nivel,
                                  string modulo,
                                  string accion,
                                  string descripcion,
                                  string? resultado,
                                  string? operacionId,
                                  string? entidad,
                                  string? entidadId,
                                  long? duracionMs,
                                  Exception? ex,
                                  IDictionary<string, string>? extra)
        {
            IncidentObservation? incidentObservation = null;
            try
            {
                // La ontologia de incidente existe incluso si SQLite esta bloqueado o degradado.
                incidentObservation = IncidentObservation.Create(
                    ex,
                    modulo,
                    accion,
                    resultado,
                    operacionId,
                    entidad,
                    entidadId,
                    duracionMs,
                    extra,
                    descripcion);
                operacionId = incidentObservation.OperationId;
            }
            catch (Exception observationException)
            {
                WriteEmergency($"IncidentObservation={observationException.GetType().Name}");
            }

            try
            {
                EnsureLogDirectory();
                CleanupOldLogsIfNeeded();

                var now = DateTime.Now;
                var fechaHora = now.ToString("dd-MM-yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                var archivo = $"log-{now:dd-MM-yyyy}.txt";
                var path = Path.Combine(_logDirectory!, archivo);

                var sb = new System.Text.StringBuilder(512);
                sb.Append("FechaHora=").Append(fechaHora);
                sb.Append(" | Nivel=").Append(nivel);
                sb.Append(" | Modulo=").Append(Sanitize(modulo));
                sb.Append(" | Accion=").Append(Sanitize(accion));
                sb.Append(" | Usuario=").Append(Sanitize(_usuario));
                sb.Append(" | Negocio=").Append(Sanitize(_negocio));
                sb.Append(" | SesionId=").Append(_sessionId);
                sb.Append(" | Version=").Append(GetAppVersion());
                sb.Append(" | Entorno=").Append(IsTestProcess ? "Test" : "Desktop");
                if (ex is not null)
                {
                    sb.Append(" | IncidenteId=").Append(GetIncidentId(ex));
                }

                if (!string.IsNullOrWhiteSpace(operacionId))
                {
                    sb.Append(" | OperacionId=").Append(Sanitize(operacionId));
                }

                if (!string.IsNullOrWhiteSpace(entidad))
                {
                    sb.Append(" | Entidad=").Append(Sanitize(entidad));
                }

                if (!string.IsNullOrWhiteSpace(entidadId))
                {
                    sb.Append(" | EntidadId=").Append(Sanitize(entidadId));
                }

                if (duracionMs.HasValue)
                {
                    sb.Append(" | DuracionMs=").Append(duracionMs.Value);
                }

                if (!string.IsNullOrWhiteSpace(resultado))
                {
                    sb.Append(" | Resultado=").Append(Sanitize(resultado));
                }

                sb.Append(" | Descripcion=").Append(Sanitize(descripcion));

                if (ex is not null)
                {
                    sb.Append(" | Error=").Append(Sanitize(ex.ToString()));
                }

                if (extra is not null)
                {
                    foreach (var kv in extra)
                    {
                        if (string.IsNullOrWhiteSpace(kv.Key))
                            continue;

                        sb.Append(" | ")
                          .Append(Sanitize(kv.Key))
                          .Append('=')
                          .Append(Sanitize(SafeLogRedactor.IsSensitiveField(kv.Key) ? "[REDACTED]" : kv.Value));
                    }
                }

                sb.AppendLine();

                lock (_sync)
                {
                    if (File.Exists(path))
                    {
                        var size = new FileInfo(path).Length;
                        if (size >= MaxFileBytes)
                        {
                            var rotationName = $"log-{now:dd-MM-yyyy}-{Guid.NewGuid():N}.txt";
                            File.Move(path, Path.Combine(_logDirectory!, rotationName));
                        }
                    }

                    if (ShouldWriteHeader(path))
                    {
                        using var fsHeader = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                        using var swHeader = new StreamWriter(fsHeader, System.Text.Encoding.UTF8);
                        swHeader.WriteLine("Licencia=PROTEGIDA");
                        swHeader.WriteLine("Version=" + GetAppVersion());
                    }

                    using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    using var sw = new StreamWriter(fs, System.Text.Encoding.UTF8);
                    sw.Write(sb.ToString());
                }

                // El archivo es el espejo humano del ledger. Si vuelve a ser escribible, deben converger juntos.
                IsDegraded = false;
            }
            catch (Exception loggingException)
            {
                // La aplicacion no saldra de servicio por no poder rotar logs. El ledger de incidentes mantiene la evidencia y se difundira la degradacion.
                IsDegraded = true;
                LastFailure = loggingException.GetType().Name;
                WriteEmergency($"Logger={LastFailure}; {nivel}/{modulo}/{accion}; {descripcion}; {ex}");
            }

            if (ex is not null && incidentObservation is not null && IncidentObserved is not null)
            {
                foreach (var subscriber in IncidentObserved.GetInvocationList().Cast<Action<Exception, IncidentObservation>>())
                {
                    try { subscriber(ex, incidentObservation); }
                    catch (Exception notificationException) { WriteEmergency($"IncidentPersistence={notificationException.GetType().Name}"); }
                }
            }

            if (ex is not null && IncidentRecorded is not null)
            {
                try { IncidentRecorded(ex, modulo, accion, descripcion, operacionId); }
                catch (Exception notificationException) { WriteEmergency($"IncidentPersistence={notificationException.GetType().Name}"); }
            }
        }

        public static bool IsTestProcess =>
            AppDomain.CurrentDomain.GetAssemblies().Any(a =>
                a.GetName().Name?.StartsWith("testhost", StringComparison.OrdinalIgnoreCase) == true
                || a.GetName().Name?.StartsWith("xunit", StringComparison.OrdinalIgnoreCase) == true);

        public static void WriteEmergency(string text)
        {
            var safe = SafeLogRedactor.RedactText(text);
            System.Diagnostics.Trace.WriteLine(safe);
            try
            {
                var dir = Path.Combine(Path.GetTempPath(), "PRIRATO", IsTestProcess ? "TestEmergency" : "Emergency");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "emergency.log");
                lock (_sync)
                {
                    if (File.Exists(path) && new FileInfo(path).Length > MaxFileBytes)
                        File.Move(path, path + ".previous", true);
                    File.AppendAllText(path, $"{DateTime.UtcNow:O} Session={SessionId} {safe}\n", System.Text.Encoding.UTF8);
                }
            }
            catch
            {
                // El logger nunca puede volver a lanzar excepciones.
            }
        }

        private static void EnsureLogDirectory()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dir = IsTestProcess
                ? Path.Combine(Path.GetTempPath(), "PRIRATO", "Tests", SessionId, "Logs")
                : Path.Combine(appData, "JalraFen", "PRIRATO", "Logs");

            Directory.CreateDirectory(dir);
            _logDirectory = dir;
        }

        private static void CleanupOldLogsIfNeeded(bool force = false)
        {
            var nowUtc = DateTime.UtcNow;

            if (!force)
            {
                if ((nowUtc - _ultimoCleanupUtc).TotalHours < 12)
                    return;
            }

            _ultimoCleanupUtc = nowUtc;

            try
            {
                var carpeta = new DirectoryInfo(_logDirectory!);
                if (!carpeta.Exists) return;

                var limiteLocal = DateTime.Today.AddDays(-RetencionDias);

                foreach (var file in carpeta.GetFiles("log-*.txt"))
                {
                    var fecha = ParseLogDate(file.Name);
                    if (fecha.HasValue && fecha.Value < limiteLocal)
                    {
                        file.Delete();
                    }
                }

                var restantes = carpeta.GetFiles()
                    .Where(f => f.Name.StartsWith("log-", StringComparison.OrdinalIgnoreCase)
                             || f.Name.StartsWith("db-query-stats-", StringComparison.OrdinalIgnoreCase)
                             || f.Name.StartsWith("operaciones-inconclusas-", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f.LastWriteTimeUtc)
                    .ToList();

                var totalBytes = restantes.Sum(f => f.Length);

                foreach (var file in restantes)
                {
                    if (file.LastWriteTimeUtc >= limiteLocal.ToUniversalTime() && totalBytes <= MaxDirectoryBytes)
                        continue;

                    // Proteccion explicita: nunca borrar el archivo actualmente en uso por AppLog
                    var archivoActual = $"log-{DateTime.Today:dd-MM-yyyy}.txt";
                    if (file.Name == archivoActual)
                        continue;

                    totalBytes -= file.Length;
                    file.Delete();
                }
            }
            catch
            {
                // Nunca romper el sistema por limpieza de logs.
            }
        }

        private static bool ShouldWriteHeader(string filePath)
        {
            try
            {
                var fi = new FileInfo(filePath);
                return !fi.Exists || fi.Length == 0;
            }
            catch
            {
                return false;
            }
        }

        private static string GetAppVersion()
        {
            try
            {
                var version = System.Reflection.Assembly
                    .GetExecutingAssembly()
                    .GetName()
                    .Version;

                return version?.ToString() ?? "DESCONOCIDA";
            }
            catch
            {
                return "DESCONOCIDA";
            }
        }

        private static string Sanitize(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "N/A";

            return SafeLogRedactor.RedactText(value).Replace('\r', ' ').Replace('\n', ' ').Replace('|', '/').Trim();
        }

        private sealed class IncidentIdentity
        {
            public string Id { get; } = Guid.NewGuid().ToString("N");
        }
    }

    internal static class AppRestartLauncher
    {
        internal static System.Diagnostics.ProcessStartInfo CreateStartInfo(int processId, string executablePath)
        {
            if (processId <= 0) throw new ArgumentOutOfRangeException(nameof(processId));
            if (string.IsNullOrWhiteSpace(executablePath) || !Path.IsPathFullyQualified(executablePath) || executablePath.IndexOfAny(['"', '\r', '\n']) >= 0)
                throw new ArgumentException("No se pudo resolver el ejecutable de PRIRATO.", nameof(executablePath));

            // processId es un entero validado y este script no recibe texto de usuario.
            var arguments =
                $"/D /V:OFF /S /C \"for /L %p in (0,0,0) do @(" +
                $"tasklist /FI \"PID eq {processId}\" /NH | findstr /R /C:\"[ ]{processId}[ ]\" >NUL " +
                $"|| (start \"\" /B \"%PRIRATO_RESTART_EXECUTABLE%\" & exit) & ping -n 2 127.0.0.1 >NUL)\"";
            var stopping = new System.Diagnostics.ProcessStartInfo(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe"), arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(executablePath)
            };
            // La ruta viaja en el entorno para que el shell no ejecute metacaracteres del path.
            stopping.Environment["PRIRATO_RESTART_EXECUTABLE"] = executablePath;
            return stopping;
        }
    }
}
