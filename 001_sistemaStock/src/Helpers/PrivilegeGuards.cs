/*
 * Declares two message-only exceptions derived from InvalidOperationException, so callers can
 * catch a refused role change separately from a protected administrator account.
 */
using System;

namespace sistemaStock.Helpers
{
    public sealed class RoleChangeNotAllowedException : InvalidOperationException
    {
        public RoleChangeNotAllowedException(string message)
            : base(message)
        {
        }
    }

    public sealed class AdministratorAccountProtectedException : InvalidOperationException
    {
        public AdministratorAccountProtectedException(string message)
            : base(message)
        {
        }
    }
}
