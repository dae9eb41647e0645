/*
 * Maps a payment method name to a Material Design icon kind by trimming the name and matching it
 * case-insensitively against fixed Spanish labels.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MaterialDesignThemes.Wpf;

namespace sistemaStock.Converters
{
    /// <summary>
    /// Convierte el método de pago en el <see cref="PackIconKind"/> Material Design correspondiente.
    /// </summary>
    public sealed class PaymentMethodIconKindConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var method = (value as string)?.Trim() ?? string.Empty;

            // Pagos mixtos: "Efectivo + Transferencia" → ícono genérico con monedas
            if (method.Contains(" + ", StringComparison.Ordinal))
                return PackIconKind.CurrencyUsd;

            // Matching is exact after lowercasing, so accents matter: "Débito" maps to
            // PaymentCard, but "Debito", null or any unknown name falls back to CashPlus.
            return method.ToLowerInvariant() switch
            {
                "efectivo"           => PackIconKind.Cash,
                "transferencia"      => PackIconKind.BankTransfer,
                "cuenta corriente"   => PackIconKind.NotebookCheck,
                "qr"                 => PackIconKind.QrcodeScan,
                "qr mercado pago"    => PackIconKind.WalletOutline,
                "débito"             => PackIconKind.PaymentCard,
                "crédito"            => PackIconKind.CreditCard,
                "nfc"                => PackIconKind.Wireless,
                _                    => PackIconKind.CashPlus
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
