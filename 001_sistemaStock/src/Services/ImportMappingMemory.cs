using System.Text.Json;

namespace sistemaStock.Services
{
    /// <summary>
    /// Vínculos que la persona corrigió en importaciones anteriores: para cada campo, el encabezado
    /// (normalizado) de la columna que eligió, o null si lo dejó sin columna. Se guarda como JSON en
    /// Settings.ImportarProductosVinculosRecordados.
    /// </summary>
    public sealed class ImportMappingMemory
    {
        private readonly Dictionary<string, string?> _porCampo;

        private ImportMappingMemory(Dictionary<string, string?> porCampo)
        {
            _porCampo = porCampo;
        }

        public int Count => _porCampo.Count;

        /// <summary>Vacío o ilegible: memoria vacía.</summary>
        public static ImportMappingMemory Parse(string? serialized)
        {
            var vacia = new Dictionary<string, string?>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(serialized))
                return new ImportMappingMemory(vacia);
            try
            {
                var leido = JsonSerializer.Deserialize<Dictionary<string, string?>>(serialized);
                return new ImportMappingMemory(leido == null
                    ? vacia
                    : new Dictionary<string, string?>(leido.Where(kv => !string.IsNullOrWhiteSpace(kv.Key)), StringComparer.Ordinal));
            }
            catch (JsonException)
            {
                return new ImportMappingMemory(vacia);
            }
        }

        public string Serialize() => JsonSerializer.Serialize(_porCampo);

        /// <summary>
        /// Vínculos a usar con este archivo: los actuales, salvo los campos recordados. Un campo
        /// recordado con un encabezado que está en el archivo toma esa columna (y se la quita a otro
        /// campo que la tuviera); uno recordado sin columna queda sin columna; uno cuyo encabezado no
        /// está en este archivo queda como estaba.
        /// </summary>
        public Dictionary<string, string?> Apply(
            IReadOnlyDictionary<string, string?> current,
            IReadOnlyDictionary<string, string> headersByLetter)
        {
            var result = new Dictionary<string, string?>(current, StringComparer.Ordinal);
            foreach (var (campo, encabezado) in _porCampo)
            {
                if (!result.ContainsKey(campo))
                    continue;

                if (encabezado == null)
                {
                    result[campo] = null;
                    continue;
                }

                var letra = headersByLetter
                    .Where(kv => string.Equals(kv.Value, encabezado, StringComparison.OrdinalIgnoreCase))
                    .Select(kv => kv.Key)
                    .FirstOrDefault();
                if (letra == null)
                    continue;

                foreach (var otro in result.Keys.ToList())
                {
                    if (otro != campo && string.Equals(result[otro], letra, StringComparison.OrdinalIgnoreCase))
                        result[otro] = null;
                }

                result[campo] = letra;
            }

            return result;
        }

        /// <summary>
        /// Aprende de los campos que cambiaron entre lo mostrado y lo confirmado. Un campo llevado a
        /// una columna sin encabezado no se aprende. Devuelve si la memoria cambió.
        /// </summary>
        public bool Learn(
            IReadOnlyDictionary<string, string?> shown,
            IReadOnlyDictionary<string, string?> confirmed,
            IReadOnlyDictionary<string, string> headersByLetter)
        {
            bool changed = false;
            foreach (var (campo, letra) in confirmed)
            {
                shown.TryGetValue(campo, out var mostrada);
                if (string.Equals(mostrada, letra, StringComparison.OrdinalIgnoreCase))
                    continue;

                string? encabezado = null;
                if (letra != null && !headersByLetter.TryGetValue(letra, out encabezado))
                    continue;

                if (_porCampo.TryGetValue(campo, out var anterior) && string.Equals(anterior, encabezado, StringComparison.Ordinal))
                    continue;

                _porCampo[campo] = encabezado;
                changed = true;
            }

            return changed;
        }
    }
}
