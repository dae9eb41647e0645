/*
 * Supplies fallback service implementations that answer each call with a fixed failure result, two
 * WPF ICommand implementations, a lenient decimal parser, a binding converter built on that
 * parser, and an ObservableCollection that swaps its whole contents with one notification.
 * NumeroFlexibleConverter formats decimals with es-AR rules for display and sends edited text back
 * through NumberParsingHelper.TryParseDecimalFlexible. The parser runs its stages in a fixed
 * order: whitespace removal, choosing which separator is the decimal point, rewriting to an
 * invariant string, then culture-based parse attempts. AsyncRelayCommand shares one busy flag
 * between CanExecute and Execute.
 */
using System;
using System.Globalization;
using System.Windows.Data;
namespace sistemaStock.Helpers;

using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Data;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Security.Principal;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Globalization;
using sistemaStock.Models;
using sistemaStock.Services;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using System.Collections.Specialized;

/// <summary>
/// Each query or generation method completes at once with a message telling the user the service is
/// unavailable, and the cache and quota methods do nothing.
/// </summary>
internal class NullGeminiService : IGeminiService
{
    public Task<QueryResult> ProcesarConsultaAsync(
        string consulta,
        CancellationToken cancellationToken = default,
        string previousContext = null)
        => Task.FromResult(new QueryResult("Servicio IA no disponible. Revisa la configuración de la API Key en Ajustes.", ReportType.None, null));

    public Task<string> GenerateContentDirectAsync(
        string prompt,
        CancellationToken cancellationToken = default,
        string context = null,
        bool pureMode = false)
        => Task.FromResult("Servicio IA no disponible. Presione el boton de volver y asegurese de ingresar correctamente su Clave API.");

    public Task<string> GenerateContentWithMediaAsync(
        string prompt,
        System.Collections.Generic.IReadOnlyList<MediaAttachment> attachments,
        CancellationToken cancellationToken = default,
        string context = null,
        bool pureMode = false)
        => Task.FromResult("Servicio IA no disponible. Presione el boton de volver y asegurese de ingresar correctamente su Clave API.");

    public Task<QueryResult> GenerateContentWithSqlPlanAsync(
        string consulta,
        CancellationToken cancellationToken = default,
        string previousContext = null)
        => Task.FromResult(new QueryResult("Consultas IA con SQL seguro no disponibles. Configurá la API Key e intentá de nuevo.", ReportType.None, null));
    public void InvalidateProductCache() { }
    public void ReapplyQuotaFromPlan() { }
}


/// <summary>
/// Issuing and query methods complete with Ok or Success set to false and the stored error text,
/// and the prefetch method completes without doing any work.
/// </summary>
internal class NullAfipService : IAfipService
{
    private readonly string _error;
    /// <summary>
    /// A null or blank message falls back to the default text, and any other message is stored
    /// trimmed, so "  sin certificado " becomes "sin certificado".
    /// </summary>
    public NullAfipService(string errorMsg = null) => _error = string.IsNullOrWhiteSpace(errorMsg) ? "Servicio ARCA no configurado" : errorMsg.Trim();

    /// <summary>
    /// Builds the failure response shared by the three issuing methods: voucher number 0, no CAE,
    /// expiry or result, and an empty observation list. Only the error text and the note kind vary.
    /// </summary>
    private static AfipFacturaResponse CrearRespuesta(string error, AfipNotaTipo tipoNota = sistemaStock.Models.AfipNotaTipo.Ninguna)
        => new(
            Ok: false,
            ErrorMsg: error,
            NumeroCbteGenerado: 0,
            Cae: null,
            VtoCae: null,
            Resultado: null,
            TipoNota: tipoNota,
            Observaciones: Array.Empty<string>());

    /// <summary>
    /// Echoes the request's TipoNota, so the failure response reports the same note kind the caller
    /// asked for.
    /// </summary>
    public Task<AfipFacturaResponse> EmitirFacturaAsync(AfipFacturaRequest req, CancellationToken ct = default)
        => Task.FromResult(CrearRespuesta(_error, req.TipoNota));

    public Task<AfipFacturaResponse> EmitirNotaCreditoAsync(AfipFacturaRequest req, CancellationToken ct = default)
        => Task.FromResult(CrearRespuesta(_error, sistemaStock.Models.AfipNotaTipo.Credito));

    public Task<AfipFacturaResponse> EmitirNotaDebitoAsync(AfipFacturaRequest req, CancellationToken ct = default)
        => Task.FromResult(CrearRespuesta(_error, sistemaStock.Models.AfipNotaTipo.Debito));

    /// <summary>
    /// Reports the lookup as failed and not existing, but copies back the requested point of sale,
    /// type and number, so the caller can still tell which voucher was queried.
    /// </summary>
    public Task<AfipComprobanteDetalle> ConsultarComprobanteAsync(int puntoVenta, int tipoComprobanteAfip, long numeroComprobante, CancellationToken ct = default)
        => Task.FromResult(new AfipComprobanteDetalle(
            Success: false,
            Existe: false,
            Mensaje: _error,
            Cae: null,
            TipoComprobante: tipoComprobanteAfip,
            PuntoVenta: puntoVenta,
            NumeroComprobante: numeroComprobante,
            VencimientoCae: null,
            FechaComprobante: null,
            ImporteTotal: null,
            ComprobantesAsociados: Array.Empty<CbteAsoc>(),
            Observaciones: Array.Empty<string>(),
            TipoDocReceptor: null,
            NumeroDocReceptor: null));

    public Task PrefetchProximoComprobanteAsync(int tipoCbte, CancellationToken ct = default)
        => Task.CompletedTask;

    /// <summary>
    /// Completes with a null status rather than a status object, so callers reading the result must
    /// handle null.
    /// </summary>
    public Task<AfipHealthStatus> ConsultarEstadoServiciosAsync(CancellationToken ct = default)
        => Task.FromResult<AfipHealthStatus>(null);
}

/// <summary>
/// Runs an asynchronous delegate and reports itself as not executable while a previous run is still
/// awaiting, so a second invocation during a run is ignored.
/// </summary>
public class AsyncRelayCommand<T> : ICommand
{
    private readonly Func<T, Task> _execute;
    private readonly Predicate<T> _canExecute;
    /// <summary>
    /// Set only while Execute awaits the delegate and read by CanExecute, so both the guard in
    /// Execute and any bound controls see the busy state.
    /// </summary>
    private bool _isExecuting;

    public AsyncRelayCommand(Func<T, Task> execute, Predicate<T> canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool CanExecute(object parameter)
    {
        // The busy state overrides the predicate, and with no predicate the command is enabled
        // whenever it is idle. The parameter is cast to T before the predicate sees it.
        return !_isExecuting && (_canExecute?.Invoke((T)parameter) ?? true);
    }

    /// <summary>
    /// The method is async void because ICommand.Execute returns void. Exceptions from the delegate
    /// are not caught here; the finally block only restores the busy flag.
    /// </summary>
    public async void Execute(object parameter)
    {
        // The guard is checked again because Execute can be called directly, not only through a
        // bound control that honours CanExecute.
        if (!CanExecute(parameter))
        {
            return;
        }

        try
        {
            // The scope is disposed when the try block exits, after the awaited delegate finishes
            // or throws, so the whole run happens inside it.
            using var incidentScope = IncidentOperationContext.Begin();
            _isExecuting = true;
            RaiseCanExecuteChanged();
            await _execute((T)parameter);
        }
        finally
        {
            _isExecuting = false;
            RaiseCanExecuteChanged();
        }
    }

    public event EventHandler CanExecuteChanged;

    protected virtual void OnCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public void RaiseCanExecuteChanged()
    {
        // Posts the notification to the UI dispatcher, so this can be called from any thread. If
        // there is no current Application, no one is notified.
        Application.Current?.Dispatcher.InvokeAsync(OnCanExecuteChanged);
    }
}

/// <summary>
/// A synchronous command that is always enabled. Its CanExecuteChanged accessors discard handlers
/// because its state never changes.
/// </summary>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T> _exec;
    public RelayCommand(Action<T> exec) => _exec = exec;
    public bool CanExecute(object p) => true;
    public void Execute(object p) => _exec((T)p);
    public event EventHandler CanExecuteChanged { add { } remove { } }
}

public static class NumberParsingHelper
{
    /// <summary>
    /// In this general parse, a lone dot followed by exactly three digits, with a nonzero digit
    /// before it, is read as a thousands separator, so "1.234" gives 1234.
    /// </summary>
    public static bool TryParseDecimalFlexible(string text, out decimal value)
        => TryParseDecimalFlexibleInternal(text, out value, forceDotAsDecimal: false);

    /// <summary>
    /// In this quantity parse, a single dot is always the decimal point, so "1.234" gives 1.234.
    /// </summary>
    public static bool TryParseCantidad(string text, out decimal value)
        => TryParseDecimalFlexibleInternal(text, out value, forceDotAsDecimal: true);

    private static bool TryParseDecimalFlexibleInternal(string text, out decimal value, bool forceDotAsDecimal)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var normalized = NormalizeNumericInput(text, forceDotAsDecimal);
        // Null means the separators formed an impossible pattern, such as "1,23,4". The parse then
        // fails without trying any fallback.
        if (normalized == null)
            return false;
        if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
            return true;

        // The fallbacks run only when the normalized string fails. First es-AR is tried on the
        // normalized text. Then the raw text is tried with NumberStyles.Any, which also accepts
        // currency symbols, parentheses and exponents, under es-AR, the current culture and
        // finally the invariant culture.
        var ar = CultureInfo.GetCultureInfo("es-AR");

        if (decimal.TryParse(normalized, NumberStyles.Number, ar, out value))
            return true;

        if (decimal.TryParse(text, NumberStyles.Any, ar, out value))
            return true;

        if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
            return true;

        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Sentinel returned by DetermineDecimalIndex when the separators are invalid. By contrast, -1
    /// means there is no decimal point.
    /// </summary>
    private const int InvalidSeparators = -2;

    private static string NormalizeNumericInput(string input, bool forceDotAsDecimal)
    {
        var trimmed = input.Trim();
        if (trimmed.Length == 0)
            return trimmed;

        // Removes every whitespace character, including inner ones, so "1 234,5" becomes "1234,5".
        var noSpaces = new System.Text.StringBuilder(trimmed.Length);
        foreach (var ch in trimmed)
        {
            if (!char.IsWhiteSpace(ch))
                noSpaces.Append(ch);
        }

        var cleaned = noSpaces.ToString();
        var decimalIndex = DetermineDecimalIndex(cleaned, forceDotAsDecimal);
        if (decimalIndex == InvalidSeparators)
            return null;

        var builder = new System.Text.StringBuilder(cleaned.Length);
        // Keeps only the separator at decimalIndex, rewritten as '.', and drops all others as
        // grouping. For example, "1.234,56" has decimalIndex 5 and becomes "1234.56".
        for (int i = 0; i < cleaned.Length; i++)
        {
            var ch = cleaned[i];
            if (ch == '.' || ch == ',')
            {
                if (i == decimalIndex)
                    builder.Append('.');
                continue;
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }

    private static int DetermineDecimalIndex(string cleaned, bool forceDotAsDecimal)
    {
        var comma = cleaned.LastIndexOf(',');
        var dot = cleaned.LastIndexOf('.');

        // When both kinds are present, the rightmost one is the decimal point: "1,234.56" picks
        // the dot and "1.234,56" picks the comma. The grouping on the left is not checked.
        if (comma >= 0 && dot >= 0)
            return Math.Max(comma, dot);

        if (comma >= 0)
        {
            // Two or more commas can only be grouping, as in "1,234,567", which yields -1. A
            // single comma is always the decimal point, so "1,5" gives 1.5.
            if (CountOccurrences(cleaned, ',') != 1)
                return ThousandsGroupsOrInvalid(cleaned, ',');
            return comma;
        }

        if (dot >= 0)
        {
            // Several dots are handled like several commas, so "1.234.567" gives 1234567 and
            // "1.2.3" is invalid.
            if (CountOccurrences(cleaned, '.') > 1)
                return ThousandsGroupsOrInvalid(cleaned, '.');
            if (forceDotAsDecimal)
                return dot;
            // "0.500" keeps its dot as the decimal point because no nonzero digit comes before it,
            // while "2.500" is treated as 2500.
            if (!ShouldTreatAsThousandsSeparator(cleaned, dot))
                return dot;
            return -1;
        }

        return -1;
    }

    /// <summary>
    /// Accepts only a first group that ends in a digit, followed by groups of exactly three digits.
    /// Input such as ",000,000", with an empty first group, and "12,5,000" are rejected.
    /// </summary>
    private static int ThousandsGroupsOrInvalid(string cleaned, char separator)
    {
        var parts = cleaned.Split(separator);
        if (parts[0].Length == 0 || !char.IsDigit(parts[0][^1]))
            return InvalidSeparators;

        for (int i = 1; i < parts.Length; i++)
        {
            if (parts[i].Length != 3)
                return InvalidSeparators;

            for (int j = 0; j < parts[i].Length; j++)
            {
                if (!char.IsDigit(parts[i][j]))
                    return InvalidSeparators;
            }
        }

        return -1;
    }

    private static int CountOccurrences(string text, char value)
    {
        var count = 0;
        foreach (var ch in text)
        {
            if (ch == value)
                count++;
        }

        return count;
    }

    /// <summary>
    /// True only when the separator is neither first nor last, exactly three digits and nothing
    /// else follow it, and some nonzero digit comes before it.
    /// </summary>
    private static bool ShouldTreatAsThousandsSeparator(string cleaned, int separatorIndex)
    {
        if (separatorIndex <= 0 || separatorIndex >= cleaned.Length - 1)
            return false;

        var digitsAfter = 0;
        for (int i = separatorIndex + 1; i < cleaned.Length; i++)
        {
            if (!char.IsDigit(cleaned[i]))
                return false;
            digitsAfter++;
        }

        if (digitsAfter != 3)
            return false;

        var hasLeadingDigit = false;
        for (int i = 0; i < separatorIndex; i++)
        {
            var ch = cleaned[i];
            if (char.IsDigit(ch) && ch != '0')
            {
                hasLeadingDigit = true;
                break;
            }
        }

        return hasLeadingDigit;
    }
}

/// <summary>
/// A two-way binding converter: it displays numbers with es-AR formatting and reads edited text
/// back with the flexible parser.
/// </summary>
public class NumeroFlexibleConverter : IValueConverter
{
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-AR");

    public object Convert(object value, Type target, object parameter, CultureInfo culture)
    {
        if (value is null || value is DBNull)
            return string.Empty;

        // Any IConvertible value, such as an int, double or string, is converted to decimal first.
        // The binding's culture argument is ignored here and below.
        decimal dec = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

        if (parameter is string fmt && !string.IsNullOrWhiteSpace(fmt))
            return dec.ToString(fmt, Cultura);

        // Values whose fraction is below 0.0001 show no decimals: 1234 gives "1.234" and 1234.5
        // gives "1.234,50".
        var format = Math.Abs(dec % 1m) < 0.0001m ? "N0" : "N2";
        return dec.ToString(format, Cultura);
    }

    public object ConvertBack(object value, Type target, object parameter, CultureInfo culture)
    {
        if (value is null)
            return 0m;

        string text = value.ToString().Trim();
        if (string.IsNullOrWhiteSpace(text))
            return 0m;

        // Text that cannot be parsed is written back as 0m rather than reported as a conversion
        // error.
        if (!NumberParsingHelper.TryParseDecimalFlexible(text, out decimal parsed))
            return 0m;

        if (target == typeof(int) || target == typeof(long) || target == typeof(short))
        {
            // Math.Round on a decimal rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4
            // before the change to the integral target type.
            var rounded = Math.Round(parsed);
            return System.Convert.ChangeType(rounded, target, CultureInfo.InvariantCulture);
        }

        return System.Convert.ChangeType(parsed, target, CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// An ObservableCollection that can replace all its items with a single Reset notification instead
/// of one event per removed and added item.
/// </summary>
internal sealed class ObservableRangeCollection<T> : ObservableCollection<T>
{
    public void ReplaceRange(System.Collections.Generic.IEnumerable<T> items)
    {
        // Applies the base class's guard against changing the collection from inside its own
        // CollectionChanged handlers.
        CheckReentrancy();
        // Editing the inner Items list bypasses the per-item notifications. The three events below
        // then announce the change once.
        Items.Clear();
        foreach (var item in items)
            Items.Add(item);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        // "Item[]" is the indexer property name that bindings watch, so indexer-based bindings
        // refresh along with Count.
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
