/*
 * Translates between the stored Settings fields and a LabelPrinterConfig, classifies a config into
 * a LabelPrinterType, and holds the rules that the setup screens and the wizard share: default
 * sizes, printer suggestion, horizontal-shift nudging and size validation. Read builds a config
 * from Settings, DetectType turns it into a type, LabelPrinterWizardState edits it, and Apply
 * writes it back. Capture and Restore work as a pair over a wider set of fields, including
 * calibrations and barcode image size, so a caller can take a snapshot before edits and put every
 * captured field back afterwards.
 */
using System.Windows;
using sistemaStock.Helpers;

namespace sistemaStock.Services;

/// <summary>Reglas compartidas entre las pantallas de configuración de impresora y el asistente.</summary>
internal static class LabelPrinterSetup
{
    /// <summary>El aviso que recomienda configurar "No Cut [No Feed]" en la impresora térmica.</summary>
    public const string NoCutTip =
        "Te recomendamos configurar tu impresora térmica en 'No Cut [No Feed]'. Podés hacerlo desde la configuración de la impresora.";

    private const float ShiftStepMm = 0.5f;

    /// <summary>
    /// Sizes are width by height in mm, and the wizard takes index 0 as the default when a type is
    /// chosen: Zebra starts at 100 x 150 and Roll58 at 57 x 30. A4 and any unlisted type get an
    /// empty list, so callers must not index it; the wizard returns before indexing for A4.
    /// </summary>
    public static IReadOnlyList<LabelSizeChoice> CommonSizes(LabelPrinterType type) => type switch
    {
        LabelPrinterType.Roll58 => new LabelSizeChoice[] {
            new LabelSizeChoice(57, 30),
            new LabelSizeChoice(50, 30),
            new LabelSizeChoice(50, 25),
            new LabelSizeChoice(50, 40),
            new LabelSizeChoice(30, 25)
        },
        LabelPrinterType.Roll80 => new LabelSizeChoice[] {
            new LabelSizeChoice(80, 30),
            new LabelSizeChoice(80, 25),
            new LabelSizeChoice(80, 40),
            new LabelSizeChoice(80, 50),
            new LabelSizeChoice(80, 60)
        },
        LabelPrinterType.Zebra => new LabelSizeChoice[] {
            new LabelSizeChoice(100, 150),
            new LabelSizeChoice(80, 60),
            new LabelSizeChoice(80, 50),
            new LabelSizeChoice(50, 30),
            new LabelSizeChoice(50, 25)
        },
        LabelPrinterType.Xprinter => new LabelSizeChoice[] {
            new LabelSizeChoice(50, 30),
            new LabelSizeChoice(50, 25),
            new LabelSizeChoice(50, 40),
            new LabelSizeChoice(55, 44),
            new LabelSizeChoice(30, 25)
        },
        _ => Array.Empty<LabelSizeChoice>()
    };

    public static LabelPrinterConfig Read(Settings settings)
    {
        // El idioma guardado puede estar sin normalizar; vacío equivale a "None":
        var rawLanguage = (settings.ThermalLanguage ?? string.Empty).Trim();
        // Media mode comes out only as "A4" or "ROLL". Any non-blank language is kept trimmed but
        // in its stored casing, so " zpl " becomes "zpl", and DetectType compares it ignoring
        // case.
        return new LabelPrinterConfig(
            BarcodePrintSettingsHelper.GetPrinterName(settings),
            BarcodePrintSettingsHelper.UsesA4Media(settings) ? "A4" : "ROLL",
            rawLanguage.Length == 0 ? "None" : rawLanguage,
            settings.BarcodeDpi,
            settings.LabelPaperWidth,
            settings.LabelPaperHeight,
            settings.LabelGap);
    }

    /// <summary>
    /// Writes the seven fields a LabelPrinterConfig carries, assigning each one only when it
    /// differs. Calibrations and barcode image size are left untouched, unlike in Restore.
    /// </summary>
    public static void Apply(Settings settings, LabelPrinterConfig config)
    {
        if (settings.BarcodePrinterName != config.PrinterName) settings.BarcodePrinterName = config.PrinterName;
        if (settings.BarcodeMediaMode != config.MediaMode) settings.BarcodeMediaMode = config.MediaMode;
        if (settings.ThermalLanguage != config.ThermalLanguage) settings.ThermalLanguage = config.ThermalLanguage;
        if (settings.BarcodeDpi != config.Dpi) settings.BarcodeDpi = config.Dpi;
        if (settings.LabelGap != config.GapMm) settings.LabelGap = config.GapMm;
        if (settings.LabelPaperWidth != config.LabelWidthMm) settings.LabelPaperWidth = config.LabelWidthMm;
        if (settings.LabelPaperHeight != config.LabelHeightMm) settings.LabelPaperHeight = config.LabelHeightMm;
    }

    /// <summary>
    /// Null strings are captured as empty, so a setting that is null at both capture and restore
    /// time ends up as an empty string after Restore.
    /// </summary>
    public static LabelPrinterSnapshot Capture(Settings settings)
    {
        return new LabelPrinterSnapshot(
            settings.BarcodePrinterName ?? string.Empty,
            settings.BarcodeMediaMode ?? string.Empty,
            settings.ThermalLanguage ?? string.Empty,
            settings.BarcodeDpi,
            settings.LabelPaperWidth,
            settings.LabelPaperHeight,
            settings.LabelGap,
            settings.ThermalPrinterCalibrations ?? string.Empty,
            settings.BarcodeLabelImageWidth,
            settings.BarcodeLabelImageHeight);
    }

    public static void Restore(Settings settings, LabelPrinterSnapshot snapshot)
    {
        // Solo se escribe lo que cambió:
        if (settings.BarcodePrinterName != snapshot.PrinterName) settings.BarcodePrinterName = snapshot.PrinterName;
        if (settings.BarcodeMediaMode != snapshot.MediaMode) settings.BarcodeMediaMode = snapshot.MediaMode;
        if (settings.ThermalLanguage != snapshot.ThermalLanguage) settings.ThermalLanguage = snapshot.ThermalLanguage;
        if (settings.BarcodeDpi != snapshot.Dpi) settings.BarcodeDpi = snapshot.Dpi;
        if (settings.LabelGap != snapshot.GapMm) settings.LabelGap = snapshot.GapMm;
        if (settings.LabelPaperWidth != snapshot.LabelWidthMm) settings.LabelPaperWidth = snapshot.LabelWidthMm;
        if (settings.LabelPaperHeight != snapshot.LabelHeightMm) settings.LabelPaperHeight = snapshot.LabelHeightMm;
        if (settings.ThermalPrinterCalibrations != snapshot.Calibrations) settings.ThermalPrinterCalibrations = snapshot.Calibrations;
        if (settings.BarcodeLabelImageWidth != snapshot.BarcodeImageWidth) settings.BarcodeLabelImageWidth = snapshot.BarcodeImageWidth;
        if (settings.BarcodeLabelImageHeight != snapshot.BarcodeImageHeight) settings.BarcodeLabelImageHeight = snapshot.BarcodeImageHeight;
    }

    public static LabelPrinterType? DetectType(LabelPrinterConfig config)
    {
        // Media mode is checked before language, so an A4 config is A4 even when a thermal
        // language is stored.
        if (string.Equals(config.MediaMode, "A4", StringComparison.OrdinalIgnoreCase))
            return LabelPrinterType.A4;

        // El idioma guardado puede venir sin normalizar:
        var rawLanguage = config.ThermalLanguage.Trim();
        // ThermalLanguage must be non-null for the Trim above; Read and the wizard's ToConfig
        // always supply a value. Matching ignores case, so "Zpl" also gives Zebra.
        if (rawLanguage.Equals("ZPL", StringComparison.OrdinalIgnoreCase))
            return LabelPrinterType.Zebra;
        if (rawLanguage.Equals("TSPL", StringComparison.OrdinalIgnoreCase))
            return LabelPrinterType.Xprinter;

        // Sin lenguaje térmico (vacío o "None") se imprime por el driver de Windows; el ancho de
        // papel alcanza para diferenciar rollo de 58 de rollo de 80. Cualquier otro valor no se reconoce:
        if (!IsWindowsDriver(rawLanguage))
            return null;
        // The boundary is inclusive: a width of 58 mm gives Roll58, and 59 or more gives Roll80,
        // so 80 x 30 gives Roll80.
        return config.LabelWidthMm <= 58 ? LabelPrinterType.Roll58 : LabelPrinterType.Roll80;
    }

    /// <summary>Devuelve la impresora instalada más adecuada para el tipo elegido, o null si no
    /// hay ninguna que pueda identificarse automáticamente.</summary>
    /// <param name="currentPrinter">La impresora ya elegida; si sigue instalada, se prefiere.</param>
    public static string? SuggestPrinter(LabelPrinterType type, IReadOnlyList<string> installed, string? currentPrinter)
    {
        // The current printer is matched ignoring case and surrounding spaces. The installed entry
        // is returned, not the stored text, so its casing comes from the installed list.
        if (!string.IsNullOrWhiteSpace(currentPrinter))
        {
            var current = installed.FirstOrDefault(p =>
                string.Equals(p, currentPrinter.Trim(), StringComparison.OrdinalIgnoreCase));
            if (current is not null) return current;
        }

        // Keywords are tested as case-insensitive substrings, so "58" picks any printer whose name
        // contains 58, and the first printer in list order that matches wins. A4 has no keywords
        // and yields null unless the current printer is installed.
        string[] keywords = type switch
        {
            LabelPrinterType.Zebra => ["zebra", "zdesigner"],
            LabelPrinterType.Xprinter => ["xp-", "xprinter"],
            LabelPrinterType.Roll58 => ["58"],
            LabelPrinterType.Roll80 => ["80"],
            _ => []
        };
        return installed.FirstOrDefault(p => keywords.Any(k => p.Contains(k, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Mueve 0,5 mm en la dirección indicada; devuelve null cuando el resultado es 0.</summary>
    public static float? NextHorizontalShiftMm(float? current, int direction)
    {
        // Siempre sobre decimales, para no acumular errores de redondeo:
        decimal next = (decimal)(current ?? 0f) + Math.Sign(direction) * 0.5m;
        // A zero result becomes null, so stepping back to the origin clears the stored shift. Only
        // the sign of direction matters: from 0.5 with -3 the result is 0 and null is returned;
        // from null with +1 it is 0.5; direction 0 returns the current value, or null if that was
        // null.
        return next == 0m ? null : (float)next;
    }

    public static float? NudgeHorizontalShift(string printerName, int direction)
    {
        // A blank printer name changes nothing and returns null, the same result as a shift that
        // returned to zero.
        if (string.IsNullOrWhiteSpace(printerName)) return null;

        // Reads the stored shift for this printer, steps it, and stores the result, which is null
        // when it reaches zero. The returned value is the one that was stored.
        var shift = NextHorizontalShiftMm(PrintHelpers.GetHorizontalShiftMm(printerName), direction);
        PrintHelpers.SetHorizontalShiftMm(printerName, shift);
        return shift;
    }

    public static string FormatShiftMm(float? shiftMm)
    {
        // Null and zero both show as "0 mm" with no sign.
        if (shiftMm is null or 0) return "0 mm";

        // es-AR formatting uses a decimal comma, and "0.##" keeps at most two decimals. So 1.5
        // becomes "+1,5 mm" and -0.5 becomes "-0,5 mm", with the minus sign coming from the number
        // itself.
        var text = shiftMm.Value.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("es-AR"));
        return (shiftMm > 0 ? "+" : string.Empty) + text + " mm";
    }

    /// <summary>Solo se calibra cuando se imprime por el driver de Windows (sin lenguaje térmico).</summary>
    public static bool SupportsCalibration(string? thermalLanguage) =>
        IsWindowsDriver(thermalLanguage);

    public static bool UsesPreview(Settings settings)
    {
        // True for A4 media or for a roll printed through the Windows driver; a roll using ZPL or
        // TSPL returns false.
        return BarcodePrintSettingsHelper.UsesA4Media(settings) || IsWindowsDriver(settings.ThermalLanguage);
    }

    /// <summary>El asistente se ofrece cuando todavía no hay impresora de etiquetas configurada.</summary>
    public static bool ShouldOfferWizard(Settings settings) =>
        string.IsNullOrWhiteSpace(BarcodePrintSettingsHelper.GetPrinterName(settings));

    /// <summary>Verifica un tamaño antes de guardarlo; devuelve el mensaje de error o null si es válido.</summary>
    public static string? ValidateLabelSize(string mediaMode, int widthMm, int heightMm)
    {
        // Zero or negative sizes are rejected before any media check.
        if (widthMm <= 0 || heightMm <= 0) return "Ingresá un tamaño válido para la etiqueta.";

        var isA4 = string.Equals(mediaMode, "A4", StringComparison.OrdinalIgnoreCase);

        if (isA4 && widthMm > 210) return "La etiqueta no puede ser más ancha que una hoja A4.";
        if (isA4 && heightMm > 297) return "La etiqueta no puede ser más alta que una hoja A4.";
        // Roll labels get only a 190 mm height cap and no width limit. A4 labels are checked
        // against the 210 x 297 mm sheet, so 220 x 100 on A4 fails on width.
        if (!isA4 && heightMm > 190) return "La etiqueta no puede ser más alta que 190 mm.";

        return null;
    }

    /// <summary>
    /// Null, blank and "None" in any casing, with or without surrounding spaces, all mean the
    /// Windows driver; any other value, ZPL and TSPL included, does not.
    /// </summary>
    private static bool IsWindowsDriver(string? thermalLanguage) =>
        string.IsNullOrWhiteSpace(thermalLanguage)
        || thermalLanguage.Trim().Equals("None", StringComparison.OrdinalIgnoreCase);
}
