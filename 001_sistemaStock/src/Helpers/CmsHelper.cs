/*
 * Builds the login ticket request (TRA) XML for the AFIP/ARCA authentication service, signs it as
 * CMS with the PFX certificate from settings, and returns it as Base64. Checks run in this order
 * before anything is built: path set, file present, PFX loadable, private key present, validity
 * window, and CUIT match. Problems the user can fix in settings become AfipConfigurationException
 * with a code such as PFX_EXPIRED. Unexpected failures become a plain Exception after being
 * logged. Timestamps come from the Argentina time zone, falling back to UTC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using sistemaStock.Services;

namespace sistemaStock.Helpers;

public static class CmsHelper
{
    /// <summary>
    /// Construye el LoginTicketRequest (TRA) y lo firma en formato CMS utilizando el certificado PFX configurado.
    /// </summary>
    public static string BuildLoginCms(string service)
    {
        var pfxPath = Settings.Default.RutaCertificadoPfx;
        // A null password is passed as an empty string.
        var pfxPass = Settings.Default.PasswordCertificado ?? string.Empty;
        var isProduction = Settings.Default.AfipModoProduccion;

        if (string.IsNullOrWhiteSpace(pfxPath))
            throw new AfipConfigurationException(
                "PFX_PATH_INVALID",
                "No hay un certificado PFX configurado. Seleccionalo en Ajustes > Datos ARCA.");

        if (!File.Exists(pfxPath))
            throw new AfipConfigurationException(
                "PFX_PATH_INVALID",
                "No se encontró el certificado PFX configurado. Volvé a seleccionarlo en Ajustes > Datos ARCA.");

        X509Certificate2 cert;
        try
        {
            // Exportable makes the private key exportable from this certificate object.
            cert = new X509Certificate2(pfxPath, pfxPass, X509KeyStorageFlags.Exportable);
        }
        catch (CryptographicException cryptoEx)
        {
            // The error code and user message both come from CertificadoPfxDiagnostico for the
            // same exception. The log also records the HResult as eight hex digits.
            AppLog.Advertencia(
                "AFIP",
                "CmsCertificado",
                "No se pudo abrir el certificado PFX; requiere corrección en Ajustes > Datos ARCA.",
                "REQUIERE_CONFIGURACION",
                extra: new Dictionary<string, string>
                {
                    ["Codigo"] = CertificadoPfxDiagnostico.Codigo(cryptoEx),
                    ["HResult"] = $"0x{cryptoEx.HResult:X8}"
                });
            throw new AfipConfigurationException(
                CertificadoPfxDiagnostico.Codigo(cryptoEx),
                CertificadoPfxDiagnostico.Mensaje(cryptoEx),
                cryptoEx);
        }
        catch (Exception fileEx)
        {
            // File-access problems get their own PFX_UNREADABLE code with copy-it-locally advice.
            // Any other exception is logged and rethrown as a plain Exception that carries the
            // path as passed through LogSanitizer.SafePath.
            if (fileEx is IOException or UnauthorizedAccessException)
            {
                AppLog.Advertencia(
                    "AFIP",
                    "CmsCertificado",
                    "No se pudo leer el certificado PFX; requiere corrección en Ajustes > Datos ARCA.",
                    "REQUIERE_CONFIGURACION",
                    extra: new Dictionary<string, string>
                    {
                        ["ExceptionType"] = fileEx.GetType().Name
                    });

                throw new AfipConfigurationException(
                    "PFX_UNREADABLE",
                    "No se pudo leer el certificado PFX: puede estar en uso, sin permisos o en una carpeta inaccesible. " +
                    "Copialo a una carpeta local, como Documentos, y volvé a seleccionarlo en Ajustes > Datos ARCA.",
                    fileEx);
            }

            AppLog.Error("AFIP", "CmsCertificado", "Ocurrió un error al cargar el certificado PFX para AFIP.", fileEx);
            throw new Exception(
                $"No se pudo cargar el certificado PFX desde '{LogSanitizer.SafePath(pfxPath)}'. Detalles: {fileEx.Message}",
                fileEx);
        }

        if (!cert.HasPrivateKey)
            throw new AfipConfigurationException(
                "PFX_NO_PRIVATE_KEY",
                "El certificado PFX no tiene clave privada. Elegí el archivo .pfx que descargaste de ARCA, no un certificado público.");

        var utcNow = DateTime.UtcNow;
        // Both bounds are compared in UTC. A certificate whose NotAfter equals the current instant
        // already counts as expired.
        if (cert.NotBefore.ToUniversalTime() > utcNow)
            throw new AfipConfigurationException(
                "PFX_NOT_YET_VALID",
                $"El certificado ARCA todavía no es válido. Su vigencia empieza el {cert.NotBefore:dd/MM/yyyy HH:mm}. " +
                "Seleccioná el certificado vigente en Ajustes > Datos ARCA.");

        if (cert.NotAfter.ToUniversalTime() <= utcNow)
            throw new AfipConfigurationException(
                "PFX_EXPIRED",
                $"El certificado ARCA está vencido (venció el {cert.NotAfter:dd/MM/yyyy HH:mm}). " +
                "Gestioná uno nuevo y seleccionalo en Ajustes > Datos ARCA para poder facturar.");

        // The configured CUIT is rendered with invariant digits and left-padded to 11. For
        // example, 2012345678 becomes "02012345678", which can then be compared to the digits from
        // the certificate.
        var cuitEmisor = Settings.Default.CuitEmisor.ToString(CultureInfo.InvariantCulture).PadLeft(11, '0');
        var cuitCertificado = TryExtractCuitDigits(cert.Subject);
        // The mismatch check runs only when a CUIT could be read from the subject. A subject with
        // none skips it.
        if (!string.IsNullOrWhiteSpace(cuitCertificado) && !string.Equals(cuitEmisor, cuitCertificado, StringComparison.Ordinal))
            throw new AfipConfigurationException(
                "PFX_CUIT_MISMATCH",
                $"El certificado ARCA pertenece al CUIT {FormatCuit(cuitCertificado)} y no coincide con el CUIT emisor configurado " +
                $"({FormatCuit(cuitEmisor)}). Corregí el CUIT o el certificado en Ajustes > Datos ARCA.");

        var currentTime = DateTimeOffset.UtcNow;
        var argentinaTimeZone = TryGetArgentinaTimeZone();
        var localTime = TimeZoneInfo.ConvertTime(currentTime, argentinaTimeZone);
        // The window runs from five minutes before now to twelve hours after, written with the
        // zone offset (K). For example, 10:00 UTC in a UTC-3 zone gives generationTime
        // 06:55:00-03:00 and expirationTime 19:00:00-03:00.
        var generationTime = localTime.AddMinutes(-5);
        var expirationTime = localTime.AddHours(12);
        var generationTimeStr = generationTime.ToString("yyyy-MM-dd'T'HH:mm:ssK", CultureInfo.InvariantCulture);
        var expirationTimeStr = expirationTime.ToString("yyyy-MM-dd'T'HH:mm:ssK", CultureInfo.InvariantCulture);
        // uniqueId is the current Unix time in seconds.
        var uniqueId = currentTime.ToUnixTimeSeconds();

        string destination;

        // The production flag selects which service the ticket is addressed to: the production
        // destination or the homologation (wsaahomo) one.
        if (isProduction)
        {
            destination = "cn=wsaa,o=afip,c=ar,serialNumber=CUIT 33693450239";
        }
        else
        {
            destination = "cn=wsaahomo,o=afip,c=ar,serialNumber=CUIT 33693450239";
        }

        var certSubject = cert.Subject;

        using var sw = new StringWriter(CultureInfo.InvariantCulture);
        // Indentation and newline handling are turned off, so the request is written as compact
        // XML with a declaration.
        var xmlWriterSettings = new XmlWriterSettings
        {
            Encoding = Encoding.UTF8,
            OmitXmlDeclaration = false,
            Indent = false,
            NewLineHandling = NewLineHandling.None
        };

        using (var writer = XmlWriter.Create(sw, xmlWriterSettings))
        {
            writer.WriteStartDocument();
            writer.WriteStartElement("loginTicketRequest");
            writer.WriteAttributeString("version", "1.0");
            writer.WriteStartElement("header");
            writer.WriteElementString("source", certSubject);
            writer.WriteElementString("destination", destination);
            writer.WriteElementString("uniqueId", uniqueId.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("generationTime", generationTimeStr);
            writer.WriteElementString("expirationTime", expirationTimeStr);
            writer.WriteEndElement(); // header
            writer.WriteElementString("service", service);
            writer.WriteEndElement(); // loginTicketRequest
            writer.WriteEndDocument();
            writer.Flush();
        }

        string xmlString = sw.ToString();

        byte[] data = Encoding.UTF8.GetBytes(xmlString);

        try
        {
            var content = new ContentInfo(data);
            // detached: false embeds the XML inside the signed message instead of signing it
            // separately.
            var signedCms = new SignedCms(content, detached: false);

            // The signer is identified by issuer and serial number, and only the signing
            // certificate is included, not its chain.
            var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
            {
                IncludeOption = X509IncludeOption.EndCertOnly,
                DigestAlgorithm = new Oid("1.3.14.3.2.26") // SHA-1
            };

            signedCms.ComputeSignature(signer);

            byte[] signedBytes = signedCms.Encode();
            return Convert.ToBase64String(signedBytes);
        }
        catch (CryptographicException ex)
        {
            // Cryptographic failures while signing point the user at the certificate and key.
            // Anything else gets a generic message. Both are logged with the original exception.
            AppLog.Error("AFIP", "CmsFirma", "No se pudo firmar el mensaje CMS para AFIP.", ex);
            throw new Exception("Error al firmar el Ticket de Requerimiento de Acceso (TRA). Verifique el certificado y la clave privada.", ex);
        }
        catch (Exception ex)
        {
            AppLog.Error("AFIP", "CmsFirma", "Ocurrió un error inesperado al generar el mensaje CMS para AFIP.", ex);
            throw new Exception("Error inesperado al generar el mensaje CMS.", ex);
        }
    }

    private static TimeZoneInfo TryGetArgentinaTimeZone()
    {
        // The candidate zone ids depend on the OS: Windows ids on Windows, IANA ids elsewhere. The
        // first one found is used.
        string[] timeZoneIds = OperatingSystem.IsWindows()
            ? new[] { "Argentina Standard Time", "SA Pacific Standard Time" }
            : new[] { "America/Argentina/Buenos_Aires", "America/Buenos_Aires", "America/Argentina/Cordoba" };

        foreach (var timeZoneId in timeZoneIds)
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (TimeZoneNotFoundException)
            {
                // Probar el siguiente alias conocido y, si no existe, usar UTC.
            }
            catch (InvalidTimeZoneException)
            {
                // Distintas plataformas pueden usar identificadores distintos.
            }
            catch (PlatformNotSupportedException)
            {
                // Sistemas sin zona horaria instalada; se sigue con el siguiente alias.
            }
        }

        AppLog.Advertencia("AFIP", "ZonaHoraria", "No se encontró la zona horaria de Argentina; se usará UTC para el TRA.", "FALLBACK");
        return TimeZoneInfo.Utc;
    }

    /// <summary>
    /// The patterns are tried in order, and the first match that reduces to exactly 11 digits wins.
    /// For example, "SERIALNUMBER=CUIT 20123456789" and "CUIT=20-12345678-9" both give
    /// "20123456789". A subject with no match gives null.
    /// </summary>
    private static string? TryExtractCuitDigits(string subject)
    {
        if (string.IsNullOrWhiteSpace(subject))
            return null;

        foreach (var pattern in new[]
        {
            @"SERIALNUMBER\s*=\s*(?:CUIT\s*)?(\d{11})",
            @"SERIALNUMBER\s*=\s*CUIT\s*(\d{2}-\d{8}-\d{1})",
            @"CUIT\s*=\s*(\d{2}-\d{8}-\d{1}|\d{11})"
        })
        {
            var match = Regex.Match(subject, pattern, RegexOptions.IgnoreCase);
            if (!match.Success)
                continue;

            var digits = Regex.Replace(match.Groups[1].Value, @"\D", "");
            if (digits.Length == 11)
                return digits;
        }

        return null;
    }

    private static string FormatCuit(string? digits)
    {
        // Eleven digits are split 2-8-1, so "20123456789" becomes "20-12345678-9". Any other
        // length returns the input unchanged, with null returned as empty.
        var normalized = Regex.Replace(digits ?? string.Empty, @"\D", "");
        if (normalized.Length != 11)
            return digits ?? string.Empty;

        return $"{normalized[..2]}-{normalized.Substring(2, 8)}-{normalized[^1]}";
    }
}
