using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenCvSharp;

namespace sistemaStock.Services
{
    /// <summary>
    /// ImagePreprocessor — Limpieza de imagen para el OCR.
    ///
    /// Toma una fotografía cruda de un comprobante (doblado, con sombra, tomado
    /// de costado) y la deja en el estado óptimo para que el motor OCR lea el
    /// mayor número de caracteres posible: grises, contraste local realzado y
    /// nítida. El resultado se guarda en un archivo temporal — nunca se
    /// sobreescribe la imagen original que el usuario eligió.
    /// </summary>
    public static class ImagePreprocessor
    {
        // Orientación ----------------------------------------------------------
        // Un comprobante tomado con el teléfono suele venir girado 90°/180°, y el
        // OCR —que solo lee en horizontal— no extrae nada de letra vertical. Antes
        // de OCRizar se mira cada rotación y se queda con la que produce, de lejos,
        // más texto reconocido (la correcta); si ninguna se distingue, no se toca.
        /// <summary>Lado máximo con el que se hace el (rápido e inexacto) probe de rotación.</summary>
        private const int OrientationProbeLongSide = 1_000;

        /// <summary>Palabras bien reconocidas (confianza ≥ 60) a partir de las cuales la orientación se da por correcta y se sale sin probar las demás rotaciones: ya no importa cuál es "mejor".</summary>
        private const int OrientationGoodUprightWords = 40;

        /// <summary>Relación máxima entre la rugosidad del perfil por filas y la del perfil por columnas para considerar que el texto corre en vertical (ver <see cref="TextRunsVertically"/>).</summary>
        private const double OrientationVerticalTextRatio = 0.8;

        // Preparación optimizada para el LLM --------------------------------
        // Amplía, reduce el ruido (conserva los bordes), ecualiza el contraste
        // local y nitidifica. No se binariza: el LLM lee mejor con grises.
        /// <summary>
        /// Deja la foto en el estado óptimo para que un LLM la lea: la amplía hasta
        /// 1600 px de ancho, reduce el ruido (preservando los bordes), ecualiza el
        /// contraste local y nitidifica. Conserva grises (no binariza). Devuelve la
        /// ruta del temporal, o la original si cualquier paso falla.
        /// </summary>
        public static string PreprocessForLLM(string path)
        {
            // Any failure returns the original path, so the caller always gets an image it can
            // read, processed or not.
            try
            {
                using Mat source = Cv2.ImRead(path, ImreadModes.Color);
                // ImRead returns an empty Mat for a missing or undecodable file instead of
                // throwing.
                if (source.Empty()) return path;

                using var gray = new Mat();
                Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);

                // 1) Ampliación a 1600 px de ancho si la imagen es más chica
                const int llmTargetWidth = 1600;
                // The image is only ever enlarged, never shrunk. An 800 px width gives scale 2.0;
                // a 2400 px width keeps 1.0.
                double llmScale = gray.Width < llmTargetWidth
                    ? (double)llmTargetWidth / gray.Width
                    : 1.0;

                using var upscaled = new Mat();
                // Size(0, 0) makes the output size come from the two scale factors, so the aspect
                // ratio is kept.
                Cv2.Resize(gray, upscaled, new Size(0, 0), llmScale, llmScale, InterpolationFlags.Lanczos4);

                // 2) Reducción de ruido sin perder bordes (FastNlMeans)
                using var denoised = new Mat();
                // This runs after upscaling, so it works on the larger image. Filter strength is
                // 7, with a 7 px template window and a 21 px search window.
                Cv2.FastNlMeansDenoising(upscaled, denoised, 7, 7, 21);

                // 3) Ecualización de contraste local (CLAHE)
                using var clahe = Cv2.CreateCLAHE(3.0, new Size(8, 8));
                using var equalized = new Mat();
                // Equalizing after denoising keeps CLAHE from boosting the noise as well. Clip
                // limit is 3.0, on an 8x8 tile grid.
                clahe.Apply(denoised, equalized);

                // 4) Nitidez por unsharp mask: realza los bordes del texto y los
                //    números de serie sin amplificar el ruido.
                using var blurred = new Mat();
                Cv2.GaussianBlur(equalized, blurred, new Size(0, 0), 1.0, 0, BorderTypes.Reflect101);
                using var sharpened = new Mat();
                // 1.6·img − 0.6·blur = img + 0.6·(img − blur). The weights add to 1, so flat areas
                // keep their level: 100 stays 100, while an edge pixel of 120 over a blur of 100
                // becomes 132. 8-bit results saturate to 0..255.
                Cv2.AddWeighted(equalized, 1.6, blurred, -0.6, 0, sharpened);

                // Guardar en temporal
                string tempPath = Path.Combine(Path.GetTempPath(), $"pre_llm_{Guid.NewGuid():N}.png");
                Cv2.ImWrite(tempPath, sharpened);
                // ImWrite can fail without throwing; checking for the file makes that case fall
                // back to the original.
                return File.Exists(tempPath) ? tempPath : path;
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// Heurística: un comprobante se considera "largo" cuando tiene ≥1600 px
        /// de alto o cuando su relación de aspecto (alto/ancho) es ≥2.2.
        /// </summary>
        public static bool IsLongReceipt(string path)
        {
            using Mat source = Cv2.ImRead(path, ImreadModes.Grayscale);
            if (source.Empty()) return false;
            // Math.Max keeps a zero-width image from dividing by zero. An 800x2000 image gives an
            // aspect of 2.5, so it counts as long.
            double aspect = (double)source.Rows / Math.Max(1, source.Cols);
            // Either test is enough: any image 1600 rows tall is long, whatever its width.
            return source.Rows >= 1600 || aspect >= 2.2;
        }

        /// <summary>
        /// Rebanado a ventana corrediza para comprobantes largos (tipo ticket).
        /// Endereza la imagen entera, la amplía hasta <paramref name="minWidth"/> px de
        /// ancho si es más angosta y la corta en rebanadas de hasta
        /// <paramref name="targetHeight"/> px con pasos de <c>targetHeight - overlap</c>,
        /// de modo que las rebanadas vecinas se solapan <paramref name="overlap"/> px.
        /// Cada rebanada pasa a grises, se limpia de ruido, se ecualiza (CLAHE) y se
        /// nitidiza. Devuelve las rutas de los temporales.
        /// </summary>
        public static List<string> SliceLongReceipt(string path, int targetHeight = 1500, int overlap = 180, int minWidth = 1200)
        {
            // The returned paths are temp files. The list is empty when the image can't be read.
            var slices = new List<string>();
            using Mat source = Cv2.ImRead(path, ImreadModes.Color);
            if (source.Empty()) return slices;

            // Rotar la imagen entera antes de rebanar: un comprobante desalineado
            // se lee mejor sin pérdida por corte mid-line.
            using Mat rotated = source.Clone();
            // The deskew is best effort: on any exception the unrotated clone is sliced.
            try
            {
                using (var grayForDeskew = new Mat())
                {
                    Cv2.CvtColor(rotated, grayForDeskew, ColorConversionCodes.BGR2GRAY);
                    using var thresh = new Mat();
                    // Otsu chooses the threshold itself; the 0 passed here is ignored.
                    Cv2.Threshold(grayForDeskew, thresh, 0, 255, ThresholdTypes.Otsu);
                    // When more than half the pixels are white, the background came out white, so
                    // it is inverted to make the ink the nonzero pixels.
                    if (Cv2.CountNonZero(thresh) > thresh.Total() / 2)
                        Cv2.BitwiseNot(thresh, thresh);
                    using var pts = new Mat();
                    Cv2.FindNonZero(thresh, pts);
                    if (!pts.Empty())
                    {
                        // The rectangle fits all ink pixels at once, so its angle reflects the
                        // overall tilt of the text block.
                        var rect = Cv2.MinAreaRect(pts);
                        double angle = rect.Angle;
                        // Angles below −45 are moved by 90, so a near-vertical box angle such as
                        // −80 becomes a small tilt of 10.
                        if (angle < -45) angle += 90;
                        var M = Cv2.GetRotationMatrix2D(rect.Center, angle, 1.0);
                        // The warp is in place at the same size. Replicated borders avoid black
                        // corners that the later steps would treat as ink.
                        Cv2.WarpAffine(rotated, rotated, M, rotated.Size(),
                            InterpolationFlags.Cubic, BorderTypes.Replicate);
                    }
                }
            }
            catch { /* si el deskew falla, rebanar la imagen original igual */ }

            // A 600 px wide image gets scale 2.0 and comes out 1200 px wide with the defaults.
            double scale = rotated.Width < minWidth ? (double)minWidth / rotated.Width : 1.0;
            using var resized = new Mat();
            Cv2.Resize(rotated, resized, default(Size), scale, scale, InterpolationFlags.Lanczos4);

            // With the defaults the step is 1500 − 180 = 1320, so slices start at 0, 1320, 2640…
            int step = targetHeight - overlap;

            // Pasadas escalonadas: si la imagen es lo bastante alta, una segunda
            // pasada desfasada medio paso deja las franjas de corte de la primera
            // lejos de un borde.
            var offsets = new List<int> { 0 };
            // With the defaults the shift is 660, and the second pass runs only when the image is
            // taller than 1260 rows. Math.Max keeps the shift positive.
            int shift = Math.Max(1, step / 2);
            // Both passes go into the same list, so a tall receipt returns roughly twice as many
            // slices, covering the same rows from offset starts.
            if (resized.Rows > shift + 600) offsets.Add(shift);

            foreach (int offset in offsets)
            {
                for (int y = offset; y < resized.Rows; y += step)
                {
                    // The last slice of a pass may be shorter than targetHeight.
                    int sliceH = Math.Min(targetHeight, resized.Rows - y);
                    using Mat roi = new Mat(resized, new Rect(0, y, resized.Cols, sliceH));
                    using Mat gray = new Mat();
                    Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);

                    using var denoised = new Mat();
                    Cv2.FastNlMeansDenoising(gray, denoised, 7, 7, 21);

                    using var equalized = new Mat();
                    using (var clahe = Cv2.CreateCLAHE(3.0, new Size(8, 8)))
                        clahe.Apply(denoised, equalized);

                    using var blurred = new Mat();
                    Cv2.GaussianBlur(equalized, blurred, new Size(0, 0), 1.0, 0, BorderTypes.Reflect101);
                    using var sharpened = new Mat();
                    Cv2.AddWeighted(equalized, 1.6, blurred, -0.6, 0, sharpened);

                    string tempPath = Path.Combine(Path.GetTempPath(), $"slice_{Guid.NewGuid():N}.png");
                    Cv2.ImWrite(tempPath, sharpened);
                    slices.Add(tempPath);

                    // This ends the pass once a slice reaches the bottom. For 3000 rows the first
                    // pass gives 0–1500, 1320–2820 and 2640–3000, then stops.
                    if (y + sliceH >= resized.Rows) break;
                }
            }

            return slices;
        }

        // -------------------------------------------------------------------------
        // Binarización del comprobante entero para consultarlo en UNA sola pasada
        // -------------------------------------------------------------------------

        /// <summary>
        /// Enderezado, CLAHE suave y umbral adaptativo sobre el comprobante completo,
        /// para mandarlo al modelo en una sola pasada. Devuelve la ruta del temporal,
        /// o la original si la imagen no se puede leer.
        /// </summary>
        public static string BinarizeForLLM(string path)
        {
            // This image is rotated in place further down, and the result is what gets equalized.
            using var source = Cv2.ImRead(path, ImreadModes.Grayscale);
            if (source.Empty()) return path;

            // Enderezar PRIMERO y binarizar recién después: el borde que deja
            // WarpAffine a la rotación se rellena de blanco, como el papel.
            double angle = EstimateSkewAngle(source);
            // It rotates about the image centre by the estimated tilt; an angle of 0 leaves the
            // image unchanged.
            var matrix = Cv2.GetRotationMatrix2D(
                new Point2f(source.Cols / 2f, source.Rows / 2f), angle, 1.0);
            // Filling the border with 255 makes uncovered corners white, so they don't turn into
            // black blocks after thresholding.
            Cv2.WarpAffine(source, source, matrix, new Size(source.Cols, source.Rows),
                InterpolationFlags.Linear, BorderTypes.Constant, Scalar.All(255));

            // The clip limit of 2.5 is milder than the 3.0 used in the grayscale paths.
            using var clahe = Cv2.CreateCLAHE(2.5, new Size(8, 8));
            using var equalized = new Mat();
            clahe.Apply(source, equalized);

            using var adaptive = new Mat();
            // A pixel turns white when it is above its Gaussian-weighted 41 px neighbourhood mean
            // minus 12. Ink has to be more than 12 levels darker than its surroundings to become
            // black. blockSize must be odd.
            Cv2.AdaptiveThreshold(
                equalized, adaptive, 255,
                AdaptiveThresholdTypes.GaussianC,
                ThresholdTypes.Binary,
                41, // blockSize
                12); // C
            // A 3x3 median removes isolated specks left by the threshold while keeping strokes.
            Cv2.MedianBlur(adaptive, adaptive, 3);

            string tempPath = Path.Combine(Path.GetTempPath(), $"pre_bin_{Guid.NewGuid():N}.png");
            Cv2.ImWrite(tempPath, adaptive);
            // This method has no try/catch, so read, rotate or write exceptions reach the caller.
            return tempPath;
        }

        // -------------------------------------------------------------------------
        // Corrección de orientación (deskew)
        // -------------------------------------------------------------------------

        /// <summary>
        /// Estima el ángulo (en grados) de inclinación del texto de una imagen en escala
        /// de grises mediante Canny + Hough: toma las líneas casi horizontales y promedia
        /// sus desvíos.
        /// </summary>
        private static double EstimateSkewAngle(Mat gray)
        {
            using var edges = new Mat();
            // Canny thresholds are 50/150 with a 3x3 Sobel aperture.
            Cv2.Canny(gray, edges, 50, 150, 3, false);

            // Resolution is 1 px and 1°; a line needs 200 votes, so only long edges count.
            var lines = Cv2.HoughLines(edges, 1.0, Math.PI / 180, 200);
            var angles = new List<double>();
            foreach (var l in lines)
            {
                // Horizontal lines have a theta near 90°, so this gives their deviation: a theta
                // of 92° yields 2.
                double ac = l.Theta * 180.0 / Math.PI - 90.0;
                // Only deviations under 5° are kept, which drops vertical edges and steeper lines.
                if (Math.Abs(ac) < 5.0) angles.Add(ac);
            }
            // With no qualifying lines the angle is 0 and the image isn't rotated.
            return angles.Count > 0 ? angles.Average() : 0.0;
        }

        /// <summary>
        /// Invierte la luminancia (NOT bit a bit sobre el canal gris) para fotos de
        /// comprobantes en modo oscuro — texto claro sobre fondo negro.
        ///
        /// Devuelve la ruta del temporal, o <c>path</c> original si cualquier
        /// paso falla (mismo patrón que <see cref="ImagePreprocessor.PreprocessForLLM"/>).
        /// </summary>
        public static string InvertForLLM(string path)
        {
            try
            {
                using Mat source = Cv2.ImRead(path, ImreadModes.Grayscale);
                if (source.Empty()) return path;

                using var inverted = new Mat();
                // Light text on a dark background becomes dark on light; the other steps assume
                // that layout.
                Cv2.BitwiseNot(source, inverted);

                string tempPath = Path.Combine(
                    Path.GetTempPath(),
                    $"pre_inv_{Guid.NewGuid():N}.png");
                Cv2.ImWrite(tempPath, inverted);
                return tempPath;
            }
            catch
            {
                return path;
            }
        }

        // -------------------------------------------------------------------------
        // Orientación (rotación 0/90/180/270)
        // -------------------------------------------------------------------------

        /// <summary>
        /// Detecta texto que corre en vertical (foto girada 90°). Binariza la tinta,
        /// le quita los trazos largos horizontales y verticales por apertura
        /// morfológica y compara cuánto varía la tinta entre filas vecinas con cuánto
        /// varía entre columnas vecinas: con renglones horizontales el perfil por
        /// filas es el más rugoso.
        /// </summary>
        internal static bool TextRunsVertically(Mat gray)
        {
            if (gray.Empty()) return false;
            using var ink = new Mat();
            // ADAPTIVE_THRESH_GAUSSIAN_C, THRESH_BINARY_INV, blockSize 25, C 15
            Cv2.AdaptiveThreshold(gray, ink, 255, AdaptiveThresholdTypes.GaussianC,
                ThresholdTypes.BinaryInv, 25, 15);

            // Opening with a wide, 1-pixel-tall rectangle keeps only horizontal runs at least that
            // long, such as rules and underlines. The width is the value of
            // OrientationGoodUprightWords.
            using var seHoriz = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(OrientationGoodUprightWords, 1));
            using var hStripes = new Mat();
            Cv2.MorphologyEx(ink, hStripes, MorphTypes.Open, seHoriz);

            using var seVert = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(1, OrientationGoodUprightWords));
            using var vStripes = new Mat();
            Cv2.MorphologyEx(ink, vStripes, MorphTypes.Open, seVert);

            using var marginSplit = new Mat();
            // Subtract saturates at 0, so pixels found in both stripe masks don't go negative.
            Cv2.Subtract(ink, hStripes, marginSplit);
            Cv2.Subtract(marginSplit, vStripes, marginSplit);

            // Reducing along Column yields one sum per row, and Row yields one per column, as the
            // trailing notes say.
            double vertical = ProfileRoughness(marginSplit, ReduceDimension.Column);   // 1 valor por FILA
            double horizontal = ProfileRoughness(marginSplit, ReduceDimension.Row);    // 1 valor por COLUMNA
            // Checking horizontal > 0 avoids dividing by zero. A ratio under 0.8 means the
            // per-column profile is more than 1.25 times as rough as the per-row one.
            return horizontal > 0 && vertical / horizontal < OrientationVerticalTextRatio;
        }

        /// <summary>
        /// Mide cuánto varía la cantidad de tinta entre filas (o columnas) vecinas,
        /// relativo a la tinta promedio de la imagen — insensible al tamaño y al contraste.
        /// El largo de la serie sale de <c>Total()</c>, válido para ambas dimensiones.
        /// </summary>
        private static double ProfileRoughness(Mat ink, ReduceDimension dimension)
        {
            using var profile = new Mat();
            // CV_64F holds sums of many 255 values without overflow.
            Cv2.Reduce(ink, profile, dimension, ReduceTypes.Sum, MatType.CV_64F);
            int n = (int)profile.Total();
            // A single row or column has no neighbour to compare with.
            if (n < 2) return 0;
            profile.GetArray<double>(out var values);
            double mean = values.Average();
            // An image with no ink returns 0, which reads as "not rough".
            if (mean <= 0) return 0;
            double sumSq = 0;
            for (int i = 1; i < n; i++)
            {
                double d = values[i] - values[i - 1];
                sumSq += d * d;
            }
            // Mean squared step over mean squared. The profile 0, 200, 0, 200 has a mean of 100
            // and steps of 200, giving 40000 / 10000 = 4.
            return (sumSq / (n - 1)) / (mean * mean);
        }

        /// <summary>
        /// Ganador entre giro horario y antihorario cuando al menos uno tiene evidencia
        /// real (8 o más palabras y el doble que el otro). 90 = horario, 270 = antihorario,
        /// 0 = ninguno alcanza. Testeable con scores sintéticos.
        /// </summary>
        internal static int PickSideways(int cwScore, int ccwScore)
        {
            int best = Math.Max(cwScore, ccwScore);
            int other = Math.Min(cwScore, ccwScore);
            // cw 10 against ccw 4 passes (10 ≥ 8 and 10 ≥ 8). cw 10 against ccw 6 fails because 10
            // < 12. Equal nonzero scores always return 0.
            if (best < 8 || best < other * 2) return 0;
            // Ties were already rejected above unless both are 0, so the comparison here is never
            // a true tie.
            return ccwScore > cwScore ? 270 : 90;
        }

        /// <summary>
        /// Ganador entre 0/90/180/270 dados los scores [0°,90°,180°,270°]. Una rotación
        /// gana solo si reconoce al menos 10 palabras y supera 1,5 veces (más 5) a la
        /// orientación original.
        /// </summary>
        internal static int PickRotation(IReadOnlyList<int> scores)
        {
            // A list with fewer than four scores means no rotation.
            if (scores == null || scores.Count < 4) return 0;
            // Atajo de acierto temprano: con la base ya bien reconocida
            // (>= OrientationGoodUprightWords) no hay ambigüedad posible.
            if (scores[0] >= OrientationGoodUprightWords) return 0;

            int best = 0;
            for (int r = 1; r < 4; r++)
                if (scores[r] > scores[best]) best = r;
            if (best == 0) return 0;
            // A base of 4 needs at least 11 words (and at least 10); a base of 20 needs 35.
            return scores[best] >= 10 && scores[best] >= scores[0] * 1.5 + 5 ? best * 90 : 0;
        }

        /// <summary>
        /// Graba en TEMP la imagen girada en BGR (no grises). Devuelve la ruta, o null
        /// si el ángulo no es 90/180/270 o algo falla.
        /// </summary>
        internal static string RotateToTemp(string path, int degrees)
        {
            try
            {
                // The nullable type lets an unsupported angle map to null instead of throwing.
                var codigo = degrees switch
                {
                    90 => RotateFlags.Rotate90Clockwise,
                    180 => RotateFlags.Rotate180,
                    270 => RotateFlags.Rotate90Counterclockwise,
                    _ => (RotateFlags?)null
                };
                if (codigo == null) return null;

                using var source = Cv2.ImRead(path, ImreadModes.Color);   // BGR
                if (source.Empty()) return null;
                using var rotated = new Mat();
                Cv2.Rotate(source, rotated, codigo.Value);
                string tempPath = Path.Combine(Path.GetTempPath(), $"orient_{Guid.NewGuid():N}.jpg");
                // JPEG quality 95, in colour, for the readers that use colour.
                Cv2.ImWrite(tempPath, rotated, new ImageEncodingParam(ImwriteFlags.JpegQuality, 95));
                return File.Exists(tempPath) ? tempPath : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gira la imagen (si se pide) y cuenta las palabras de 3+ caracteres que el
        /// OCR reconoce con confianza ≥ 60.
        /// </summary>
        private static int ScoreOcr(Tesseract.TesseractEngine engine, Mat gray, RotateFlags? rotation)
        {
            // This Mat is created and disposed even when no rotation is asked for.
            using var rotated = new Mat();
            if (rotation.HasValue) Cv2.Rotate(gray, rotated, rotation.Value);
            Mat readable = rotation.HasValue ? rotated : gray;

            // PNG keeps the pixels lossless on their way to Tesseract.
            Cv2.ImEncode(".png", readable, out byte[] buffer);
            using var pix = Tesseract.Pix.LoadFromMemory(buffer);
            using var page = engine.Process(pix, Tesseract.PageSegMode.Auto);
            using var iter = page.GetIterator();
            // Begin must come before the first read. The do/while reads the first element before
            // calling Next.
            iter.Begin();
            // Contar —no "sacar promedio de confianza"— por encima del piso.
            int good = 0;
            do
            {
                // GetText can return null, so it is null-checked before Trim.
                string w = iter.GetText(Tesseract.PageIteratorLevel.Word)?.Trim();
                if (!string.IsNullOrEmpty(w) && w.Length >= 3 &&
                    iter.GetConfidence(Tesseract.PageIteratorLevel.Word) >= 60f) good++;
            } while (iter.Next(Tesseract.PageIteratorLevel.Word));
            return good;
        }

        /// <summary>
        /// Detecta la rotación 0/90/180/270 de una foto: lleva el lado más largo a
        /// ~<see cref="OrientationProbeLongSide"/> px y corre un OCR rápido (LSTM) sobre
        /// el gris. Si <see cref="TextRunsVertically"/> detecta texto de costado, solo
        /// compara giro horario contra antihorario; si no, mide la orientación original
        /// y, si no alcanza y queda tiempo dentro de <see cref="OrientationBudget"/>, la
        /// girada 180°. Devuelve 0 si no hay datos del OCR o algo falla.
        /// </summary>
        internal static int DetectRotation(string path)
        {
            try
            {
                string tessdata = Path.Combine(AppContext.BaseDirectory, "tessdata");
                // Without the Spanish data there is no OCR probe, and 0 means "leave as is".
                if (!File.Exists(Path.Combine(tessdata, "spa.traineddata"))) return 0;

                using var source = Cv2.ImRead(path, ImreadModes.Grayscale);
                if (source.Empty()) return 0;

                // A 4000x3000 photo gives scale 0.25 and becomes 1000x750; smaller images are
                // copied without enlarging.
                double scale = OrientationProbeLongSide / (double)Math.Max(source.Width, source.Height);
                using var gray = new Mat();
                // Area interpolation is used because this path only shrinks.
                if (scale < 1) Cv2.Resize(source, gray, new Size(0, 0), scale, scale, InterpolationFlags.Area);
                else source.CopyTo(gray);

                // The stopwatch starts before the engine loads, so engine load time counts against
                // OrientationBudget.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                using var engine = new Tesseract.TesseractEngine(tessdata, "spa", Tesseract.EngineMode.LstmOnly);

                // In this branch only the 90° and 270° rotations are measured.
                if (TextRunsVertically(gray))
                {
                    // Texto corrido de costado: solo se mide y se compara entre giro
                    // horario y antihorario.
                    int cw = ScoreOcr(engine, gray, RotateFlags.Rotate90Clockwise);
                    int ccw = ScoreOcr(engine, gray, RotateFlags.Rotate90Counterclockwise);
                    return PickSideways(cw, ccw);
                }

                // Texto de frente: salida temprana y tope de OrientationBudget.
                var scores = new int[4];

                scores[0] = ScoreOcr(engine, gray, null);
                // 90 and 270 stay 0 here, so PickRotation can only return 0 or 180. The budget is
                // checked once before the 180° probe and doesn't cut that probe short.
                if (scores[0] < OrientationGoodUprightWords && sw.Elapsed <= OrientationBudget)
                    scores[2] = ScoreOcr(engine, gray, RotateFlags.Rotate180);

                return PickRotation(scores);
            }
            catch
            {
                return 0;   // nunca rompe el flujo principal
            }
        }

        /// <summary>
        /// Orquestador: detecta la rotación de la foto y, si es útil, escribe en
        /// TEMP una imagen ya enderezada.
        /// Devuelve la ruta (el llamador limpia) o null si el comprobante ya está
        /// derecho, o la detección/escritura falló (el llamador usa la imagen original).
        /// </summary>
        public static string CorrectOrientation(string path)
        {
            return CorrectOrientation(path, out _);
        }

        /// <summary>
        /// Variante que reporta además la rotación aplicada (0/90/180/270).
        /// </summary>
        public static string CorrectOrientation(string path, out int degrees)
        {
            degrees = 0;
            try
            {
                // A blank or missing path returns null with degrees = 0, and no OCR runs.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
                // Zero covers both "already upright" and "detection failed".
                degrees = DetectRotation(path);
                if (degrees == 0) return null;
                string rotated = RotateToTemp(path, degrees);
                if (rotated == null) degrees = 0; // se pidió rotar pero no se obtuvo: sin rotación efectiva
                return rotated;
            }
            catch
            {
                degrees = 0;
                return null;
            }
        }
        /// <summary>
        /// A static readonly field is initialized when the type is first used, so its position
        /// after the methods doesn't matter.
        /// </summary>
        private static readonly TimeSpan OrientationBudget = TimeSpan.FromSeconds(3);
    }
}
