/*
 * Keeps one set of SMTP credentials per kind, each as a JSON-serialized record encrypted with
 * DPAPI for the current Windows user in its own file under local application data. TrySave
 * serializes, encrypts and writes the record, and TryLoad reads, decrypts and deserializes it.
 * Both catch every exception, log it and return false instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Credenciales SMTP guardadas por el usuario de Windows, una por tipo de servidor, cifradas con
    /// DPAPI (<see cref="DataProtectionScope.CurrentUser"/>) en la carpeta local de datos.
    /// </summary>
    internal static class OpaqueCredentialsStore
    {
        internal enum Kind
        {
            Primary,
            Secondary,
            Tertiary,
            Legacy
        }

        internal sealed record SmtpCredentials(string Host, int Port, string User, string Pass);

        private static readonly string StoreFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "sistemaStock", "credenciales");

        /// <summary>
        /// The file name comes from the lowercased enum member, so Kind.Secondary maps to
        /// "smtp-secondary.dat"; renaming a member leaves its saved file unread.
        /// </summary>
        private static string PathFor(Kind kind) => Path.Combine(StoreFolder, $"smtp-{kind.ToString().ToLowerInvariant()}.dat");

        /// <summary>
        /// False cuando no hay nada guardado para ese tipo o no se puede descifrar (otro usuario u
        /// otra máquina).
        /// </summary>
        public static bool TryLoad(Kind kind, out SmtpCredentials credentials)
        {
            // The out value is set before the try, so every false return still hands the caller a
            // non-null record with empty fields and port 0.
            credentials = new SmtpCredentials(string.Empty, 0, string.Empty, string.Empty);
            try
            {
                var path = PathFor(kind);
                if (!File.Exists(path))
                    return false;

                // The null entropy here must match the one used in TrySave; data protected by
                // another user fails to decrypt and falls into the catch.
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
                var stored = JsonSerializer.Deserialize<SmtpCredentials>(Encoding.UTF8.GetString(plain));
                // Deserialize returns null when the decrypted text is the JSON literal null.
                if (stored is null)
                    return false;

                credentials = stored;
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Seguridad", "LeerCredencialesSmtp", "No se pudieron leer las credenciales SMTP guardadas.", "FALLA", entidad: "SmtpCredentials", entidadId: kind.ToString(), extra: new Dictionary<string, string> { ["Error"] = ex.Message });
                return false;
            }
        }

        public static bool TrySave(Kind kind, SmtpCredentials credentials)
        {
            try
            {
                // CreateDirectory does nothing if the folder already exists, but the first save
                // needs it.
                Directory.CreateDirectory(StoreFolder);
                var cipher = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(JsonSerializer.Serialize(credentials)),
                    null,
                    DataProtectionScope.CurrentUser);
                // This replaces any earlier file for the same kind.
                File.WriteAllBytes(PathFor(kind), cipher);
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error("Seguridad", "GuardarCredencialesSmtp", "No se pudieron guardar las credenciales SMTP.", ex, "FALLA", entidad: "SmtpCredentials", entidadId: kind.ToString());
                return false;
            }
        }
    }
}
