/*
 * Resolves which sales-history row matches a document from the start screen and checks that the
 * user may see it, then returns the path to a PDF for it. GenerarAsync first calls
 * ResolverFilaAsync, which searches the history for the document's own date. If nothing passes
 * PuedeConsultar there, it retries on the day the document was actually saved. Only after a row is
 * found does it branch on Tipo. A note PDF is regenerated, a delivery note is written to a temp
 * file, and any other type is handed to Informes.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Ventanas;

namespace sistemaStock.Services;

internal sealed class InicioDocumentoNoDisponibleException : InvalidOperationException
{
    internal InicioDocumentoNoDisponibleException() : base("El comprobante ya no está disponible en este contexto.") { }
}

internal static class InicioDocumentoService
{
    public static bool PuedeConsultar(HistorialVentaDto row, InicioDocumento document, User user, int branch, bool scopeBranch = true)
    {
        // The document needs a positive id and the same branch as the row; with scopeBranch, the
        // row must also belong to the current branch.
        if (document.Id <= 0 || document.SucursalId != row.SucursalId) return false;
        if (scopeBranch && row.SucursalId != branch) return false;
        // "Nota" and "Remito" compare their own ids; "Venta" matches only plain sales that are
        // neither note nor delivery note; any other Tipo never matches.
        var sameDocument = document.Tipo == "Nota"
            ? row.EsNota && row.NotaId == document.Id
            : document.Tipo == "Remito"
                ? row.EsRemito && row.RemitoId == document.Id
                : document.Tipo == "Venta" && !row.EsNota && !row.EsRemito && row.VentaId == document.Id;
        // Administrators pass on any match; others only when the row's author equals their
        // username, trimmed and case-insensitive. For notes the author is NotaCreadaPor if
        // non-blank, otherwise Vendedor.
        return sameDocument && (user.Role.Equals("Administrador", StringComparison.OrdinalIgnoreCase)
            || string.Equals(((row.EsNota && !string.IsNullOrWhiteSpace(row.NotaCreadaPor) ? row.NotaCreadaPor : row.Vendedor)?.Trim()), user.Username.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public static async Task<string> GenerarAsync(IDatabaseHelper db, InicioDocumento document, User user, int branch)
    {
        var row = await ResolverFilaAsync(db, document, user, branch);
        // Resolving the row first makes the access check run before any PDF is built.
        if (row == null) throw new InicioDocumentoNoDisponibleException();
        if (document.Tipo == "Nota")
        {
            var nota = await db.GetNotaAfipByIdAsync(document.Id);
            if (nota == null) throw new InicioDocumentoNoDisponibleException();
            var pdf = await NotaPdfRegenerator.EnsurePdfAsync(nota, PdfHelper.TicketFormato.A4, true, db);
            if (!pdf.Success) throw new InvalidOperationException("No se pudo generar la nota.");
            return pdf.PdfPath;
        }
        if (document.Tipo == "Remito")
        {
            var remito = await db.GetRemitoAsync(document.Id);
            if (remito == null) throw new InicioDocumentoNoDisponibleException();
            // A new Guid per call keeps concurrent remito files from colliding; the caller gets
            // the path.
            var path = Path.Combine(Path.GetTempPath(), $"prirato-remito-{Guid.NewGuid():N}.pdf");
            await Task.Run(() => PdfHelper.GenerarRemito(remito, path, PdfHelper.TicketFormato.A4, row.Vendedor, UserRoleHelper.DebeMostrarVendedorEnComprobante(user.Role), 1));
            return path;
        }
        return await Informes.GenerarPdfDesdeInicioAsync(document.Id);
    }

    internal static async Task<HistorialVentaDto?> ResolverFilaAsync(IDatabaseHelper db, InicioDocumento document, User user, int branch)
    {
        var scopeBranch = SucursalContextHelper.ShouldScopeOperationalDataBySucursal();
        var row = await BuscarFilaAsync(db, document, user, branch, scopeBranch, document.Fecha.Date);
        if (row != null) return row;
        var dia = await DiaGuardadoAsync(db, document);
        // The retry runs only when the saved day differs, e.g. Fecha on the 10th while the stored
        // timestamp falls on the 9th in Argentina time.
        return dia.HasValue && dia.Value.Date != document.Fecha.Date
            ? await BuscarFilaAsync(db, document, user, branch, scopeBranch, dia.Value.Date)
            : null;
    }

    private static async Task<DateTime?> DiaGuardadoAsync(IDatabaseHelper db, InicioDocumento document)
    {
        if (document.Tipo == "Nota")
        {
            var nota = await db.GetNotaAfipByIdAsync(document.Id);
            return DiaLocalDeNota(nota?.FechaEmision);
        }
        if (document.Tipo == "Remito")
        {
            var remito = await db.GetRemitoAsync(document.Id);
            return remito == null ? null : DiaLocalDeMarcaGuardada(remito.FechaHora);
        }
        var venta = (await db.GetVentaCompletaAsync(document.Id)).venta;
        return venta == null ? null : DiaLocalDeMarcaGuardada(venta.FechaHora);
    }

    internal static DateTime DiaLocalDeMarcaGuardada(DateTime marcaGuardada)
        => ArgentinaTimeHelper.ToArgentinaTime(marcaGuardada).Date;

    /// <summary>
    /// A missing or unparsable emission date gives null, so no retry search happens.
    /// </summary>
    private static DateTime? DiaLocalDeNota(string? fechaEmision)
        => DateTime.TryParse(fechaEmision, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var fecha) ? fecha.Date : null;

    private static async Task<HistorialVentaDto?> BuscarFilaAsync(
        IDatabaseHelper db, InicioDocumento document, User user, int branch, bool scopeBranch, DateTime dia)
    {
        // The range runs from Argentina local midnight to one tick before the next midnight,
        // converted to UTC; the first permitted row wins.
        var filas = await db.GetHistorialVentasAsync(
            ArgentinaTimeHelper.FromArgentinaLocalToUtc(dia.Date),
            ArgentinaTimeHelper.FromArgentinaLocalToUtc(dia.Date.AddDays(1).AddTicks(-1)));
        return filas.FirstOrDefault(r => PuedeConsultar(r, document, user, branch, scopeBranch));
    }
}
