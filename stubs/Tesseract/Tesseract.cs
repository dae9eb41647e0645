// Stand-in for Tesseract (the OCR engine): a plain stand-in that lets its callers run. No OCR engine is
// served here, so the engine finds no text: a page's iterator holds one empty element (no text,
// confidence 0) and Next is false. The engine still requires its language data, as the real one does.
namespace Tesseract
{
    public enum EngineMode
    {
        TesseractOnly,
        LstmOnly,
        TesseractAndLstm,
        Default
    }

    public enum PageSegMode
    {
        OsdOnly,
        AutoOsd,
        AutoOnly,
        Auto,
        SingleColumn,
        SingleBlockVertText,
        SingleBlock,
        SingleLine,
        SingleWord,
        CircleWord,
        SingleChar,
        SparseText,
        SparseTextOsd,
        RawLine
    }

    public enum PageIteratorLevel
    {
        Block,
        Para,
        TextLine,
        Word,
        Symbol
    }

    public class TesseractException : Exception
    {
        public TesseractException(string message) : base(message)
        {
        }
    }

    public sealed class Pix : IDisposable
    {
        private Pix(byte[] data) => Data = data;

        internal byte[] Data { get; }

        public static Pix LoadFromMemory(byte[] bytes)
        {
            // Any non-empty bytes are accepted and kept as they are, without being decoded. The
            // Tesseract wrapper has Leptonica decode them and throws IOException when they are not
            // a readable image.
            if (bytes is null || bytes.Length == 0)
                throw new IOException("No se pudo leer la imagen: está vacía.");
            return new Pix(bytes);
        }

        public void Dispose()
        {
        }
    }

    public sealed class TesseractEngine : IDisposable
    {
        public TesseractEngine(string datapath, string language, EngineMode engineMode)
        {
            // One file named after the whole language string is looked for, so a combined code
            // such as eng+spa fails here. The Tesseract wrapper accepts languages joined with +
            // and loads the data for each one.
            var file = Path.Combine(datapath ?? string.Empty, (language ?? string.Empty) + ".traineddata");
            if (!File.Exists(file))
                throw new TesseractException($"Failed to initialise tesseract engine: no se encontró {file}.");
            Language = language!;
            EngineMode = engineMode;
        }

        public string Language { get; }

        public EngineMode EngineMode { get; }

        public Page Process(Pix image, PageSegMode pageSegMode)
        {
            ArgumentNullException.ThrowIfNull(image);
            // A fresh page is returned even while an earlier one is still open. The Tesseract
            // wrapper throws InvalidOperationException until the previous page has been disposed.
            return new Page(pageSegMode);
        }

        public void Dispose()
        {
        }
    }

    public sealed class Page : IDisposable
    {
        internal Page(PageSegMode pageSegMode) => PageSegmentMode = pageSegMode;

        public PageSegMode PageSegmentMode { get; }

        public ResultIterator GetIterator() => new();

        public void Dispose()
        {
        }
    }

    public sealed class ResultIterator : IDisposable
    {
        public void Begin()
        {
        }

        public string? GetText(PageIteratorLevel level) => null;

        public float GetConfidence(PageIteratorLevel level) => 0f;

        public bool Next(PageIteratorLevel level) => false;

        public void Dispose()
        {
        }
    }
}
