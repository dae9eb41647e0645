using System;
using System.IO;
using System.Security.Cryptography;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// DPAPI keys are not movable across PCs or Windows user profiles: records protected under
    /// another key cannot be decrypted on this machine (decrypting one surfaces as "Datos no válidos").
    /// </summary>
    internal sealed class LocalDataNotPortableException : InvalidOperationException
    {
        /// <summary>
        /// Carries the original exception as InnerException so the DPAPI failure stays in the
        /// chain.
        /// </summary>
        public LocalDataNotPortableException(string message, Exception? innerException)
            : base(message, innerException)
        {
        }
    }

    internal static class LocalDataPortability
    {
        /// <summary>ERROR_INVALID_DATA surfaced by data-protection under a DPAPI key mismatch.</summary>
        private const int ErrorInvalidData = unchecked((int)0x8007000D);

        internal const string IncidentMessage =
            "Los datos locales fueron protegidos en otra PC o perfil de Windows y no pueden abrirse en este equipo.";
        internal const string WindowTitle = "Los datos no pueden abrirse en este equipo";
        internal const string WindowDescription =
            "Estos datos parecen provenir de otra PC o perfil de Windows. PRIRATO encontró la información, pero no puede usar aquí la clave con la que fue protegida.";
        internal const string WindowWarning =
            "La base puede estar sana. Para conservarla, importá un respaldo con contraseña creado en el equipo original. Un respaldo automático sin contraseña sólo puede restaurarse en la misma sesión de Windows.";

        /// <summary>True when the exception chain is the known machine/profile DPAPI mismatch.</summary>
        internal static bool IsDpapiInvalidData(Exception exception)
        {
            // Walks the whole InnerException chain, because the CryptographicException may be
            // wrapped by callers.
            for (Exception? current = exception; current != null; current = current.InnerException)
            {
                if (current is not CryptographicException cryptoEx)
                {
                    continue;
                }

                if (cryptoEx.HResult == ErrorInvalidData)
                {
                    return true;
                }

                // Falls back to message text when the HResult differs; it matches both the Spanish
                // and English system messages and the hex code.
                string message = cryptoEx.Message ?? string.Empty;
                if (message.IndexOf("Datos no válidos", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("Invalid data", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("0x8007000D", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Whether locally stored cloud secrets exist but cannot be decrypted on this machine/profile.</summary>
        internal static bool HasUnreadableCloudSecrets(string dataDirectory)
        {
            // A blank directory or a missing secrets file counts as "nothing unreadable", not as
            // an error.
            if (string.IsNullOrWhiteSpace(dataDirectory))
            {
                return false;
            }

            var path = Path.Combine(dataDirectory, "cloud_secrets.dat");
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                // Decrypting under CurrentUser scope only succeeds for the same Windows user
                // profile that protected the file.
                ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
                return false;
            }
            catch (CryptographicException cex) when (IsDpapiInvalidData(cex))
            {
                return true;
            }
            catch
            {
                // Any other failure (read error, other crypto error) returns false, so only a
                // proven key mismatch reports unreadable secrets.
                return false;
            }
        }
    }
}
