/*
 * Records which user, branch, scoping flag, app mode and role a UI read started under, so the
 * caller can check later whether any of these changed and drop a stale result. ChangedPart checks
 * them in a fixed order and reports only the first difference.
 */
using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Snapshot of the user, branch, scope, mode and role a UI read was started with,
/// so the result can be discarded if any of them changed meanwhile.
/// </summary>
internal sealed record UiReadContext(User? User, int Branch, bool Scoped, string Mode, string? Role)
{
    public static UiReadContext Capture()
    {
        return new UiReadContext(
            App.CurrentUser,
            SucursalContextHelper.GetCurrentSucursalId(),
            SucursalContextHelper.ShouldScopeOperationalDataBySucursal(),
            Settings.Default.AppMode,
            App.CurrentUser?.Role);
    }

    public bool IsCurrent => ChangedPart == null;

    public string? ChangedPart
    {
        get
        {
            // Reference comparison: a new User object for the same account still counts as
            // changed.
            if (!ReferenceEquals(User, App.CurrentUser))
            {
                return "User";
            }

            var currentBranch = SucursalContextHelper.GetCurrentSucursalId();
            if (Branch != currentBranch)
            {
                // E.g. a read started in branch 3 after a switch to 5 yields "Branch:3>5".
                return $"Branch:{Branch}>{currentBranch}";
            }

            var currentScoped = SucursalContextHelper.ShouldScopeOperationalDataBySucursal();
            if (Scoped != currentScoped)
            {
                return $"Scoped:{Scoped}>{currentScoped}";
            }

            if (Mode != Settings.Default.AppMode)
            {
                return "Mode:" + Mode + ">" + Settings.Default.AppMode;
            }

            // Null equals null here, so a read with no user and none now is current.
            if (Role == App.CurrentUser?.Role)
            {
                return null;
            }

            return "Role";
        }
    }
}
