/*
 * Builds redacted incident snapshots from an optional exception plus caller context, then
 * serializes them to JSON and reduces them to a fingerprint that groups repeats of one failure.
 * The constructor reduces each input to bounded codes, whitelisted numbers, hashed or normalized
 * ids and redacted text, and it filters the pluggable diagnostics source through a key allow-list.
 * A process-wide queue of at most 64 entries, guarded by one lock, records each observation's
 * Module/Action/Result code, and later observations with the same operation id read those entries
 * back as breadcrumbs. IncidentOperationContext supplies that id through an async-local chain of
 * scopes. IncidentReport and IncidentDelivery carry the aggregated mail bucket and the outcome of
 * a send.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Unicode;

namespace sistemaStock.Helpers;

/// <summary>Snapshot operativo sanitizado para salud agregada del opt-in de incidentes.</summary>
public sealed class IncidentObservation
{
    /// <summary>
    /// Guards History. The constructor and RecentCodes both take this lock because Queue is not
    /// thread-safe.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Holds the newest 64 codes with their operation ids. Entries enqueued with a null operation
    /// never match a breadcrumb lookup, which always compares against a non-null id.
    /// </summary>
    private static readonly Queue<(string Operation, string Code)> History = new();

    /// <summary>
    /// Read only when an exception is present. Its entries are filtered by DiagnosticKeys or the
    /// "Mirror." prefix, and a throwing provider yields UI=Unavailable instead of propagating.
    /// </summary>
    public static Func<IReadOnlyDictionary<string, string>>? DiagnosticsProvider { get; set; }

    public string Module { get; }
    public string Action { get; }
    public string? Result { get; }
    public string? Entity { get; }
    public string? EntityId { get; }
    public string? OperationId { get; }
    public string CorrelationSource { get; }
    public long? DurationMs { get; }
    public string Description { get; }
    public string Message { get; }
    public IReadOnlyDictionary<string, string> Extra { get; }
    public IReadOnlyDictionary<string, string> Diagnostics { get; }
    public IReadOnlyList<string> Breadcrumbs { get; }
    public string Cause { get; }
    /// <summary>
    /// The initializer runs before the constructor body, so this is the creation time of the
    /// snapshot.
    /// </summary>
    public DateTime Utc { get; } = DateTime.UtcNow;
    /// <summary>
    /// Private fields are not serialized by JsonSerializer, so this hash feeds Fingerprint without
    /// appearing in BuildBody's JSON.
    /// </summary>
    private readonly string normalizedCause;

    private IncidentObservation(Exception? ex, string module, string action,
        string? result, string? operationId, string? entity, string? entityId,
        long? durationMs, IDictionary<string, string>? extra, string? description)
    {
        Module = Code(module);
        Action = Code(action);
        // Code returns "Omitted" rather than null for a rejected value, so Result is null only
        // when the caller passed none.
        Result = result is null ? null : Code(result);
        Entity = entity is null ? null : Code(entity);
        EntityId = SafeId(entityId);
        OperationId = IncidentOperationContext.Resolve(ex, operationId);
        // Follows the same priority as Resolve. An explicit id counts only when SafeId accepts it,
        // so an empty string falls through: with a scope open the source becomes "Scope".
        CorrelationSource = SafeId(operationId) is not null ? "Explicit"
            : IncidentOperationContext.CurrentId is not null ? "Scope"
            : ex is not null ? "Exception" : "None";
        // Bounds the duration to between zero and one day in milliseconds; for example -5 becomes
        // 0 and 90,000,000 becomes 86,400,000.
        DurationMs = durationMs is null ? null : Math.Clamp(durationMs.Value, 0, 86_400_000);
        Description = SafeText(description, 200);
        Message = ex is null ? string.Empty : SafeText(DescribeMessages(ex), 400);
        var safe = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // At most 64 incoming pairs are examined. A pair that matches no rule below is dropped
        // silently. Key checks are exact and case-sensitive, except that TechnicalIdentifier
        // matches the "Id" suffix in any case, but the dictionary ignores case, so keys differing
        // only in case overwrite each other.
        if (extra is not null)
            foreach (var pair in extra.Take(64))
            {
                // Caps accepted entries at 16. Entries added after the loop are outside this cap.
                if (safe.Count >= 16) break;
                // Counter keys accept only plain digits: NumberStyles.None rejects signs, spaces
                // and separators, and "0012" is stored as "12". A value above one billion falls to
                // later branches, none of which take these keys. Because TechnicalIdentifier runs
                // before the EventoId branch, a short EventoId made only of letters, digits,
                // underscore, dot and hyphen is kept as is; only other values reach SafeId and may
                // be hashed.
                if (pair.Key is "Intentos" or "Columnas" or "Cantidad" or "Repeticiones" or "HttpStatus" or "Filas"
                        or "HeartbeatDelayMs" or "SchedulerDelayMs"
                        or "BlockedAttempts1" or "BlockedAttempts2" or "BlockedAttempts3"
                        or "ReservasSinDueno" or "ReservasDeOtraPc" or "ReservasDeEstaPc"
                        or "PendingCommands" or "BlockedCommands" or "VentaEnCursoMin"
                        or "BlockedAgeMin1" or "BlockedAgeMin2" or "BlockedAgeMin3"
                        or "ReservasViejas" or "StockCopiaEdadMin" or "CopiaLocalSinActualizarHoras"
                        or "ReservaViejaEdadHoras"
                    && long.TryParse(pair.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                    && n >= 0 && n <= 1_000_000_000)
                    safe[pair.Key] = n.ToString(CultureInfo.InvariantCulture);
                // Identificadores técnicos operativos: solo letras, dígitos, guion bajo, punto y guion.
                else if (TechnicalIdentifier(pair.Key, pair.Value) is { } technicalId)
                    safe[pair.Key] = technicalId;
                else if (pair.Key == "Engine" && (pair.Value == "SQLite" || pair.Value == "MySQL"
                    || pair.Value == "Sqlite" || pair.Value == "MySql"))
                    safe[pair.Key] = pair.Value;
                else if ((pair.Key == "MySqlNumber" || pair.Key == "SqliteErrorCode"
                    || pair.Key == "SqliteExtendedErrorCode")
                    && pair.Value is not null
                    && long.TryParse(pair.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                    && number >= 0)
                    // Enteros acotados de protocolo/runtime del motor de datos; nunca SQL ni parámetros.
                    safe[pair.Key] = number.ToString(CultureInfo.InvariantCulture);
                else if (pair.Key == "DbExceptionType" && SafeCodeValue(pair.Value) is { } dbType)
                    safe[pair.Key] = dbType;
                else if (pair.Key == "Operation" && SafeCodeValue(pair.Value) is { } dbOperation)
                    safe[pair.Key] = dbOperation;
                // Etiquetas de tipo y motivo de bloqueantes; solo se aceptan con formato de código.
                else if (pair.Key is "BlockedType1" or "BlockedType2" or "BlockedType3"
                    or "BlockedReason1" or "BlockedReason2" or "BlockedReason3"
                    && SafeCodeValue(pair.Value) is { } blockedLabel)
                    safe[pair.Key] = blockedLabel;
                // Indicador si/no de si el último refresco de mantenimiento terminó bien (reporte de salud).
                else if (pair.Key == "UltimoRefrescoOk" && pair.Value is "si" or "no")
                    safe[pair.Key] = pair.Value;
                // Motivo por el que se omitió un refresco, con formato de código.
                else if (pair.Key == "RefrescoOmitido" && SafeCodeValue(pair.Value) is { } omision)
                    safe[pair.Key] = omision;
                else if (pair.Key == "EventoId" && SafeId(pair.Value) is { } eventoId)
                    safe[pair.Key] = eventoId;
                else if (pair.Key == "CartSessionReason"
                    && SafeCartReason(pair.Value) is { } reason)
                    safe[pair.Key] = reason;
            }

        // The reason carried by the exception overrides one supplied through Extra.
        if (ex?.Data["CartSessionReason"] as string is { } cartSessionReason
            && SafeCartReason(cartSessionReason) is { } cartSessionReasonCode)
            safe["CartSessionReason"] = cartSessionReasonCode;
        // Runs after the Extra loop and after the reason taken from the exception, so exception
        // data overwrites same-named Extra keys and can push the total above 16.
        if (ex is not null)
            CopyCartSessionDiagnostics(ex, safe);
        Extra = new ReadOnlyDictionary<string, string>(safe);
        // Structural cause from exception types, HResults and stack frames. It is empty without an
        // exception.
        Cause = ex is null ? "" : TechnicalCause(ex);
        normalizedCause = ex is null ? "" : NormalizeMessages(ex);
        // The provider is consulted only for exceptions, but the result may still be empty.
        Diagnostics = CaptureDiagnostics(ex);
        // Reading breadcrumbs and appending this entry under one lock keeps concurrent
        // constructions from interleaving. It also means this observation never appears in its own
        // breadcrumbs.
        lock (Sync)
        {
            // Breadcrumbs are the earlier codes with the same operation id, oldest first, at most
            // 24. They are empty when there is no id or when the id came from the exception.
            Breadcrumbs = Array.AsReadOnly(OperationId is null || CorrelationSource == "Exception" ? Array.Empty<string>()
                : History.Where(x => x.Operation == OperationId).Select(x => x.Code).TakeLast(24).ToArray());
            // The stored code is, for example, "Ventas/Guardar/Error", or "Ventas/Guardar/" when
            // Result is null. Dequeuing after each enqueue keeps the queue at 64 entries.
            History.Enqueue((CorrelationSource == "Exception" ? null! : OperationId!, Module + "/" + Action + "/" + Result));
            while (History.Count > 64) History.Dequeue();
        }
    }

    /// <summary>
    /// Newest first. The copy is made inside the lock so callers never enumerate the live queue. A
    /// zero or negative count returns an empty array.
    /// </summary>
    internal static IReadOnlyList<string> RecentCodes(int count)
    { lock (Sync) return History.Reverse().Take(count).Select(x => x.Code).ToArray(); }
    /// <summary>
    /// Sole construction path, since the constructor is private.
    /// </summary>
    public static IncidentObservation Create(Exception? ex, string module, string action,
        string? result = null, string? operationId = null, string? entity = null, string? entityId = null,
        long? durationMs = null, IDictionary<string, string>? extra = null, string? description = null)
        => new(ex, module, action, result, operationId, entity, entityId, durationMs, extra, description);

    /// <summary>
    /// Runs the general redactor, then the personal-data patterns, then collapses whitespace runs
    /// to one space before truncating. A 250-character text returns 200 characters plus "…", so the
    /// result can be maxLength + 1 long.
    /// </summary>
    private static string SafeText(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        string text = RedactPersonalData(SafeLogRedactor.RedactText(value));
        text = Regex.Replace(text, @"\s+", " ").Trim();
        return text.Length <= maxLength ? text : text[..maxLength] + "…";
    }

    // Emails/DNI-phone-like tokens are treated as personal data: never stored raw in
    // observation text. The timeout guarantees one hostile persistent text cannot stall
    // the capture path indefinitely.
    private static readonly TimeSpan PersonalDataTimeout = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Applied in order, each pattern working on the previous pattern's output. The lookarounds
    /// keep a match from starting or ending inside a longer word or number: "12345678.5" is left
    /// intact because the dot after the eighth digit blocks the bare-digits pattern.
    /// </summary>
    private static readonly Regex[] PersonalDataPatterns =
    [
        new(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}", RegexOptions.CultureInvariant, PersonalDataTimeout),
        // CUIT/CUIL canónicos (con o sin separadores DNI-like) no deben llegar a logs ni a reportes.
        // No se borran más dígitos alrededor: decimales, importes, SKU largos o IDs pertenecen a otros campos.
        new(@"(?<![\w.-])\d{2}-\d{8}-\d(?![\w.-])", RegexOptions.CultureInvariant, PersonalDataTimeout),
        new(@"(?<![\w.-])(?:20|23|24|27|30|33|34)\d{9}(?![\w.-])", RegexOptions.CultureInvariant, PersonalDataTimeout),
        new(@"(?<![\w.-])\d{1,2}\.\d{3}\.\d{3}(?:-\d)?(?![\w.-])", RegexOptions.CultureInvariant, PersonalDataTimeout),
        new(@"(?<![\w.])\+\d[\d ()\-]{7,}\d", RegexOptions.CultureInvariant, PersonalDataTimeout),
        new(@"(?<![\w.:/-])\(?\d{2,4}\)?[ -]\d{3,4}[ -]\d{3,4}(?![\w.:/-])", RegexOptions.CultureInvariant, PersonalDataTimeout),
        new(@"(?<![\w.:/-])\d{3,4}-\d{4}(?![\w.:/-])", RegexOptions.CultureInvariant, PersonalDataTimeout),
        new(@"(?<![\w.-])(?:0?11|15)\d{8}(?![\w.-])", RegexOptions.CultureInvariant, PersonalDataTimeout),
        new(@"(?<![\w.-])\d{7,8}(?![\w.-])", RegexOptions.CultureInvariant, PersonalDataTimeout)
    ];
    /// <summary>
    /// If any pattern times out, the whole text is replaced by a fixed notice rather than returned
    /// partly redacted.
    /// </summary>
    internal static string RedactPersonalData(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        try
        {
            foreach (var pattern in PersonalDataPatterns) text = pattern.Replace(text, "[REDACTED]");
            return text;
        }
        catch (RegexMatchTimeoutException) { return "[Contenido omitido: no pudo sanearse de forma segura]"; }
    }

    /// <summary>Short readable chain of messages: the exception and up to two inner causes, or the
    /// first two children of an aggregate exception.</summary>
    private static string DescribeMessages(Exception exception)
    {
        var parts = new List<string>();
        // Stops at three collected messages. An aggregate adds itself and up to two children and
        // then ends the walk, so an aggregate met at depth two yields five parts in total.
        for (Exception? current = exception; current is not null && parts.Count < 3; current = current.InnerException)
        {
            // An aggregate with no children is treated like any other exception and its
            // InnerException chain is followed.
            if (current is AggregateException aggregate && aggregate.InnerExceptions.Count > 0)
            {
                parts.Add(aggregate.Message);
                foreach (var child in aggregate.InnerExceptions.Take(2)) parts.Add(child.Message);
                break;
            }
            parts.Add(current.Message);
        }
        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Accepts identifier-shaped values of at most 80 characters that the redactor does not flag as
    /// sensitive. "Ventas.Guardar" is kept, while "2Ventas" and "ventas guardar" become "Omitted".
    /// </summary>
    internal static string Code(string value)
        => value is null || value.Length > 80
            || !Regex.IsMatch(value, @"\A[A-Za-z_][A-Za-z0-9_.-]*\z")
            || SafeLogRedactor.IsSensitiveField(value)
            ? "Omitted" : value;
    /// <summary>
    /// GUIDs are normalized to 32 hex digits without hyphens, "OP-" ids up to 32 characters are
    /// kept, empty or over-64 values give null, and anything else becomes "id-" plus the first 24
    /// hex digits of its SHA-256. The same raw id therefore always maps to the same token without
    /// storing it.
    /// </summary>
    internal static string? SafeId(string? value)
    {
        if (value is null || value.Length > 64) return null;
        return Guid.TryParse(value, out var guid) ? guid.ToString("N")
            : Regex.IsMatch(value, @"\AOP-[A-Za-z0-9_-]{1,32}\z") ? value
            : value.Length == 0 ? null : "id-" + Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..24];
    }

    /// <summary>Identificadores técnicos (claves terminadas en Id, Codigo o CodigoBarra), acotados a
    /// letras, dígitos, guion bajo, punto y guion.</summary>
    private static string? TechnicalIdentifier(string key, string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 32) return null;
        // The length check excludes a key named just "Id".
        bool technicalIdKey = key.Length > 2
            && key.EndsWith("Id", StringComparison.OrdinalIgnoreCase);
        bool technicalCodeKey = key is "CodigoBarra" or "Codigo";
        if (!technicalIdKey && !technicalCodeKey) return null;
        return Regex.IsMatch(value, @"\A[A-Za-z0-9_.-]{1,32}\z") ? value : null;
    }

    /// <summary>
    /// Same shape test as Code but without the sensitive-field check, and it returns null instead
    /// of "Omitted" so callers can skip the entry.
    /// </summary>
    private static string? SafeCodeValue(string? value)
        => value is null || value.Length > 80
            || !Regex.IsMatch(value, @"\A[A-Za-z_][A-Za-z0-9_.-]*\z")
            ? null : value;

    /// <summary>
    /// Serializes the public properties. The encoder leaves Basic Latin and Latin-1 Supplement
    /// unescaped, so accented Spanish letters stay readable.
    /// </summary>
    public string BuildBody() => JsonSerializer.Serialize(this, JsonOptions);
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.BasicLatin, UnicodeRanges.Latin1Supplement)
    };
    /// <summary>
    /// Ignores Result, Extra, Description and time. Without an exception both causes are empty, so
    /// all exception-less observations with the same Module and Action share one fingerprint.
    /// </summary>
    public string Fingerprint() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        Module + "/" + Action + "/" + Cause + "/" + normalizedCause)));

    /// <summary>Collapses values that vary between occurrences of one failure while preserving the
    /// exception's structure and ordered causes.</summary>
    private static string NormalizeMessages(Exception exception)
    {
        var queue = new Queue<Exception>();
        var parts = new List<string>();
        queue.Enqueue(exception);
        // Breadth-first over inner and aggregate children, hashing at most eight messages.
        while (queue.Count > 0 && parts.Count < 8)
        {
            var current = queue.Dequeue();
            // Truncating before the regex passes bounds the work per message.
            string message = current.Message.Length > 4096 ? current.Message[..4096] : current.Message;
            message = RedactPersonalData(SafeLogRedactor.RedactText(message));
            message = new Regex(@"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b|\b[0-9a-fA-F]{32}\b")
                .Replace(message, "<id>");
            message = new Regex(@"(?:[A-Za-z]:\\|\\\\|/)[^\s'""<>]+").Replace(message, "<path>");
            message = new Regex(@"\b(?:line|línea)\s*:?\s*\d+", RegexOptions.IgnoreCase).Replace(message, "<line>");
            message = new Regex(@"\d+").Replace(message, "#");
            parts.Add(message);
            if (current is AggregateException aggregate)
                foreach (var inner in aggregate.InnerExceptions.Take(8)) queue.Enqueue(inner);
            else if (current.InnerException is not null) queue.Enqueue(current.InnerException);
        }
        // Only the digest of the joined text is kept.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(" -> ", parts))));
    }

    /// <summary>Runtime-independent failure location used independently of message wording.</summary>
    private static string TechnicalCause(Exception exception)
    {
        var parts = new List<string>();
        var queue = new Queue<Exception>();
        queue.Enqueue(exception);
        while (queue.Count > 0 && parts.Count < 8)
        {
            var current = queue.Dequeue();
            // File information is not requested. An exception that was never thrown has no frames
            // and contributes an empty frame list.
            var frames = new StackTrace(current, false).GetFrames() ?? Array.Empty<StackFrame>();
            // Uses the first 12 frames. Digits inside type and method names become "#", so names
            // differing only in numbers collapse together.
            var method = string.Join(";", frames.Take(12).Select(f =>
                Regex.Replace(f.GetMethod()?.DeclaringType?.FullName + "." + f.GetMethod()?.Name, @"\d+", "#")));
            // Prefers the typed status. Otherwise it looks for "HTTP nnn" with nnn from 100 to 599
            // in the message, so "HTTP 503 Service Unavailable" gives "503".
            string status = current is HttpRequestException { StatusCode: { } code }
                ? ((int)code).ToString(CultureInfo.InvariantCulture) : "";
            if (status.Length == 0)
            {
                var withoutData = current.Message.Length > 4096 ? current.Message[..4096] : current.Message;
                var match = Regex.Match(withoutData, @"\bHTTP\s+([1-5][0-9]{2})\b", RegexOptions.IgnoreCase);
                if (match.Success) status = match.Groups[1].Value;
            }
            string reason = SafeCartReason(current.Data["CartSessionReason"] as string) ?? "";
            // HResult is printed as eight hex digits; -2146233088 becomes "80131500".
            parts.Add(current.GetType().FullName + ":HResult=" + current.HResult.ToString("X8")
                + ":HTTP=" + status + ":CartSessionReason=" + reason + ":" + method);
            if (current is AggregateException aggregate)
                foreach (var inner in aggregate.InnerExceptions.Take(8)) queue.Enqueue(inner);
            else if (current.InnerException is not null) queue.Enqueue(current.InnerException);
        }
        return string.Join(" -> ", parts);
    }

    private static void CopyCartSessionDiagnostics(Exception ex, Dictionary<string, string> safe)
    {
        // Each value must be a string of plain digits up to one billion. Non-string data is
        // ignored, and accepted values overwrite same-named Extra entries.
        foreach (var key in new[] { "CartSessionAgeMs", "CartOwnerReleasedAgoMs", "CartReferencesAtRelease" })
        {
            if (ex.Data[key] is string value
                && long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                && number <= 1_000_000_000)
                safe[key] = number.ToString(CultureInfo.InvariantCulture);
        }

        // Accepted only as 1 to 160 letters, digits, underscores, dots or "<".
        if (ex.Data["CartOwnerReleasedBy"] is string releasedBy
            && Regex.IsMatch(releasedBy, @"\A[A-Za-z0-9_.<]{1,160}\z"))
            safe["CartOwnerReleasedBy"] = releasedBy;
    }

    /// <summary>
    /// Returns the input only when it is one of the listed codes, and null for null or anything
    /// else.
    /// </summary>
    internal static string? SafeCartReason(string? reason) => reason switch
    {
        "UserChanged"
        or "ModeChanged"
        or "RoleChanged"
        or "BranchChanged"
        or "ScopeChanged"
        or "SessionDisposed"
        or "MirrorGenerationChanged"
        or "RuntimeChanged" => reason,
        _ => null
    };

    /// <summary>
    /// Matched ordinally and case-sensitively. Keys starting with "Mirror." are accepted separately
    /// in CaptureDiagnostics.
    /// </summary>
    private static readonly HashSet<string> DiagnosticKeys = new(StringComparer.Ordinal)
    {
        "Mode", "Engine", "Runtime", "Is64Bit", "ManagedBytes",
        "UI", "WindowType", "WindowName", "FocusType", "FocusName", "CellEditing",
        "GridName", "GridColumns", "GridEditing", "GridAdding",
        "OS", "UptimeMin", "LocalTime", "TimeZone", "DbRole", "Connection",
        "LastUiAgeMs", "LastUi.WindowType", "LastUi.WindowName",
        "LastUi.FocusType", "LastUi.FocusName", "LastUi.ViewType",
        "UiStall", "UiStall.Modal", "UiStall.NativeDialog",
        "UiStall.HeartbeatEnabled", "UiStall.MouseCapture", "UiStall.Windows",
        "UiStall.TopWindow", "UiStall.Normal", "UiStall.CpuPct",
        "UiStall.Recent1", "UiStall.Recent2", "UiStall.Recent3", "UiStall.Recent4",
        "UiStall.Recent5", "UiStall.Recent6", "UiStall.Stack", "UiStall.StackMs",
        "UiStall.Stack1", "UiStall.Stack2", "UiStall.Stack3", "UiStall.Stack4",
        "UiStall.Stack5", "UiStall.Stack6", "UiStall.Stack7", "UiStall.Stack8",
        "UiStall.App1", "UiStall.App2", "UiStall.App3", "UiStall.App4"
    };

    /// <summary>
    /// The provider is invoked once. If it or its enumeration throws, entries already copied are
    /// kept and UI is set to "Unavailable". The reason code is added outside the try, even without
    /// a provider.
    /// </summary>
    private static IReadOnlyDictionary<string, string> CaptureDiagnostics(Exception? ex)
    {
        var safe = new Dictionary<string, string>();
        try
        {
            if (ex is not null && DiagnosticsProvider is { } provider)
            {
                // The 96-entry limit applies before filtering, so an allowed key beyond the 96th
                // entry is never seen.
                foreach (var entry in provider().Take(96))
                {
                    if (!DiagnosticKeys.Contains(entry.Key) && !entry.Key.StartsWith("Mirror.", StringComparison.Ordinal))
                        continue;
                    safe[entry.Key] = SafeDiagnosticValue(entry.Key, entry.Value);
                }
            }
        }
        catch
        {
            // Telemetry must never change application behavior or obscure the original exception.
            safe["UI"] = "Unavailable";
        }
        if (ex?.Data["CartSessionReason"] as string is { } cartSessionReason
            && SafeCartReason(cartSessionReason) is { } cartSessionReasonCode)
            safe["CartSessionReason"] = cartSessionReasonCode;
        return new ReadOnlyDictionary<string, string>(safe);
    }

    /// <summary>
    /// Rejected values become "Omitted" rather than being dropped. Spaces are allowed only for OS,
    /// TimeZone and LocalTime, so a value with a space is kept under TimeZone but omitted under
    /// WindowName.
    /// </summary>
    internal static string SafeDiagnosticValue(string key, string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 80)
            return "Omitted";
        string pattern = key is "OS" or "TimeZone" or "LocalTime"
            ? @"\A[A-Za-z0-9_.:/+ -]+\z" : @"\A[A-Za-z0-9_.:/+-]+\z";
        return Regex.IsMatch(value, pattern) ? value : "Omitted";
    }
}

/// <summary>Lets sibling library operations share a local, bounded correlation id without global state.</summary>
public static class IncidentOperationContext
{
    /// <summary>
    /// AsyncLocal carries the scope into awaited continuations and tasks started inside it. A
    /// change made in a child flow does not flow back to the caller.
    /// </summary>
    private static readonly AsyncLocal<Scope?> CurrentScope = new();
    public static string? CurrentId => CurrentScope.Value?.Id;

    /// <summary>
    /// A missing or rejected id gets a fresh GUID, and a supplied one is normalized through SafeId.
    /// The new scope links to the current one, and disposing the returned object restores it.
    /// </summary>
    public static IDisposable Begin(string? operationId = null)
    {
        string id = IncidentObservation.SafeId(operationId) ?? Guid.NewGuid().ToString("N");
        var scope = new Scope(id, CurrentScope.Value);
        CurrentScope.Value = scope;
        return scope;
    }

    /// <summary>
    /// Priority: a valid explicit id, then the innermost open scope, then an id taken from the
    /// exception.
    /// </summary>
    public static string? Resolve(Exception? exception, string? explicitId = null)
        => IncidentObservation.SafeId(explicitId) ?? CurrentId ?? (exception is null ? null : AppLog.GetIncidentId(exception));

    private sealed class Scope : IDisposable
    {
        private readonly Scope? parent;
        public string Id { get; }
        public Scope(string id, Scope? parent)
        { Id = id; this.parent = parent; }
        /// <summary>
        /// Restores the parent only when this scope is current. Out-of-order or repeated disposal
        /// therefore leaves the current scope untouched.
        /// </summary>
        public void Dispose()
        { if (ReferenceEquals(CurrentScope.Value, this)) CurrentScope.Value = parent; }
    }
}

/// <summary>
/// Mutable record of one incident bucket. A new instance gets a fresh id, Count 1 and State
/// "Pending".
/// </summary>
public sealed class IncidentReport
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Fingerprint { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTime FirstUtc { get; set; }
    public DateTime LastUtc { get; set; }
    public int Count { get; set; } = 1;
    public string State { get; set; } = "Pending";
    public DateTime NextAttemptUtc { get; set; }
    public string Detail { get; set; } = "";
    /// <summary>Operaciones lógicas distintas representadas por Count.</summary>
    public int AcceptedCount { get; set; }

    /// <summary>Envíos de mail intentados para este bucket.</summary>
    public int Attempts { get; set; }

    /// <summary>Primer caso representativo de diagnóstico redactado.</summary>
    public string? FirstExampleJson { get; set; }

    /// <summary>Último caso representativo de diagnóstico redactado.</summary>
    public string? LastExampleJson { get; set; }

    /// <summary>Composes the mail text: an aggregation banner, the body and, when it differs from the
    /// first one, the last example.</summary>
    public string BuildMailContent()
    {
        // Timestamps use the round-trip "O" format. An unset FirstUtc prints as the minimum
        // DateTime.
        string aggregate = $"Repeticiones={Count}; Primera={FirstUtc:O}; Última={LastUtc:O}\n";
        // The last example is appended only when both examples exist and differ under ordinal
        // comparison, which avoids repeating an identical case.
        string last = !string.IsNullOrEmpty(FirstExampleJson) && !string.IsNullOrEmpty(LastExampleJson)
            && !string.Equals(FirstExampleJson, LastExampleJson, StringComparison.Ordinal)
            ? "\n[Último caso]\n" + LastExampleJson : string.Empty;
        return aggregate + Body + last;
    }
}

/// <summary>
/// Record type, so two deliveries with the same State and Detail compare equal. Retry reports
/// "Pending", the same state a new IncidentReport starts with.
/// </summary>
public sealed record IncidentDelivery(string State, string Detail)
{
    public static IncidentDelivery Accepted(string channel) => new("Accepted", channel);
    public static IncidentDelivery Retry(string reason) => new("Pending", reason);

    /// <summary>Terminal result used when an ambiguous stale delivery was superseded: acceptance cannot be
    /// asserted, but retrying would risk duplicating a mail whose acceptance is unknown.</summary>
    public static IncidentDelivery Uncertain(string reason) => new("Uncertain", reason);
}
