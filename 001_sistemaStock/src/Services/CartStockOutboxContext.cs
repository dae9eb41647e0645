/*
 * Bundles TenantAlias, SucursalId, an optional UsuarioId and DeviceId into one positional record
 * compared by value.
 */
using System.Data.Common;
using System.Text.Json;
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    internal sealed record CartStockOutboxContext(
        string TenantAlias,
        int SucursalId,
        int? UsuarioId,
        string DeviceId);
}
