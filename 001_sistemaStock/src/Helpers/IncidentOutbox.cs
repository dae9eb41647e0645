/*
 * Keeps incident reports as one JSON file per id in a directory: Enqueue creates or merges reports
 * and DrainAsync delivers due ones through a caller-supplied send delegate. Every file access in
 * this class happens under the sync lock, and each save goes through WriteAtomic. The state
 * strings Pending, Uncertain and Accepted drive the flow. Drain selects only Pending reports and
 * marks each one Uncertain before sending. It then stores the delivery result and schedules the
 * next attempt with exponential backoff.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace sistemaStock.Helpers;

// Outbox durable: escribe temporal+fsync y reemplazo atómico; límite inflexible y respeta vencimiento de 15 días.
public sealed class IncidentOutbox
{
    /// <summary>
    /// Stored as a full path because ReadAll compares each enumerated path with PathFor(id), and
    /// both must be built from the same base.
    /// </summary>
    private readonly string directory;
    private readonly Func<DateTime> utcNow;
    private readonly object sync = new();
    /// <summary>
    /// Maps an incoming id that was merged into another report onto that report's id, so a repeated
    /// Enqueue with it returns the merged report; held in memory only.
    /// </summary>
    private readonly Dictionary<string, string> observedIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Used with WaitAsync(0), so a second concurrent DrainAsync returns at once instead of
    /// queueing.
    /// </summary>
    private readonly SemaphoreSlim drainLock = new(1,1);
    public IncidentOutbox(string directory, Func<DateTime>? utcNow = null)
    { this.directory = Path.GetFullPath(directory); this.utcNow = utcNow ?? (()=>DateTime.UtcNow); }

    private static readonly TimeSpan EnfriamientoEntreAvisos = TimeSpan.FromHours(6);

    public IncidentReport Enqueue(string id, string fingerprint, string body)
    {
        // Ids must be 32 hex digits without dashes, which also keeps them usable as file names.
        if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("Invalid incident id", nameof(id));
        lock(sync)
        {
            Directory.CreateDirectory(directory);
            var reports = ReadAll(); var now = utcNow();
            var canonicalId = observedIds.TryGetValue(id, out var observed) ? observed : id;
            var existing = reports.FirstOrDefault(r=>r.Id==canonicalId);
            // A known id returns the stored report unchanged, so retried Enqueue calls do not add
            // occurrences.
            if (existing is not null) return existing;
            // The window runs from the last occurrence with a strict comparison: with LastUtc
            // 10:00, a repeat at 15:59 merges but one at 16:00 creates a new report.
            existing = reports.FirstOrDefault(r=>r.Fingerprint==fingerprint && now-r.LastUtc<EnfriamientoEntreAvisos);
            if (existing is not null)
            {
                existing.Count++; existing.LastUtc=now;
                // A delivered report is reopened, but it is not due for six hours, so repeats
                // yield at most one follow-up per cool-down.
                if(existing.State=="Accepted"){existing.State="Pending";existing.NextAttemptUtc=now+EnfriamientoEntreAvisos;}
                Save(existing);
                // The whole alias map is dropped at 10000 entries instead of evicting single
                // entries.
                if(observedIds.Count>=10000) observedIds.Clear();
                observedIds[id]=existing.Id;
                return existing;
            }
            // Old delivered reports are purged before the capacity check, so they can free room
            // for the new one.
            foreach (var old in reports.Where(r=>r.State=="Accepted"&&now-r.LastUtc>TimeSpan.FromDays(15)))File.Delete(PathFor(old.Id));
            // Take(1000) stops enumeration as soon as the limit is reached.
            if (Directory.EnumerateFiles(directory,"*.json").Take(1000).Count()>=1000) throw new IOException("La cola de incidentes alcanzó su límite; requiere revisión de soporte.");
            var safe=SafeLogRedactor.RedactText(body);
            // Truncation applies to the redacted text and counts characters, not bytes.
            var item = new IncidentReport{ Id=id,Fingerprint=fingerprint,Body=safe.Length>32768?safe[..32768]+"\n[Truncado]":safe,FirstUtc=now,LastUtc=now,NextAttemptUtc=now };
            Save(item); return item;
        }
    }

    /// <summary>
    /// Returns freshly deserialized objects, so changes to them do not touch the stored files.
    /// </summary>
    public IReadOnlyList<IncidentReport> Snapshot() { lock(sync) return ReadAll(); }

    // Reclama el elemento bajo lock en estado visible "Uncertain" y libera el lock antes del I/O de red.
    public async Task DrainAsync(Func<IncidentReport,CancellationToken,Task<IncidentDelivery>> send,Action<IncidentReport>? changed=null,CancellationToken cancellationToken=default)
    {
        if(!await drainLock.WaitAsync(0,cancellationToken).ConfigureAwait(false))return;
        try
        {
        // Takes at most 10 due reports, oldest first, from a snapshot that is rechecked per item
        // below.
        var pending = Snapshot().Where(r=>r.State=="Pending" && r.NextAttemptUtc <= utcNow()).OrderBy(r=>r.FirstUtc).Take(10).ToList();
        foreach (var report in pending)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock(sync)
            {
                // Rereading under the lock skips reports that another caller changed since the
                // snapshot.
                var current=ReadAll().FirstOrDefault(r=>r.Id==report.Id); if(current?.State!="Pending")continue;
                // Saving Uncertain before network I/O means a crash during send leaves the report
                // out of later drains instead of resending it.
                report.Count=current.Count; report.LastUtc=current.LastUtc; report.AcceptedCount=current.AcceptedCount; report.State="Uncertain"; report.Detail="Envío iniciado; si se interrumpe, verificar aceptación antes de reenviar."; report.Attempts++; Save(report);
            }
            using var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // WaitAsync ends the wait after 45 seconds even if send ignores the token.
            deadline.CancelAfter(TimeSpan.FromSeconds(45));
            IncidentDelivery outcome;
            try{outcome=await send(report,deadline.Token).WaitAsync(deadline.Token).ConfigureAwait(false);}
            catch(Exception ex){outcome=ClassifyFailure(ex);}
            lock(sync)
            {
                // If the file has vanished, the in-memory report is saved again.
                var current=ReadAll().FirstOrDefault(r=>r.Id==report.Id)??report; current.State=outcome.State;current.Detail=SafeLogRedactor.RedactText(outcome.Detail);current.Attempts=report.Attempts;
                // If Enqueue merged occurrences during the send (sent with Count 3, now 5), the
                // report goes back to Pending.
                if(outcome.State=="Accepted"){current.AcceptedCount=report.Count;if(current.Count>report.Count)current.State="Pending";}
                // The delay in minutes is 2^attempts with the exponent capped at 8: 1 attempt
                // gives 2, 3 give 8, and 8 or more give 256.
                current.NextAttemptUtc=utcNow().AddMinutes(Math.Min(360,Math.Pow(2,Math.Min(8,current.Attempts))));Save(current);changed?.Invoke(current);}
        }
        }finally{drainLock.Release();}
    }

    // Se reintenta sólo si el fallo ocurrió antes de la entrega o el servidor respondió con error 5xx;
    // en otro caso el envío queda incierto, porque el receptor pudo aplicarlo aunque la respuesta se perdiera.
    public static IncidentDelivery ClassifyFailure(Exception ex)
    {
        if(!FailedBeforeAnyDelivery(ex))return IncidentDelivery.Uncertain(ex.GetType().Name);
        return IncidentDelivery.Retry($"{ex.GetType().Name}: no llegó al servidor; se reintentará más tarde.");
    }
    private static bool FailedBeforeAnyDelivery(Exception ex)
    {
        // Walks the inner exception chain, so a SocketException wrapped by an HTTP exception still
        // counts.
        for(Exception? current=ex;current is not null;current=current.InnerException)
        {
            if(current is SocketException socket&&socket.SocketErrorCode is SocketError.AddressNotAvailable or SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.ConnectionRefused or SocketError.HostUnreachable or SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData)return true;
            if(current is WebException web&&web.Status is WebExceptionStatus.NameResolutionFailure or WebExceptionStatus.ConnectFailure or WebExceptionStatus.ProxyNameResolutionFailure)return true;
            if(current is HttpRequestException http&&http.StatusCode is { } status and >=HttpStatusCode.InternalServerError)return true;
        }
        return false;
    }
    /// <summary>
    /// Skips files over 131072 bytes, files that fail to parse, invalid ids and ids that do not
    /// match the file name, logging only the type and file name.
    /// </summary>
    private List<IncidentReport> ReadAll() => Directory.Exists(directory)?Directory.EnumerateFiles(directory,"*.json").Take(1000).Select(path=>{try{if(new FileInfo(path).Length>131072)throw new InvalidDataException("Incident too large");var r=System.Text.Json.JsonSerializer.Deserialize<IncidentReport>(File.ReadAllText(path));return r is not null&&Guid.TryParseExact(r.Id,"N",out _)&&PathFor(r.Id)==path?r:null;}catch(Exception ex){AppLog.WriteEmergency("IncidentRead="+ex.GetType().Name+"; File="+Path.GetFileName(path));return null;}}).OfType<IncidentReport>().ToList():new();
    private string PathFor(string id) => Path.Combine(directory, id+".json");
    /// <summary>
    /// The first example is kept once set, while the last one is overwritten each call; an unknown
    /// id does nothing.
    /// </summary>
    public void UpdateExamples(string id,string firstJson,string lastJson)
    { lock(sync){var item=ReadAll().FirstOrDefault(r=>r.Id==id);if(item is null)return;item.FirstExampleJson??=firstJson;item.LastExampleJson=lastJson;Save(item);} }
    private void Save(IncidentReport report) => WriteAtomic(PathFor(report.Id), System.Text.Json.JsonSerializer.Serialize(report));
    /// <summary>
    /// CreateNew on a unique temp name, then Flush(true) before the overwriting move, so the target
    /// is only ever replaced by a complete file; finally removes a temp file left by a failed move.
    /// </summary>
    public static void WriteAtomic(string path,string contents)
    { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!); var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var bytes=System.Text.Encoding.UTF8.GetBytes(contents);stream.Write(bytes);stream.Flush(true);}File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);} }
}
