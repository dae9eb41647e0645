/*
 * Loads and saves this computer's QR cashier settings as indented JSON under the local application
 * data folder, or under PathOverride when it is set. Load and Save lock the same static gate, so
 * within one process a read never overlaps a write. Load returns a default instance when the file
 * is missing, unreadable or malformed, and logs a warning in the last two cases. Save lets its
 * exceptions reach the caller.
 */
using System.IO;
using System.Text.Json;

namespace sistemaStock.Helpers;

/// <summary>
/// QR cashier configuration stored locally on this computer.
/// Each register carries its own identity, printed QR, and rendering preference.
/// UsarQrImpreso selects the printed QR instead of a rendered one.
/// </summary>
public sealed class MpQrLocalConfig
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public bool Enabled { get; set; }
    public string? StoreId { get; set; }
    public string? StoreName { get; set; }
    public string? CajaId { get; set; }
    public string? CajaExternalId { get; set; }
    public string? CajaName { get; set; }
    public string? PrintUrl { get; set; }
    public string? ImageUrl { get; set; }
    public bool UsarQrImpreso { get; set; }

    /// <summary>
    /// Ready to charge only when enabled and a register external id is present; StoreId or CajaId
    /// alone are not enough.
    /// </summary>
    public bool ListoParaCobrar => Enabled && !string.IsNullOrWhiteSpace(CajaExternalId);

    internal static string? PathOverride { get; set; }

    /// <summary>
    /// When PathOverride is set it replaces the whole default path, folder included.
    /// </summary>
    public static string FilePath => PathOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalraFen", "PRIRATO", "mp-qr.json");

    public static MpQrLocalConfig Load()
    {
        lock (Gate)
        {
            try
            {
                // A missing file yields defaults with Enabled false, so ListoParaCobrar reports
                // false.
                if (!File.Exists(FilePath)) return new MpQrLocalConfig();
                // A file whose JSON is the literal null also falls back to defaults.
                return JsonSerializer.Deserialize<MpQrLocalConfig>(File.ReadAllText(FilePath)) ?? new MpQrLocalConfig();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                AppLog.Advertencia("MercadoPagoQr", "ConfigLocal",
                    "No se pudo leer la configuración del cobro con QR de esta PC.", "FALLA",
                    extra: new Dictionary<string, string> { ["Detalle"] = ex.Message });
                return new MpQrLocalConfig();
            }
        }
    }

    public static void Save(MpQrLocalConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing to a sibling temp file first means a failure during serialization or writing
            // leaves the previous file untouched.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(config, JsonOptions));
            File.Move(tmp, FilePath, overwrite: true);
        }
    }
}
