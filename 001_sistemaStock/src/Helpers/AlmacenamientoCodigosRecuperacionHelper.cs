/*
 * Stores password recovery codes as one newline-separated text, encrypted with DPAPI for the
 * current Windows user, in a per-engine file under an AppData folder. Every save also writes a
 * shared legacy file. Reads fall back to that legacy file when the per-engine one is missing, and
 * copy it forward. Restore and remove ask for read errors to be thrown, so a file that could not
 * be decrypted is never replaced by a shortened list. Tests can redirect the folder through
 * UsarDirectorioDePruebas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace sistemaStock.Helpers
{
    /// <summary>Códigos de recuperación de contraseña guardados localmente y cifrados con DPAPI.</summary>
    public static class AlmacenamientoCodigosRecuperacionHelper
    {
        // Directorio de pruebas: si no es nulo, ObtenerDirectorio lo usa en lugar de %AppData%.
        private static string? _directorioDePruebas;

        /// <summary>Ver ObtenerDirectorio.</summary>
        internal static string ObtenerDirectorioLocal() => ObtenerDirectorio();

        private static string ObtenerDirectorio()
        {
            // A test directory, when set, replaces AppData and is created on demand.
            if (!string.IsNullOrWhiteSpace(_directorioDePruebas))
            {
                Directory.CreateDirectory(_directorioDePruebas!);
                return _directorioDePruebas!;
            }
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "prirato");
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static void UsarDirectorioDePruebas(string? directorio) => _directorioDePruebas = directorio;

        private static string ObtenerRutaPorMotor(string engine)
        {
            var dir = ObtenerDirectorio();
            // "MySql" in any letter case selects the mysql file; any other engine name shares the
            // sqlite file.
            var sufijo = engine.Equals("MySql", StringComparison.OrdinalIgnoreCase) ? "mysql" : "sqlite";
            return Path.Combine(dir, "recoveryCodes_" + sufijo + ".dat");
        }

        /// <summary>
        /// A null engine setting is treated as SQLite.
        /// </summary>
        private static string ObtenerRutaArchivo() => ObtenerRutaPorMotor(Settings.Default.DbEngine ?? "SQLite");
        private static string ObtenerRutaLegacy() => Path.Combine(ObtenerDirectorio(), "recoveryCodes.dat");

        public static void GuardarCodigos(IEnumerable<string> codes)
        {
            var path = ObtenerRutaArchivo();
            var text = string.Join('\n', codes);
            var bytes = Encoding.UTF8.GetBytes(text);
            // The CurrentUser scope means only the same Windows user on the same machine can
            // decrypt the file.
            var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(path, encrypted);
            // Writing the same bytes to the legacy path keeps both files identical.
            File.WriteAllBytes(ObtenerRutaLegacy(), encrypted);
        }

        public static List<string> CargarCodigos(bool lanzarSiFalla = false)
        {
            var path = ObtenerRutaArchivo();

            // A missing per-engine file falls back to the legacy file; if neither exists, the
            // result is an empty list.
            if (!File.Exists(path))
            {
                var legacyPath = ObtenerRutaLegacy();
                if (File.Exists(legacyPath))
                    path = legacyPath;
                else
                {
                    AppLog.Info("Seguridad", "CodigosRecuperacion", "No se encontro archivo de codigos local.", "OK",
                        extra: new Dictionary<string, string>
                        {
                            ["RutaEsperada"] = ObtenerRutaArchivo(),
                            ["RutaLegacy"] = ObtenerRutaLegacy()
                        });
                    return new List<string>();
                }
            }

            try
            {
                var encrypted = File.ReadAllBytes(path);
                var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                var text = Encoding.UTF8.GetString(decrypted);
                // Splitting on both CR and LF and dropping empty entries tolerates either line
                // ending and a stored empty list.
                var list = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(c => c.Trim())
                    .ToList();

                // Si todavía no está en la ruta nueva, lo copia.
                var newPath = ObtenerRutaArchivo();
                // After reading the legacy file, its bytes are copied to the per-engine path; a
                // failed copy is ignored and the codes are still returned.
                if (!path.Equals(newPath, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Copy(path, newPath, overwrite: true); } catch { }
                }

                return list;
            }
            catch (Exception ex)
            {
                // A file that cannot be read or decrypted yields an empty list, just as a missing
                // file does; callers that write the list back ask for the error instead, so an
                // unread file is never overwritten.
                AppLog.Error("Seguridad", "CodigosRecuperacion", "No se pudieron desencriptar los codigos de recuperacion locales (DPAPI).", ex, "FALLA",
                    extra: new Dictionary<string, string> { ["Ruta"] = path });
                if (lanzarSiFalla) throw;
                return new List<string>();
            }
        }

        public static string? BuscarEntrada(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            var objetivo = code.Trim();
            // Matching ignores case and surrounding spaces and returns the stored entry, or null
            // when none matches.
            return CargarCodigos()
                .FirstOrDefault(c => string.Equals(c.Trim(), objetivo, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Vuelve a dejar un código en el almacén local aunque la actualización del registro haya fallado.</summary>
        public static void RestaurarEntrada(string entry)
        {
            if (string.IsNullOrWhiteSpace(entry)) return;
            try
            {
                // Throwing on read failure prevents saving a list that holds only this entry over
                // codes that could not be read.
                var list = CargarCodigos(lanzarSiFalla: true);
                // An entry already present, ignoring case, is not added twice.
                if (list.Any(c => string.Equals(c.Trim(), entry.Trim(), StringComparison.OrdinalIgnoreCase)))
                    return;
                list.Add(entry);
                GuardarCodigos(list);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Seguridad", "CodigosRecuperacion", "No se pudo restaurar el codigo en el almacen local.", "FALLA", extra: new Dictionary<string, string> { ["Error"] = ex.Message });
            }
        }

        public static void LimpiarCodigos()
        {
            // An empty or unreadable store is left untouched; otherwise both files are overwritten
            // with an encrypted empty text.
            if (CargarCodigos().Count == 0)
                return;
            GuardarCodigos(Array.Empty<string>());
        }

        public static void QuitarCodigo(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return;

            try
            {
                var objetivo = code.Trim();
                // Removes every case-insensitive match of the code and rewrites both files; read
                // or write failures are logged as warnings rather than thrown.
                var list = CargarCodigos(lanzarSiFalla: true)
                    .Where(c => !string.Equals(c.Trim(), objetivo, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                GuardarCodigos(list);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Seguridad", "CodigosRecuperacion", "No se pudo quitar el codigo usado del almacen local.", "FALLA", extra: new Dictionary<string, string> { ["Error"] = ex.Message });
            }
        }
    }
}
