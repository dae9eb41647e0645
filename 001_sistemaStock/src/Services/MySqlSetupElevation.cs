using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text.Json;
using sistemaStock.Helpers;

namespace sistemaStock.Services;

/// <summary>
/// La instalación de MySQL necesita permisos de administrador: la app se vuelve a abrir
/// elevada con <see cref="ChildSwitch"/> y el nombre de un pipe. El proceso hijo lee el pedido
/// por el pipe (las contraseñas nunca van en la línea de comandos), corre
/// <see cref="MySqlSetupRunner"/> y devuelve el avance y el resultado por el mismo pipe.
/// </summary>
internal static class MySqlSetupElevation
{
    internal const string ChildSwitch = "--mysql-setup-child";

    /// <summary>ERROR_CANCELLED: el usuario dijo que no al aviso de Windows.</summary>
    private const int ErrorCancelled = 1223;

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMinutes(2);

    /// <summary>Una línea del pipe: un avance o el resultado final.</summary>
    internal sealed record Message(MySqlSetupProgress? Progress, MySqlSetupResult? Result);

    /// <summary>
    /// Lanza la instalación elevada y espera su resultado. No lanza: un aviso rechazado vuelve
    /// con AdminDeclined y cualquier otra falla como un resultado con Ok=false.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static async Task<MySqlSetupResult> RunElevatedAsync(
        MySqlSetupRequest request, IProgress<MySqlSetupProgress>? progress, CancellationToken ct = default)
    {
        var pipeName = "prirato-mysql-setup-" + Guid.NewGuid().ToString("N");
        await using var pipe = new NamedPipeServerStream(
            pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        Process? child;
        try
        {
            child = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"{ChildSwitch} {pipeName}")
            {
                UseShellExecute = true,
                Verb = "runas",
            });
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            AppLog.Advertencia("MySqlSetup", "Elevar", "El usuario no dio permiso de administrador.", "CANCELADO");
            return new MySqlSetupResult
            {
                Ok = false,
                AdminDeclined = true,
                Title = "Faltan permisos de administrador",
                Message = "Windows no dio permiso de administrador, así que no se instaló nada. " +
                          "Volvé a intentar y aceptá el aviso de Windows.",
            };
        }
        catch (Exception ex)
        {
            AppLog.Error("MySqlSetup", "Elevar", "No se pudo abrir la instalación con permisos de administrador.", ex);
            return Failed("No se pudo abrir la instalación con permisos de administrador: " + ex.Message);
        }

        using (child)
        {
            try
            {
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                connectCts.CancelAfter(ConnectTimeout);
                await pipe.WaitForConnectionAsync(connectCts.Token);
                return await ExchangeAsync(pipe, request, progress, ct);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or JsonException)
            {
                AppLog.Error("MySqlSetup", "Elevar", "Se cortó la comunicación con la instalación elevada.", ex);
                return Failed("La instalación con permisos de administrador se cerró sin avisar cómo terminó.");
            }
        }
    }

    /// <summary>Lado de la app: manda el pedido y lee avances hasta el resultado.</summary>
    internal static async Task<MySqlSetupResult> ExchangeAsync(
        Stream pipe, MySqlSetupRequest request, IProgress<MySqlSetupProgress>? progress, CancellationToken ct)
    {
        using var reader = new StreamReader(pipe, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), ct);

        while (await reader.ReadLineAsync(ct) is { } line)
        {
            var message = JsonSerializer.Deserialize<Message>(line);
            if (message?.Result != null) return message.Result;
            if (message?.Progress != null) progress?.Report(message.Progress);
        }
        return Failed("La instalación con permisos de administrador se cerró sin avisar cómo terminó.");
    }

    /// <summary>
    /// En el arranque: si este proceso es el hijo elevado, hace la instalación y cierra la app
    /// sin abrir ninguna ventana. Si no, no hace nada.
    /// </summary>
    internal static void RunChildIfRequested()
    {
        var args = Environment.GetCommandLineArgs();
        var index = Array.IndexOf(args, ChildSwitch);
        if (index < 0 || index + 1 >= args.Length) return;

        int exitCode = 1;
        try
        {
            using var pipe = new NamedPipeClientStream(".", args[index + 1], PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect((int)ConnectTimeout.TotalMilliseconds);
            var runner = new MySqlSetupRunner(MySqlSetupEnvironment.CreateDefault());
            exitCode = ServeAsync(pipe, runner).GetAwaiter().GetResult() ? 0 : 1;
        }
        catch (Exception ex)
        {
            AppLog.Error("MySqlSetup", "Elevar", "La instalación elevada no pudo hablar con la app.", ex);
        }
        Environment.Exit(exitCode);
    }

    /// <summary>Lado elevado: lee el pedido, corre la instalación y devuelve avance y resultado.</summary>
    internal static async Task<bool> ServeAsync(Stream pipe, MySqlSetupRunner runner)
    {
        using var reader = new StreamReader(pipe, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        var line = await reader.ReadLineAsync();
        var request = line == null ? null : JsonSerializer.Deserialize<MySqlSetupRequest>(line);
        if (request == null) return false;

        var gate = new object();
        void Send(Message message)
        {
            var json = JsonSerializer.Serialize(message);
            lock (gate) writer.WriteLine(json);
        }

        var result = await runner.RunAsync(
            request, new DirectProgress(p => Send(new Message(p, null))), CancellationToken.None);
        Send(new Message(null, result));
        return result.Ok;
    }

    private static MySqlSetupResult Failed(string message) => new()
    {
        Ok = false,
        Title = "No se pudo instalar MySQL",
        Message = message + "\n\n" + MySqlServerSetup.ManualHint,
    };

    /// <summary>Avance entregado en el mismo hilo que lo reporta, en orden.</summary>
    private sealed class DirectProgress : IProgress<MySqlSetupProgress>
    {
        private readonly Action<MySqlSetupProgress> _handler;

        internal DirectProgress(Action<MySqlSetupProgress> handler) => _handler = handler;

        public void Report(MySqlSetupProgress value) => _handler(value);
    }
}
