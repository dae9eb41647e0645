using System.Windows;

namespace sistemaStock.Services;

/// <summary>Un snapshot inmutable de la configuración de impresora de etiquetas tal como está guardada
/// en Settings, para poder devolverla tal cual estaba.</summary>
/// <param name="MediaMode">El valor de Settings.BarcodeMediaMode exactamente como quedó guardado.</param>
/// <param name="ThermalLanguage">El valor crudo de Settings.ThermalLanguage, sin normalizar.</param>
/// <param name="BarcodeImageWidth">Valor de Settings.BarcodeLabelImageWidth.</param>
/// <param name="BarcodeImageHeight">Valor de Settings.BarcodeLabelImageHeight.</param>
internal sealed record LabelPrinterSnapshot(
    string PrinterName,
    string MediaMode,
    string ThermalLanguage,
    int Dpi,
    int LabelWidthMm,
    int LabelHeightMm,
    int GapMm,
    string Calibrations,
    double BarcodeImageWidth,
    double BarcodeImageHeight);

/// <summary>Lo que la ventana de preview de impresión usa para imprimir/copiar un sticker.</summary>
internal sealed record LabelPrinterActions(
    Func<Task> PrintTest,
    Action CopyCommands,
    Func<Window, Task> PreviewZpl);

/// <summary>Estructura editable de los campos que el wizard de impresora de etiquetas toca (tipo +
/// medidas), desacoplada de las ventanas que lo usan.</summary>
internal sealed class LabelPrinterWizardState
{
    /// <summary>
    /// Keeps the loaded configuration so that switching back to A4 can restore the saved DPI and
    /// sizes instead of the roll defaults.
    /// </summary>
    private readonly LabelPrinterConfig _current;

    private LabelPrinterWizardState(LabelPrinterConfig current)
    {
        _current = current;
        Type = LabelPrinterSetup.DetectType(current);
        PrinterName = current.PrinterName;
        // A4 keeps any saved DPI, while thermal types only accept 300 or 203, so a saved 600
        // becomes 203.
        Dpi = Type == LabelPrinterType.A4
            ? current.Dpi
            : (current.Dpi == 300 ? 300 : 203);
        LabelWidthMm = current.LabelWidthMm;
        LabelHeightMm = current.LabelHeightMm;
        GapMm = current.GapMm;
    }

    /// <summary>
    /// Null when the saved settings name an unrecognised thermal language; the wizard can't finish
    /// until a type is chosen.
    /// </summary>
    public LabelPrinterType? Type { get; private set; }
    public string PrinterName { get; set; }
    public int Dpi { get; set; }
    public int LabelWidthMm { get; set; }
    public int LabelHeightMm { get; set; }
    public int GapMm { get; set; }

    public bool IsComplete => Type.HasValue && !string.IsNullOrWhiteSpace(PrinterName);

    public static LabelPrinterWizardState From(LabelPrinterConfig current) => new LabelPrinterWizardState(current);

    public void SelectType(LabelPrinterType type)
    {
        // Reselecting the same type returns early so that sizes the user has already edited are
        // not overwritten by defaults.
        if (Type == type) return;

        Type = type;
        // Al pasar a A4 se recuperan el DPI y las medidas guardadas; para los demás tipos se usa
        // el primer tamaño común a 203 dpi:
        if (type == LabelPrinterType.A4)
        {
            Dpi = _current.Dpi;
            LabelWidthMm = _current.LabelWidthMm;
            LabelHeightMm = _current.LabelHeightMm;
            return;
        }

        // Every non-A4 type has a non-empty list in CommonSizes, so index 0 exists; an added type
        // without sizes would throw here.
        var size = LabelPrinterSetup.CommonSizes(type)[0];
        Dpi = 203;
        LabelWidthMm = size.WidthMm;
        LabelHeightMm = size.HeightMm;
    }

    public LabelPrinterConfig ToConfig()
    {
        // Guarded because IsComplete may not have been checked; PrinterName is trimmed below but
        // not checked for blank.
        if (Type is not { } type)
            throw new InvalidOperationException("Falta elegir el tipo de impresora.");

        return new LabelPrinterConfig(
            PrinterName.Trim(),
            type == LabelPrinterType.A4 ? "A4" : "ROLL",
            type == LabelPrinterType.Zebra
                ? "ZPL"
                : type == LabelPrinterType.Xprinter
                    ? "TSPL"
                    : "None",
            Dpi,
            LabelWidthMm,
            LabelHeightMm,
            GapMm);
    }
}
