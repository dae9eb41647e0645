/*
 * Resolves the folder where receipt PDFs are saved, separately for fiscal and non-fiscal receipts.
 * It tries the stored setting first, then a default under the documents-style folders, then a
 * folder under the system temp path. Each candidate goes through TryEnsureDirectory, which
 * expands, normalizes and creates the directory and turns path or access failures into a message
 * and an exception instead of throwing. Failures from earlier candidates pile up as warnings and
 * errors inside the returned PdfDestinationResolution, and the folder that worked can be written
 * back to the settings. GetDestinoPdf and GetDefaultDestinoPdf wrap the resolution and throw
 * IOException when no candidate works.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace sistemaStock.Helpers
{
    public static class FileHelpers
    {
        /// <summary>
        /// Path problems are reported in the result, not thrown. With includeConfiguredPath false,
        /// the setting is not read and the default step does not write it back. With
        /// persistResolvedPath false, nothing is ever saved. On success the path is an existing
        /// absolute directory. When every candidate fails, Success is false, Path is empty and the
        /// message lists each failed attempt.
        /// </summary>
        public static PdfDestinationResolution ResolveDestinoPdf(
            bool esFiscal,
            bool includeConfiguredPath = true,
            bool persistResolvedPath = true)
        {
            // Reload discards unsaved in-memory setting values and rereads the stored ones, so a
            // folder saved elsewhere is seen here.
            Settings.Default.Reload();

            var warnings = new List<string>();
            var errores = new List<Exception>();
            var configuredPath = includeConfiguredPath
                ? esFiscal
                    ? Settings.Default.FiscalPdfFolder
                    : Settings.Default.NoFiscalPdfFolder
                : null;

            // A blank setting goes straight to the default without adding a warning. The default
            // is then not counted as a fallback and is not persisted.
            if (includeConfiguredPath && !string.IsNullOrWhiteSpace(configuredPath))
            {
                if (TryEnsureDirectory(configuredPath, out var normalizedExisting, out var capturedException, out var warningMessageFromTry))
                {
                    // The normalized form is saved only when it differs beyond letter case. For
                    // example, a relative "Tickets" becomes an absolute path under the current
                    // directory and is written back.
                    if (persistResolvedPath && includeConfiguredPath && !string.Equals(configuredPath, normalizedExisting, StringComparison.OrdinalIgnoreCase))
                    {
                        PersistPath(esFiscal, normalizedExisting);
                    }

                    return BuildResult(normalizedExisting, false, warnings, errores);
                }

                // La ruta configurada no está disponible → agregar advertencia y continuar con el fallback estándar.
                if (!string.IsNullOrWhiteSpace(warningMessageFromTry))
                {
                    warnings.Add(warningMessageFromTry);
                }

                if (capturedException != null)
                {
                    errores.Add(capturedException);
                }
            }

            if (TryEnsureDirectory(BuildDefaultDestinoPdfPath(esFiscal), out var defaultPath, out var defaultError, out var defaultMessage))
            {
                // At this point warnings can only come from a failed configured path. A non-empty
                // list therefore means the default is replacing a setting that did not work, and
                // only then is the default persisted over it.
                var usedFallback = warnings.Count > 0;
                if (usedFallback)
                {
                    warnings.Add($"Se utilizará la carpeta predeterminada \"{defaultPath}\" para guardar los comprobantes.");
                    if (persistResolvedPath && includeConfiguredPath)
                    {
                        PersistPath(esFiscal, defaultPath);
                    }
                }

                return BuildResult(defaultPath, usedFallback, warnings, errores);
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(defaultMessage))
                {
                    warnings.Add(defaultMessage);
                }

                if (defaultError != null)
                {
                    errores.Add(defaultError);
                }
            }

            // Último recurso: usar la carpeta temporal del sistema para poder continuar
            // con la emisión del comprobante aunque no exista acceso a Mis Documentos.
            if (TryEnsureDirectory(BuildFallbackDestinoPdfPath(esFiscal), out var fallbackPath, out var fallbackError, out var fallbackMessage))
            {
                warnings.Add($"Se utilizará la carpeta temporal \"{fallbackPath}\" para guardar los comprobantes.");
                // This write depends on persistResolvedPath alone, so the temp folder is stored
                // whenever persistence is on.
                if (persistResolvedPath)
                {
                    PersistPath(esFiscal, fallbackPath);
                }

                return BuildResult(fallbackPath, true, warnings, errores);
            }
            else if (!string.IsNullOrWhiteSpace(fallbackMessage))
            {
                warnings.Add(fallbackMessage);
            }

            if (fallbackError != null)
            {
                errores.Add(fallbackError);
            }

            // All three candidates failed here; the exceptions are wrapped together so the caller
            // sees every cause.
            string destinoPdfMensaje1Fallo1Error = ComposeErrorMessage(esFiscal, warnings);
            var destinoPdfError =  errores.Count > 0 ? new AggregateException(errores) : null;

            return new PdfDestinationResolution(false, string.Empty, true, destinoPdfMensaje1Fallo1Error, destinoPdfError);
        }

        public static string GetDestinoPdf(bool esFiscal)
        {
            var resolution = ResolveDestinoPdf(esFiscal, includeConfiguredPath: true, persistResolvedPath: true);
            if (!resolution.Success)
            {
                // The composed message already lists each failed attempt; the generic text is used
                // only when it is null.
                throw new IOException(resolution.WarningMessage ?? $"No se pudo preparar la carpeta para guardar los comprobantes {(esFiscal ? "fiscales" : "no fiscales")}.", resolution.Error);
            }

            return resolution.Path;
        }

        public static string GetDefaultDestinoPdf(bool esFiscal)
        {
            var resolution = ResolveDestinoPdf(esFiscal, includeConfiguredPath: false, persistResolvedPath: false);
            if (!resolution.Success)
            {
                throw new IOException(resolution.WarningMessage ?? $"No se pudo preparar la carpeta predeterminada para guardar los comprobantes {(esFiscal ? "fiscales" : "no fiscales")}.", resolution.Error);
            }

            return resolution.Path;
        }

        /// <summary>
        /// Checks a path typed by the user without touching settings. Blank input returns false
        /// with errorMessage and error both null, because TryEnsureDirectory exits early without a
        /// message.
        /// </summary>
        public static bool TryValidateCustomDestinoPdf(string rawPath, out string normalizedPath, out string errorMessage, out Exception error)
        {
            if (TryEnsureDirectory(rawPath, out normalizedPath, out error, out var message))
            {
                errorMessage = null;
                return true;
            }

            errorMessage = message;
            return false;
        }

        /// <summary>
        /// A successful result can still carry warnings and an AggregateException from candidates
        /// that failed before this one. Warnings are trimmed and joined one per line.
        /// </summary>
        private static PdfDestinationResolution BuildResult(string path, bool usedFallback, List<string> warnings, List<Exception> errors)
        {
            var warning = warnings.Count > 0
                ? string.Join(Environment.NewLine, warnings.Select(w => w.Trim()))
                : null;

            var error = errors.Count > 0 ? new AggregateException(errors) : null;

            return new PdfDestinationResolution(true, path, usedFallback, warning, error);
        }

        /// <summary>
        /// Works in two stages, each with its own message. First the text is trimmed, variables
        /// such as %TEMP% are expanded and Path.GetFullPath makes it absolute. Then CreateDirectory
        /// runs, which also succeeds when the folder already exists. Exceptions not matched by
        /// IsPathException propagate.
        /// </summary>
        private static bool TryEnsureDirectory(string rawPath, out string normalizedPath, out Exception capturedException, out string userMessage)
        {
            normalizedPath = string.Empty;
            capturedException = null;
            userMessage = null;

            if (string.IsNullOrWhiteSpace(rawPath))
            {
                return false;
            }

            try
            {
                var expanded = Environment.ExpandEnvironmentVariables(rawPath.Trim());
                normalizedPath = Path.GetFullPath(expanded);
            }
            catch (Exception ex) when (IsPathException(ex))
            {
                capturedException = ex;
                userMessage = $"La ruta \"{rawPath}\" no es válida: {ex.Message}";
                return false;
            }

            try
            {
                Directory.CreateDirectory(normalizedPath);
                return true;
            }
            catch (Exception ex) when (IsPathException(ex))
            {
                capturedException = ex;
                userMessage = $"No se pudo acceder a la carpeta \"{normalizedPath}\": {ex.Message}";
                // Cleared so a caller never receives a path that could not be created.
                normalizedPath = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Limits the catch to the exception types that path parsing and directory creation raise
        /// for bad or inaccessible paths.
        /// </summary>
        private static bool IsPathException(Exception ex)
        {
            return ex is IOException
                || ex is UnauthorizedAccessException
                || ex is ArgumentException
                || ex is NotSupportedException
                || ex is System.Security.SecurityException;
        }

        /// <summary>
        /// Takes the first non-blank base among Documents, Common Documents, Desktop and the temp
        /// path, then adds two fixed levels and a per-kind folder. Fiscal and non-fiscal receipts
        /// therefore never share a folder.
        /// </summary>
        private static string BuildDefaultDestinoPdfPath(bool esFiscal)
        {
            var basePath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(basePath))
            {
                basePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            }

            if (string.IsNullOrWhiteSpace(basePath))
            {
                basePath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }

            if (string.IsNullOrWhiteSpace(basePath))
            {
                basePath = Path.GetTempPath();
            }

            var folderName = esFiscal ? "Tickets Fiscales" : "Comprobantes no fiscales";
            return Path.Combine(basePath, "JalraFen", "PRIRATO", folderName);
        }

        private static string BuildFallbackDestinoPdfPath(bool esFiscal)
        {
            var tempRoot = Path.GetTempPath();
            var folderName = esFiscal ? "fiscales" : "no-fiscales";
            return Path.Combine(tempRoot, "PRIRATO", folderName);
        }

        /// <summary>
        /// Compares case-insensitively and saves only on a real change, so resolving the same
        /// folder again triggers no save.
        /// </summary>
        private static void PersistPath(bool esFiscal, string path)
        {
            var requiresSave = false;
            if (esFiscal)
            {
                if (!string.Equals(Settings.Default.FiscalPdfFolder, path, StringComparison.OrdinalIgnoreCase))
                {
                    Settings.Default.FiscalPdfFolder = path;
                    requiresSave = true;
                }
            }
            else
            {
                if (!string.Equals(Settings.Default.NoFiscalPdfFolder, path, StringComparison.OrdinalIgnoreCase))
                {
                    Settings.Default.NoFiscalPdfFolder = path;
                    requiresSave = true;
                }
            }

            if (requiresSave)
            {
                UserSettingsSaveHelper.TrySaveFromCaller();
            }
        }

        /// <summary>
        /// For example, warnings " A" and "B" produce the heading ending in "Detalles:" followed by
        /// "- A" and "- B". Blank warnings are dropped and the final newline is trimmed.
        /// </summary>
        private static string ComposeErrorMessage(bool esFiscal, List<string> warnings)
        {
            if (warnings.Count == 0)
            {
                return $"No se pudo preparar una carpeta para guardar los comprobantes {(esFiscal ? "fiscales" : "no fiscales")}.";
            }

            var sb = new StringBuilder();
            sb.AppendLine($"No se pudo preparar una carpeta para guardar los comprobantes {(esFiscal ? "fiscales" : "no fiscales")}. Detalles:");
            foreach (var warning in warnings)
            {
                if (!string.IsNullOrWhiteSpace(warning))
                {
                    sb.AppendLine($"- {warning.Trim()}");
                }
            }

            return sb.ToString().TrimEnd();
        }
    }
}
