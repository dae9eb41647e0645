using System.Collections.Generic;

namespace sistemaStock.Helpers;

public static class GeminiIntegrationInfo
{
    public const string ChatBenefit =
        "Centro de consultas IA: te explica cómo usar PRIRATO y responde consultas de tu negocio, como cuánto vendiste este mes.";

    public const string InvoiceBenefit =
        "Facturas de compra con IA: subís la foto o el PDF de la factura y carga los productos por vos.";

    public const string CostNote =
        "Incluido sin costo de JalraFen Sistemas. El uso lo cobra Google según tu clave.";

    public const string InvoiceShortcutLabel = "Ir a Facturas de compra";

    public static GeminiIntegrationCard Describe(
        bool enabled,
        bool hasKey,
        bool modoIndumentaria)
    {
        GeminiIntegrationState estado;
        string estadoTexto;

        // Disabled takes precedence, so a stored key never activates the card while the feature is
        // turned off on this PC.
        if (!enabled)
        {
            estado = GeminiIntegrationState.Disabled;
            estadoTexto = "Desactivado en esta PC";
        }
        else if (!hasKey)
        {
            estado = GeminiIntegrationState.MissingKey;
            estadoTexto = "Falta cargar la clave";
        }
        else
        {
            estado = GeminiIntegrationState.Active;
            estadoTexto = "Activo";
        }

        // Clothing mode drops the invoice benefit, matching OffersInvoiceShortcut, which never
        // offers the shortcut in that mode.
        IReadOnlyList<string> beneficios = modoIndumentaria
            ? new string[] { ChatBenefit }
            : new string[] { ChatBenefit, InvoiceBenefit };

        return new GeminiIntegrationCard(
            estado,
            estadoTexto,
            beneficios,
            estado == GeminiIntegrationState.Active);
    }

    /// <summary>
    /// El atajo a la factura con IA solo tiene sentido fuera de indumentaria
    /// y con un usuario que pueda operar el stock.
    /// </summary>
    public static bool OffersInvoiceShortcut(bool modoIndumentaria, bool canUseStock)
        => !modoIndumentaria && canUseStock;

    /// <summary>
    /// Detecta las respuestas que hablan de la factura de compra con IA para mostrar el
    /// atajo a la pantalla. Busca palabras sueltas, no la frase exacta: el modelo no repite
    /// el texto y a veces habla de la funcionalidad sin nombrarla de esa manera.
    /// </summary>
    public static bool IsAboutPurchaseInvoices(string prompt, string answer)
    {
        // The newline keeps a phrase from matching across the prompt and answer boundary. The two
        // texts are still searched together, so each word may come from either side.
        string normalizado = Normalize(prompt) + "\n" + Normalize(answer);
        if (normalizado.Contains("facturas de compra") || normalizado.Contains("factura de compra"))
            return true;

        // Fallback for wording that does not match: "factura" in the question plus "proveedor" in
        // the answer is enough.
        return normalizado.Contains("factura") && normalizado.Contains("proveedor");
    }

    private static string Normalize(string? value)
    {
        // Null or blank text becomes empty, so a missing answer only lets the prompt decide.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // FormD splits accented letters into a base letter plus a mark, and the loop drops the
        // marks, so "Facturación" becomes "facturacion". This lets plain-ASCII phrases match.
        string normalized = value.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        System.Text.StringBuilder builder = new(normalized.Length);
        foreach (char character in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }
}
