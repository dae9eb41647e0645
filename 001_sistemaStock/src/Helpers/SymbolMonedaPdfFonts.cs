namespace sistemaStock.Helpers;

/// <summary>
/// Currency prefix that the PDF fonts can draw: "US$" for dollars, "$" for the local currency and
/// the currency code followed by a space for any other.
/// </summary>
public static class SymbolMonedaPdfFonts
{
    public static string agregarSymbol(string? moneda)
    {
        if (CurrencyFormatter.IsUsdCurrency(moneda))
            return "US$";
        if (CurrencyFormatter.IsLocalCurrency(moneda))
            return "$";
        return CurrencyFormatter.GetDisplayCode(moneda) + " ";
    }
}
