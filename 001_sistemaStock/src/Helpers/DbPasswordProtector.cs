using System.Security.Cryptography;
using System.Text;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Cifrado de la contraseña de la base de datos guardada en <c>user.config</c>, para que
    /// no quede en texto plano.
    ///
    /// DPAPI (<see cref="DataProtectionScope.CurrentUser"/>) atada a la cuenta de Windows:
    /// cualquier proceso que corra como ESE usuario puede descifrarlo, pero el archivo copiado a
    /// OTRA máquina o a OTRO usuario queda ilegible.
    ///
    /// El valor ya cifrado se marca con un prefijo para distinguirlo del texto plano
    /// heredado: la primera vez se lee como estaba y al guardarlo pasa a cifrado.
    /// </summary>
    internal static class DbPasswordProtector
    {
        /// <summary>
        /// Changing this prefix would make stored encrypted values read as plain text and be sent
        /// to MySQL as the password.
        /// </summary>
        private const string Prefix = "enc:v1:";

        public static bool IsProtected(string stored) =>
            !string.IsNullOrEmpty(stored) && stored.StartsWith(Prefix, StringComparison.Ordinal);

        /// <summary>
        /// Devuelve el valor cifrado para guardar. Si no hay contraseña o ya venía cifrado,
        /// lo devuelve tal cual.
        /// </summary>
        public static string Protect(string plain)
        {
            // Guards against encrypting twice, so calling Protect again on a saved value leaves it
            // unchanged.
            if (string.IsNullOrEmpty(plain) || IsProtected(plain))
                return plain ?? string.Empty;
            try
            {
                var cipher = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(plain),
                    null,
                    DataProtectionScope.CurrentUser);
                // The result is the prefix followed by Base64 of the DPAPI blob, so IsProtected
                // can tell it from legacy plain text.
                return Prefix + Convert.ToBase64String(cipher);
            }
            catch (Exception ex)
            {
                // Si DPAPI falla (caso raro), se guarda en texto plano antes que no guardar
                // nada: el sistema sigue funcionando como siempre.
                AppLog.Advertencia("Seguridad", "ProtegerDbPassword", "No se pudo cifrar la contraseña de base de datos; se guarda sin cifrar.", "FALLBACK", null, null, null, null, new Dictionary<string, string> { ["Error"] = ex.Message });
                // On failure the plain text is returned without a prefix, so Unprotect later
                // returns it as it is.
                return plain;
            }
        }

        /// <summary>
        /// Devuelve la contraseña en texto plano, para usarla al conectar a MySQL.
        /// Si lo guardado no estaba cifrado (instalaciones viejas), lo devuelve igual.
        /// Si no se puede descifrar (el archivo no es de este usuario/máquina), devuelve vacío.
        /// </summary>
        public static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored))
                return string.Empty;
            // Legacy values without the prefix are returned unchanged.
            if (!IsProtected(stored))
                return stored;
            try
            {
                var cipher = Convert.FromBase64String(stored.Substring(Prefix.Length));
                var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex)
            {
                AppLog.Error("Seguridad", "DescifrarDbPassword", "No se pudo descifrar la contraseña de base de datos guardada (¿cambió el perfil de Windows?).", ex, "FALLA");
                // Empty lets the connection attempt fail on credentials instead of throwing here.
                return string.Empty;
            }
        }
    }
}
