using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace sistemaStock.Helpers;

/// <summary>
/// Diagnóstico y activación de TLS 1.2 del lado cliente en Windows (clave SCHANNEL). Como el cifrado lo
/// decide el sistema operativo, no alcanza con que la app pida TLS 1.2: si el Windows no lo ofrece, la
/// conexión segura no se establece.
/// </summary>
internal static class Tls12Client
{
    private const string KeyPath = @"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Client";
    /// <summary>
    /// Win32 ERROR_CANCELLED, raised by Process.Start when elevation is refused.
    /// </summary>
    private const int ErrorCancelled = 1223; // código nativo al contestar "No" al aviso de UAC

    // Tooltip del botón que escribe la clave SCHANNEL.
    public const string ButtonTooltip = "Windows trae apagada una forma segura de conectarse que " +
        "PRIRATO Nube necesita para proteger tus datos. Este botón solo la enciende: no instala nada " +
        "ni toca tus archivos. Windows te va a pedir permiso, y después hay que reiniciar la PC.";

    /// <summary>¿Está BLOQUEADO TLS 1.2 por el Windows de esta PC (clave SCHANNEL)?</summary>
    public static bool IsDisabled()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(KeyPath);
            return IsDisabled(Environment.OSVersion.Version,
                key?.GetValue("Enabled") as int?,
                key?.GetValue("DisabledByDefault") as int?);
        }
        catch (Exception)
        {
            // If the registry cannot be read, TLS 1.2 is treated as not blocked, so no activation
            // is offered on an unknown state.
            return false;
        }
    }

    /// <summary>Función pura de la decisión, separada del Registro, para probarla sin Windows.</summary>
    /// <remarks>
    /// En Windows 7 TLS 1.2 no se negocia salvo que DisabledByDefault valga 0. En 8.1 y siguientes viene
    /// habilitado por defecto, así que solo cuenta un bloqueo EXPLÍCITO: DisabledByDefault=1 o Enabled=0.
    /// </remarks>
    internal static bool IsDisabled(Version os, int? enabled, int? disabledByDefault)
    {
        // Windows 6.0 and earlier are never reported as blocked.
        if (os.Major < 6 || (os.Major == 6 && os.Minor == 0)) return false; // Vista / XP: TLS 1.2 ni existe

        // Enabled=0 apaga TLS 1.2 en cualquier versión.
        if (enabled == 0) return true;
        // On 6.1 a missing value (null) counts as blocked, because null != 0.
        if (os.Major == 6 && os.Minor == 1) return disabledByDefault != 0; // Win 7: bloqueado salvo que diga 0

        // 8.1 y siguientes: el bloqueo tiene que ser EXPLÍCITO (DisabledByDefault=1).
        return disabledByDefault == 1;
    }

    /// <summary>
    /// Escribe la clave SCHANNEL TLS 1.2 Client pidiendo permiso de administrador con el aviso nativo de
    /// Windows (UAC), que el cliente acepta con un clic.
    /// </summary>
    public static async Task<Tls12EnableResult> EnableAsync()
    {
        // Using cmd with runas raises one UAC prompt for both reg commands.
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), ElevatedArguments)
        {
            UseShellExecute = true, // UseShellExecute=false no deja usar verb="runas"
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden // sin consola que el cliente tenga que cerrar
        };
        try
        {
            using var process = Process.Start(psi);
            if (process == null) return Tls12EnableResult.Failed;
            await process.WaitForExitAsync().ConfigureAwait(false);
            // Exit code 0 is not enough on its own; the registry is read again to confirm the
            // change.
            var ok = process.ExitCode == 0 && !IsDisabled();
            AppLog.Info("ConfigurarBD", "ActivarTls12",
                ok ? "Se activó TLS 1.2 en Windows." : "No se pudo activar TLS 1.2 en Windows.",
                ok ? "OK" : "FALLA");
            return ok ? Tls12EnableResult.Enabled : Tls12EnableResult.Failed;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return Tls12EnableResult.Declined; // contestó "No" al aviso de UAC: válido, se vuelve a la pantalla
        }
        catch (Exception ex)
        {
            AppLog.Error("ConfigurarBD", "ActivarTls12", "No se pudo activar TLS 1.2 en Windows.", ex, "FALLA");
            return Tls12EnableResult.Failed;
        }
    }

    public static string ResultMessage(Tls12EnableResult result) => result switch
    {
        Tls12EnableResult.Enabled =>
            "Listo, quedó activado. Reiniciá la PC y volvé a conectar tu cuenta.",
        Tls12EnableResult.Declined =>
            "No se activó porque Windows no dio el permiso. Volvé a tocar «Activar TLS 1.2» y " +
            "respondé «Sí» en el aviso de Windows.",
        _ =>
            "No se pudo activar. Escribinos y lo resolvemos con vos."
    };

    /// <summary>Los dos valores en una sola línea del intérprete de comandos, escritos de a uno.</summary>
    internal static readonly string ElevatedArguments =
        "/c reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\SecurityProviders\\SCHANNEL\\Protocols\\TLS 1.2\\Client\" /v Enabled /t REG_DWORD /d 1 /f && " +
        "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\SecurityProviders\\SCHANNEL\\Protocols\\TLS 1.2\\Client\" /v DisabledByDefault /t REG_DWORD /d 0 /f";
}
