/*
 * An immutable record holding a file's path, MIME type and raw bytes.
 */
using sistemaStock.Models;
using SkiaSharp;

namespace sistemaStock.Services {
    public sealed record MediaAttachment(string FilePath, string MimeType, byte[] Data);
}
