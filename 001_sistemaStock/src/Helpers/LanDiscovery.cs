using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace sistemaStock.Helpers;

/// <summary>
/// Lo que el servidor MySQL dice en su primer mensaje al conectarse: la versión, o un
/// rechazo si no acepta conexiones desde esta PC.
/// </summary>
internal sealed record MySqlGreetingInfo(string? ServerVersion, bool AcceptsThisPc);

/// <summary>
/// Lee ese mensaje de saludo.
/// </summary>
internal static class MySqlGreeting
{
    internal static MySqlGreetingInfo? Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < 5) return null;
        // The first three bytes are the payload length, low byte first; for example 4A 00 00 gives
        // 74 bytes, so at least 78 bytes must have arrived.
        int payloadLength = data[0] | (data[1] << 8) | (data[2] << 16);
        // The greeting is always the first packet, so its sequence byte must be zero. Anything
        // longer than 1024 bytes, or cut short, is treated as some other service rather than as a
        // partial greeting.
        if (data[3] != 0 || payloadLength < 1 || payloadLength > 1024 || data.Length < 4 + payloadLength)
            return null;

        ReadOnlySpan<byte> payload = data.Slice(4, payloadLength);
        // An error packet sent instead of a greeting means the server is there but refuses this
        // host. Only codes in the 1000–4999 range count, so stray bytes from another protocol do
        // not read as a refusal.
        if (payload[0] == 0xFF)
        {
            if (payload.Length < 3) return null;
            // The error code is two bytes, low byte first.
            int code = payload[1] | (payload[2] << 8);
            return code is >= 1000 and < 5000
                ? new MySqlGreetingInfo(null, AcceptsThisPc: false)
                : null;
        }
        // Only protocol version 10 is recognised; other first bytes return null.
        if (payload[0] != 10) return null;

        int end = payload.Slice(1).IndexOf((byte)0);
        // The version is a zero-terminated string of 1 to 60 bytes, and at least four more bytes
        // must follow the terminator. Otherwise the reply is not taken as a greeting.
        if (end is < 1 or > 60 || payload.Length < 1 + end + 1 + 4) return null;
        ReadOnlySpan<byte> version = payload.Slice(1, end);
        // Only printable ASCII is accepted, so binary noise from another service is rejected.
        foreach (byte ch in version)
            if (ch is < 32 or > 126) return null;
        return new MySqlGreetingInfo(Encoding.ASCII.GetString(version), AcceptsThisPc: true);
    }
}

internal sealed record LanServer(
    string Ip,
    int Port,
    string? HostName,
    string? ServerVersion,
    bool AcceptsThisPc)
{
    public string DisplayName => string.IsNullOrWhiteSpace(HostName)
        ? Ip
        : $"{HostName} ({Ip})";
}

internal static class LanServerScanner
{
    // Tiene que ser corto: el barrido revisa toda la subred /24 y un equipo apagado
    // agota el tiempo completo.
    internal static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(900);

    /// <summary>
    /// Conecta al puerto y lee el saludo. No inicia sesión: a cualquier equipo que tenga ese
    /// puerto abierto se le lee el handshake y se le cierra enseguida, sin tocar datos.
    /// </summary>
    internal static async Task<LanServer?> ProbeAsync(
        string ip, int port, TimeSpan timeout, CancellationToken ct)
    {
        // The linked source ends the probe either on the caller's cancellation or when the timeout
        // runs out, whichever comes first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(ip, port, cts.Token).ConfigureAwait(false);

            var stream = client.GetStream();
            var buffer = new byte[512];
            int read = 0;
            // El servidor manda el primer mensaje apenas acepta la conexión; no hay que
            // mandarle nada. Se lee hasta tener el mensaje completo o agotar el buffer.
            while (read < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(read), cts.Token).ConfigureAwait(false);
                if (n == 0) break;
                read += n;
                // Stops as soon as the header's declared length is in the buffer, so the probe
                // does not wait for the timeout on a server that stays silent after its greeting.
                if (read >= 4 && read >= 4 + (buffer[0] | (buffer[1] << 8) | (buffer[2] << 16))) break;
            }

            MySqlGreetingInfo? info = MySqlGreeting.Parse(buffer.AsSpan(0, read));
            return info is null ? null : new LanServer(ip, port, null, info.ServerVersion, info.AcceptsThisPc);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Un host que no contesta agota el tiempo y se descarta.
            return null;
        }
    }

    /// <summary>
    /// Recorre las direcciones locales y, dentro de su /24, prueba el puerto en cada host.
    /// </summary>
    internal static async Task<IReadOnlyList<LanServer>> ScanAsync(int port, CancellationToken ct, bool resolveNames = true)
    {
        // This machine's own addresses are skipped, so a server running on this PC is never listed
        // as another machine.
        var localIps = new HashSet<string>(LocalAddresses().Select(a => a.ToString()), StringComparer.Ordinal);
        var subnets = LocalAddresses()
            .Select(a => a.GetAddressBytes())
            .Select(b => $"{b[0]}.{b[1]}.{b[2]}.")
            .Distinct()
            .Take(3)
            .ToList();

        // Lo habitual es un único /24, pero un notebook con varias interfaces puede tener
        // dos o tres.
        var found = new ConcurrentBag<LanServer>();
        // No more than 32 probes run at once, whether they are connecting or resolving names.
        using var gate = new SemaphoreSlim(32);

        async Task ProbeHostAsync(string ip)
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                LanServer? server = await ProbeAsync(ip, port, ProbeTimeout, ct).ConfigureAwait(false);
                if (server is null) return;

                if (!resolveNames)
                {
                    found.Add(server);
                    return;
                }

                // El nombre se pregunta solo a los que contestaron, y con un tope corto.
                found.Add(server with { HostName = await ResolveShortNameAsync(ip).ConfigureAwait(false) });
            }
            finally
            {
                // Released in finally so that a failed probe or name lookup still frees its slot.
                gate.Release();
            }
        }

        var tasks = new List<Task>();
        foreach (var subnet in subnets)
        {
            // Se lanza toda la subred de a tantas a la vez como el semáforo permita; así un /24
            // entero no espera 254 timeouts de forma secuencial.
            for (int host = 1; host < 255; host++)
            {
                string ip = subnet + host;
                if (localIps.Contains(ip)) continue;
                tasks.Add(Task.Run(() => ProbeHostAsync(ip), ct));
            }
        }

        await Task.WhenAll(tasks).ConfigureAwait(false);
        // Addresses are sorted numerically by their bytes, so .9 comes before .10, which plain
        // string ordering would not give.
        return found.OrderBy(s => IPAddress.Parse(s.Ip).GetAddressBytes(), ByteOrder.Instance).ToList();
    }

    private sealed class ByteOrder : IComparer<byte[]>
    {
        public static readonly ByteOrder Instance = new();

        /// <summary>
        /// Compares byte by byte; if one array is a prefix of the other, the shorter one sorts
        /// first.
        /// </summary>
        public int Compare(byte[]? x, byte[]? y)
        {
            byte[] a = x!;
            byte[] b = y!;
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            }
            return a.Length.CompareTo(b.Length);
        }
    }

    internal static IReadOnlyList<IPAddress> LocalAddresses()
    {
        try
        {
            return System.Net.NetworkInformation.NetworkInterface
                .GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                    && ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                    && ni.GetIPProperties().GatewayAddresses.Count > 0)
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Select(ua => ua.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && IsPrivateLan(a))
                .ToList();
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            // If the interfaces cannot be read, the result is empty and ScanAsync probes nothing.
            return Array.Empty<IPAddress>();
        }
    }

    internal static bool IsPrivateLan(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        byte[] bytes = address.GetAddressBytes();

        // Solo rangos RFC1918. Esto evita explorar interfaces de VPN/nube (por ejemplo 100.x).
        return bytes[0] == 10
            || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            || (bytes[0] == 192 && bytes[1] == 168);
    }

    /// <summary>
    /// El nombre sale del DNS inverso; cuando no hay nombre, el SO puede devolver la propia
    /// IP, que no sirve para reconocer una PC.
    /// </summary>
    internal static async Task<string?> ResolveShortNameAsync(string ip)
    {
        try
        {
            Task<IPHostEntry> lookup = Dns.GetHostEntryAsync(ip);
            Task timeout = Task.Delay(TimeSpan.FromSeconds(1.5));
            // The lookup is abandoned after 1.5 s and the host is then shown by IP only. The
            // lookup task itself is not cancelled.
            if (await Task.WhenAny(lookup, timeout).ConfigureAwait(false) != lookup) return null;
            return ShortHostName(lookup.Result.HostName, ip);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Se guarda solo el prefijo del host; el dominio completo no aporta nada al operador.
    /// </summary>
    internal static string? ShortHostName(string? hostName, string ip)
    {
        if (string.IsNullOrWhiteSpace(hostName)) return null;
        string trimmed = hostName.Trim();
        // A name that parses as an address is not a real host name.
        if (IPAddress.TryParse(trimmed, out _)) return null;
        int dot = trimmed.IndexOf('.');
        // Only the part before the first dot is kept, so "caja1.local" becomes "caja1".
        if (dot > 0) trimmed = trimmed.Substring(0, dot);
        return trimmed.Equals(ip, StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            ? null
            : trimmed;
    }

    internal static string DescribeOtherServers(IReadOnlyList<LanServer> servers)
    {
        string list = string.Join(", ", servers.Select(s => s.DisplayName));
        return (servers.Count == 1
            ? $"Ya hay un servidor MySQL en la red: {list}."
            : $"Ya hay servidores MySQL en la red: {list}.")
            + "\n\nSi esta PC también pasa a ser servidor, los datos quedan repartidos entre dos "
            + "servidores y cada PC ve una parte. Lo habitual es conectar esta PC a la PC principal.";
    }
}

internal static class LegacyLocalSettingsMigration
{
    /// <summary>
    /// Local settings previously lived in their own file. They now live in the
    /// standard .NET user config next to the user's settings, so on first launch
    /// any value still sitting in the legacy JSON file gets copied over once and
    /// the file is removed.
    /// </summary>
    public static void Migrate()
    {
        try
        {
            string primary = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalraFen", "PRIRATO", "localsettings.json");
            string legacy = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "prirato", "localsettings.json");
            // The file under the newer folder takes precedence; only one of the two files is
            // migrated.
            string? source = File.Exists(primary) ? primary : File.Exists(legacy) ? legacy : null;
            if (source is null) return;

            LegacyLocalSettings? old = JsonSerializer.Deserialize<LegacyLocalSettings>(
                File.ReadAllText(source));
            if (old is null) return;

            bool changed = false;
            // A printer already configured is never overwritten.
            if (string.IsNullOrWhiteSpace(Settings.Default.PrinterName) && !string.IsNullOrWhiteSpace(old.PrinterName))
            {
                Settings.Default.PrinterName = old.PrinterName;
                changed = true;
            }
            // Width is copied only when the current value is still 80 and the old one differs from
            // it.
            if (old.PaperWidth > 0 && Settings.Default.PaperWidth == 80 && old.PaperWidth != 80)
            {
                Settings.Default.PaperWidth = old.PaperWidth;
                changed = true;
            }
            // Label width is taken from the old paper width only when the label width is still 57
            // and the old width is no more than 90. The height follows from it: a width of 80
            // gives 50, and 58 gives 30.
            if (old.PaperWidth > 0 && old.PaperWidth <= 90 && Settings.Default.LabelPaperWidth == 57)
            {
                Settings.Default.LabelPaperWidth = old.PaperWidth;
                Settings.Default.LabelPaperHeight = old.PaperWidth >= 80 ? 50 : 30;
                changed = true;
            }

            // Runs even when nothing was migrated, and its result alone can trigger a save.
            if (BarcodePrintSettingsHelper.EnsureInitialized(Settings.Default)) changed = true;
            if (changed) UserSettingsSaveHelper.TrySaveFromCaller(true);

            // The file is deleted whether or not anything was copied, so the migration happens
            // only once. A failed delete is ignored and the migration runs again on the next
            // start.
            try { File.Delete(source); } catch { }
        }
        catch { /* on any error just keep the new defaults */ }
    }

    private class LegacyLocalSettings
    {
        public string PrinterName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 80 when the JSON has no width, which matches the value the checks above
        /// skip.
        /// </summary>
        public int PaperWidth { get; set; } = 80;
    }
}
