// MySqlServerSetup.cs - lógica pura del asistente "Instalar MySQL" (Ajustes →
// Base de datos): inspección del sistema, decisiones (puerto, carpetas, archivo
// my.ini) y, al final del archivo, la extracción del paquete .zip de MySQL
// Community Server sin instalador MSI. Nada de interfaz acá.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using MySqlConnector;
using sistemaStock.Helpers;

namespace sistemaStock.Services;

internal static class MySqlServerSetup
{
    public const string ServiceName = "MySQLPRIRATO";

    // El MySQL que instala la app: MySQL Server Community 8.0.45, el paquete
    // winx64 sin instalador (.zip, ~245 MB).
    public const string Version = "8.0.45";

    /// <summary>
    /// MapZipEntry matches this prefix case-sensitively, so it must equal the zip's real top
    /// folder, or nothing gets extracted and ExtractSlimCopy returns 0.
    /// </summary>
    public const string ZipRootFolder = "mysql-8.0.45-winx64";   // carpeta interna del .zip

    public const string ZipFileName = "mysql-8.0.45-winx64.zip";

    public static readonly Uri[] ZipSources = new[]
    {
        new Uri("https://cdn.mysql.com/Downloads/MySQL-8.0/mysql-8.0.45-winx64.zip"),
        new Uri("https://downloads.mysql.com/archives/get/p/23/file/mysql-8.0.45-winx64.zip"),
        new Uri("https://descargas.example/descargas/mysql/mysql-8.0.45-winx64.zip"),
    };

    public const string ZipSha256 = "3de8effe49cd427942ade672d5f8b3517751e1df52a915b038790a9e093cb150";

    public const long ZipBytes = 244_914_394;

    public const long RequiredFreeBytes = 1_200_000_000;   // ZIP + extracción + Data

    /// <summary>
    /// Also the port assumed for any service whose my.ini is missing or has no valid port line.
    /// </summary>
    internal const int DefaultPort = 3306;
    /// <summary>
    /// The fallback range gives 93 candidate ports, 3307 through 3399.
    /// </summary>
    internal const int FirstFallbackPort = 3307;
    internal const int LastFallbackPort = 3399;

    internal const string SideBySideFolderName = "MySQL Server 8.0 PRIRATO";
    internal const string InstallerFolderName = "MySQL Server 8.0";

    internal const string ManualHint =
        "Podés seguir los pasos manuales: Ajustes › Base de datos › Configuración manual y el Anexo A del manual.";

    /// Las carpetas que la app copia del ZIP (el resto no se copia).
    private static readonly string[] ExtractedFolders = { "bin/", "share/", "lib/plugin/", "lib/private/" };

    /// Línea «port=N» del my.ini, con espacios y comentario final opcionales.
    private static readonly Regex PortLine = new(
        @"^\s*port\s*=\s*(\d+)\s*(?:[#;].*)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // ---------------------------------------------------------------- mysql-password
    private const string PasswordLetters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
    /// <summary>
    /// The alphabet has 65 characters and no quotes, spaces or backslashes.
    /// </summary>
    private const string PasswordAlphabet =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_.";

    /// Inspección del estado de MySQL en esta PC, corrida fuera del hilo de UI.
    /// Todas las fuentes de verdad son del sistema (servicios, archivos, puertos),
    /// nunca preferencias de la app.
    internal static MySqlInstallInspection Inspect() => Inspect(MySqlSetupEnvironment.CreateDefault());

    /// Inyectable: los tests fijan servicios, archivos y puertos.
    internal static MySqlInstallInspection Inspect(MySqlSetupEnvironment env)
    {
        // If listing services fails, Safe logs it and returns an empty list, so the state becomes
        // None.
        var (state, others) = ClassifyServices(Safe<IReadOnlyList<(string Name, string PathName)>>(
            () => env.ListServices(), Array.Empty<(string, string)>()));
        // This stays null unless the app's own service exists; only that case reuses a configured
        // port.
        int? configuredPort = null;
        if (state == MySqlInstallState.PriratoService)
        {
            // An own service with no readable my.ini, or no valid port in it, is assumed to be on
            // 3306.
            configuredPort = Safe(() =>
            {
                var config = env.FindConfigPath(ServiceName);
                return config is not null && File.Exists(config)
                    ? ParseMysqldPort(File.ReadAllLines(config)) ?? DefaultPort
                    : DefaultPort;
            }, DefaultPort);
        }
        // The own service keeps its configured port without a free check. If every port from 3307
        // to 3399 is taken, ChoosePort throws and Safe falls back to 3307.
        var choosable = configuredPort ?? Safe(() => ChoosePort(DefaultPort, PortAvailability(env, others)), FirstFallbackPort);
        return new MySqlInstallInspection(
            State: state,
            PriratoPort: configuredPort,
            OtherServices: others,
            VisualCppInstalled: Safe(env.IsVisualCppInstalled, false),
            SuggestedPort: choosable,
            IsAdministrator: Safe(env.IsAdministrator, false),
            SupportedWindows: Safe(() => IsSupportedWindows(env.WindowsVersion()), false),
            FreeBytesOnSystemDrive: Safe(env.FreeBytes, 0L),
            RequiredFreeBytes: RequiredFreeBytes);
    }

    /// La inspección corre en 3.er plano: un fallo inesperado de WMI o del registro
    /// no debe tirar la app ni el asistente, pero sí queda registrado.
    private static T Safe<T>(Func<T> probe, T fallback)
    {
        // Only the exception type name goes to the log, not its message.
        try { return probe(); }
        catch (Exception ex) { AppLog.Advertencia("MySqlSetup", "Inspect", $"No se pudo leer un dato de esta PC: {ex.GetType().Name}"); return fallback; }
    }

    /// Clasifica la lista de servicios (Win32_Service):
    /// PRIRATO propio gana sobre los ajenos; servicios que no arrancan con «MySQL»
    /// sin referencias a MySQL en su ruta NO se tocan.
    internal static (MySqlInstallState State, IReadOnlyList<string> Others) ClassifyServices(
        IEnumerable<(string Name, string PathName)> services)
    {
        // Materialized once because the list is scanned twice below.
        var list = services.ToArray();
        var prirato = list.Any(s => string.Equals(s.Name, ServiceName, StringComparison.OrdinalIgnoreCase));
        // A service counts as MySQL by its name prefix or by any mention in its path. The own
        // service is excluded by name. PathName must not be null here.
        var others = list
            .Where(s => !string.Equals(s.Name, ServiceName, StringComparison.OrdinalIgnoreCase)
                        && (s.Name.StartsWith("MySQL", StringComparison.OrdinalIgnoreCase)
                            || s.PathName.Contains("MySQL", StringComparison.OrdinalIgnoreCase)))
            .Select(s => s.Name).ToList();
        // The own service wins even when foreign ones exist. Others is still filled so
        // PortAvailability can reserve their ports.
        return (prirato ? MySqlInstallState.PriratoService
            : others.Count > 0 ? MySqlInstallState.ForeignMysqlService
            : MySqlInstallState.None, others);
    }

    // ------------------------------------------------ decisiones del asistente

    /// Solo Windows 10/11 y Server 2016+ (NT 10) son OK; acá no se soporta nada más.
    internal static bool IsSupportedWindows(Version version) => version.Major >= 10;

    /// Códigos de salida del VC++ x64 que se aceptan. 1638 = ya hay otra
    /// versión instalada, válido para nosotros.
    internal static bool IsVcRedistExitAccepted(int exitCode) =>
        exitCode is 0 or 1638 or 3010;

    /// Un puerto es elegible si está libre Y no figura en el my.ini de ninguno de los
    /// otros servicios MySQL de la PC: ese valor es una reserva aunque la
    /// instancia esté apagada. Los servicios sin un my.ini legible reservan el 3306.
    internal static Func<int, bool> PortAvailability(MySqlSetupEnvironment env, IReadOnlyList<string> otherServices)
    {
        // Several services without a readable port all reserve 3306; the set collapses duplicates.
        var reserved = new HashSet<int>();
        foreach (var service in otherServices)
        {
            var port = Safe(() =>
            {
                var config = env.FindConfigPath(service);
                return config is not null && File.Exists(config)
                    ? ParseMysqldPort(File.ReadAllLines(config)) ?? DefaultPort
                    : DefaultPort;
            }, DefaultPort);
            reserved.Add(port);
        }
        // Reserved ports short-circuit before the live socket probe, which runs again on every
        // call.
        return port => !reserved.Contains(port) && env.IsPortFree(port);
    }

    /// 3306 si está libre; si no, el primero libre de 3307 a 3399.
    internal static int ChoosePort(int preferred, Func<int, bool> isFree)
    {
        // The preferred port is tried first even if it lies outside the fallback range.
        if (isFree(preferred)) return preferred;
        for (var port = FirstFallbackPort; port <= LastFallbackPort; port++)
        {
            // Skips preferred if it falls inside the range, so it isn't probed twice. Example:
            // 3306 busy and 3307 reserved in a foreign my.ini, with 3308 free, gives 3308.
            if (port != preferred && isFree(port)) return port;
        }
        throw new InvalidOperationException(
            $"No hay un puerto TCP libre entre {FirstFallbackPort} y {LastFallbackPort}.");
    }

    /// Libre si nadie lo escucha y nos podemos enlazar en 127.0.0.1 (la bind-address
    /// real del my.ini es 0.0.0.0, pero la disponibilidad se comprueba en loopback).
    internal static bool IsPortFree(int port)
    {
        try
        {
            // A listener on any address counts as busy, even where a loopback bind would succeed,
            // because the server will bind 0.0.0.0.
            if (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port))
                return false;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch
        {
            // Any error, such as the port being in use or access being denied, counts as not free.
            return false;
        }
    }

    /// Ocupada = el archivo existe O la carpeta tiene cualquier entrada (los rastros
    /// de intentos anteriores no quedan mezclados con una instancia nueva: elegimos la
    /// variante lateral limpia).
    internal static bool IsOccupied(string path)
    {
        // A file at a folder path counts as occupied because no folder can be created there. An
        // existing empty folder counts as free.
        if (File.Exists(path)) return true;
        return Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any();
    }

    /// Variante del MySQL propio: la del instalador si está libre; si no, la
    /// lateral. null = las dos variantes están ocupadas.
    internal static MySqlSetupFolders? ChooseFolders(string programFiles, string programData, Func<string, bool> isOccupied)
    {
        MySqlSetupFolders Folders(string name, bool sideBySide)
        {
            // Data and my.ini share ProgramData\MySQL\<name>, while the binaries go to Program
            // Files\MySQL\<name>.
            var dataTree = Path.Combine(programData, "MySQL", name);
            return new MySqlSetupFolders(
                BaseDir: Path.Combine(programFiles, "MySQL", name),
                DataDir: Path.Combine(dataTree, "Data"),
                IniPath: Path.Combine(dataTree, "my.ini"),
                SideBySide: sideBySide);
        }
        // All three paths must be free, so a single leftover my.ini rules out a variant.
        bool Free(MySqlSetupFolders f) => !isOccupied(f.BaseDir) && !isOccupied(f.DataDir) && !isOccupied(f.IniPath);

        var installer = Folders(InstallerFolderName, false);
        if (Free(installer)) return installer;
        var sideBySide = Folders(SideBySideFolderName, true);
        return Free(sideBySide) ? sideBySide : null;
    }

    /// my.ini: barras «/» en las rutas aunque los valores van entre
    /// comillas. bind-address = todas las interfaces + puerto; nunca
    /// bind-address en [client]. Líneas con CRLF.
    internal static string BuildIni(MySqlSetupFolders folders, int port, string bufferPoolSize)
    {
        // Backslash is an escape character in quoted option-file values, so C:\Program Files
        // becomes C:/Program Files.
        string Slashes(string path) => path.Replace('\\', '/');
        // bufferPoolSize goes in verbatim, so the caller must pass a value mysqld accepts.
        // mysqlx=0 turns off the X Protocol listener. The port is repeated under [client] so local
        // clients use it.
        var lines = new[]
        {
            "[mysqld]",
            $"basedir=\"{Slashes(folders.BaseDir)}\"",
            $"datadir=\"{Slashes(folders.DataDir)}\"",
            $"port={port}",
            "bind-address=0.0.0.0",
            "mysqlx=0",
            "max_connect_errors=10000",
            $"innodb_buffer_pool_size={bufferPoolSize}",
            "character-set-server=utf8mb4",
            "collation-server=utf8mb4_unicode_ci",
            "",
            "[client]",
            $"port={port}",
            "",
        };
        // The final empty element makes the file end with CRLF.
        return string.Join("\r\n", lines);
    }

    /// Puerto de [mysqld] en un my.ini; null = no está, o está fuera de 1..65535.
    internal static int? ParseMysqldPort(IEnumerable<string> lines)
    {
        var inMysqld = false;
        int? port = null;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.StartsWith('['))
            {
                // Any other section header turns reading off. Lines before the first header are
                // ignored.
                inMysqld = line.StartsWith("[mysqld]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inMysqld) continue;
            var match = PortLine.Match(line);
            // The last valid line wins, even across repeated [mysqld] sections. Overflowing or
            // out-of-range values are skipped and keep the earlier port.
            if (match.Success && int.TryParse(match.Groups[1].Value, out var value) && value is > 0 and < 65536)
                port = value;
        }
        return port;
    }

    /// Clave nueva de mysql-password: 20 caracteres, el primero una letra, con al
    /// menos una minúscula, una mayúscula y un dígito.
    internal static string GeneratePassword()
    {
        // Draws that lack a lowercase letter, an uppercase letter or a digit are thrown away and
        // redrawn. GetInt32 picks uniformly.
        while (true)
        {
            var chars = new char[20];
            chars[0] = PasswordLetters[RandomNumberGenerator.GetInt32(PasswordLetters.Length)];
            for (var i = 1; i < chars.Length; i++)
                chars[i] = PasswordAlphabet[RandomNumberGenerator.GetInt32(PasswordAlphabet.Length)];
            if (chars.Any(char.IsLower) && chars.Any(char.IsUpper) && chars.Any(char.IsDigit))
                return new string(chars);
        }
    }

    // ======================================================================
    // Extracción del motor (3.er plano).
    // ----------------------------------------------------------------------

    /// Destino de una entrada del .zip de MySQL dentro de <paramref name="baseDir"/>,
    /// o null si no se copia. Una entrada que intente escapar de la instalación aborta
    /// la extracción con InvalidDataException.
    internal static string? MapZipEntry(string baseDir, string entryFullName)
    {
        // Backslashes are normalized first so Windows-style names go through the same checks.
        var name = entryFullName.Replace('\\', '/');
        // Absolute paths, drive letters and any ".." segment abort the whole extraction, not just
        // this entry.
        if (name.StartsWith('/') || name.Contains(':') || name.Split('/').Any(segment => segment == ".."))
        {
            throw new InvalidDataException(
                $"La entrada «{entryFullName}» del archivo de MySQL intenta salir de la carpeta de instalación.");
        }
        var prefix = ZipRootFolder + "/";
        if (!name.StartsWith(prefix, StringComparison.Ordinal)) return null;   // fuera de la carpeta raíz: no se copia
        var relative = name[prefix.Length..];
        // Folder entries are skipped; ExtractSlimCopy creates folders on demand.
        if (relative.Length == 0 || relative.EndsWith('/')) return null;
        // Example: "mysql-8.0.45-winx64/bin/mysqld.exe" maps to baseDir\bin\mysqld.exe.
        if (!ExtractedFolders.Any(f => relative.StartsWith(f, StringComparison.OrdinalIgnoreCase))) return null;
        if (relative.StartsWith("lib/plugin/debug/", StringComparison.OrdinalIgnoreCase)) return null;
        var fileName = relative[(relative.LastIndexOf('/') + 1)..];
        if (fileName.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".lib", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("-debug", StringComparison.OrdinalIgnoreCase)) return null;

        // The resolved path is checked again, since string checks alone may miss what
        // Path.GetFullPath resolves.
        var fullPath = Path.GetFullPath(Path.Combine(baseDir, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling such as C:\MySQLx from passing as inside
        // C:\MySQL.
        var basePrefix = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"La entrada «{entryFullName}» del archivo de MySQL intenta salir de la carpeta de instalación.");
        }
        return fullPath;
    }

    /// Extrae del .zip oficial solo las carpetas y archivos que MySQL necesita para
    /// correr, directo a <paramref name="baseDir"/> (sin carpeta <c>mysql-8.0.45-winx64</c>
    /// intermedia). Progreso por bytes escritos; <paramref name="ct"/> se consulta
    /// dentro del bucle. Devuelve la cantidad de archivos extraídos.
    internal static int ExtractSlimCopy(string zipPath, string baseDir, IProgress<double>? progress, CancellationToken ct)
    {
        // Every entry is mapped before any write, so a bad entry aborts before a single file is
        // created.
        using var zip = ZipFile.OpenRead(zipPath);
        var copies = new List<(ZipArchiveEntry Entry, string Destination)>();
        foreach (var entry in zip.Entries)
        {
            var destination = MapZipEntry(baseDir, entry.FullName);
            if (destination is not null) copies.Add((entry, destination));
        }

        // Max avoids dividing by zero when nothing is copied. The total counts uncompressed bytes.
        var total = Math.Max(1, copies.Sum(w => w.Entry.Length));
        long done = 0;
        double lastReported = 0;
        var buffer = new byte[81920];
        foreach (var (entry, destination) in copies)
        {
            // Cancellation is checked per file and per chunk. Files already written stay on disk.
            ct.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var input = entry.Open();
            // FileMode.Create overwrites files left by an earlier attempt.
            using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length);
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                output.Write(buffer, 0, read);
                done += read;
                var value = (double)done / total;
                // Reports only after at least one more percentage point, so there are about 100
                // reports at most.
                if (value - lastReported >= 0.01)
                {
                    lastReported = value;
                    progress?.Report(value);
                }
            }
        }
        // 1.0 is always reported at the end, even with no files.
        progress?.Report(1.0);
        return copies.Count;
    }
}
