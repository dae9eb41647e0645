/*
 * Decides from completion flags and version strings whether the appearance setup or the welcome is
 * due; both are gated on version 1.5.5.0.
 */
namespace sistemaStock.Helpers
{
    internal static class AppearanceWelcomePolicy
    {
        private static readonly Version DesignVersion = new(1, 5, 5, 0);

        /// <summary>
        /// An unparsable previous version, such as null, means setup is needed; a parsed one below
        /// the gate, such as "1.4.0", skips it.
        /// </summary>
        internal static bool NeedsInitialSetup(
            bool setupCompleted,
            bool welcomeCompleted,
            string? previousVersion)
            => !setupCompleted
               && !welcomeCompleted
               && (!Version.TryParse(previousVersion, out var previous)
                   || previous >= DesignVersion);

        internal static bool ShouldShow(
            bool initialSetupCompleted,
            bool welcomeCompleted,
            string? currentVersion)
            => initialSetupCompleted
               && !welcomeCompleted
               && Version.TryParse(currentVersion, out var current)
               && current >= DesignVersion;
    }
}
