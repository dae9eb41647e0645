using System;
using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Models
{
    /// <summary>
    /// Clave compuesta de orden y desempate de una fila del feed.
    /// </summary>
    /// <param name="Orden">Valor primario. Fechas usan ticks; lista usa posición del item.</param>
    /// <param name="Texto">Desempate legible cuando existe.</param>
    /// <param name="Id">Desempate canónico ordinal.</param>
    public sealed record InicioDetalleClave(long Orden, string Texto, string Id) : IComparable<InicioDetalleClave>
    {
        /// <summary>
        /// A null other sorts first, so any real key ranks above it.
        /// </summary>
        public int CompareTo(InicioDetalleClave? other)
        {
            if (other is null) return 1;
            var result = Orden.CompareTo(other.Orden);
            // Ties on Orden fall to culture-aware text, then ordinal Id, so two distinct keys
            // compare equal only when all three parts match.
            if (result == 0) result = StringComparer.CurrentCulture.Compare(Texto, other.Texto);
            if (result == 0) result = StringComparer.Ordinal.Compare(Id, other.Id);
            return result;
        }
    }

    /// <summary>
    /// Keyset page with the exact filtered total needed by the history pager.
    /// No total-to-page-number API is exposed.
    /// </summary>
    /// <param name="Filas">Page in key order for both navigation directions.</param>
    /// <param name="Total">Cardinality of the complete history.</param>
    /// <param name="Coincidencias">Cardinality of the category/text filter before anchor pruning.</param>
    /// <param name="Desde">One-based absolute position of the first row.</param>
    /// <param name="Categorias">Counts per filter category before search-text matching.</param>
    public sealed record InicioDetallePagina(IReadOnlyList<InicioFila> Filas, int Total,
        int Coincidencias, int Desde, IReadOnlyDictionary<string, int> Categorias)
    {
        public int Hasta => Filas.Count == 0 ? 0 : Desde + Filas.Count - 1;
        public bool TieneAnterior => Desde > 1;
        /// <summary>
        /// Compared with Coincidencias, not Total, because the pager walks only the filtered rows.
        /// </summary>
        public bool TieneSiguiente => Filas.Count > 0 && Hasta < Coincidencias;
    }

    /// <summary>Bounded top-N selector for one keyset request.</summary>
    internal sealed class InicioDetalleCollector
    {
        /// <summary>
        /// Rows are built lazily through Crear, so discarded candidates never materialize a full
        /// row.
        /// </summary>
        private sealed record Candidate(InicioDetalleClave Clave, Func<InicioFila> Crear,
            Func<IReadOnlyList<InicioFila>>? Detalles);

        private readonly InicioDetalleConsulta query;
        private readonly int size;
        /// <summary>
        /// The set compares by key only; a second candidate with an identical key is silently
        /// dropped by Add.
        /// </summary>
        private readonly SortedSet<Candidate> rows =
            new(Comparer<Candidate>.Create((a, b) => a.Clave.CompareTo(b.Clave)));
        private readonly Dictionary<string, int> categories = new(StringComparer.CurrentCulture);
        private int total;
        private int matched;
        private int eligible;

        public InicioDetalleCollector(InicioDetalleConsulta query)
        {
            this.query = query;
            // Requested page sizes outside 1..200 are clamped, e.g. 0 becomes 1 and 500 becomes
            // 200.
            size = Math.Clamp(query.Tamano, 1, 200);
        }

        public void Add(InicioFila row, Func<IReadOnlyList<InicioFila>>? details = null)
        {
            if (row.Clave is null)
                throw new ArgumentException("La fila necesita una clave de orden estable.", nameof(row));
            Add(row.Clave, row.Filtro, () => row, details);
        }

        public void Add(InicioDetalleClave key, string category, Func<InicioFila> create,
            Func<IReadOnlyList<InicioFila>>? details = null)
        {
            // Total and per-category counts are taken before any filter, so category badges
            // reflect the whole history.
            total++;
            if (!string.IsNullOrWhiteSpace(category))
                categories[category] = categories.GetValueOrDefault(category) + 1;
            if (query.Categoria != "Todos" && category != query.Categoria) return;

            if (!string.IsNullOrWhiteSpace(query.Texto))
            {
                var row = create();
                var blob = $"{row.Titulo} {row.Descripcion} {row.Busqueda} {row.Fecha} {row.Etiqueta}";
                if (!blob.Contains(query.Texto.Trim(), StringComparison.CurrentCultureIgnoreCase))
                    return;
                // The row was already built for the text match; reuse it instead of building it
                // again.
                create = () => row;
            }

            matched++;
            // Without an anchor every row counts as after it, so the first page starts at the
            // beginning.
            var relation = query.Ancla is null ? 1 : key.CompareTo(query.Ancla);
            // Backward paging keeps keys strictly before the anchor, forward paging strictly
            // after; the anchor row itself is never repeated.
            if (query.Ancla is not null && (query.Anterior ? relation >= 0 : relation <= 0)) return;
            eligible++;

            // A full set rejects a key that would be evicted anyway, avoiding an insert and
            // remove.
            if (rows.Count == size && (query.Anterior
                ? key.CompareTo(rows.Min!.Clave) <= 0
                : key.CompareTo(rows.Max!.Clave) >= 0)) return;

            rows.Add(new Candidate(key, create, details));
            // Backward keeps the keys closest to the anchor (largest), forward keeps the smallest.
            if (rows.Count > size) rows.Remove(query.Anterior ? rows.Min! : rows.Max!);
        }

        public InicioDetallePagina Complete()
        {
            var page = rows.Select(r => r.Detalles is null ? r.Crear() : r.Crear().ConDetalles(r.Detalles())).ToArray();
            // Worked example, forward: matched 50, eligible 30, so 20 rows precede the anchor and
            // Desde = 21. Backward: eligible 30 before the anchor, page of 10, so Desde = 21.
            var desde = page.Length == 0 ? 0 : query.Anterior
                ? eligible - page.Length + 1 : matched - eligible + 1;
            return new InicioDetallePagina(page, total, matched, desde, categories);
        }
    }
}
