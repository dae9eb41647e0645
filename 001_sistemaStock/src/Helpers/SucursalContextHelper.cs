using System;
using System.Globalization;
using sistemaStock.Properties;

namespace sistemaStock.Helpers;

/// <summary>
/// Sucursal, catálogo y terminal en los que trabaja esta instalación. En modo Nube la sucursal
/// sale de la preferencia guardada en los secretos (y de Settings como respaldo); en modo Local
/// solo hay sucursal cuando se conservó un foco local al desconectarse de la nube.
/// </summary>
public static class SucursalContextHelper
{
    /// <summary>
    /// Sucursal a la que pertenecen las filas sin SucursalId y las instalaciones sin sucursales.
    /// </summary>
    public const int DefaultSucursalId = 1;

    private const string CatalogoCompartido = "shared";
    private const string CatalogoSeparado = "separate";
    private const string NombreSucursalPrincipal = "Sucursal principal";

    private static readonly object _sync = new();

    /// <summary>
    /// Se dispara cuando cambia la sucursal o el modo de catálogo activos.
    /// </summary>
    public static event EventHandler<SucursalActivaChangedEventArgs>? SucursalActivaChanged;

    public static bool IsCloudMode
        => string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sin datos por sucursal (una sola sucursal o sin foco local) la sucursal no se muestra.
    /// </summary>
    public static bool ShouldOmitSucursalFromUserInterface
        => !ShouldScopeOperationalDataBySucursal();

    public static int GetCurrentSucursalId()
    {
        if (IsCloudMode)
        {
            var preferencia = CloudSecretsConfig.GetCloudBranchPreference();
            if (preferencia.branchId > 0)
            {
                return preferencia.branchId;
            }
        }

        // En modo Local, CloudBranchId guarda el foco local conservado (o 0 si no hay).
        int settingsId = Settings.Default.CloudBranchId;
        return settingsId > 0 ? settingsId : DefaultSucursalId;
    }

    public static string GetCurrentSucursalNombre()
    {
        string? nombre = null;
        if (IsCloudMode)
        {
            var preferencia = CloudSecretsConfig.GetCloudBranchPreference();
            if (preferencia.branchId > 0)
            {
                nombre = preferencia.branchName;
            }
        }

        if (string.IsNullOrWhiteSpace(nombre) && Settings.Default.CloudBranchId > 0)
        {
            nombre = Settings.Default.CloudBranchName;
        }

        if (!string.IsNullOrWhiteSpace(nombre))
        {
            return nombre.Trim();
        }

        int id = GetCurrentSucursalId();
        return id <= DefaultSucursalId
            ? NombreSucursalPrincipal
            : "Sucursal " + id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Nombre para textos al usuario: vacío cuando la interfaz omite la sucursal.
    /// </summary>
    public static string GetCurrentSucursalNombreParaMostrar()
        => ShouldOmitSucursalFromUserInterface ? string.Empty : GetCurrentSucursalNombre();

    /// <summary>
    /// "shared" o "separate". Sin preferencia guardada el catálogo es separado por sucursal.
    /// </summary>
    public static string GetCurrentCatalogMode()
    {
        string? modo = null;
        if (IsCloudMode)
        {
            var preferencia = CloudSecretsConfig.GetCloudBranchPreference();
            if (preferencia.branchId > 0)
            {
                modo = preferencia.catalogMode;
            }
        }

        if (string.IsNullOrWhiteSpace(modo))
        {
            modo = Settings.Default.CloudCatalogMode;
        }

        return NormalizarModoCatalogo(modo);
    }

    /// <summary>
    /// Los datos operativos (ventas, caja, usuarios) se separan por sucursal en modo Nube y en modo
    /// Local cuando quedó un foco de sucursal guardado.
    /// </summary>
    public static bool ShouldScopeOperationalDataBySucursal()
    {
        if (IsCloudMode)
        {
            return true;
        }

        return Settings.Default.CloudBranchId > 0;
    }

    /// <summary>
    /// Sucursal para filtrar datos operativos; nunca menor que la sucursal por defecto.
    /// </summary>
    public static int GetScopedOperationalSucursalId()
    {
        int id = GetCurrentSucursalId();
        return id > 0 ? id : DefaultSucursalId;
    }

    /// <summary>
    /// Sin filtro (null) todo coincide; un SucursalId nulo o no positivo cuenta como la sucursal
    /// por defecto.
    /// </summary>
    public static bool Matches(int? sucursalId, int? scopedSucursalId)
    {
        if (!scopedSucursalId.HasValue)
        {
            return true;
        }

        int efectivo = sucursalId.HasValue && sucursalId.Value > 0 ? sucursalId.Value : DefaultSucursalId;
        int filtro = scopedSucursalId.Value > 0 ? scopedSucursalId.Value : DefaultSucursalId;
        return efectivo == filtro;
    }

    public static string GetCurrentTerminalId()
        => DeviceFingerprint.GetDeviceId();

    public static string GetCurrentTerminalNombre()
        => DeviceFingerprint.GetDeviceLabel();

    /// <summary>
    /// "Sucursal · Terminal" para mensajes; sin sucursal visible queda solo la terminal.
    /// </summary>
    public static string GetSucursalTerminalParaMostrar(string? sucursal, string? terminal)
    {
        string s = ShouldOmitSucursalFromUserInterface ? string.Empty : (sucursal ?? string.Empty).Trim();
        string t = (terminal ?? string.Empty).Trim();
        if (s.Length > 0 && t.Length > 0)
        {
            return s + " · " + t;
        }

        if (s.Length > 0)
        {
            return s;
        }

        return t.Length > 0 ? t : "esta terminal";
    }

    public static string GetCajaSucursalTerminalParaMostrar()
        => GetSucursalTerminalParaMostrar(GetCurrentSucursalNombre(), GetCurrentTerminalNombre());

    /// <summary>
    /// Guarda la sucursal cloud en los secretos y en Settings; avisa si cambió la sucursal o el
    /// catálogo.
    /// </summary>
    public static void SaveCloudBranch(int branchId, string? branchName, string? catalogMode)
    {
        string modo = NormalizarModoCatalogo(catalogMode);
        CloudSecretsConfig.SetCloudBranchPreference(branchId, branchName, modo);
        GuardarEnSettings(branchId > 0 ? branchId : 0, branchName, modo);
    }

    public static void ResetCloudBranch()
    {
        CloudSecretsConfig.SetCloudBranchPreference(0, null, null);
        GuardarEnSettings(0, null, CatalogoSeparado);
    }

    /// <summary>
    /// Conserva en modo Local la sucursal con la que se trabajaba en la nube.
    /// </summary>
    public static void SaveLocalBranchFocus(int branchId, string? branchName, string? catalogMode)
        => GuardarEnSettings(branchId > 0 ? branchId : 0, branchName, NormalizarModoCatalogo(catalogMode));

    public static void ResetLocalBranchFocus()
        => GuardarEnSettings(0, null, CatalogoSeparado);

    private static void GuardarEnSettings(int branchId, string? branchName, string catalogMode)
    {
        SucursalActivaChangedEventArgs? cambio = null;
        lock (_sync)
        {
            int anteriorId = GetCurrentSucursalId();
            string anteriorNombre = GetCurrentSucursalNombre();
            string anteriorModo = GetCurrentCatalogMode();

            Settings.Default.CloudBranchId = branchId;
            Settings.Default.CloudBranchName = string.IsNullOrWhiteSpace(branchName) ? string.Empty : branchName.Trim();
            Settings.Default.CloudCatalogMode = catalogMode;
            UserSettingsSaveHelper.TrySaveFromCaller();

            int nuevoId = GetCurrentSucursalId();
            string nuevoModo = GetCurrentCatalogMode();
            if (anteriorId != nuevoId || !string.Equals(anteriorModo, nuevoModo, StringComparison.Ordinal))
            {
                cambio = new SucursalActivaChangedEventArgs(
                    anteriorId, anteriorNombre, anteriorModo,
                    nuevoId, GetCurrentSucursalNombre(), nuevoModo);
            }
        }

        // Fuera del lock: los manejadores pueden volver a leer el contexto.
        if (cambio != null)
        {
            SucursalActivaChanged?.Invoke(null, cambio);
        }
    }

    private static string NormalizarModoCatalogo(string? modo)
        => string.Equals(modo?.Trim(), CatalogoCompartido, StringComparison.OrdinalIgnoreCase)
            ? CatalogoCompartido
            : CatalogoSeparado;
}
