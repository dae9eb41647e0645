namespace sistemaStock.Helpers;

using System;
using System.Diagnostics;
using System.Threading;

/// <summary>
/// Identifica de forma auditable a una venta abierta para que el stock reservado
/// se recupere sólo si su proceso propietario terminó sin completar la confirmación.
/// </summary>
public sealed record CartReservationOwnership(
    string DeviceId,
    string TenantAlias,
    int    BranchId,
    string ProcessSession,
    int    ProcessId,
    long   ProcessStartUtcTicks)
{
    /// <summary>
    /// One value per running process, so reservations made by this instance always compare equal to
    /// it here and never to another instance.
    /// </summary>
    private static readonly string Session = Guid.NewGuid().ToString("N");

    internal static CartReservationOwnership Create(string deviceId, string tenantAlias, int branchId)
    {
        // The process object is disposed here; only its id and start time are kept.
        using var process = Process.GetCurrentProcess();
        return new CartReservationOwnership(
            deviceId,
            tenantAlias,
            branchId,
            Session,
            process.Id,
            process.StartTime.ToUniversalTime().Ticks);
    }

    internal bool ProcessHasEnded()
    {
        // Malformed or missing identity data is treated as still running, so a reservation is not
        // recovered on doubtful data.
        if (ProcessId <= 0
            || ProcessStartUtcTicks <= 0
            || !Guid.TryParseExact(ProcessSession, "N", out _))
        {
            return false;
        }

        // Una instancia sólo puede dar por terminadas reservas de otros procesos,
        // nunca las de su propia sesión.
        if (ProcessSession == Session)
        {
            return false;
        }

        try
        {
            // A reused id is told apart by its start time: a different process with the same id
            // counts as ended.
            using var process = Process.GetProcessById(ProcessId);
            return process.HasExited
                || process.StartTime.ToUniversalTime().Ticks != ProcessStartUtcTicks;
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that id.
            return true; // El proceso ya no existe.
        }
        catch
        {
            // Any other failure, such as denied access to the start time, keeps the reservation.
            return false; // No resolver un conflicto no debe borrar una reserva legítima.
        }
    }
}

/// <summary>Contexto explícito de la reserva que puede confirmar una venta.</summary>
internal sealed class CartReservationOwnershipScope : IDisposable
{
    /// <summary>
    /// AsyncLocal makes the ownership flow with the async call chain, so concurrent sales on other
    /// flows do not see it.
    /// </summary>
    private static readonly AsyncLocal<CartReservationOwnership?> Ambient = new();

    private readonly CartReservationOwnership? _previous;

    internal static CartReservationOwnership? Current => Ambient.Value;

    internal CartReservationOwnershipScope(CartReservationOwnership ownership)
    {
        // The previous value is saved so nested scopes restore it on Dispose; scopes must be
        // disposed in reverse order of creation.
        _previous = Ambient.Value;
        Ambient.Value = ownership;
    }

    public void Dispose() => Ambient.Value = _previous;
}
