using System.Text.RegularExpressions;

namespace sistemaStock.Helpers;

/// <summary>
/// Reglas de la configuración del motor MySQL en la PC principal: valida nombres de base y de usuario y decide
/// CUÁNDO es seguro reemplazar los datos del servidor.
/// </summary>
public static class MySqlLanGuard
    {
        /// <summary>
        /// The allowed names cannot carry quotes, spaces or semicolons, so they can be put into SQL
        /// text as they are.
        /// </summary>
        private static readonly Regex DatabaseName = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);
        private static readonly Regex UserName = new("^[A-Za-z0-9_.-]{1,32}$", RegexOptions.CultureInvariant);

        public static bool IsValidDatabaseName(string? name) => name is not null && DatabaseName.IsMatch(name);

        public static bool IsValidUserName(string? name) => name is not null && UserName.IsMatch(name);

        /// <summary>
        /// Devuelve el error a mostrar si el nombre de base o de usuario no es válido; <see langword="null"/> si ambos lo son.
        /// </summary>
        internal static MySqlSetupRequiredException? ValidateNames(string? database, string? user)
        {
            if (!IsValidDatabaseName(database))
            {
                return new MySqlSetupRequiredException(
                    "InvalidName",
                    $"El nombre de base «{database}» no es válido. Usá solo letras, números, guion o guion bajo (hasta 64), por ejemplo «prirato».");
            }

            if (!IsValidUserName(user))
            {
                return new MySqlSetupRequiredException(
                    "InvalidName",
                    $"El usuario «{user}» no es válido. Usá solo letras, números, punto, guion o guion bajo (hasta 32), por ejemplo «prirato».");
            }

            return null;
        }

        /// <summary>
        /// Decide si migrar los datos de esta PC al servidor los reemplazaría por completo. El servidor se
        /// reemplaza de una sola vez, así que solo es seguro si aún no tiene datos y esta PC sí tiene usuarios.
        /// </summary>
        public static async Task<CloudMigrationVerdict> CheckFullReplaceAsync(
            System.Data.Common.DbConnection server, System.Data.Common.DbConnection source, CancellationToken ct)
        {
            // Both sides are read before deciding; a failed read is left for Decide to report, and
            // the CannotVerify message points that way.
            var cloud = await CloudMigrationGuard.ReadSideAsync(server, null, ct);
            var local = await CloudMigrationGuard.ReadSideAsync(source, null, ct);
            // Migrar reemplaza el servidor por completo.
            return CloudMigrationGuard.Decide(new CloudMigrationCounts(false, cloud.Users, cloud.BusinessRows, local.Users, null, null));
        }

        /// <summary>
        /// Verdicts without a message, such as one that allows the migration, give an empty title
        /// and text.
        /// </summary>
        public static (string Title, string Message) Describe(CloudMigrationVerdict verdict, string database)
        {
            return verdict switch
            {
                CloudMigrationVerdict.CloudHasData => (
                    "El servidor ya tiene datos",
                    $"La base «{database}» del servidor MySQL ya tiene datos. Migrar los reemplazaría por completo y se perderían, así que no se migró nada.\n\n" +
                    "Si esta PC tiene que trabajar con esos datos, conectala como cliente: Ajustes › Base de datos › «Conectar varias PC del local» › «Se conecta a la PC principal».\n\n" +
                    "Si necesitás reemplazarlos, hacé antes un respaldo del servidor y escribinos a soporte."),
                CloudMigrationVerdict.CannotVerify => (
                    "No se pudo comprobar el servidor",
                    "No se pudo comprobar si la base del servidor MySQL ya tiene datos, así que no se migró nada.\n\n" +
                    "Revisá que el servicio MySQL esté iniciado y que el usuario tenga permisos sobre la base, e intentá de nuevo."),
                CloudMigrationVerdict.SourceHasNoUsers => (
                    "Esta PC no tiene usuarios",
                    "Esta PC no tiene usuarios para migrar: si migrás así, después no vas a poder ingresar.\n\nCreá el usuario administrador en esta PC e intentá de nuevo."),
                _ => (string.Empty, string.Empty),
            };
        }
    }
