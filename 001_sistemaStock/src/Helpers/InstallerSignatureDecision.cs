/*
 * Holds a signature policy verdict: whether it would allow, and why.
 */
namespace sistemaStock.Helpers
{
    internal readonly record struct InstallerSignatureDecision(bool Allow, string Reason);
}
