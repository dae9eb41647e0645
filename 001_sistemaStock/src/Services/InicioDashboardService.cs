/*
 * Builds the home dashboard model for the signed-in user: indicator cards, summary tiles, a
 * seven-day sales chart, low stock, recent documents, the user's cash session and product ranking.
 * LoadAsync runs LoadCoreAsync on the thread pool; it first fills the model with placeholder
 * cards, then loads each section in turn through SafeAsync, which records failures in Aviso and
 * passes a snapshot to the optional callback after every section. Cards also carry loaders
 * (CargarFilas, CargarPagina) that fetch detail rows only when invoked. Paging loaders feed rows
 * to InicioDetalleCollector with InicioDetalleClave keys and return Complete(). Database reads go
 * through UiReadScheduler.RunAsync under a label, and a case-insensitive "Administrador" role
 * widens the scope from one user's data to everyone's.
 */
using MaterialDesignThemes.Wpf;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System.Globalization;

namespace sistemaStock.Services
{
    public sealed class InicioDashboardService
    {
        /// <summary>
        /// Fixed es-AR culture for counts, percentages and closing dates, so output does not depend
        /// on the machine's culture.
        /// </summary>
        private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");
        /// <summary>
        /// Tile titles double as lookup keys: UpsertTile and AwaitingTile find tiles by Titulo, so
        /// the placeholder and the loaded card must use the same string. This one is also the
        /// SafeAsync section name, so a failure is recorded in Aviso as "Cierres con diferencia: no
        /// disponible.".
        /// </summary>
        internal const string TituloCierresConDiferencia = "Cierres con diferencia";
        private const string TituloClientesRegistrados = "Clientes registrados";
        private const string TituloVentasRealizadasHoy = "Ventas realizadas hoy";
        /// <summary>
        /// Set only by the constructor; every query in the class goes through it.
        /// </summary>
        private readonly IDatabaseHelper _db;

        /// <summary>
        /// Paged list of sales, notes, quotes and delivery notes between two Argentina-local dates.
        /// Each history row is streamed from the database, filtered by branch scope and ownership,
        /// then handed to the collector with its sort key, a category and two factories.
        /// Cancellation is passed both to the scheduler and to the visit.
        /// </summary>
        public Task<InicioDetallePagina> GetMovimientosPageAsync(
            User user,
            bool visible,
            DateTime desde,
            DateTime hasta,
            InicioDetalleConsulta query,
            CancellationToken token)
            => UiReadScheduler.RunAsync(async () =>
            {
                // The collector is built from the caller's query and receives every row that
                // passes the filters; Complete() decides what the page holds.
                var page = new InicioDetalleCollector(query);
                var admin = user.Role.Equals("Administrador", StringComparison.OrdinalIgnoreCase);
                // Scope and branch id are read once, before the visit, so every row is compared
                // against the same branch.
                var scoped = SucursalContextHelper.ShouldScopeOperationalDataBySucursal();
                var branch = SucursalContextHelper.GetCurrentSucursalId();

                await _db.VisitHistorialAsync(
                    Utc(desde),
                    Utc(hasta),
                    (row, _) =>
                    {
                        // With branch scoping on, rows from other branches are dropped. With it
                        // off, all branches pass.
                        if (scoped && row.SucursalId != branch) return;
                        // A note's owner is the user who created it, when that is not blank;
                        // otherwise the seller. A note created by user A on a sale made by user B
                        // counts as A's.
                        var owner = row.EsNota && !string.IsNullOrWhiteSpace(row.NotaCreadaPor) ? row.NotaCreadaPor : row.Vendedor;
                        // Non-admins see only their own rows, compared trimmed and
                        // case-insensitively. A null owner gives null from Trim, which never
                        // equals the username, so that row is skipped.
                        if (!admin && !string.Equals(owner?.Trim(), user.Username.Trim(), StringComparison.OrdinalIgnoreCase)) return;
                        // The category text equals the Filtro that MovementRow sets, so page
                        // filtering and row filtering agree. The row is built without details, and
                        // the detail list comes from a separate factory built with details on;
                        // both are passed as factories rather than built here.
                        page.Add(
                            MovementKey(row),
                            row.EsNota ? "Notas" : row.EsRemito ? "Remitos" : row.EsPresupuesto ? "Presupuestos" : "Ventas",
                            () => MovementRow(row, visible, desde, false),
                            () => MovementRow(row, visible, desde, true).Detalles);
                    },
                    sources: HistorialSources.Todas,
                    cancellationToken: token);

                return page.Complete();
            }, "Inicio.MovimientosPagina", token);

        /// <summary>
        /// Returns the function a card stores as CargarPagina. User, visibility and date range are
        /// captured now, while the query and token come from the later call. Sales are streamed,
        /// one row per sale, and a single adjustments row is added when notes change the total.
        /// </summary>
        private Func<InicioDetalleConsulta, CancellationToken, Task<InicioDetallePagina>> SalesPageLoader(User user, bool visible, DateTime desde, DateTime hasta)
            => (query, token) => UiReadScheduler.RunAsync(async () =>
            {
                // Null means no seller filter for admins; otherwise the user's id restricts both
                // the database visit and the in-memory check below.
                var seller = user.Role.Equals("Administrador", StringComparison.OrdinalIgnoreCase) ? null : (int?)user.Id;
                var page = new InicioDetalleCollector(query);
                await _db.VisitVentasAnalyticsAsync(Utc(desde), Utc(hasta), row =>
                {
                    if (seller.HasValue && row.VendedorId != seller) return;
                    // Negated ticks give later sales a smaller first key component. Zero-padding
                    // to 20 digits makes text order match numeric order: id 42 becomes
                    // 00000000000000000042, which sorts before 00000000000000000100.
                    var key = new InicioDetalleClave(-row.FechaHora.Ticks, string.Empty, row.Id.ToString("D20"));
                    page.Add(key, string.Empty, () => new InicioFila
                    {
                        Titulo = "Venta #" + row.Id,
                        Descripcion = row.ClienteNombre + " · " + row.VendedorNombre,
                        Valor = Money(row.TotalArs, visible),
                        Fecha = ArgentinaTimeHelper.ToArgentinaTime(row.FechaHora).ToString("dd/MM/yyyy HH:mm"),
                        Icono = PackIconKind.Cart,
                        Destino = InicioDestino.Historial,
                        Documento = visible ? new InicioDocumento(row.Id, "Venta", ArgentinaTimeHelper.ToArgentinaTime(row.FechaHora), row.SucursalId) : null,
                        Clave = key
                    });
                }, seller, token);

                // Item1 is the net note amount for the same range and seller. The row shows it
                // negated: an Item1 of 1500 is displayed as -1500, so the list reads as sales plus
                // adjustments.
                var adjustments = await _db.GetNotaCreditoTotalesAsync(Utc(desde), Utc(hasta), token, seller);
                // No adjustments row is added when notes net to zero.
                if (adjustments.Item1 != decimal.Zero)
                    page.Add(new InicioFila
                    {
                        Titulo = "Ajustes por notas",
                        Descripcion = "Créditos restan · débitos suman · según fecha de emisión",
                        Valor = Money(-adjustments.Item1, visible),
                        Destino = InicioDestino.Historial,
                        Clave = new InicioDetalleClave(long.MaxValue, string.Empty, "notas")
                    });
                return page.Complete();
            }, "Inicio.VentasPagina", token);

        /// <summary>
        /// Paged catalogue of all clients for the registered-clients tile. The key sorts by
        /// business name, then by zero-padded id, and the category splits clients with and without
        /// a document number.
        /// </summary>
        private Task<InicioDetallePagina> ClientsPageAsync(InicioDetalleConsulta query, CancellationToken token)
            => UiReadScheduler.RunAsync(async () =>
            {
                var page = new InicioDetalleCollector(query);
                await _db.VisitInicioClientesAsync(c => page.Add(
                    new InicioDetalleClave(0, c.RazonSocial ?? string.Empty, c.Id.ToString("D20")),
                    string.IsNullOrWhiteSpace(c.NroDoc) ? "Sin documento" : "Con documento",
                    () => ClientRow(c)), token);
                return page.Complete();
            }, "Inicio.ClientesPagina", token);

        /// <summary>
        /// Shared row shape for a client. It shows the name when the business name is blank, and
        /// searches on name plus email. Its key matches the one ClientsPageAsync passes to the
        /// collector.
        /// </summary>
        private static InicioFila ClientRow(Cliente c) => new()
        {
            Titulo = string.IsNullOrWhiteSpace(c.RazonSocial) ? c.Nombre : c.RazonSocial,
            Descripcion = c.DocumentoDisplay,
            Busqueda = c.Nombre + " " + c.Email,
            Filtro = string.IsNullOrWhiteSpace(c.NroDoc) ? "Sin documento" : "Con documento",
            Icono = PackIconKind.AccountOutline,
            Destino = InicioDestino.Clientes,
            Clave = new InicioDetalleClave(0, c.RazonSocial ?? string.Empty, c.Id.ToString("D20"))
        };

        /// <summary>
        /// Paged list of the registered clients this user sold to in the range, with a count of
        /// sales per client. All sales are aggregated in memory first, then one row per client is
        /// added.
        /// </summary>
        private Task<InicioDetallePagina> AttendedClientsPageAsync(
            User user,
            DateTime desde,
            DateTime hasta,
            InicioDetalleConsulta query,
            CancellationToken token) => UiReadScheduler.RunAsync(async () =>
            {
                // Client id mapped to the first name seen and a running sale count.
                var clients = new Dictionary<int, (string Name, int Count)>();
                await _db.VisitVentasAnalyticsAsync(
                    Utc(desde),
                    Utc(hasta),
                    row =>
                    {
                        // Sales by other sellers are skipped, as are anonymous sales: a null
                        // ClienteId or one of 0 or less matches "is not > 0".
                        if (row.VendedorId != user.Id || row.ClienteId is not > 0) return;
                        var id = row.ClienteId.Value;
                        // A missing id yields (null, 0), so the first sale fixes the name and
                        // every sale adds one. Three sales to client 7 end as Count 3. A missing
                        // client name falls back to "Cliente registrado".
                        var current = clients.GetValueOrDefault(id);
                        clients[id] = (current.Name ?? row.ClienteNombre ?? "Cliente registrado", current.Count + 1);
                    },
                    user.Id,
                    token);

                // The collector is filled only after the visit, because counts are final only once
                // every sale has been read.
                var page = new InicioDetalleCollector(query);
                foreach (var item in clients)
                {
                    // This loop makes no database call, so it checks the token itself to stop
                    // promptly.
                    token.ThrowIfCancellationRequested();
                    page.Add(new InicioFila
                    {
                        Titulo = item.Value.Name,
                        Descripcion = item.Value.Count + " ventas hoy",
                        Icono = PackIconKind.AccountOutline,
                        Clave = new InicioDetalleClave(0, item.Value.Name, item.Key.ToString("D20"))
                    });
                }
                return page.Complete();
            }, "Inicio.ClientesAtendidosPagina", token);

        /// <summary>
        /// Paged movements of one cash session, newest first by the same negated-ticks key. Each
        /// amount is formatted in its own currency, or hidden.
        /// </summary>
        private Task<InicioDetallePagina> CashPageAsync(long sesionId, bool visible, InicioDetalleConsulta query, CancellationToken token) => UiReadScheduler.RunAsync(async () =>
        {
            var page = new InicioDetalleCollector(query);
            await _db.VisitInicioCajaAsync(sesionId, m => page.Add(new InicioDetalleClave(-m.Fecha.Ticks, string.Empty, m.Id.ToString("D20")), string.Empty, () =>
            {
                // Stored times are converted to Argentina time before display.
                var local = ArgentinaTimeHelper.ToArgentinaTime(m.Fecha);
                return new InicioFila
                {
                    Titulo = m.Tipo,
                    Fecha = local.ToString("dd/MM HH:mm"),
                    Valor = Currency(m.Monto, m.MonedaId, visible),
                    Icono = PackIconKind.Cash,
                    Clave = new InicioDetalleClave(-m.Fecha.Ticks, string.Empty, m.Id.ToString("D20"))
                };
            }), token);
            return page.Complete();
        }, "Inicio.CajaPagina", token);

        /// <summary>
        /// Builds the tile for cash closings whose difference exceeds the tolerance. The loading of
        /// the list happens elsewhere, and this method only summarizes it. Totalizar splits the
        /// differences into shortage and surplus totals. An empty list gives a positive "Sin
        /// diferencias" card; 1 closing reads "1 cierre" and 3 read "3 cierres". With amounts
        /// hidden, neither the tolerance nor the totals are shown.
        /// </summary>
        internal static InicioTarjeta CierresConDiferenciaCard(
            IReadOnlyList<CajaSesion> cierres,
            decimal tolerancia,
            bool visible,
            DateTime desde,
            DateTime hasta)
        {
            var (faltante, sobrante) = CajaDifferenceSettings.Totalizar(cierres);
            var vacio = cierres.Count == 0;
            // The tolerance is named without its amount when amounts are hidden, so the
            // explanation never leaks a figure.
            var toleranciaTexto = visible ? Money(tolerancia, true) : "la tolerancia configurada";
            var detalle = $"Cierres de caja del {desde:dd/MM} al {hasta:dd/MM} con diferencia mayor a {toleranciaTexto}. " +
                          "Faltante: se contó menos de lo esperado. Sobrante: se contó más.";
            return new InicioTarjeta
            {
                Titulo = TituloCierresConDiferencia,
                Valor = vacio ? "Sin diferencias" : cierres.Count == 1 ? "1 cierre" : cierres.Count.ToString(Ar) + " cierres",
                Subtitulo = vacio ? "Últimos 7 días" : visible ? $"Faltante {Money(faltante, true)} · sobrante {Money(sobrante, true)}" : "Importes ocultos",
                Icono = vacio ? PackIconKind.CheckCircleOutline : PackIconKind.Alert,
                Destino = InicioDestino.InformesCaja,
                Resalte = vacio ? InicioResalte.Positivo : InicioResalte.Advertencia,
                Detalle = detalle,
                Filas = cierres.Select(c => CierreFila(c, visible)).ToList()
            };
        }

        /// <summary>
        /// One row per closing. A negative DiferenciaCierre is a shortage ("Faltante", "-" sign);
        /// zero or positive is a surplus ("Sobrante", "+"). A difference of -250 shows as "-"
        /// followed by Money of 250.
        /// </summary>
        internal static InicioFila CierreFila(CajaSesion c, bool visible)
        {
            var diferencia = c.DiferenciaCierre;
            var signo = diferencia < decimal.Zero ? "-" : "+";
            // A closing without a close date shows a dash in both the row and its details.
            var fechaTexto = c.FechaCierre?.ToString("dd/MM/yyyy HH:mm", Ar) ?? "—";
            // Terminal and branch names are joined only when not blank; if both are blank, the
            // description starts with a capitalized "Esperado" instead.
            var lugar = string.Join(" · ", new[] { c.TerminalNombre, c.SucursalNombre }.Where(s => !string.IsNullOrWhiteSpace(s)));
            var quien = string.IsNullOrWhiteSpace(c.UsuarioNombre) ? "Usuario sin nombre" : c.UsuarioNombre;
            var importe = visible ? signo + Money(Math.Abs(diferencia), true) : "Importe oculto";
            // The counted amount is optional. When it is absent a dash shows, and the visibility
            // setting is still applied when it is present.
            var contadoTexto = c.MontoContadoCierre is { } contado ? Money(contado, visible) : "—";
            var tipoDiferencia = diferencia < decimal.Zero ? "Faltante" : "Sobrante";
            // Etiqueta and Filtro carry the same word, so the detail view can filter shortages
            // from surpluses.
            return new InicioFila
            {
                Titulo = quien,
                Descripcion = string.IsNullOrEmpty(lugar)
                    ? "Esperado " + Money(c.MontoEsperadoCierre, visible) + " · contado " + contadoTexto
                    : $"{lugar} · esperado {Money(c.MontoEsperadoCierre, visible)} · contado {contadoTexto}",
                Fecha = fechaTexto,
                Valor = importe,
                Etiqueta = tipoDiferencia,
                Filtro = tipoDiferencia,
                Busqueda = quien + " " + lugar,
                Icono = diferencia < decimal.Zero ? PackIconKind.CashMinus : PackIconKind.CashPlus,
                CajaSesion = new InicioCajaSesion(
                    c.Id,
                    c.FechaApertura,
                    c.FechaCierre),
                Detalles =
                [
                    new() { Titulo = "Fecha de cierre", Valor = fechaTexto },
                    new() { Titulo = "Usuario", Valor = quien },
                    new() { Titulo = "Terminal", Valor = string.IsNullOrWhiteSpace(c.TerminalNombre) ? "—" : c.TerminalNombre },
                    new() { Titulo = "Sucursal", Valor = string.IsNullOrWhiteSpace(c.SucursalNombre) ? "—" : c.SucursalNombre },
                    new() { Titulo = "Efectivo esperado", Valor = Money(c.MontoEsperadoCierre, visible), Icono = PackIconKind.Cash },
                    new() { Titulo = "Efectivo contado", Valor = contadoTexto, Icono = PackIconKind.Cash },
                    new() { Titulo = tipoDiferencia, Valor = importe, Icono = PackIconKind.Cash }
                ]
            };
        }

        /// <summary>
        /// The only place _db is assigned.
        /// </summary>
        public InicioDashboardService(IDatabaseHelper db) => _db = db;

        /// <summary>
        /// Dashboard dates are Argentina-local; every database bound is converted through this
        /// helper first.
        /// </summary>
        private static DateTime Utc(DateTime date) => ArgentinaTimeHelper.FromArgentinaLocalToUtc(date);

        /// <summary>
        /// Local-currency amounts are shown as "$ " plus the number formatted for the local
        /// culture. Hidden amounts become "Importe oculto".
        /// </summary>
        private static string Money(decimal value, bool visible)
            => visible
                ? "$ " + CurrencyFormatter.FormatNumber(value, CurrencyFormatter.LocalCulture)
                : "Importe oculto";

        /// <summary>
        /// Unlike Money, formats by the given currency code, for rows that may be in foreign
        /// currency.
        /// </summary>
        private static string Currency(decimal value, string currencyCode, bool visible)
            => visible ? CurrencyFormatter.Format(value, currencyCode) : "Importe oculto";

        /// <summary>
        /// Notes carry their own internal number; other documents use the sale's. A blank number
        /// becomes "Sin número interno".
        /// </summary>
        public static string NumeroInterno(HistorialVentaDto row)
        {
            var n = row.EsNota ? row.NotaNumeroInterno : row.NumeroInterno;
            return string.IsNullOrWhiteSpace(n) ? "Sin número interno" : n!;
        }

        /// <summary>
        /// Three bands relative to the minimum. With a minimum of 10: 0 gives "Agotado", 4 or 5
        /// give "Urgente" (at most 10 / 2), and 7 gives "Próximo al mínimo".
        /// </summary>
        public static string PrioridadStock(decimal cantidad, decimal minimo)
            => cantidad <= 0 ? "Agotado" : cantidad <= minimo / 2m ? "Urgente" : "Próximo al mínimo";

        /// <summary>
        /// Orders by the same three bands as PrioridadStock (0 out, 1 urgent, 2 near), then by
        /// article name.
        /// </summary>
        private static IEnumerable<InicioFila> StockRows(IEnumerable<LowStockItem> items)
            => items
                .OrderBy(r => r.CantidadTotal <= 0 ? 0 : r.CantidadTotal <= r.UmbralAplicado / 2m ? 1 : 2)
                .ThenBy(r => r.Articulo)
                .Select(StockRow);

        /// <summary>
        /// The first component repeats the band rank of StockRows, so key order and list order
        /// match.
        /// </summary>
        internal static InicioDetalleClave StockKey(LowStockItem r)
            => new(
                r.CantidadTotal <= 0 ? 0 : r.CantidadTotal <= r.UmbralAplicado / 2m ? 1 : 2,
                r.Articulo,
                r.StableKey);

        /// <summary>
        /// The priority label serves as both tag and filter value. The icon uses the same
        /// thresholds, and search runs on the barcode.
        /// </summary>
        internal static InicioFila StockRow(LowStockItem r) => new()
        {
            Titulo = r.DisplayName,
            Descripcion = $"{r.MinimumDisplay} · {r.SecondaryText}",
            Valor = r.QuantityDisplay,
            Etiqueta = PrioridadStock(r.CantidadTotal, r.UmbralAplicado),
            Filtro = PrioridadStock(r.CantidadTotal, r.UmbralAplicado),
            Busqueda = r.CodigoBarra,
            Destino = InicioDestino.Stock,
            Icono = r.CantidadTotal <= 0 ? PackIconKind.PackageVariantOff :
                r.CantidadTotal <= r.UmbralAplicado / 2m ? PackIconKind.Alert : PackIconKind.AlertOutline,
            Clave = StockKey(r)
        };

        /// <summary>
        /// Relative change against the absolute previous value. Actual 150 against 100 gives 0.5,
        /// shown as "+50,0% vs. …"; actual -50 against -100 gives +50,0% as well, since the divisor
        /// is positive. A zero previous value has no base, which also avoids division by zero.
        /// </summary>
        public static string Comparacion(decimal actual, decimal previo, string periodo)
            => previo == 0 ? "Sin base de comparación" : ((actual - previo) / Math.Abs(previo)).ToString("+0.0%;-0.0%;0.0%", Ar) + " vs. " + periodo;

        /// <summary>
        /// Runs the whole load off the calling thread. The token cancels both the start and every
        /// section. sectionReady, if given, receives a snapshot after each section.
        /// </summary>
        public Task<InicioDashboard> LoadAsync(User user, bool visible, CancellationToken ct, Func<InicioDashboard, Task>? sectionReady = null)
            => Task.Run(() => LoadCoreAsync(user, visible, ct, sectionReady), ct);

        /// <summary>
        /// Non-admins always get the personal title; admins get a business-wide or branch title
        /// depending on the current scoping setting.
        /// </summary>
        private static string MovimientosTituloFor(bool admin) => !admin
            ? "Mis movimientos recientes"
            : !SucursalContextHelper.ShouldScopeOperationalDataBySucursal()
                ? "Actividad reciente del negocio"
                : "Actividad reciente de la sucursal";

        /// <summary>
        /// Returns the placeholder layout that LoadCoreAsync also starts from, so a screen can show
        /// it before any data arrives.
        /// </summary>
        public static InicioDashboard Skeleton(bool admin)
        {
            var model = new InicioDashboard
            {
                EsAdministrador = admin,
                MovimientosTitulo = MovimientosTituloFor(admin)
            };
            AddPlaceholders(model);
            return model;
        }

        /// <summary>
        /// Admins get four indicators and three summary tiles; others get three indicators and no
        /// tiles. Every slot is marked Cargando, which AwaitingTile later uses to spot tiles that
        /// no loaded card replaced.
        /// </summary>
        private static void AddPlaceholders(InicioDashboard model)
        {
            InicioTarjeta Slot(string titulo, PackIconKind icono) => new()
            {
                Titulo = titulo, Valor = "—", Subtitulo = "Cargando…", Icono = icono, Cargando = true
            };

            var indicadores = model.EsAdministrador
                ? new[]
                {
                    ("Ventas de hoy", PackIconKind.ChartLine),
                    ("Ventas del mes", PackIconKind.Calendar),
                    ("Productos con stock bajo", PackIconKind.PackageVariantOff),
                    ("Ticket promedio del mes", PackIconKind.Ticket)
                }
                : new[]
                {
                    ("Mi caja", PackIconKind.CashRegister),
                    ("Mis ventas hoy", PackIconKind.ChartLine),
                    ("Clientes atendidos hoy", PackIconKind.AccountGroup)
                };
            foreach (var (titulo, icono) in indicadores)
                model.Indicadores.Add(Slot(titulo, icono));
            if (!model.EsAdministrador) return;
            model.Resumen.Add(Slot(TituloCierresConDiferencia, PackIconKind.CheckCircleOutline));
            model.Resumen.Add(Slot(TituloClientesRegistrados, PackIconKind.AccountGroup));
            model.Resumen.Add(Slot(TituloVentasRealizadasHoy, PackIconKind.Cart));
        }

        /// <summary>
        /// Sections run strictly in order: sales, stock, movements, then either clients, closings
        /// (admin) or cash, products (others). Some sections reuse dates and caches computed here.
        /// After each section a "no disponible" check replaces cards that were left as placeholders
        /// or half-filled.
        /// </summary>
        private async Task<InicioDashboard> LoadCoreAsync(User user, bool visible, CancellationToken ct, Func<InicioDashboard, Task>? sectionReady)
        {
            var admin = user.Role.Equals("Administrador", StringComparison.OrdinalIgnoreCase);
            var now = ArgentinaTimeHelper.Now; var today = now.Date;
            var month = new DateTime(today.Year, today.Month, 1); var prevMonth = month.AddMonths(-1);
            // End of the comparable span in the previous month: the same day number, clamped to
            // that month's length. On 10 March it ends at the last tick of 10 February; on 31
            // March (28-day February) it ends on 28 February.
            var prevEnd = prevMonth.AddDays(Math.Min(today.Day, DateTime.DaysInMonth(prevMonth.Year, prevMonth.Month))).AddTicks(-1);
            // until is the last tick of today. week is this week's Monday: for Sunday (0), (0+6)%7
            // = 6 days back; for Wednesday (3), 2 days back.
            var until = today.AddDays(1).AddTicks(-1); var week = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            var model = new InicioDashboard
            {
                EsAdministrador = admin,
                ImportesVisibles = visible,
                StockEstado = "Cargando stock…",
                MovimientosEstado = "Cargando movimientos…",
                ProductosEstado = "Cargando productos…",
                Contexto = string.Join(" · ", new[] { SucursalContextHelper.GetCurrentSucursalNombreParaMostrar(), user.Username, $"Actualizado {now:HH:mm}" }.Where(x => !string.IsNullOrWhiteSpace(x))),
                MovimientosTitulo = MovimientosTituloFor(admin),
                MovimientosDescripcion = admin
                    ? "Ventas, notas, presupuestos y remitos de todos los usuarios del ámbito actual de Informes."
                    : "Ventas, notas, presupuestos y remitos del usuario conectado."
            };
            AddPlaceholders(model);

            // Notes per day are fetched once, on the first NotesForAsync call, and shared by every
            // later call.
            List<NotasDiaResumen>? noteDays = null;
            // Cancellation always propagates, and any error raised after the token was cancelled
            // is also reported as cancellation. Other errors append "name: no disponible. " to
            // Aviso and are logged, and loading continues with the next section. The later checks
            // use Aviso.Contains(name + ":"), so section names must not be prefixes of each other.
            async Task SafeAsync(string name, Func<Task> action)
            {
                try { ct.ThrowIfCancellationRequested(); await action(); }
                catch (OperationCanceledException) { throw; }
                catch when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
                catch (Exception ex) { model.Aviso += name + ": no disponible. "; AppLog.Error("Inicio", "CargarBloque", "No se pudo cargar " + name + ".", ex); }
                ct.ThrowIfCancellationRequested();
                // The snapshot is sent even after a failed section, before the section-specific
                // fallback below has run; those fallbacks show up in the next snapshot.
                if (sectionReady is not null) await sectionReady(model.Snapshot());
            }

            // Detail rows for a card. The seller restriction goes to the query and is applied
            // again in memory.
            async Task<List<VentaAnalyticsRow>> DetailSalesAsync(DateTime start, DateTime end, CancellationToken token)
                => (await UiReadScheduler.RunAsync(() => _db.GetVentasAnalyticsRowsAsync(Utc(start), Utc(end), token, admin ? null : user.Id), "Inicio.DetalleVentas", token))
                    .Where(r => admin || r.VendedorId == user.Id)
                    .ToList();

            async Task<decimal> NotesForAsync(DateTime start, DateTime end)
            {
                // Admins load from the earlier of the previous month's start or seven days ago, so
                // that monthly, weekly and daily sums can come from one cached list. Non-admins
                // load only today.
                var firstDay = admin ? (prevMonth < today.AddDays(-7) ? prevMonth : today.AddDays(-7)) : today;
                noteDays ??= await UiReadScheduler.RunAsync(() => _db.GetNotasPorDiaAsync(Utc(firstDay), Utc(until), admin ? null : user.Id, ct), "Inicio.NotasPorDia", ct);
                // Sums cached notes whose date falls in the inclusive day range. Only dates are
                // compared, so time bounds such as until do not matter.
                return noteDays.Where(n => n.Fecha.Date >= start.Date && n.Fecha.Date <= end.Date).Sum(n => n.ImporteArs);
            }

            // Builds the quick list: sales newest first, plus one "Ajustes por notas" row with the
            // negated note total when it is not zero.
            List<InicioFila> SalesPreview(IEnumerable<VentaAnalyticsRow> rows, decimal notes) => rows
                .OrderByDescending(r => r.FechaHora)
                .Select(r => new InicioFila { Titulo = "Venta #" + r.Id, Descripcion = r.ClienteNombre + " · " + r.VendedorNombre, Valor = Money(r.TotalArs, visible), Fecha = ArgentinaTimeHelper.ToArgentinaTime(r.FechaHora).ToString("dd/MM/yyyy HH:mm"), Icono = PackIconKind.Cart, Destino = InicioDestino.Historial, Documento = visible ? new InicioDocumento(r.Id, "Venta", ArgentinaTimeHelper.ToArgentinaTime(r.FechaHora), r.SucursalId) : null })
                .Concat(notes == 0 ? [] : [new InicioFila { Titulo = "Ajustes por notas", Descripcion = "Créditos restan · débitos suman · según fecha de emisión", Valor = Money(-notes, visible), Destino = InicioDestino.Historial }]).ToList();

            // Produces a CargarFilas function. The sales and note totals are fetched when it runs,
            // with that call's token, not at dashboard load time.
            Func<CancellationToken, Task<IReadOnlyList<InicioFila>>> SalesLoader(DateTime start, DateTime end)
                => async token =>
                {
                    var sales = await DetailSalesAsync(start, end, token);
                    var notes = await UiReadScheduler.RunAsync(() => _db.GetNotaCreditoTotalesAsync(Utc(start), Utc(end), token, admin ? null : user.Id), "Inicio.DetalleNotas", token);
                    return SalesPreview(sales, notes.Item1);
                };

            // Replaces the tile with the same title, usually its placeholder, or appends it if
            // none exists, so a tile keeps its position.
            void UpsertTile(InicioTarjeta card)
            {
                var i = -1;
                for (var j = 0; j < model.Resumen.Count; j++)
                    if (model.Resumen[j].Titulo == card.Titulo) { i = j; break; }
                if (i >= 0) model.Resumen[i] = card; else model.Resumen.Add(card);
            }

            // True while a tile still holds its placeholder, meaning its section never produced a
            // card.
            bool AwaitingTile(string titulo) => model.Resumen.Any(c => c.Titulo == titulo && c.Cargando);
            void UpsertIndicator(InicioTarjeta card)
            {
                var i = model.Indicadores.FindIndex(c => c.Titulo == card.Titulo);
                if (i >= 0) model.Indicadores[i] = card; else model.Indicadores.Add(card);
            }

            // One daily-summary query covers every window this section needs: today, yesterday,
            // month to date, the compared part of the previous month, and the last seven days.
            await SafeAsync("Ventas", async () =>
            {
                var vendorScope = admin ? null : (int?)user.Id;
                var firstDay = admin ? (prevMonth < today.AddDays(-7) ? prevMonth : today.AddDays(-7)) : today;
                var days = await UiReadScheduler.RunAsync(() => _db.GetVentasPorDiaAsync(Utc(firstDay), Utc(until), vendorScope, ct), "Inicio.VentasPorDia", ct);
                int Cantidad(IEnumerable<VentasDiaResumen> rows) => rows.Sum(r => r.Cantidad);
                var todayRows = days.Where(r => r.Fecha.Date == today).ToList(); var qty = Cantidad(todayRows);
                var notasHoy = await NotesForAsync(today, until);
                var salesLoader = SalesLoader(today, until);
                var totalHoy = FinancialMetricsHelper.NetSales(todayRows.Sum(r => r.TotalArs), notasHoy);
                // Non-admins see the count and currency code; admins get the count plus the change
                // against yesterday instead.
                string comparacion = $"{qty} ventas hoy" + (visible ? " · " + CurrencyFormatter.GetLocalDisplayCode() : "");
                if (admin)
                {
                    var comparable = days.Where(r => r.Fecha.Date == today.AddDays(-1)).ToList();
                    // Yesterday runs from its midnight to one tick before today, with its own net
                    // notes.
                    comparacion = $"{qty} ventas · {Comparacion(
                        totalHoy,
                        FinancialMetricsHelper.NetSales(comparable.Sum(r => r.TotalArs), await NotesForAsync(today.AddDays(-1), today.AddTicks(-1))),
                        "ayer")}";
                }
                UpsertIndicator(new InicioTarjeta
                {
                    Titulo = admin ? "Ventas de hoy" : "Mis ventas hoy",
                    Valor = visible ? Money(totalHoy, true) : "••••••",
                    Oculto = !visible,
                    Subtitulo = comparacion,
                    Icono = PackIconKind.ChartLine,
                    Destino = InicioDestino.Historial,
                    CargarFilas = salesLoader,
                    CargarPagina = SalesPageLoader(user, visible, today, until),
                    Detalle = $"{today:dd/MM/yyyy} · Facturación neta en {CurrencyFormatter.GetLocalDisplayCode()}. {qty} ventas."
                });
                if (admin)
                {
                    // Month to date: the query already ends at until, so nothing later than today
                    // is included.
                    var mesActual = days.Where(r => r.Fecha >= month).ToList();
                    var mesAnteriorRows = days.Where(r => r.Fecha >= prevMonth && r.Fecha <= prevEnd).ToList();
                    var cant = Cantidad(mesActual);
                    var totalMes = FinancialMetricsHelper.NetSales(mesActual.Sum(r => r.TotalArs), await NotesForAsync(month, until));
                    var totalAnterior = FinancialMetricsHelper.NetSales(mesAnteriorRows.Sum(r => r.TotalArs), await NotesForAsync(prevMonth, prevEnd));
                    var monthLoader = SalesLoader(month, until);
                    UpsertIndicator(new InicioTarjeta
                    {
                        Titulo = "Ventas del mes",
                        Valor = Money(totalMes, visible),
                        Subtitulo = Comparacion(totalMes, totalAnterior, "mes anterior"),
                        Icono = PackIconKind.Calendar,
                        Destino = InicioDestino.Historial,
                        CargarFilas = monthLoader,
                        CargarPagina = SalesPageLoader(user, visible, month, until),
                        Detalle = $"{month:dd/MM} al {today:dd/MM}. Comparado con {prevMonth:dd/MM} al {prevEnd:dd/MM}: {Money(totalAnterior, visible)}. Neto de notas en {CurrencyFormatter.GetLocalDisplayCode()}."
                    });
                    // Zero sales give 0 rather than dividing. 90000 net over 30 sales gives 3000.
                    UpsertIndicator(new InicioTarjeta
                    {
                        Titulo = "Ticket promedio del mes",
                        Valor = Money(cant == 0 ? 0 : totalMes / cant, visible),
                        Subtitulo = $"{cant} ventas este mes",
                        Icono = PackIconKind.Ticket,
                        Destino = InicioDestino.Historial,
                        CargarFilas = monthLoader,
                        CargarPagina = SalesPageLoader(user, visible, month, until),
                        Detalle = $"{Money(totalMes, visible)} netos / {cant} ventas · {month:dd/MM} al {today:dd/MM}"
                    });
                    // The today tile shares the indicator's loaders, so both open the same
                    // documents.
                    UpsertTile(new InicioTarjeta
                    {
                        Titulo = TituloVentasRealizadasHoy,
                        Valor = qty.ToString(Ar),
                        Subtitulo = "Ver documentos del día",
                        Icono = PackIconKind.Cart,
                        Destino = InicioDestino.Historial,
                        CargarFilas = salesLoader,
                        CargarPagina = SalesPageLoader(user, visible, today, until),
                        Detalle = today.ToString("dd/MM/yyyy")
                    });
                    // The seven days are today-6 through today; index 0 is the oldest and index 6
                    // is today.
                    var semana = days.Where(r => r.Fecha.Date >= today.AddDays(-6)).ToList(); var notasPorDia = new decimal[7]; var neto = new decimal[7]; var max = 1m;
                    for (int i = 0; i < 7; i++) { DateTime date = today.AddDays(i - 6); notasPorDia[i] = await NotesForAsync(date, date.AddDays(1).AddTicks(-1)); neto[i] = FinancialMetricsHelper.NetSales(semana.Where(r => r.Fecha.Date == date).Sum(r => r.TotalArs), notasPorDia[i]); }
                    // The largest absolute net value sets the scale, floored at 1 so division is
                    // always defined. Nets of 500, -1000 and 250 give max 1000 and bar heights 31,
                    // 62 and 15.5.
                    max = Math.Max(1m, neto.Max(v => Math.Abs(v)));
                    for (int i = 0; i < 7; i++)
                    {
                        DateTime date = today.AddDays(i - 6);
                        var detail = semana.Where(r => r.Fecha.Date == date).ToList();
                        // Each day compares with the previous day's net. Day 0 has no earlier bar,
                        // so the day before it is computed from the same summaries and notes.
                        decimal prev = 0; if (i>0) prev = neto[i-1]; else { var p = days.Where(r=>r.Fecha.Date==date.AddDays(-1)); prev = FinancialMetricsHelper.NetSales(p.Sum(r=>r.TotalArs), await NotesForAsync(date.AddDays(-1), date.AddTicks(-1))); }
                        // Height uses the absolute value; Negativo tells the chart to draw the bar
                        // below the zero line.
                        model.Barras.Add(new InicioBarra{Dia=date.ToString("ddd dd",Ar),Importe=Money(neto[i],visible),Alto=(double)(Math.Abs(neto[i])/max)*62,Negativo=neto[i]<0,Descripcion=$"{date:dd/MM/yyyy} · {Cantidad(detail)} ventas\n{Money(neto[i],visible)} netos de notas\n{Comparacion(neto[i],prev,"día anterior")}"});
                    }
                    model.CantidadVentasSemana = Cantidad(semana);
                    model.CargarVentasSemana = SalesLoader(today.AddDays(-6), until);
                    model.CargarPaginaVentasSemana = SalesPageLoader(user, visible, today.AddDays(-6), until);
                    // The empty message appears only when there are no sales rows and every day's
                    // notes are zero, since notes alone can move a bar.
                    model.GraficoEstado = semana.Count == 0 && notasPorDia.All(v => v == 0)
                        ? "Sin ventas ni ajustes en este período."
                        : $"Importes en {CurrencyFormatter.GetLocalDisplayCode()} · notas según su fecha de emisión · línea central = cero.";
                }
                else
                {
                    // The daily summaries carry a distinct-client count; the sum over today's rows
                    // feeds the indicator.
                    var clientesHoy = todayRows.Sum(r => r.Clientes);
                    UpsertIndicator(new InicioTarjeta
                    {
                        Titulo = "Clientes atendidos hoy",
                        Valor = clientesHoy.ToString(Ar),
                        Subtitulo = "Clientes registrados distintos",
                        Icono = PackIconKind.AccountGroup,
                        Destino = InicioDestino.Clientes,
                        CargarFilas = async token => (await DetailSalesAsync(today, until, token)).Where(r => r.ClienteId is > 0).GroupBy(r => r.ClienteId!.Value).Select(g => new InicioFila { Titulo = g.First().ClienteNombre ?? "Cliente registrado", Descripcion = g.Count() + " ventas hoy", Icono = PackIconKind.AccountOutline }).ToList(),
                        CargarPagina = (query, token) => AttendedClientsPageAsync(user, today, until, query, token),
                        Detalle = "Clientes identificados en tus ventas de hoy. No cuenta ventas anónimas como personas distintas."
                    });
                }
            });

            // A sales failure can occur after some cards or bars were already set, so everything
            // this section touches is reset to a consistent "unavailable" state.
            if (model.Aviso.Contains("Ventas:"))
            {
                model.Barras.Clear();
                model.VentasSemana = Array.Empty<InicioFila>();
                model.CantidadVentasSemana = 0;
                model.GraficoEstado = "Ventas no disponibles. Usá Actualizar para reintentar.";
                foreach (var indicator in admin
                    ? new[] { "Ventas de hoy", "Ventas del mes", "Ticket promedio del mes" }
                    : new[] { "Mis ventas hoy", "Clientes atendidos hoy" })
                    UpsertIndicator(new InicioTarjeta
                    {
                        Titulo = indicator,
                        Valor = "No disponible",
                        Subtitulo = "Actualizar para reintentar",
                        Icono = PackIconKind.Alert
                    });
            }

            // Only the first five low-stock rows with no filter are fetched here; the totals and
            // category counts come with that page.
            await SafeAsync("Stock", async () =>
            {
                var stockPage = await new LowStockSnapshotService(_db).GetInicioPageAsync(Settings.Default.UmbralBajoStock,
                    new InicioDetalleConsulta("", "Todos", null, false, 5), ct);
                // The empty-state text is set with the rows, for the case where the page has none.
                model.StockEstado = "No hay productos con bajo stock."; model.Stock = stockPage.Filas; model.StockTotal = stockPage.Total;
                // The full list is loaded smallest quantity first, then StockRows regroups it by
                // priority band.
                model.CargarStock = async token => StockRows((await new LowStockSnapshotService(_db).GetSnapshotAsync(Settings.Default.UmbralBajoStock, token, LowStockSortOrder.MenorCantidad)).Items).ToList();
                model.CargarPaginaStock = (query, token) => new LowStockSnapshotService(_db).GetInicioPageAsync(Settings.Default.UmbralBajoStock, query, token);
                // A missing "Agotado" category counts as 0. A total of 12 with 3 out of stock
                // reads "3 agotados · 9 con existencias bajo mínimo".
                int agotados = stockPage.Categorias.GetValueOrDefault("Agotado");
                model.StockResumen = $"{agotados} agotados · {stockPage.Total - agotados} con existencias bajo mínimo";
                if (admin) UpsertIndicator(new InicioTarjeta { Titulo = "Productos con stock bajo", Valor = stockPage.Total.ToString(Ar), Subtitulo = model.StockResumen, Icono = PackIconKind.PackageVariantOff, Destino = InicioDestino.Stock, CargarFilas = model.CargarStock, CargarPagina = model.CargarPaginaStock, Detalle = "Stock actual y mínimo por producto o umbral general." });
            });
            if (model.Aviso.Contains("Stock:")) { model.StockEstado = "Stock no disponible. Actualizar para reintentar."; if (admin) UpsertIndicator(new InicioTarjeta { Titulo = "Productos con stock bajo", Valor = "No disponible", Icono = PackIconKind.PackageVariantOff }); }

            await SafeAsync("Movimientos", async () =>
            {
                // Last 30 days including today (today-29 through until), limited to a five-row
                // preview.
                model.Movimientos = await GetMovimientosAsync(user, visible, today.AddDays(-29), until, ct, previewLimit: 5);
                model.MovimientosEstado = admin ? "Sin documentos en el ámbito actual durante los últimos 30 días." : "Sin documentos propios en los últimos 30 días.";
            });
            if (model.Aviso.Contains("Movimientos:")) model.MovimientosEstado = "Historial no disponible. Actualizar para reintentar.";

            if (admin)
            {
                // Admin-only tiles: the client count first, then the closings with differences.
                await SafeAsync("Clientes", async () =>
                {
                    var totalClientes = await UiReadScheduler.RunAsync(() => _db.GetClientesCountAsync(ct), "Inicio.ClientesCount", ct);
                    UpsertTile(new InicioTarjeta
                    {
                        Titulo = TituloClientesRegistrados,
                        Valor = totalClientes.ToString(Ar),
                        Subtitulo = "Catálogo de clientes",
                        Icono = PackIconKind.AccountGroup,
                        CargarPagina = ClientsPageAsync,
                        CargarFilas = async token => (await UiReadScheduler.RunAsync(() => _db.GetAllClientesAsync(token), "Inicio.DetalleClientes", token)).Select(c => new InicioFila { Titulo = string.IsNullOrWhiteSpace(c.RazonSocial) ? c.Nombre : c.RazonSocial, Descripcion = c.DocumentoDisplay, Busqueda = c.Nombre + " " + c.Email, Filtro = string.IsNullOrWhiteSpace(c.NroDoc) ? "Sin documento" : "Con documento", Icono = PackIconKind.AccountOutline, Destino = InicioDestino.Clientes }).ToList(),
                        Destino = InicioDestino.Clientes
                    });
                });
                // These tiles are still placeholders if their section failed: the clients tile
                // after a clients error, the sales tile after a sales error.
                if (AwaitingTile(TituloClientesRegistrados)) UpsertTile(new InicioTarjeta { Titulo = TituloClientesRegistrados, Valor = "No disponible", Icono = PackIconKind.AccountGroup });
                if (AwaitingTile(TituloVentasRealizadasHoy)) UpsertTile(new InicioTarjeta { Titulo = TituloVentasRealizadasHoy, Valor = "No disponible", Icono = PackIconKind.Cart });
                await SafeAsync(TituloCierresConDiferencia, async () =>
                {
                    var settings = new CajaDifferenceSettings(_db);
                    var tolerance = await UiReadScheduler.RunAsync(() => settings.GetToleranciaAsync(ct), "Inicio.ToleranciaDiferencia", ct);
                    // The seven-day window matches the card's "Últimos 7 días" text.
                    var from = today.AddDays(-6);
                    // Null means no branch filter, matching the scoping rule used for movements.
                    int? branch = SucursalContextHelper.ShouldScopeOperationalDataBySucursal()
                        ? SucursalContextHelper.GetCurrentSucursalId()
                        : null;
                    var cierres = await UiReadScheduler.RunAsync(
                        () => settings.GetCierresConDiferenciaAsync(Utc(from), branch, tolerance, ct),
                        "Inicio.CierresDiferencia",
                        ct);
                    UpsertTile(CierresConDiferenciaCard(cierres, tolerance, visible, from, today));
                });
                if (model.Aviso.Contains("Cierres con diferencia:")) UpsertTile(new InicioTarjeta { Titulo = TituloCierresConDiferencia, Valor = "No disponible", Subtitulo = "Actualizar para reintentar", Icono = PackIconKind.Alert });
            }
            else
            {
                await SafeAsync("Caja", async () =>
                {
                    // The active session is looked up for this user, branch and terminal;
                    // movements are counted only when a session is open.
                    var caja = await UiReadScheduler.RunAsync(() => _db.GetCajaSesionActivaAsync(user.Id, SucursalContextHelper.GetCurrentSucursalId(), SucursalContextHelper.GetCurrentTerminalId(), ct), "Inicio.CajaActiva", ct);
                    int movimientos = 0; if (caja is not null) movimientos = await UiReadScheduler.RunAsync(() => _db.GetCajaMovimientosCountAsync(caja.Id, ct), "Inicio.CajaCount", ct);
                    // CajaDisponible marks that the lookup succeeded, open or not.
                    model.CajaDisponible = true; model.CajaAbierta = caja is not null;
                    // With no open session, both loaders are null, so the card offers no detail.
                    UpsertIndicator(new InicioTarjeta { Titulo = "Mi caja", Valor = caja is null ? "Cerrada" : "Abierta", Subtitulo = caja is null ? "Sin sesión abierta en esta terminal" : $"Desde {ArgentinaTimeHelper.ToArgentinaTime(caja.FechaApertura):HH:mm} · {movimientos} movimientos", Icono = PackIconKind.CashRegister, Destino = InicioDestino.Caja, CargarFilas = caja is null ? null : async token => (await UiReadScheduler.RunAsync(() => _db.GetCajaMovimientosAsync(caja.Id, token), "Inicio.DetalleCaja", token)).Select(m => new InicioFila { Titulo = m.Tipo, Fecha = ArgentinaTimeHelper.ToArgentinaTime(m.Fecha).ToString("dd/MM HH:mm"), Valor = Currency(m.Monto, m.MonedaId, visible), Icono = PackIconKind.Cash }).ToList(), CargarPagina = caja is null ? null : (query, token) => CashPageAsync(caja.Id, visible, query, token), Detalle = $"Sesión propia de {SucursalContextHelper.GetCajaSucursalTerminalParaMostrar()}. Consulta de movimientos." });
                });
                if (model.Aviso.Contains("Caja:")) UpsertIndicator(new InicioTarjeta { Titulo = "Mi caja", Valor = "No disponible", Icono = PackIconKind.CashRegister });
                await SafeAsync("Productos", async () =>
                {
                    // Top 50 products sold by this user from Monday through today.
                    var top = await UiReadScheduler.RunAsync(() => _db.GetTopVendidosAsync(Utc(week), Utc(until), 50, user.Id, ct), "Inicio.Productos", ct);
                    model.ProductosEstado = "Todavía no hay ventas propias esta semana.";
                    // Quantities keep up to three decimals in es-AR format: 2.5 kg by weight shows
                    // "2,5 kg", and 3 units show "3 unidades".
                    model.Productos = top.Select(r => new InicioFila { Titulo = r.Articulo, Descripcion = string.Join(" · ", new[] { r.Marca, r.Talle, r.Color }.Where(s => !string.IsNullOrWhiteSpace(s))), Filtro = r.VentaPorPeso ? "Por peso" : "Por unidad", Valor = r.CantidadVendida.ToString("0.###", Ar) + (r.VentaPorPeso ? " kg" : " unidades"), Icono = PackIconKind.ChartLine, Destino = InicioDestino.Productos }).ToList();
                });
                if (model.Aviso.Contains("Productos:")) model.ProductosEstado = "Ranking no disponible. Actualizar para reintentar.";
            }
            // Set after every section has been tried, including failed ones. The final token check
            // keeps a cancelled load from being returned as finished.
            model.DatosListos = true;
            ct.ThrowIfCancellationRequested();
            return model;
        }
        /// <summary>
        /// Full or preview list of recent documents. The preview query already narrows by username
        /// for non-admins, while the full query does not; both are then filtered in memory with the
        /// same branch and owner rules as GetMovimientosPageAsync and ordered newest first.
        /// </summary>
        public async Task<IReadOnlyList<InicioFila>> GetMovimientosAsync(User user, bool visible, DateTime desde, DateTime hasta, CancellationToken ct, int? previewLimit = null)
        {
            ct.ThrowIfCancellationRequested(); var admin = user.Role.Equals("Administrador", StringComparison.OrdinalIgnoreCase);
            var rows = await UiReadScheduler.RunAsync(() => previewLimit is null
                ? _db.GetHistorialVentasAsync(Utc(desde), Utc(hasta), ct)
                : _db.GetHistorialPreviewAsync(Utc(desde), Utc(hasta), previewLimit.Value, admin ? null : user.Username, ct), "Inicio.Movimientos", ct);
            ct.ThrowIfCancellationRequested();
            var filter = SucursalContextHelper.ShouldScopeOperationalDataBySucursal();
            var branch = SucursalContextHelper.GetCurrentSucursalId();
            return rows.Where(r => (!filter || r.SucursalId == branch)
                && (admin || (r.EsNota && !string.IsNullOrWhiteSpace(r.NotaCreadaPor) ? r.NotaCreadaPor : r.Vendedor)?.Trim()
                    .Equals(user.Username.Trim(), StringComparison.OrdinalIgnoreCase) == true))
                .OrderByDescending(r => r.FechaOrden).Select(r => MovementRow(r, visible, desde)).ToList();
        }

        /// <summary>
        /// Kind precedence is note, then delivery note, then quote, then sale, for title, filter,
        /// document, icon and status alike. A missing FechaOrden falls back to the range start for
        /// the document date and to the raw FechaHora text for display. details false gives an
        /// empty detail list.
        /// </summary>
        private static InicioFila MovementRow(
            HistorialVentaDto r,
            bool visible,
            DateTime desde,
            bool details = true) => new()
            {
                Titulo = r.EsNota ? "Nota " + r.NotaTipo : r.EsRemito ? "Remito · " + r.EstadoRemito : r.EsPresupuesto ? "Presupuesto" : "Venta registrada",
                Descripcion = "N.º interno " + NumeroInterno(r) + " · " + r.RazonSocialReceptor,
                Destino = InicioDestino.Historial,
                Filtro = r.EsNota ? "Notas" : r.EsRemito ? "Remitos" : r.EsPresupuesto ? "Presupuestos" : "Ventas",
                Documento = visible ? new InicioDocumento(r.EsNota ? r.NotaId.GetValueOrDefault() : r.EsRemito ? r.RemitoId : r.VentaId, r.EsNota ? "Nota" : r.EsRemito ? "Remito" : "Venta", r.FechaOrden.GetValueOrDefault(desde), r.SucursalId) : null,
                Fecha = r.FechaOrden?.ToString("dd/MM/yyyy HH:mm") ?? r.FechaHora,
                Valor = Currency(r.TotalFinal, r.MonedaId, visible),
                Icono = r.EsRemito ? PackIconKind.Truck : r.EsNota ? PackIconKind.FileDocumentOutline : r.EsPresupuesto ? PackIconKind.FileDocumentEditOutline : PackIconKind.Cart,
                Clave = MovementKey(r),
                Detalles = !details ? [] : new[]
                {
                    new InicioFila { Titulo = "N.º interno", Valor = NumeroInterno(r) },
                    new InicioFila { Titulo = "Número fiscal", Valor = r.NumeroFiscal ?? "No fiscal" },
                    new InicioFila { Titulo = "Cliente", Valor = r.RazonSocialReceptor ?? "Sin identificar" },
                    new InicioFila { Titulo = "Usuario", Valor = r.EsNota ? (r.NotaCreadaPor ?? r.Vendedor ?? "—") : r.Vendedor ?? "—" },
                    new InicioFila { Titulo = "Fecha", Valor = r.FechaOrden?.ToString("dd/MM/yyyy HH:mm") ?? r.FechaHora },
                    new InicioFila { Titulo = "Estado", Valor = r.EsNota ? r.NotaEstado ?? "—" : r.EsRemito ? r.EstadoRemito ?? "—" : r.EsPresupuesto ? "Presupuesto" : "Venta registrada" },
                    new InicioFila { Titulo = "Total del documento", Valor = Currency(r.TotalFinal, r.MonedaId, visible), Icono = PackIconKind.Cash }
                }
            };

        /// <summary>
        /// The letter prefix keeps ids from different tables distinct: sale 42 and note 42 become
        /// "V…42" and "N…42". A missing date gives a first component of 0.
        /// </summary>
        private static InicioDetalleClave MovementKey(HistorialVentaDto r) => new(
            -(r.FechaOrden?.Ticks ?? 0),
            string.Empty,
            (r.EsNota ? "N" : r.EsRemito ? "R" : "V") + (r.EsNota ? r.NotaId.GetValueOrDefault() : r.EsRemito ? r.RemitoId : r.VentaId).ToString("D20"));

        /// <summary>
        /// Net of a set of daily summaries after notes, computed the same way as the dashboard's
        /// own totals.
        /// </summary>
        internal static decimal NetTotal(IEnumerable<VentasDiaResumen> rows, decimal notes) => FinancialMetricsHelper.NetSales(rows.Sum(r => r.TotalArs), notes);
    }
}
