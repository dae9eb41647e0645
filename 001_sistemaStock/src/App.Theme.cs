/*
 * Manages the application's visual theme and part of its license and demo state. A theme name is
 * first normalized to an entry of TemasDisponibles, then split into a mode (Claro or Oscuro) and a
 * color suffix. CambiarTema uses those parts to swap the palette and mode resource dictionaries,
 * push the primary colors into MaterialDesign, and re-link text colors in open windows, while
 * GuardarTema and ObtenerTemaGuardado keep Settings.Default.Tema and ModoOscuro in step. On the
 * license side, the code works out whether the demo was already used, exposes demo and
 * full-license state from private fields, clears machine-bound settings copied from another PC,
 * and turns license-server failures into log data, a connectivity category and a user message.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Modos;
using sistemaStock.Helpers;
using sistemaStock.Services;
using sistemaStock.Ventanas;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace sistemaStock
{
    public partial class App : Application
    {
        /// <summary>
        /// Maps any input to an entry of TemasDisponibles, and every other method here goes through
        /// it before reading a theme. Blank input gives "Claro". The older names
        /// "ModoOscuro"/"Oscuro" become "Oscuro-Azul" and "ModoClaro" becomes "Claro". The lookup
        /// ignores case but returns the list's own spelling, so "oscuro-azul" comes back as it is
        /// written in the list. Any name not found in the list falls back to "Claro".
        /// </summary>
        private static string NormalizarTema(string? tema)
        {
            if (string.IsNullOrWhiteSpace(tema))
                return "Claro";

            if (string.Equals(tema, "ModoOscuro", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(tema, "Oscuro", StringComparison.OrdinalIgnoreCase))
            {
                tema = "Oscuro-Azul";
            }
            else if (string.Equals(tema, "ModoClaro", StringComparison.OrdinalIgnoreCase))
            {
                tema = "Claro";
            }

            return TemasDisponibles.FirstOrDefault(t => string.Equals(t, tema, StringComparison.OrdinalIgnoreCase)) ?? "Claro";
        }

        /// <summary>
        /// Any normalized name that starts with "Claro" is light mode, and everything else counts
        /// as dark. For example, "Oscuro-Verde" gives "Oscuro" and null gives "Claro".
        /// </summary>
        public static string ObtenerModoDeTema(string? tema)
        {
            var normalizado = NormalizarTema(tema);
            return normalizado.StartsWith("Claro", StringComparison.OrdinalIgnoreCase) ? "Claro" : "Oscuro";
        }

        /// <summary>
        /// Returns the text after the first '-' of the normalized name, for example "Oscuro-Azul"
        /// gives "Azul". A name with no dash, such as "Claro", gives an empty string, which both
        /// palette switches send to their default file.
        /// </summary>
        public static string ObtenerColorDeTema(string? tema)
        {
            var normalizado = NormalizarTema(tema);
            var sep = normalizado.IndexOf('-');
            return sep >= 0 ? normalizado.Substring(sep + 1) : string.Empty;
        }

        /// <summary>
        /// Picks the dark-mode palette file from the color suffix. The switch compares
        /// case-sensitively, so the suffix must match the spelling in TemasDisponibles, and any
        /// unmatched or empty suffix uses the blue palette.
        /// </summary>
        private static string ObtenerArchivoPaleta(string tema)
        {
            return ObtenerColorDeTema(tema) switch
            {
                "Gris"    => "TemaGrisOscuro.xaml",
                "Azul"    => "TemaAzul.xaml",
                "Rojizo"  => "TemaRojizo.xaml",
                "Naranja" => "TemaNaranja.xaml",
                "Verde"   => "TemaVerde.xaml",
                "Violeta" => "TemaVioleta.xaml",
                "Rosa"    => "TemaRosa.xaml",
                _         => "TemaAzul.xaml"
            };
        }

        // Paleta del modo CLARO
        private static string ObtenerArchivoPaletaClaro(string tema)
        {
            // There is no "Azul" or "Gris" case here, so those suffixes and a plain "Claro" all
            // resolve to the celeste light palette.
            return ObtenerColorDeTema(tema) switch
            {
                "Rojizo"  => "TemaClaroRojizo.xaml",
                "Naranja" => "TemaClaroNaranja.xaml",
                "Verde"   => "TemaClaroVerde.xaml",
                "Violeta" => "TemaClaroVioleta.xaml",
                "Rosa"    => "TemaClaroRosa.xaml",
                _         => "TemaClaroCeleste.xaml"
            };
        }

        /// <summary>
        /// Instance shortcut over ObtenerModoDeTema, used by GuardarTema to keep the ModoOscuro
        /// setting in line with the theme name.
        /// </summary>
        public bool EsTemaOscuro(string? tema)
        {
            return ObtenerModoDeTema(tema) == "Oscuro";
        }

        /// <summary>
        /// Normalizes first, so the mode, the palette file and the fallback colors below all derive
        /// from one valid name.
        /// </summary>
        public void CambiarTema(string? tema)
        {
            tema = NormalizarTema(tema);

            // Old dictionaries are only collected here. They are removed after the new ones are
            // merged, so the theme keys are never missing from the merged set during the swap.
            var toRemove = new List<ResourceDictionary>();
            for (int i = Resources.MergedDictionaries.Count - 1; i >= 0; i--)
            {
                var md = Resources.MergedDictionaries[i];
                // Dictionaries built in code, such as ModoClaro or ModoOscuro instances, have no
                // Source, so src can be null and the type checks below are what identify them.
                var src = md.Source?.OriginalString;
                bool isMtd = src?.Contains("MaterialDesignThemes.Wpf") == true ||
                             src?.Contains("MaterialDesignColors") == true;
                // Matches mode dictionaries by type and palette dictionaries by a source under
                // Modos/. The palette added below uses a pack URI containing "/Modos/", so the
                // next call to this method will find and remove it.
                bool isTema = md is Modos.ModoClaro ||
                              md is Modos.ModoOscuro ||
                              (src != null && (src.StartsWith("Modos/", StringComparison.OrdinalIgnoreCase) ||
                                               src.Contains("/Modos/", StringComparison.OrdinalIgnoreCase)));
                // Se quitan los diccionarios de paleta y de modo que no pertenecen a MaterialDesign.
                if (!isMtd && isTema)
                    toRemove.Add(md);
            }

            // Example: "Oscuro-Verde" gives mode "Oscuro" and the palette TemaVerde.xaml, while
            // "Claro-Rosa" gives mode "Claro" and TemaClaroRosa.xaml.
            var mode = ObtenerModoDeTema(tema);
            var paletteFile = mode == "Oscuro"
                ? ObtenerArchivoPaleta(tema)
                : ObtenerArchivoPaletaClaro(tema);
            // Pack URI into this assembly's Modos folder. Setting Source loads the XAML right
            // away, so a missing file would throw here, before anything has been merged or
            // removed.
            var paletteUri = new Uri($"pack://application:,,,/sistemaStock;component/Modos/{paletteFile}", UriKind.Absolute);
            var paletteDict = new ResourceDictionary { Source = paletteUri };
            // A fresh ModoOscuro or ModoClaro instance is created on every call, and the type
            // checks above rely on this to detect it later.
            ResourceDictionary temaResource = mode == "Oscuro"
                ? new ModoOscuro()
                : new ModoClaro();

            // The palette is merged before the mode dictionary. Later merged dictionaries take
            // precedence in WPF lookups, so a key defined in both resolves from the mode
            // dictionary.
            Resources.MergedDictionaries.Add(paletteDict);
            Resources.MergedDictionaries.Add(temaResource);

            foreach (var dict in toRemove)
                Resources.MergedDictionaries.Remove(dict);

            // The primary colors are read from the palette just loaded. If a key is missing or is
            // not a Color, a fixed color is used instead, chosen by whether the normalized name
            // starts with "Oscuro".
            var primaryMid = ObtenerColorPaleta(paletteDict, "PrimaryHueMidColor", tema.StartsWith("Oscuro", StringComparison.OrdinalIgnoreCase) ? "#94A3B8" : "#4FA3C6");
            var primaryDark = ObtenerColorPaleta(paletteDict, "PrimaryHueDarkColor", tema.StartsWith("Oscuro", StringComparison.OrdinalIgnoreCase) ? "#263552" : "#1E3B6C");
            var palette = new PaletteHelper();
            // The base theme follows the mode, and the two colors become MaterialDesign's primary
            // hues. SetTheme then applies them to the application's MaterialDesign resources.
            var theme = Theme.Create(mode == "Oscuro" ? BaseTheme.Dark : BaseTheme.Light, primaryMid, primaryDark);
            palette.SetTheme(theme);

            // Re-aplica los colores de texto de las ventanas abiertas en un pase diferido.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(RefreshOpenWindowTextColors));

            // Refrescar iconos de los botones de la barra de titulo para que tomen el nuevo Foreground del theme.
            (MainWindow as MainWindow)?.ActualizarIconosBotonesCaption();
        }

        /// <summary>
        /// Ajusta solo los textos que nunca recibieron una brocha local y no estan atados a un Style.
        /// Asi se libera la referencia del theme anterior sin pisar controles que ya manejan su color
        /// manualmente ni destruir estilos compartidos.
        /// </summary>
        private void RefreshOpenWindowTextColors()
        {
            // Takes a snapshot of the open windows so the loop works on a fixed set.
            var windows = Windows.OfType<Window>().ToArray();
            foreach (var window in windows)
            {
                // Each window is handled inside its own try, so an error in one window is only
                // written to debug output and the other windows are still refreshed.
                try
                {
                    RefreshLogicalTextColors(window);
                    // The invalidations force a new measure and render pass, so text colors that
                    // changed are redrawn.
                    window.InvalidateMeasure();
                    window.InvalidateVisual();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"RefreshOpenWindowTextColors: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Walks the logical tree depth-first. Each TextBlock, Label, UserControl or Window that
        /// has neither a local Foreground nor a local Style gets a dynamic reference to
        /// "MaterialDesignBody". After the first pass, that reference is itself the local value, so
        /// later passes skip the element while it keeps following the resource.
        /// </summary>
        private static void RefreshLogicalTextColors(DependencyObject root)
        {
            if (root is System.Windows.Controls.TextBlock tb &&
                tb.ReadLocalValue(System.Windows.Controls.TextBlock.ForegroundProperty) == DependencyProperty.UnsetValue &&
                tb.ReadLocalValue(FrameworkElement.StyleProperty) == DependencyProperty.UnsetValue)
            {
                tb.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "MaterialDesignBody");
            }
            if (root is System.Windows.Controls.Label lbl &&
                lbl.ReadLocalValue(System.Windows.Controls.Control.ForegroundProperty) == DependencyProperty.UnsetValue &&
                lbl.ReadLocalValue(FrameworkElement.StyleProperty) == DependencyProperty.UnsetValue)
            {
                lbl.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "MaterialDesignBody");
            }
            if (root is System.Windows.Controls.UserControl uc &&
                uc.ReadLocalValue(System.Windows.Controls.Control.ForegroundProperty) == DependencyProperty.UnsetValue &&
                uc.ReadLocalValue(FrameworkElement.StyleProperty) == DependencyProperty.UnsetValue)
            {
                uc.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "MaterialDesignBody");
            }
            if (root is System.Windows.Window w &&
                w.ReadLocalValue(System.Windows.Controls.Control.ForegroundProperty) == DependencyProperty.UnsetValue &&
                w.ReadLocalValue(FrameworkElement.StyleProperty) == DependencyProperty.UnsetValue)
            {
                w.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "MaterialDesignBody");
            }
            // GetChildren can return plain content such as strings, so only DependencyObject
            // children are visited.
            foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(root))
            {
                if (child is DependencyObject childDo) RefreshLogicalTextColors(childDo);
            }
        }

        /// <summary>
        /// The dictionary indexer gives null for a missing key, and the pattern also rejects
        /// non-Color values such as brushes. In both cases the fallback hex string is parsed
        /// instead, for example "#4FA3C6".
        /// </summary>
        private static Color ObtenerColorPaleta(ResourceDictionary diccionario, string key, string fallback)
        {
            if (diccionario[key] is Color color)
                return color;

            return (Color)ColorConverter.ConvertFromString(fallback)!;
        }

        /// <summary>
        /// Saves the normalized name together with a matching ModoOscuro flag, so the two settings
        /// cannot disagree, for example "Oscuro-Rosa" is saved with ModoOscuro true.
        /// </summary>
        public void GuardarTema(string tema)
        {
            tema = NormalizarTema(tema);
            Settings.Default.Tema = tema;
            Settings.Default.ModoOscuro = EsTemaOscuro(tema);
            Helpers.UserSettingsSaveHelper.TrySaveFromCaller();
        }

        /// <summary>
        /// Repairs the stored theme when it is blank, or when it is "Claro" while ModoOscuro is
        /// true. Dark then becomes "Oscuro-Azul" and light becomes "Claro", and the repaired value
        /// is saved. Any other stored value is returned as it is, without normalizing.
        /// </summary>
        public string ObtenerTemaGuardado()
        {
            var tema = Settings.Default.Tema;
            if (string.IsNullOrWhiteSpace(tema) || (tema == "Claro" && Settings.Default.ModoOscuro))
            {
                tema = Settings.Default.ModoOscuro ? "Oscuro-Azul" : "Claro";
                Settings.Default.Tema = tema;
                Helpers.UserSettingsSaveHelper.TrySaveFromCaller();
            }
            return tema;
        }

        // Archivo .lock del demo en %LocalAppData%\prirato\demo.lock.
        private static string DemoLockDirectory
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "prirato");

        /// <summary>
        /// Full path of the lock file inside the folder from DemoLockDirectory.
        /// </summary>
        private static string DemoLockPath => Path.Combine(DemoLockDirectory, "demo.lock");

        // Entropia ligada al equipo: tiene que ser la misma al cifrar y descifrar.
        private static byte[] DemoEntropyBytes
            => Encoding.UTF8.GetBytes("prirato-demo::" + DeviceFingerprint.GetDeviceId() + "::" + Environment.MachineName);

        /// <summary>
        /// The demo counts as used once DemoEverActivated is set, and in that case the locks are
        /// written again on every read. Otherwise it counts as used when either the user lock file
        /// or the registry mark exists. When either out flag reports the machine-level copy, the
        /// settings flag is also set and saved, so later reads take the first branch.
        /// </summary>
        private static bool DemoWasConsumed
        {
            get
            {
                if (Settings.Default.DemoEverActivated)
                {
                    EnsureDemoLocksPersisted();
                    return true;
                }

                var lockExistsInUser = HasSecureDemoLock(out var lockExistsInMachine);
                var registryDemoUsed = HasRegistryDemoLock(out var registryDemoUsedInMachine);

                if (!lockExistsInUser && !registryDemoUsed)
                    return false;

                if (lockExistsInMachine || registryDemoUsedInMachine)
                {
                    Settings.Default.DemoEverActivated = true;
                    UserSettingsSaveHelper.TrySaveFromCaller();
                    EnsureDemoLocksPersisted();
                }

                return true;
            }
        }

        /// <summary>
        /// Demo state is tied to _demoKey, so ClearStoredDemoLicense setting it to null is what
        /// ends demo mode.
        /// </summary>
        public bool IsDemo => _demoKey != null;
        public DateTime? DemoExpiration => _demoExpiration;

        // Dias restantes del demo hasta su expiracion absoluta.
        public int? DemoDaysRemaining
        {
            get
            {
                // Gives null outside demo mode or when no absolute expiry is known.
                if (!IsDemo || !_demoExpireAtUtc.HasValue) return null;
                var restanteDemo = _demoExpireAtUtc.Value - GetEstimatedDemoNowUtc();
                // Rounds up and never goes below zero. For example, 2.1 days left shows 3, and 0.5
                // days past expiry shows 0.
                return (int)Math.Max(0, Math.Ceiling(restanteDemo.TotalDays));
            }
        }

        // Expiracion absoluta del demo en UTC, null si no es demo.
        internal DateTimeOffset? DemoExpireAtUtc => IsDemo ? _demoExpireAtUtc : null;

        // Hora UTC estimada durante el demo.
        internal DateTimeOffset DemoNowUtc => GetEstimatedDemoNowUtc();

        // Indica que el cierre del demo quedo diferido.
        internal bool DemoCierreDiferido => IsDemo && _demoCierreDiferidoDesdeUtc.HasValue;

        internal event Action? DemoEstadoCambio;
        public DateTime? FullLicenseExpiration => _fullLicenseExpiration;
        public int? FullLicenseDaysLeft => _fullLicenseDaysLeft;
        public string? FullLicenseStatus => _fullLicenseStatus;
        /// <summary>
        /// Always null in demo mode, so callers only see an update window for a full license.
        /// </summary>
        internal DateTimeOffset? FullUpdatesUntilUtc => IsDemo ? null : _fullUpdatesUntilUtc;

        /// <summary>
        /// Returns true when either stored device id, the persisted one or the one saved with the
        /// legal acceptance, is recognised by DeviceFingerprint as belonging to this machine.
        /// </summary>
        private static bool HasTrustedMachineBoundLicenseSettings()
        {
            if (DeviceFingerprint.IsCurrentMachineDeviceId(Settings.Default.PersistedDeviceId))
                return true;

            return DeviceFingerprint.IsCurrentMachineDeviceId(Settings.Default.LegalDocDeviceId);
        }

        /// <summary>
        /// Clears identity and license settings that do not belong to this machine. A non-empty
        /// persisted id that does not match is blanked. A non-empty legal-document id that does not
        /// match wipes every LegalDoc field. When neither id matches, license validation and the
        /// license key are reset too.
        /// </summary>
        private static void SanitizeMachineBoundSettingsForCurrentMachine()
        {
            string? persistedDeviceId = Settings.Default.PersistedDeviceId;
            string? legalDeviceId = Settings.Default.LegalDocDeviceId;

            bool persistedDeviceMatches = DeviceFingerprint.IsCurrentMachineDeviceId(persistedDeviceId);
            bool legalDeviceMatches = DeviceFingerprint.IsCurrentMachineDeviceId(legalDeviceId);
            // Both ids are checked, so a license stays in place as long as at least one of the two
            // ids matches this machine.
            bool anyLicenseDeviceMatches = persistedDeviceMatches || legalDeviceMatches;

            bool changed = false;
            List<string> clearedFields = new();

            // A blank id is left alone here and only a filled, mismatched id counts as a change.
            if (!string.IsNullOrWhiteSpace(persistedDeviceId) && !persistedDeviceMatches)
            {
                Settings.Default.PersistedDeviceId = string.Empty;
                clearedFields.Add(nameof(Settings.Default.PersistedDeviceId));
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(legalDeviceId) && !legalDeviceMatches)
            {
                ClearSettingField(
                    () => Settings.Default.LegalDocDeviceId,
                    value => Settings.Default.LegalDocDeviceId = value,
                    nameof(Settings.Default.LegalDocDeviceId));
                ClearSettingField(
                    () => Settings.Default.LegalDocLicenseKey,
                    value => Settings.Default.LegalDocLicenseKey = value,
                    nameof(Settings.Default.LegalDocLicenseKey));
                ClearSettingField(
                    () => Settings.Default.LegalDocVersion,
                    value => Settings.Default.LegalDocVersion = value,
                    nameof(Settings.Default.LegalDocVersion));
                ClearSettingField(
                    () => Settings.Default.LegalDocAwsRequestId,
                    value => Settings.Default.LegalDocAwsRequestId = value,
                    nameof(Settings.Default.LegalDocAwsRequestId));
                ClearSettingField(
                    () => Settings.Default.LegalDocClientRequestId,
                    value => Settings.Default.LegalDocClientRequestId = value,
                    nameof(Settings.Default.LegalDocClientRequestId));
                ClearSettingField(
                    () => Settings.Default.LegalDocLastRequestId,
                    value => Settings.Default.LegalDocLastRequestId = value,
                    nameof(Settings.Default.LegalDocLastRequestId));
                ClearSettingField(
                    () => Settings.Default.LegalDocLastAwsRequestId,
                    value => Settings.Default.LegalDocLastAwsRequestId = value,
                    nameof(Settings.Default.LegalDocLastAwsRequestId));
            }

            // This block runs only when there is license state to drop, meaning a validated flag
            // or a non-empty key.
            if (!anyLicenseDeviceMatches &&
                (Settings.Default.LicenseValidated || !string.IsNullOrWhiteSpace(Settings.Default.LicenseKey)))
            {
                if (Settings.Default.LicenseValidated)
                {
                    Settings.Default.LicenseValidated = false;
                    clearedFields.Add(nameof(Settings.Default.LicenseValidated));
                    changed = true;
                }

                ClearSettingField(
                    () => Settings.Default.LicenseKey,
                    value => Settings.Default.LicenseKey = value,
                    nameof(Settings.Default.LicenseKey));
            }

            // The save and the warning log happen only if at least one field was actually cleared.
            if (!changed)
                return;

            UserSettingsSaveHelper.TrySave("Startup.SanitizeMachineBoundSettings", false);
            AppLog.Advertencia(
                "Licencia",
                "SanitizeMachineBoundSettings",
                "Se limpiaron datos de identidad/licencia importados desde otra PC.",
                "RECUPERADO",
                extra: new Dictionary<string, string?>
                {
                    ["Campos"] = string.Join(", ", clearedFields.Distinct(StringComparer.Ordinal))
                });

            // Local function that shares changed and clearedFields with the method. Blank fields
            // are skipped, so they do not count as changes or appear in the log.
            void ClearSettingField(Func<string?> getter, Action<string> setter, string fieldName)
            {
                if (string.IsNullOrWhiteSpace(getter()))
                    return;

                setter(string.Empty);
                clearedFields.Add(fieldName);
                changed = true;
            }
        }

        /// <summary>
        /// Starts from the diagnostics' own log dictionary and adds the source and request mode
        /// only when they are non-blank. The indexer overwrites any existing key with the same
        /// name.
        /// </summary>
        private static Dictionary<string, string?> BuildLicenseDeviceDiagnosticsExtra(
            DeviceFingerprint.DeviceIdResolutionDiagnostics diagnostics,
            string? licenseSource = null,
            string? requestMode = null)
        {
            var extra = diagnostics.ToLogExtra();
            if (!string.IsNullOrWhiteSpace(licenseSource))
                extra["LicenseSource"] = licenseSource;
            if (!string.IsNullOrWhiteSpace(requestMode))
                extra["LicenseRequestMode"] = requestMode;
            return extra;
        }

        private static void LogLicenseDeviceDiagnostics(
            DeviceFingerprint.DeviceIdResolutionDiagnostics diagnostics,
            string? licenseSource = null,
            string? requestMode = null)
        {
            AppLog.Info(
                "Licencia",
                "DeviceIdDiagnostics",
                "Diagnóstico de resolución de DeviceId para la validación de licencia.",
                "OK",
                extra: BuildLicenseDeviceDiagnosticsExtra(diagnostics, licenseSource, requestMode));
        }

        /// <summary>
        /// Stops the demo timer before clearing state. It then deletes the stored license and the
        /// offline cache, nulls every demo field so IsDemo turns false, and clears the license
        /// settings before saving them.
        /// </summary>
        private void ClearStoredDemoLicense()
        {
            StopDemoTimer();
            LicenseStorageHelper.DeleteLicense();
            LicenseOfflineCacheHelper.Delete();
            _demoKey = null;
            _demoExpiration = null;
            _demoValidatedAtUtc = null;
            _demoExpireAtUtc = null;
            _demoSessionStopwatch = null;
            Settings.Default.LicenseValidated = false;
            Settings.Default.LicenseKey = null;
            UserSettingsSaveHelper.TrySaveFromCaller();
        }

        private async Task<bool> EnsureLegalAcceptanceAsync()
        {
            LegalAcceptanceCoordinator coordinator = ServiceProvider.GetRequiredService<LegalAcceptanceCoordinator>();
            // In demo mode the demo key is sent, otherwise the saved license key is used, and a
            // null key is passed on as an empty string.
            string? currentAccessKey = IsDemo ? _demoKey : Settings.Default.LicenseKey;
            try
            {
                return await coordinator.EnsureAcceptedAsync(currentAccessKey ?? string.Empty, IsDemo, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Any failure is reported and shown to the user, and the method returns false so
                // the caller can stop. The message tells the user the application will close.
                ErrorReportHelper.ReportMessage("Error al registrar aceptación legal: " + ex.Message);
                CustomMessageBox.Show(
                    "No pudimos registrar la aceptación de los Términos y la Política de Privacidad. Se cerrará la aplicación.",
                    "Aceptación requerida",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Prefers the JSON "error" property, then "message". A body that is not JSON, a root that
        /// is not an object, a property that is not a string, or a JSON null value all give back
        /// the raw body.
        /// </summary>
        private static string ExtractMessage(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var err)) return err.GetString() ?? body;
                if (doc.RootElement.TryGetProperty("message", out var msg)) return msg.GetString() ?? body;
            }
            catch { }
            return body;
        }

        // Recorre la cadena de InnerException buscando el primer SocketException (suele estar
        // envuelto por HttpClient como { HttpRequestException -> WinHttpException -> SocketException }).
        private static SocketException? FindSocketException(Exception? ex)
        {
            if (ex == null) return null;
            if (ex is SocketException se) return se;
            // For an aggregate, the flattened inner exceptions are searched in order and the first
            // match wins. Its own InnerException is not followed separately.
            if (ex is AggregateException agg)
            {
                foreach (var inner in agg.Flatten().InnerExceptions)
                {
                    var found = FindSocketException(inner);
                    if (found != null) return found;
                }

                return null;
            }

            return FindSocketException(ex.InnerException);
        }

        private static Dictionary<string, string?> BuildLicenseConnectivityLogExtra(
            Exception ex,
            string? mode = null,
            string? endpoint = null,
            long? elapsedMs = null)
        {
            // The status code is read only when the outer exception is itself an
            // HttpRequestException. A nested one adds no StatusCode to the log.
            var socketException = FindSocketException(ex);
            var statusCode = (ex as HttpRequestException)?.StatusCode;
            var isTimeout = IsLicenseRequestTimeout(ex) || ex is TimeoutException;

            // Null values are kept as they are, so a missing endpoint, time or code shows up as an
            // empty entry. The endpoint passes through LogSanitizer before it is logged.
            return new Dictionary<string, string?>
            {
                ["Mode"] = mode,
                ["Endpoint"] = LogSanitizer.SanitizeUrl(endpoint),
                ["ElapsedMs"] = elapsedMs?.ToString(),
                ["IsTimeout"] = isTimeout ? "SI" : "NO",
                ["ErrorType"] = ex.GetType().Name,
                ["StatusCode"] = statusCode.HasValue ? ((int)statusCode.Value).ToString() : null,
                ["SocketErrorCode"] = socketException?.SocketErrorCode.ToString()
            };
        }

        /// <summary>
        /// HttpClient reports its own timeout as a TaskCanceledException. Every
        /// OperationCanceledException is treated as a timeout here.
        /// </summary>
        private static bool IsLicenseRequestTimeout(Exception ex) =>
            ex is TaskCanceledException || ex is OperationCanceledException;

        // Clasificación priorizada de problemas de conectividad con el servidor de licencias.
        // El orden importa: un timeout suele venir envuelto con HttpRequestException/WinHTTP, por lo
        // que IsLicenseRequestTimeout se evalúa primero (si no, podía caer como "sin Internet").
        private static LicenseConnectivityKind ClassifyLicenseConnectivity(Exception ex, HttpStatusCode? statusCode)
        {
            if (IsLicenseRequestTimeout(ex) || ex is TimeoutException)
                return LicenseConnectivityKind.Timeout;

            // SSL/TLS problems are checked before the socket codes, so a failed handshake is not
            // reported as a plain network problem.
            if (IsSslTlsConnectivityIssue(ex))
                return LicenseConnectivityKind.SslTls;

            var socketException = FindSocketException(ex);
            if (socketException != null)
            {
                var code = socketException.SocketErrorCode;
                // Example: an HttpRequestException wrapping a SocketException with HostNotFound
                // returns Dns, while NetworkUnreachable returns NetworkDownOrUnreachable.
                if (code == SocketError.NetworkDown || code == SocketError.NetworkUnreachable)
                    return LicenseConnectivityKind.NetworkDownOrUnreachable;
                if (code == SocketError.HostNotFound || code == SocketError.TryAgain || code == SocketError.NoRecovery || code == SocketError.NoData)
                    return LicenseConnectivityKind.Dns;
            }

            // The HTTP status is checked last, so 504 and 408 count as a timeout only when no
            // exception-based category matched first.
            if (statusCode == HttpStatusCode.GatewayTimeout || statusCode == HttpStatusCode.RequestTimeout)
                return LicenseConnectivityKind.Timeout;

            return LicenseConnectivityKind.Unknown;
        }

        /// <summary>
        /// The endpoint and the elapsed time are optional parts of the text. For example, with
        /// 15000 ms and no endpoint, the text reads "...tardó demasiado en responder tras 15000 ms.
        /// ...".
        /// </summary>
        private static string BuildLicenseTimeoutMessage(Exception ex, string? endpoint, long? elapsedMs)
        {
            return
                "El servidor de licencias tardó demasiado en responder" +
                (endpoint == null ? string.Empty : $" ({endpoint})") +
                (elapsedMs.HasValue ? $" tras {elapsedMs.Value} ms" : string.Empty) +
                ". Esto no significa necesariamente que el equipo esté sin Internet; reintentamos automáticamente y, si la gracia offline está vigente, usamos esa licencia. Si vuelve a fallar, verificá el endpoint de licencias o avisanos.";
        }

        // Mensaje de usuario para problemas de conectividad. En caso Unknown deja el mensaje generico.
        private static string BuildLicenseConnectivityUserMessage(LicenseConnectivityKind kind, string? endpoint, long? elapsedMs)
        {
            switch (kind)
            {
                case LicenseConnectivityKind.Timeout:
                    // The timeout case reuses the same text builder, so a timeout detected through
                    // an exception or through an HTTP status gives the same wording.
                    return BuildLicenseTimeoutMessage(new TimeoutException("timeout"), endpoint, elapsedMs);
                case LicenseConnectivityKind.Dns:
                    return "No se pudo validar la licencia porque el equipo no pudo resolver el servidor de licencias.\n" +
                           "Conectate a Internet y asegurate de que el servicio de DNS funcione correctamente antes de intentar nuevamente.";
                case LicenseConnectivityKind.NetworkDownOrUnreachable:
                    return "No se pudo validar la licencia porque el equipo no tiene acceso a Internet en este momento.\n" +
                           "Conectate a una red con Internet y luego intentá nuevamente.";
                case LicenseConnectivityKind.SslTls:
                    return "No se pudo establecer una conexión segura (SSL/TLS) con el servidor de licencias.\n" +
                           "Verificá la fecha y hora del equipo. Si usás Windows 7, asegurate de tener habilitado TLS 1.2 y certificados raíz actualizados.";
                // Unknown and any other value get a generic retry message.
                default:
                    return "Ocurrió un problema al validar la licencia. Intentalo de nuevo más tarde.";
            }
        }

        // Pausa breve antes de reintentar, para no saturar el servidor de licencias ni la red local.
        private static async Task DelayLicenseRetryAsync()
        {
            try
            {
                // Waits a fixed 750 ms between attempts. Any exception from the wait is swallowed,
                // so the caller always goes on to its retry.
                await Task.Delay(750);
            }
            catch
            {
            }
        }
    }
}
