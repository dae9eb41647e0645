/*
 * Immutable result of making sure a note's PDF exists: success with its path and whether it was
 * generated, or failure with a message.
 */
namespace sistemaStock.Helpers;

public readonly record struct NotaPdfEnsureResult(bool Success, string? PdfPath, bool Generated, string? ErrorMessage)
{
    public static NotaPdfEnsureResult Failure(string message) => new(false, null, false, message);

    public static NotaPdfEnsureResult CreateSuccess(string path, bool generated)
    {
        return new NotaPdfEnsureResult(true, path, generated, null);
    }
}
