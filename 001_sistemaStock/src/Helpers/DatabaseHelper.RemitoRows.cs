/*
 * Declares private nested types inside DatabaseHelper: two more members for the partial
 * ProductWriteContext, and four small classes that hold settable properties and have no behavior.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using sistemaStock.Models;
using sistemaStock.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        private sealed partial class ProductWriteContext
        {
            /// <summary>
            /// Init-only, so it can be set only in an object initializer and stays fixed afterward.
            /// </summary>
            public bool IsTiendaNubeCloud { get; init; }
            /// <summary>
            /// Get-only and created empty with each context, so it is never null; callers add items
            /// rather than replace the list.
            /// </summary>
            public List<Producto> PriceEvents { get; } = new();
        }

        private sealed class RemitoStockPolicyRow
        {
            public int Origen { get; set; }
            public int Estado { get; set; }
            public int ImpactaStock { get; set; }
        }

        private sealed class VentaItemSaldoRow
        {
            public long VentaId { get; set; }
            public decimal Cantidad { get; set; }
        }

        private sealed class RemitoItemHistoricalAmountRow
        {
            public long RemitoItemId { get; set; }
            public decimal PrecioUnitario { get; set; }
            public decimal Importe { get; set; }
        }

        private sealed class RemitoStockItemRow
        {
            /// <summary>
            /// Nullable, so a row may carry no product id, and readers must handle null.
            /// </summary>
            public int? ProductoId { get; set; }
            public decimal Cantidad { get; set; }
        }
    }
}
