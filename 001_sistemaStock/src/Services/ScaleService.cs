/*
 * Reads a single weight from a serial scale. ReadWeightDetailedAsync checks the configuration and
 * runs the blocking read on a thread-pool thread. ReadWeightInternal opens the port and may send a
 * request command, then reads either a terminator-ended ASCII frame, interpreted per protocol by
 * ParseReading, or a Cyvotix STX/ETX frame with an XOR checksum and ACK/NAK replies. When a stable
 * weight is required it makes up to three attempts with a debounce pause between them. Received
 * frames go into a bounded queue guarded by a lock, which GetRecentFrames exposes for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public sealed class ScaleService
    {
        /// <summary>
        /// Only the latest 20 frames are kept, and the oldest is dropped first.
        /// </summary>
        private const int MaxFrames = 20;
        private const byte CyvotixEnq = 0x05;
        private const byte CyvotixAck = 0x06;
        private const byte CyvotixNack = 0x15;
        private const byte CyvotixWack = 0x11;
        private const byte CyvotixStx = 0x02;
        private const byte CyvotixEtx = 0x03;
        /// <summary>
        /// Guards _recentFrames, which is written from the background read and may be read from
        /// other threads.
        /// </summary>
        private readonly object _sync = new();
        private readonly Queue<string> _recentFrames = new();

        public IReadOnlyList<string> GetRecentFrames()
        {
            lock (_sync)
            {
                // Returns a snapshot array, so callers can enumerate it while new frames arrive.
                return _recentFrames.ToArray();
            }
        }

        /// <summary>
        /// Discards the failure reason and returns null whenever no reading was obtained.
        /// </summary>
        public async Task<ScaleReading?> ReadWeightAsync(ScaleConfig config, CancellationToken cancellationToken = default)
        {
            var detail = await ReadWeightDetailedAsync(config, cancellationToken).ConfigureAwait(false);
            return detail.Reading;
        }

        public async Task<ScaleReadResult> ReadWeightDetailedAsync(ScaleConfig config, CancellationToken cancellationToken = default)
        {
            if (!config.Enabled || string.IsNullOrWhiteSpace(config.PortName))
            {
                return ScaleReadResult.Fail(ScaleReadFailure.NotConfigured);
            }

            // If the token is already cancelled, the awaited task is cancelled instead of yielding
            // a result; otherwise the read loops poll the token themselves.
            return await Task.Run(() => ReadWeightInternal(config, cancellationToken), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Interpreta una trama ya capturada usando las reglas de la configuración.
        /// </summary>
        internal static ScaleReadResult InterpretFrame(string? raw, ScaleConfig config)
        {
            // A blank frame counts as no data, while a frame with no parsable number counts as
            // unreadable.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return ScaleReadResult.Fail(ScaleReadFailure.NoData);
            }

            var reading = ParseReading(raw, config);
            return reading is not null ? ScaleReadResult.Ok(reading) : ScaleReadResult.Fail(ScaleReadFailure.Unreadable);
        }

        private ScaleReadResult ReadWeightInternal(ScaleConfig config, CancellationToken cancellationToken)
        {
            try
            {
                // Each single-byte read times out after a sixth of the overall timeout, with a 100
                // ms floor. For example, 3000 ms gives 500 ms, so the loops can check elapsed time
                // and cancellation several times. Unknown parity or stop-bit names fall back to
                // None and One.
                using var port = new SerialPort(config.PortName, config.BaudRate, ParseParity(config.Parity), config.DataBits, ParseStopBits(config.StopBits))
                {
                    ReadTimeout = Math.Max(100, config.ReadTimeoutMs / 6),
                    WriteTimeout = config.ReadTimeoutMs,
                    NewLine = "\r",
                    Encoding = Encoding.ASCII,
                    DtrEnable = true,
                    RtsEnable = true
                };
                try
                {
                    // Only these open failures map to PortUnavailable; any other exception reaches
                    // the general handler below.
                    port.Open();
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException
                    or ArgumentException or InvalidOperationException)
                {
                    AppLog.Advertencia("Perifericos", "BalanzaPuerto", "No se pudo abrir el puerto de la balanza.", resultado: "FALLA",
                        extra: new System.Collections.Generic.Dictionary<string, string> { ["Puerto"] = config.PortName, ["Motivo"] = ex.GetType().Name });
                    return ScaleReadResult.Fail(ScaleReadFailure.PortUnavailable);
                }

                // Without RequireStable, the first reading is returned as it is.
                var attempts = config.RequireStable ? 3 : 1;
                ScaleReading? lastReading = null;
                for (var i = 0; i < attempts; i++)
                {
                    // In Request mode the scale answers only when asked, so the command is sent
                    // again for each attempt.
                    if (config.ModeEnum == ScaleMode.Request && !string.IsNullOrWhiteSpace(config.RequestCommand))
                    {
                        var request = BuildRequestBytes(config.RequestCommand);
                        if (request.Length > 0)
                        {
                            port.Write(request, 0, request.Length);
                        }
                    }

                    ScaleReadResult attemptResult;
                    if (config.ProtocolEnum == ScaleProtocol.CyvotixEnq)
                    {
                        // Protocolo Cyvotix: tramas STX/ETX con CRC XOR, se leen con su propio lector.
                        var cyvotix = ReadCyvotix(port, config, cancellationToken);
                        if (cyvotix is null)
                        {
                            // A Cyvotix read that gets no data or fails its CRC ends the whole
                            // read, even on a later attempt.
                            return ScaleReadResult.Fail(ScaleReadFailure.NoData);
                        }
                        attemptResult = ScaleReadResult.Ok(cyvotix);
                    }
                    else
                    {
                        var frame = ReadFrame(port, config.ReadTimeoutMs, cancellationToken);
                        if (string.IsNullOrWhiteSpace(frame))
                        {
                            // When a later attempt gets nothing, an earlier unstable reading is
                            // returned as a success rather than a failure.
                            return lastReading is not null ? ScaleReadResult.Ok(lastReading) : ScaleReadResult.Fail(ScaleReadFailure.NoData);
                        }

                        TrackFrame(frame);
                        attemptResult = InterpretFrame(frame, config);
                        if (attemptResult.Reading is null)
                        {
                            // An unreadable frame ends the read with its failure, even if an
                            // earlier attempt produced a reading.
                            return attemptResult;
                        }
                    }

                    lastReading = attemptResult.Reading;
                    if (!config.RequireStable || lastReading.IsStable)
                    {
                        return ScaleReadResult.Ok(lastReading);
                    }

                    // Blocks the worker thread for at least 50 ms before the next attempt.
                    Thread.Sleep(Math.Max(50, config.StableDebounceMs));
                }

                // Reached only after every attempt read an unstable weight, so the last one is
                // returned as Ok and callers must check IsStable; attempts is at least 1, so
                // lastReading is set.
                return ScaleReadResult.Ok(lastReading!);
            }
            catch (TimeoutException)
            {
                AppLog.Advertencia("Perifericos", "BalanzaTimeout", "Tiempo de espera al leer la balanza.", resultado: "FALLA",
                    extra: new System.Collections.Generic.Dictionary<string, string> { ["Puerto"] = config.PortName, ["Protocolo"] = config.Protocol, ["Modo"] = config.Mode });
                return ScaleReadResult.Fail(ScaleReadFailure.NoData);
            }
            catch (Exception exception)
            {
                AppLog.Error("Perifericos", "BalanzaLectura", "Error al leer la balanza.", exception, resultado: "FALLA",
                    extra: new System.Collections.Generic.Dictionary<string, string> { ["Puerto"] = config.PortName, ["Protocolo"] = config.Protocol, ["Modo"] = config.Mode });
                return ScaleReadResult.Fail(ScaleReadFailure.Error);
            }
        }

        /// <summary>
        /// Collects bytes until a CR, LF or ETX (kept in the result), the overall timeout, or
        /// cancellation, and returns whatever was gathered, possibly empty.
        /// </summary>
        private string ReadFrame(SerialPort port, int timeoutMs, CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();
            var buffer = new StringBuilder();
            var lastByteAt = 0L;
            while (stopwatch.ElapsedMilliseconds < timeoutMs && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var next = port.ReadByte();
                    // ReadByte returns -1 at end of stream; the loop simply tries again.
                    if (next >= 0)
                    {
                        var ch = (char)next;
                        buffer.Append(ch);
                        lastByteAt = stopwatch.ElapsedMilliseconds;
                        if (ch == '\r' || ch == '\n' || ch == '\u0003')
                        {
                            break;
                        }

                        continue;
                    }
                }
                catch (TimeoutException)
                {
                    // Handles scales that send no terminator: once data exists and more than 200
                    // ms have passed since the last byte, the frame ends. With a 100 ms byte
                    // timeout, this takes about three timeouts.
                    if (buffer.Length > 0 && stopwatch.ElapsedMilliseconds - lastByteAt > 200)
                    {
                        break;
                    }
                }
            }

            return buffer.ToString();
        }

        /// <summary>
        /// Reads a frame [STX][payload][ETX][CRC], where the CRC is the XOR of every frame byte
        /// from STX to ETX inclusive. WACK (0x11) means the indicator is busy: wait and retry.
        /// NAK ends the read without data. A valid frame is answered with ACK, a CRC error with NAK.
        /// Reading stops when a frame is drained or the overall timeout elapses.
        /// </summary>
        private ScaleReading? ReadCyvotix(SerialPort port, ScaleConfig config, CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < config.ReadTimeoutMs && !cancellationToken.IsCancellationRequested)
            {
                // Per-byte timeouts give -1 and the loop keeps polling; any byte other than WACK,
                // NAK or STX is skipped.
                var first = ReadByteSafe(port);
                if (first < 0)
                {
                    continue;
                }

                var control = (byte)first;
                if (control == CyvotixWack)
                {
                    // Indicator busy: back off briefly so it has time to settle the reading.
                    Thread.Sleep(120);
                    continue;
                }

                if (control == CyvotixNack)
                {
                    // Treat a direct NAK as no data.
                    return null;
                }

                if (control != CyvotixStx)
                {
                    // Wait for the start of a frame.
                    continue;
                }

                var payload = new List<byte>();
                // This loop shares the outer stopwatch, so a frame without an ETX runs until the
                // overall deadline.
                while (stopwatch.ElapsedMilliseconds < config.ReadTimeoutMs && !cancellationToken.IsCancellationRequested)
                {
                    var next = ReadByteSafe(port);
                    if (next < 0)
                    {
                        continue;
                    }

                    var b = (byte)next;
                    if (b == CyvotixEtx)
                    {
                        break;
                    }

                    payload.Add(b);
                }

                var crcByte = ReadByteSafe(port);
                if (crcByte >= 0 && ComputeCyvotixCrc(payload) != (byte)crcByte)
                {
                    TryWriteByte(port, CyvotixNack);
                    return null;
                }

                TryWriteByte(port, CyvotixAck);
                // The frame text is rebuilt from the payload with STX and ETX for the
                // recent-frames log; the CRC byte is not included.
                var rawFrame = $"{(char)CyvotixStx}{Encoding.ASCII.GetString(payload.ToArray())}{(char)CyvotixEtx}";
                TrackFrame(rawFrame);
                return ParseCyvotix(payload, rawFrame, config);
            }

            // Reached only when no STX arrived before the deadline or cancellation; once STX is
            // seen, the method always returns from inside the loop.
            AppLog.Advertencia("Perifericos", "BalanzaFrame", "La balanza Cyvotix no entregó una trama completa dentro del tiempo de espera.", resultado: "TIMEOUT", extra: new System.Collections.Generic.Dictionary<string, string> { ["Puerto"] = config.PortName, ["Protocolo"] = config.Protocol });
            return null;
        }

        /// <summary>
        /// Without a configured WeightDecimals it uses 3, so a payload of "12345" becomes 12.345.
        /// </summary>
        private static ScaleReading? ParseCyvotix(IReadOnlyList<byte> payload, string rawFrame, ScaleConfig config)
        {
            var text = Encoding.ASCII.GetString(payload.ToArray()).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            var weight = ParseNumeric(text, config.WeightDecimals is { } d ? d : 3);
            if (!weight.HasValue)
            {
                return null;
            }

            var stable = !ContainsUnstableMarker(text);
            return new ScaleReading(
                weight.Value,
                isStable: stable,
                unit: "kg",
                status: stable ? "OK" : "Inestable",
                rawFrame: rawFrame);
        }

        /// <summary>
        /// Maps a read timeout to -1, the same value ReadByte returns at end of stream.
        /// </summary>
        private static int ReadByteSafe(SerialPort port)
        {
            try
            {
                return port.ReadByte();
            }
            catch (TimeoutException)
            {
                return -1;
            }
        }

        private static void TryWriteByte(SerialPort port, byte value)
        {
            try
            {
                port.Write(new[] { value }, 0, 1);
            }
            catch
            {
                // Ack/Nack are best effort.
            }
        }

        /// <summary>
        /// The XOR of all bytes, which is 0 for empty input.
        /// </summary>
        private static byte ComputeXor(IEnumerable<byte> data)
        {
            byte result = 0;
            foreach (var b in data)
            {
                result ^= b;
            }
            return result;
        }

        /// <summary>
        /// Example: a payload of "1" (0x31) gives 0x02 ^ 0x31 ^ 0x03 = 0x30.
        /// </summary>
        private static byte ComputeCyvotixCrc(IEnumerable<byte> payload)
        {
            // The frame CRC covers STX + payload + ETX; CRC is an 8-bit XOR.
            byte result = CyvotixStx;
            foreach (var b in payload)
            {
                result ^= b;
            }
            result ^= CyvotixEtx;
            return result;
        }

        private static bool ContainsFrameTerminator(System.Text.StringBuilder buffer)
        {
            for (var i = 0; i < buffer.Length; i++)
            {
                var c = buffer[i];
                if (c == '\r' || c == '\n' || c == '\u0003')
                {
                    return true;
                }
            }
            return buffer.Length > 0;
        }

        /// <summary>
        /// Dequeuing before enqueuing keeps the queue at 20 entries or fewer.
        /// </summary>
        private void TrackFrame(string frame)
        {
            lock (_sync)
            {
                if (_recentFrames.Count >= MaxFrames)
                {
                    _recentFrames.Dequeue();
                }

                _recentFrames.Enqueue(frame);
            }
        }

        private static ScaleReading? ParseReading(string raw, ScaleConfig config)
        {
            // Chooses the parser from ProtocolEnum; unrecognised protocols use the generic parser.
            return config.ProtocolEnum switch
            {
                ScaleProtocol.KretzAscii => ParseKretz(raw, config),
                ScaleProtocol.CyvotixEnq => ParseCyvotix(raw, config),
                ScaleProtocol.Dialog06 => ParseDialog06(raw, config),
                ScaleProtocol.MorettiAscii => ParseMoretti(raw, config),
                _ => ParseGeneric(raw, config)
            };
        }

        /// <summary>
        /// Uses WeightDecimals with no default, so when it is unset a whole-number frame is
        /// returned unscaled.
        /// </summary>
        private static ScaleReading? ParseKretz(string raw, ScaleConfig config)
        {
            var weight = ParseNumeric(raw, config.WeightDecimals);
            if (!weight.HasValue)
            {
                return null;
            }

            var stable = !ContainsUnstableMarker(raw);
            return new ScaleReading(weight.Value, isStable: stable, unit: "kg", status: stable ? "OK" : "Inestable", rawFrame: raw);
        }

        /// <summary>Peso en texto ASCII, con 3 decimales por defecto (puede venir entre STX/ETX).</summary>
        private static ScaleReading? ParseCyvotix(string raw, ScaleConfig config)
        {
            var weight = ParseNumeric(raw, config.WeightDecimals is { } d ? d : 3);
            if (!weight.HasValue)
            {
                return null;
            }

            var stable = !ContainsUnstableMarker(raw);
            return new ScaleReading(weight.Value, isStable: stable, unit: "kg", status: stable ? "OK" : "Inestable", rawFrame: raw);
        }

        private static ScaleReading? ParseDialog06(string raw, ScaleConfig config)
        {
            // The overload check runs before number parsing. It matches "OL", "OVER" or "ERR"
            // anywhere, case-insensitively, and yields weight 0, unstable, with status Sobrecarga.
            if (ContainsOverload(raw))
            {
                return new ScaleReading(0, isStable: false, unit: "kg", status: "Sobrecarga", rawFrame: raw);
            }

            var weight = ParseNumeric(raw, config.WeightDecimals);
            if (!weight.HasValue)
            {
                return null;
            }

            var stable = !ContainsUnstableMarker(raw);
            return new ScaleReading(weight.Value, isStable: stable, unit: "kg", status: stable ? "OK" : "Inestable", rawFrame: raw);
        }

        private static ScaleReading? ParseMoretti(string raw, ScaleConfig config)
        {
            // Like Cyvotix, this parser scales whole numbers by 3 decimals when none are
            // configured.
            var weight = ParseNumeric(raw, config.WeightDecimals is { } decimals ? decimals : 3);
            if (!weight.HasValue)
            {
                return null;
            }

            var stable = !ContainsUnstableMarker(raw);
            return new ScaleReading(weight.Value, isStable: stable, unit: "kg", status: stable ? "OK" : "Inestable", rawFrame: raw);
        }

        private static ScaleReading? ParseGeneric(string raw, ScaleConfig config)
        {
            var weight = ParseNumeric(raw, config.WeightDecimals);
            if (!weight.HasValue)
            {
                return null;
            }

            var stable = !ContainsUnstableMarker(raw);
            return new ScaleReading(weight.Value, isStable: stable, unit: "kg", status: stable ? "OK" : "Inestable", rawFrame: raw);
        }

        private static bool ContainsOverload(string raw)
        {
            return raw.Contains("OL", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("OVER", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("ERR", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The input is trimmed first, so a trailing CR or LF does not hide a final "i" marker.
        /// </summary>
        private static bool ContainsUnstableMarker(string raw)
        {
            var trimmed = raw.Trim();
            return trimmed.EndsWith("i", StringComparison.OrdinalIgnoreCase)
                || trimmed.Contains(" i", StringComparison.OrdinalIgnoreCase)
                || trimmed.Contains("?", StringComparison.OrdinalIgnoreCase)
                || trimmed.Contains("UNST", StringComparison.OrdinalIgnoreCase);
        }

        private static decimal? ParseNumeric(string raw, int? weightDecimals)
        {
            // Removes STX and ETX, then takes the first number: an optional minus, digits, and
            // optionally one dot or comma followed by more digits. For example, " 0012.50 kg"
            // yields 12.50.
            var match = Regex.Match(raw.Replace("\u0002", string.Empty).Replace("\u0003", string.Empty), @"(-?\d+[\.,]\d+|-?\d+)");
            if (!match.Success)
            {
                return null;
            }

            var number = match.Groups[1].Value;
            // A number with a separator is used as written, with a comma treated as a decimal
            // point; WeightDecimals applies only to whole numbers.
            if (number.Contains(',') || number.Contains('.'))
            {
                if (decimal.TryParse(number.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                {
                    return parsed;
                }

                return null;
            }

            if (!decimal.TryParse(number, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var wholeWeight))
            {
                return null;
            }

            // Example: "01250" with 3 decimals gives 1250 / 1000 = 1.250; null or 0 leaves 1250.
            if (weightDecimals.HasValue && weightDecimals.Value > 0)
            {
                var divisor = (decimal)Math.Pow(10, weightDecimals.Value);
                if (divisor > 0)
                {
                    return wholeWeight / divisor;
                }
            }

            return wholeWeight;
        }

        private static Parity ParseParity(string value)
        {
            // Names are matched case-insensitively, such as "even"; anything unrecognised becomes
            // Parity.None.
            return Enum.TryParse<Parity>(value, true, out var parity) ? parity : Parity.None;
        }

        private static StopBits ParseStopBits(string value)
        {
            return Enum.TryParse<StopBits>(value, true, out var bits) ? bits : StopBits.One;
        }

        /// <summary>
        /// Converts the configured command into bytes. It accepts the names ENQ, EOT, STX and ETX,
        /// a single hex byte written as "0x.." or "\x..", and otherwise sends the trimmed text as
        /// ASCII, with no terminator added.
        /// </summary>
        internal static byte[] BuildRequestBytes(string command)
        {
            var trimmed = command.Trim();
            if (string.Equals(trimmed, "ENQ", StringComparison.OrdinalIgnoreCase))
            {
                return new byte[] { 0x05 };
            }

            if (string.Equals(trimmed, "EOT", StringComparison.OrdinalIgnoreCase))
            {
                return new byte[] { 0x04 };
            }

            if (string.Equals(trimmed, "STX", StringComparison.OrdinalIgnoreCase))
            {
                return new byte[] { 0x02 };
            }

            if (string.Equals(trimmed, "ETX", StringComparison.OrdinalIgnoreCase))
            {
                return new byte[] { 0x03 };
            }

            // Hex needing more than one byte fails to parse and falls through to plain text, so
            // "0x123" is sent as its five ASCII characters.
            if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                && byte.TryParse(trimmed[2..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var hexByte))
            {
                return new[] { hexByte };
            }

            // The "\x" form needs at least two hex digits, so "\x5" is sent as text, whereas "0x5"
            // gives 0x05.
            if (trimmed.StartsWith("\\x", StringComparison.OrdinalIgnoreCase)
                && trimmed.Length >= 4
                && byte.TryParse(trimmed[2..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var escapedByte))
            {
                return new[] { escapedByte };
            }

            return Encoding.ASCII.GetBytes(trimmed);
        }
    }
}
