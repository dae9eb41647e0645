using System.Globalization;

namespace sistemaStock.Helpers;

/// <summary>
///     Centraliza el vínculo verificable entre códigos de barras representaciones
///     GS1 equivalentes. Las ofertas de mercado nunca aportan un código equivalente
///     que justifique comparar precios entre productos.
/// </summary>
public static class MarketProductIdentity
{
    /// <summary>
    /// Accepts GTIN-8/12/13/14 of digits only, not all zeros, with a valid check digit and outside
    /// restricted and internal-use prefixes.
    /// </summary>
    public static bool IsGlobalTradeCode(string? code)
    {
        if (code is null || code.Length is not (8 or 12 or 13 or 14)) return false;
        if (code.Any(c => c is < '0' or > '9') || code.All(c => c == '0')) return false;
        int sum = 0;
        int weight = 3;
        // Weights alternate 3,1 starting from the digit left of the check digit.
        for (int i = code.Length - 2; i >= 0; i--)
        {
            sum += (code[i] - '0') * weight;
            weight = weight == 3 ? 1 : 3;
        }
        // For "4006381333931" the weighted sum is 89, so the check digit must be 1.
        if ((10 - sum % 10) % 10 != code[^1] - '0') return false;
        // GTIN-8 codes starting with 0 or 2 are restricted-use.
        if (code.Length == 8) return code[0] is not ('0' or '2');
        // Codes are normalized to 13 digits so prefixes compare uniformly.
        string gtin = code.Length switch
        {
            12 => "0" + code,
            14 => code[1..],
            _ => code
        };
        int prefix = int.Parse(gtin[..3], CultureInfo.InvariantCulture);
        return prefix is not ((>= 20 and <= 29) or (>= 40 and <= 49) or (>= 200 and <= 299) or (>= 980 and <= 999));
    }

    /// <summary>
    /// Codes match when equal after left-padding to 14 digits, so a UPC-A matches its EAN-13 form.
    /// </summary>
    public static bool Matches(string requestedCode, string offeredCode) =>
        IsGlobalTradeCode(requestedCode) &&
        IsGlobalTradeCode(offeredCode) &&
        string.Equals(requestedCode.PadLeft(14, '0'), offeredCode.PadLeft(14, '0'), StringComparison.Ordinal);
}
