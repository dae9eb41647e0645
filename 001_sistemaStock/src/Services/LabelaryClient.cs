/*
 * Renders ZPL to a PNG image through the Labelary web API. The label size is converted from
 * millimetres to inches, and the printer resolution from dpi to the nearest dots-per-millimetre
 * the service accepts.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace sistemaStock.Services
{
    public static class LabelaryClient
    {
        /// <summary>
        /// One client with a 20-second timeout is shared by all calls.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Picks the allowed density closest to dpi/25.4: 203 dpi gives 7.99 and snaps to 8, and
        /// 300 dpi gives 11.81 and snaps to 12. On a tie, the smaller value wins.
        /// </summary>
        private static int SnapDpmm(int dpi)
        {
            double dpmmFloat = dpi / 25.4;
            int[] allowed = { 6, 8, 12, 24 };

            int best = allowed[0];
            double bestDelta = double.MaxValue;
            foreach (var a in allowed)
            {
                double delta = Math.Abs(a - dpmmFloat);
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    best = a;
                }
            }
            return best; // dpmm entero que acepta Labelary
        }

        public static async Task<byte[]> RenderZplToPngAsync(
            string zpl, double widthMm, double heightMm, int dpi,
            System.Threading.CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(zpl)) throw new ArgumentException("El ZPL está vacío.", nameof(zpl));

            int dpmm = SnapDpmm(dpi);

            // Sizes are floored at 0.1 inch and formatted with up to two decimals, so 50 × 25 mm
            // becomes 1.97x0.98.
            double widthIn = Math.Max(0.1, widthMm / 25.4);
            double heightIn = Math.Max(0.1, heightMm / 25.4);

            string endpoint = string.Format(CultureInfo.InvariantCulture,
                "https://api.labelary.com/v1/printers/{0}dpmm/labels/{1:0.##}x{2:0.##}/0/",
                dpmm, widthIn, heightIn);

            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
            req.Content = new StringContent(zpl, Encoding.UTF8, "application/x-www-form-urlencoded");
            req.Headers.Accept.ParseAdd("image/png");

            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
            // A failed request throws with the status code and the response body as text.
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync(ct);
                throw new InvalidOperationException($"Labelary devolvió {(int)resp.StatusCode}. {err}".Trim());
            }

            return await resp.Content.ReadAsByteArrayAsync(ct);
        }
    }
}
