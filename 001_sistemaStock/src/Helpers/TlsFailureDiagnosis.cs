using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Authentication;

namespace sistemaStock.Helpers;

/// <summary>
/// Detail holds the whole exception chain, outermost first, for support.
/// </summary>
internal sealed record TlsFailure(TlsFailureKind Kind, string Detail);

/// <summary>Clasifica el error cuando una conexión falla en el canal cifrado.</summary>
internal static class TlsFailureDiagnosis
{
    // Mensaje con que el conector MySQL informa una falla de autenticación TLS.
    private const string MySqlTlsMessage = "SSL Authentication Error";

    // Solo se cuentan los códigos que dan un destino accionable.
    private static readonly Dictionary<int, TlsFailureKind> SchannelCodes = new()
    {
        [unchecked((int)0x80090331)] = TlsFailureKind.OldWindows,
        [unchecked((int)0x80090302)] = TlsFailureKind.OldWindows,
        [unchecked((int)0x80090326)] = TlsFailureKind.Interfered,
        [unchecked((int)0x80090304)] = TlsFailureKind.Interfered,
        [unchecked((int)0x80090325)] = TlsFailureKind.Certificate,
        [unchecked((int)0x80090322)] = TlsFailureKind.Certificate,
        [unchecked((int)0x80090328)] = TlsFailureKind.Certificate,
        [unchecked((int)0x80090327)] = TlsFailureKind.Certificate
    };

    /// <summary>Devuelve la causa, o <c>null</c> si el fallo no es del canal cifrado.</summary>
    public static TlsFailure? Diagnose(Exception ex, Func<bool>? isTls12Disabled = null)
    {
        var tls = false;
        var handshakeRefused = false;
        TlsFailureKind? code = null;
        var chain = new List<string>();

        for (var e = ex; e != null; e = e.InnerException)
        {
            var line = e.GetType().Name + ": " + e.Message;
            if (e is Win32Exception { NativeErrorCode: var errorCode } winError
                and not SocketException)
            {
                line += $" [0x{errorCode:X8}]";
                if (SchannelCodes.TryGetValue(errorCode, out var mapped))
                {
                    tls = true;
                    // "??=" keeps the first code found, the one nearest the outer exception.
                    code ??= mapped;
                }
            }

            chain.Add(line);

            // El tipo identifica el fallo del handshake sin depender del idioma del mensaje.
            if (e is AuthenticationException)
            {
                tls = true;
                handshakeRefused = true;
            }
            else if (string.Equals(e.Message, MySqlTlsMessage, StringComparison.Ordinal))
            {
                tls = true;
            }
            else if (handshakeRefused && e is System.IO.IOException or SocketException)
            {
                // Un corte de conexión justo después del saludo solo cuenta con el handshake ya rechazado
                // en este mismo error: aislado, un corte puede ser por otra causa.
                code ??= TlsFailureKind.Interfered;
            }
        }

        // Without any TLS sign the failure belongs to another layer, and null lets the caller
        // handle it as a normal error.
        if (!tls) return null;

        // The check can be injected so tests do not read the registry.
        isTls12Disabled ??= Tls12Client.IsDisabled;
        // A blocked TLS 1.2 takes priority over any code, because enabling it is the first fix.
        // With no code the kind falls back to the enum default.
        var kind = isTls12Disabled() ? TlsFailureKind.Tls12Disabled : code.GetValueOrDefault();
        return new TlsFailure(kind, string.Join(" ← ", chain));
    }

    public static string Advice(TlsFailureKind kind) => kind switch
    {
        TlsFailureKind.Tls12Disabled =>
            "El Windows de esta PC tiene apagado TLS 1.2, la conexión segura que usa PRIRATO Nube. " +
            "Tocá «Activar TLS 1.2», respondé «Sí» en el aviso de Windows y después reiniciá la PC.",
        TlsFailureKind.OldWindows =>
            "El Windows de esta PC no tiene una conexión cifrada compatible con PRIRATO Nube. " +
            "Pasa con Windows 7 y 8.1: escribinos para resolverlo.",
        TlsFailureKind.Interfered =>
            "Algo en esta PC o en la red interfiere con la conexión cifrada, como un antivirus o un firewall. " +
            "Desactivá el análisis de conexiones cifradas del antivirus, o probá desde otra red, y volvé a intentar.",
        TlsFailureKind.Certificate =>
            "No se pudo verificar el certificado de PRIRATO Nube. Revisá que la fecha y hora de la PC " +
            "sean correctas; si lo son, puede ser un antivirus que analiza las conexiones cifradas.",
        _ =>
            "No se pudo establecer la conexión cifrada con PRIRATO Nube. Escribinos con este detalle para resolverlo."
    };

    /// <summary>Versión como el cliente la reconoce, con la build exacta como respaldo.</summary>
    public static string WindowsDescription()
    {
        var v = Environment.OSVersion.Version;
        var marketing = (v.Major, v.Minor) switch
        {
            (6, 1) => "7",
            (6, 2) => "8",
            (6, 3) => "8.1",
            // Windows 10 y 11 comparten la versión 10.0: se distinguen por la build (22000 o más es 11).
            (10, 0) => v.Build >= 22000 ? "11" : "10",
            _ => "desconocido"
        };
        var bits = Environment.Is64BitOperatingSystem ? "64" : "32";
        return string.Format(CultureInfo.InvariantCulture, "Windows {0} ({1}, {2} bits)", marketing, v, bits);
    }
}
