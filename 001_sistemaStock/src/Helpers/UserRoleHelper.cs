/*
 * Shows the seller on a receipt only when the role is "Empleado", ignoring case and surrounding
 * spaces.
 */
using System;

namespace sistemaStock.Helpers;

public static class UserRoleHelper
{
    public static bool DebeMostrarVendedorEnComprobante(string? role)
    {
        if (string.IsNullOrWhiteSpace(role))
            return false;

        return role.Trim().Equals("Empleado", StringComparison.OrdinalIgnoreCase);
    }
}
