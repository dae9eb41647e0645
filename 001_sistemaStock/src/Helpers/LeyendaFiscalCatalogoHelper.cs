using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Carga el catálogo de leyendas fiscales por jurisdicción y lo mantiene al día
    /// con la nube.
    /// <para>
    /// Orden de prioridad: la copia local descargada (si existe, es válida y es más
    /// nueva) gana al catálogo que viene en el <c>exe</c>; así una descarga nunca puede dejar al
    /// equipo sin catálogo. Si la nube no responde, sigue lo que ya se tenía —la
    /// regla del oficio: la caja no se detiene por la red.
    /// </para>
    /// </summary>
    internal static class LeyendaFiscalCatalogoHelper
    {
        private const string NombreArchivo = "leyendas-fiscales.json";
        private const string RutaApi = "api/v1/fiscal/legends";

        /// <summary>Piso de corrupción: un catálogo con menos de 20 jurisdicciones no es confiable.</summary>
        private const int MinimoJurisdicciones = 20;

        private static LeyendaFiscalCatalogo? catalogo;

        private static readonly object Sync = new();
        private static readonly Lazy<HttpClient> Cliente = new(() => new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(8)
        });

        private static readonly JsonSerializerOptions OpcionesJson = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Alias que el resto del sistema usa para nombrar al mismo distrito. El
        /// sistema conserva "Capital Federal" y "Ciudad Autónoma de Buenos Aires" en
        /// sus datos históricos; el catálogo y la nube usan "CABA". Acá se tolera
        /// esa diferencia sin tocar la información guardada de cada comercio.
        /// </summary>
        private static readonly Dictionary<string, string> AliasProvincia = new(StringComparer.Ordinal)
        {
            ["caba"] = "CABA",
            ["capital federal"] = "CABA",
            ["ciudad autonoma de buenos aires"] = "CABA",
            ["ciudad de buenos aires"] = "CABA"
        };

        private static Dictionary<string, LeyendaFiscalJurisdiccion> indice = new(StringComparer.Ordinal);
        private static string origen = "incorporado";

        internal static string OrigenActual
        {
            get
            {
                AsegurarCargado();
                lock (Sync)
                {
                    return origen;
                }
            }
        }

        internal static string VersionActual
        {
            get
            {
                AsegurarCargado();
                lock (Sync)
                {
                    return catalogo?.Version ?? "(sin catálogo)";
                }
            }
        }

        internal static int CantidadJurisdicciones
        {
            get
            {
                AsegurarCargado();
                lock (Sync)
                {
                    return catalogo?.Jurisdicciones.Count ?? 0;
                }
            }
        }

        internal static IReadOnlyList<LeyendaFiscalJurisdiccion> Jurisdicciones()
        {
            AsegurarCargado();
            lock (Sync)
            {
                // Returns a copy. Callers cannot change the list, and a later update does not
                // alter a list they already hold.
                return catalogo?.Jurisdicciones.ToList() ?? new List<LeyendaFiscalJurisdiccion>();
            }
        }

        internal static bool TryBuscar(string? provincia, out LeyendaFiscalJurisdiccion? jurisdiccion)
        {
            AsegurarCargado();
            jurisdiccion = null;

            var buscada = Normalizar(provincia);
            // "ninguno" and "otra provincia" are the selector's no-province values. They never
            // reach the index, even if some catalogue entry normalizes to the same text.
            if (buscada.Length == 0 || buscada == "ninguno" || buscada == "otra provincia")
            {
                return false;
            }

            lock (Sync)
            {
                return indice.TryGetValue(buscada, out jurisdiccion);
            }
        }

        /// <summary>
        /// Pregunta a la nube si hay un catálogo más reciente y, si lo hay y es válido,
        /// lo guarda y pasa a ser el que usa la impresión. Es el camino que evita que
        /// el catálogo del instalador obligue a actualizar el sistema cada vez que una
        /// provincia cambia su leyenda.
        /// <para>
        /// No tira excepciones y devuelve la versión descargada (o <see langword="null"/> si no
        /// hubo nada nuevo): el llamador decide qué mostrarle al usuario. Un catálogo
        /// inválido se escribe en el registro; cualquier otra falla se ignora.
        /// </para>
        /// </summary>
        internal static async Task<string?> IntentarActualizarDesdeApiAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var endpoint = new Uri(CloudApiEndpointHelper.GetCloudApiBaseUriForBuildChannel(), RutaApi);

                // HttpClient is shared for the whole process and gives up after 8 seconds. A
                // timeout lands in one of the catch blocks below.
                using var respuesta = await Cliente.Value.GetAsync(endpoint, cancellationToken).ConfigureAwait(false);
                if (!respuesta.IsSuccessStatusCode)
                {
                    return null;
                }

                var json = await respuesta.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // The raw JSON text is what gets saved later. The next start re-reads and
                // re-validates it, so the check does not depend on this object.
                var candidato = JsonSerializer.Deserialize<LeyendaFiscalCatalogo>(json, OpcionesJson);
                if (candidato is null || !EsCatalogoValido(candidato))
                {
                    AppLog.Advertencia("LeyendasFiscales", "CatalogoInvalido",
                        "El catálogo de leyendas recibido no es válido; se conserva el que ya tenía la PC.", "OMITIDO");
                    return null;
                }

                NormalizarEstados(candidato);
                AsegurarCargado();

                lock (Sync)
                {
                    // An equal or older version is discarded and nothing is written. So asking the
                    // cloud twice for the same version returns null the second time.
                    if (catalogo is not null && !EsMasNueva(candidato.Version, catalogo.Version))
                    {
                        return null;
                    }

                    // The file is written before the in-memory swap. If the write fails silently,
                    // the new catalogue is still used for this session.
                    GuardarCopiaLocal(json);
                    catalogo = candidato;
                    ActualizarIndice(candidato);
                    origen = "descargado";
                }

                AppLog.Info("LeyendasFiscales", "CatalogoActualizado",
                    "Se actualizó el catálogo de leyendas fiscales desde PRIRATO Nube.", "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["Version"] = candidato.Version,
                        ["Jurisdicciones"] = candidato.Jurisdicciones.Count.ToString(CultureInfo.InvariantCulture)
                    });

                return candidato.Version;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            // El catálogo es auxiliar: si la nube no responde o el JSON no se puede
            // leer, el comprobante se sigue imprimiendo con lo que ya estaba cargado.
            catch (Exception)
            {
                return null;
            }
        }

        private static void AsegurarCargado()
        {
            // Fast path without the lock. Once a catalogue is assigned it is never set back to
            // null, so a non-null read means loading already finished.
            if (catalogo is not null)
            {
                return;
            }

            lock (Sync)
            {
                // Checked again inside the lock. Two threads can both pass the first check, and
                // only the first one should read the resource and the file.
                if (catalogo is not null)
                {
                    return;
                }

                var incorporado = LeerIncorporado();
                var descargado = LeerCopiaLocal();

                // The downloaded copy wins only when its version is strictly newer. With equal
                // versions the built-in catalogue is used.
                if (descargado is not null && (incorporado is null || EsMasNueva(descargado.Version, incorporado.Version)))
                {
                    catalogo = descargado;
                    origen = "descargado";
                }
                else
                {
                    // If neither source is valid, an empty catalogue is used. The fast path then
                    // stops retrying, and every lookup returns false.
                    catalogo = incorporado ?? new LeyendaFiscalCatalogo();
                    origen = "incorporado";
                }

                // The rules below assume Leyendas is never null and Estado is one of three known
                // values. Both must hold before the index is built.
                NormalizarEstados(catalogo);
                ActualizarIndice(catalogo);
            }
        }

        private static void ActualizarIndice(LeyendaFiscalCatalogo catalogoActual)
        {
            // The index is built aside and swapped in one assignment at the end. Readers under the
            // lock never see it half-filled.
            var nuevo = new Dictionary<string, LeyendaFiscalJurisdiccion>(StringComparer.Ordinal);

            void Indexar(string? clave, LeyendaFiscalJurisdiccion jurisdiccion)
            {
                var normalizada = Normalizar(clave);
                if (!string.IsNullOrEmpty(normalizada))
                {
                    // TryAdd means the first jurisdiction wins when two of them share a normalized
                    // Id or name. Later duplicates are ignored without error.
                    nuevo.TryAdd(normalizada, jurisdiccion);
                }
            }

            foreach (var jurisdiccion in catalogoActual.Jurisdicciones)
            {
                Indexar(jurisdiccion.Id, jurisdiccion);
                Indexar(jurisdiccion.Nombre, jurisdiccion);

                // "Formosa, República de" también se encuentra como "Formosa".
                var coma = jurisdiccion.Nombre.IndexOf(',');
                if (coma > 0)
                {
                    Indexar(jurisdiccion.Nombre[..coma], jurisdiccion);
                }
            }

            // Aliases run after all real names, so a catalogue entry with the same text takes
            // precedence over an alias.
            foreach (var alias in AliasProvincia)
            {
                // El alias recién suma si su destino está en el catálogo: nunca inventa
                // una jurisdicción que no existe.
                if (nuevo.TryGetValue(Normalizar(alias.Value), out var jurisdiccion))
                {
                    Indexar(alias.Key, jurisdiccion);
                }
            }

            // Callers hold Sync when this runs.
            indice = nuevo;
        }

        private static LeyendaFiscalCatalogo? LeerIncorporado()
        {
            try
            {
                var assembly = typeof(LeyendaFiscalCatalogoHelper).Assembly;
                var recurso = assembly.GetManifestResourceNames()
                    .FirstOrDefault(nombre => nombre.EndsWith(NombreArchivo, StringComparison.OrdinalIgnoreCase));

                if (recurso is null)
                {
                    return null;
                }

                using var stream = assembly.GetManifestResourceStream(recurso);
                if (stream is null)
                {
                    return null;
                }

                using var reader = new StreamReader(stream, Encoding.UTF8);
                var candidato = JsonSerializer.Deserialize<LeyendaFiscalCatalogo>(reader.ReadToEnd(), OpcionesJson);
                return candidato is not null && EsCatalogoValido(candidato) ? candidato : null;
            }
            // El catálogo es un recurso del exe: si no se puede leer, se sigue con
            // el que haya descargado, o sin catálogo —el sistema no depende de él.
            catch (Exception)
            {
                return null;
            }
        }

        private static LeyendaFiscalCatalogo? LeerCopiaLocal()
        {
            try
            {
                var ruta = RutaCopiaLocal();
                if (!File.Exists(ruta))
                {
                    return null;
                }

                var candidato = JsonSerializer.Deserialize<LeyendaFiscalCatalogo>(File.ReadAllText(ruta, Encoding.UTF8), OpcionesJson);
                return candidato is not null && EsCatalogoValido(candidato) ? candidato : null;
            }
            // Una copia corrupta o ilegible no impide usar el catálogo del exe.
            catch (Exception)
            {
                return null;
            }
        }

        private static void GuardarCopiaLocal(string json)
        {
            try
            {
                var ruta = RutaCopiaLocal();
                var temporal = ruta + ".tmp";
                File.WriteAllText(temporal, json, new UTF8Encoding(false));
                // The full file is written to .tmp first and then moved over the old copy. An
                // interrupted write leaves the previous copy intact instead of a truncated one.
                File.Move(temporal, ruta, overwrite: true);
            }
            // No guardar la copia solo hace que la próxima sesión la vuelva a pedir;
            // la versión descargada sigue siendo la que se usa ahora mismo.
            catch (Exception)
            {
            }
        }

        private static string RutaCopiaLocal()
        {
            // The copy lives next to the logs, so it survives restarts of the app.
            return Path.Combine(AppLog.GetLogDirectory(), NombreArchivo);
        }

        private static bool EsCatalogoValido(LeyendaFiscalCatalogo candidato)
        {
            if (candidato is null || string.IsNullOrWhiteSpace(candidato.Version))
            {
                return false;
            }

            // Un archivo recortado (disco lleno, guardado a medias) no debe
            // reemplazar un catálogo que sí anda.
            if (candidato.Jurisdicciones is null || candidato.Jurisdicciones.Count < MinimoJurisdicciones)
            {
                return false;
            }

            // Every entry needs both an Id and a Nombre, because both are used as index keys. A
            // single blank entry rejects the whole catalogue.
            return candidato.Jurisdicciones.All(jurisdiccion =>
                !string.IsNullOrWhiteSpace(jurisdiccion.Id) && !string.IsNullOrWhiteSpace(jurisdiccion.Nombre));
        }

        private static void NormalizarEstados(LeyendaFiscalCatalogo catalogoActual)
        {
            foreach (var jurisdiccion in catalogoActual.Jurisdicciones)
            {
                jurisdiccion.Leyendas ??= new List<LeyendaFiscalRegla>();

                // Any unknown or missing state becomes "pendiente". The resolver prints nothing
                // for that state, so an unfamiliar value from the cloud cannot cause text to be
                // printed.
                if (jurisdiccion.Estado is not ("habilitada" or "pendiente" or "sin-obligacion"))
                {
                    jurisdiccion.Estado = "pendiente";
                }
            }
        }

        /// <summary>
        /// Compares the versions part by part, splitting on '.' and '-'. Numeric parts compare as
        /// numbers, so "1.10" is newer than "1.9". A missing part counts as "0", so "1.0" versus
        /// "1" is not newer. If either side is not a plain number, the parts compare ordinally, so
        /// "beta" beats "0". Equal versions return false.
        /// </summary>
        internal static bool EsMasNueva(string? candidata, string? actual)
        {
            var izquierda = (candidata ?? string.Empty).Split(VersionSeparators, StringSplitOptions.RemoveEmptyEntries);
            var derecha = (actual ?? string.Empty).Split(VersionSeparators, StringSplitOptions.RemoveEmptyEntries);

            for (var i = 0; i < Math.Max(izquierda.Length, derecha.Length); i++)
            {
                var a = i < izquierda.Length ? izquierda[i] : "0";
                var b = i < derecha.Length ? derecha[i] : "0";

                int comparacion;
                // NumberStyles.None rejects signs and spaces. Such a part falls through to the
                // ordinal comparison.
                if (long.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out var numeroA)
                    && long.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out var numeroB))
                {
                    comparacion = numeroA.CompareTo(numeroB);
                }
                else
                {
                    comparacion = string.CompareOrdinal(a, b);
                }

                if (comparacion != 0)
                {
                    return comparacion > 0;
                }
            }

            return false;
        }

        private static readonly char[] VersionSeparators = { '.', '-' };

        /// <summary>Minúsculas, sin acentos y con un único espacio entre palabras.</summary>
        internal static string Normalizar(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return string.Empty;
            }

            // FormD splits accented letters into base letter plus mark. The mark is dropped below,
            // so "Autónoma" becomes "autonoma".
            var normalizado = valor.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(normalizado.Length);
            foreach (var caracter in normalizado)
            {
                // Punctuation and symbols are removed, and only letters, digits and plain spaces
                // survive. Tabs are dropped rather than turned into spaces.
                if (CharUnicodeInfo.GetUnicodeCategory(caracter) != UnicodeCategory.NonSpacingMark
                    && (char.IsLetterOrDigit(caracter) || caracter == ' '))
                {
                    builder.Append(caracter);
                }
            }

            var comprimido = builder.ToString();
            // Removing punctuation can leave runs of spaces. The loop repeats until only single
            // spaces remain: "a , b" becomes "a b".
            while (comprimido.Contains("  ", StringComparison.Ordinal))
            {
                comprimido = comprimido.Replace("  ", " ", StringComparison.Ordinal);
            }

            return comprimido.Trim();
        }
    }
}
