/*
 * Fills in and normalizes the barcode-printing fields of a Settings object, and reads the
 * effective printer and media from it. EnsureInitialized changes settings in place and returns
 * true only if some field changed, so the caller knows whether to save. UsesA4Media and
 * GetPrinterName apply the same fallbacks without writing anything.
 */
using System;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

public static class BarcodePrintSettingsHelper
{
    public const string RollMedia = "ROLL";
    public const string A4Media = "A4";

    public static bool EnsureInitialized(Settings settings)
    {
        var changed = false;
        // The barcode printer takes the general PrinterName only while its own name is blank.
        if (string.IsNullOrWhiteSpace(settings.BarcodePrinterName) && !string.IsNullOrWhiteSpace(settings.PrinterName))
        {
            settings.BarcodePrinterName = settings.PrinterName;
            changed = true;
        }

        var normalizedMedia = settings.BarcodeMediaMode?.Trim().ToUpperInvariant() ?? string.Empty;
        if (normalizedMedia != RollMedia && normalizedMedia != A4Media)
        {
            // Any media value other than ROLL or A4 after trimming and uppercasing, null included,
            // is replaced: A4 when PaperWidth is 208 to 212 inclusive, otherwise ROLL. A value
            // like " a4 " counts as valid and stays stored as written.
            settings.BarcodeMediaMode = IsLegacyA4(settings) ? A4Media : RollMedia;
            changed = true;
        }

        var modeloGuardado = settings.BarcodeLabelModel;
        // A blank model is left as it is, while the talle style below is normalized even when it
        // is null.
        if (!string.IsNullOrWhiteSpace(modeloGuardado))
        {
            var modeloNormalizado = BarcodeLabelLayouts.NormalizeModelo(modeloGuardado);
            if (!string.Equals(modeloGuardado, modeloNormalizado, StringComparison.Ordinal))
            {
                settings.BarcodeLabelModel = modeloNormalizado;
                changed = true;
            }
        }

        var talleEstiloNormalizado = BarcodeLabelLayouts.NormalizeTalleEstilo(settings.BarcodeTalleEstilo);
        if (!string.Equals(settings.BarcodeTalleEstilo, talleEstiloNormalizado, StringComparison.Ordinal))
        {
            settings.BarcodeTalleEstilo = talleEstiloNormalizado;
            changed = true;
        }

        return changed;
    }

    public static bool UsesA4Media(Settings settings)
    {
        var mediaMode = settings.BarcodeMediaMode?.Trim().ToUpperInvariant() ?? string.Empty;
        if (mediaMode == A4Media)
        {
            return true;
        }

        if (mediaMode == RollMedia)
        {
            return false;
        }

        // This line is only reached when the stored mode is neither A4 nor ROLL; for example, a
        // PaperWidth of 210 yields true.
        return IsLegacyA4(settings);
    }

    public static string GetPrinterName(Settings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.BarcodePrinterName))
        {
            return settings.BarcodePrinterName.Trim();
        }

        return settings.PrinterName?.Trim() ?? string.Empty;
    }

    private static bool IsLegacyA4(Settings settings)
        => settings.PaperWidth >= 208 && settings.PaperWidth <= 212;
}
