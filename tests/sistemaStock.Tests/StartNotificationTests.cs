/*
 * Tests the notification center and two of its providers. The center gathers one section from each
 * provider, keeps a failing provider's section marked as failed, counts unseen items into a badge,
 * and saves what was seen through a store built on two delegates over a dictionary. A second
 * center over the same dictionary therefore starts with nothing unseen. The ARCA provider turns a
 * queue of pending invoices into a section with rejected ones first, times relative to a supplied
 * "now", and a summary line.
 */
using sistemaStock.Helpers;
using sistemaStock.Services.Notifications;
using Xunit;

namespace sistemaStock.Tests
{
    public class StartNotificationTests
    {
        /// <summary>
        /// Provider whose GetSectionAsync throws, used to show that one failure doesn't stop the
        /// refresh.
        /// </summary>
        private sealed class FailingProvider : INotificationProvider
        {
            public string SectionId => "bajo-stock";
            public string Title => "Productos por agotarse";
            public NotificationPriority Priority => NotificationPriority.Alta;
            public Task<NotificationSection> GetSectionAsync(CancellationToken cancellationToken)
                => throw new InvalidOperationException("base caída");
        }

        /// <summary>
        /// Reads and writes each section's seen JSON by section id through the dictionary, so every
        /// store built over the same dictionary sees the same saved state.
        /// </summary>
        private static JsonNotificationSeenStore Store(Dictionary<string, string?> saved)
            => new(id => saved.TryGetValue(id, out var json) ? json : null, (id, json) => saved[id] = json);

        /// <summary>
        /// Two rows with different ids share one barcode, which makes one conflict item keyed by
        /// the code and both ids.
        /// </summary>
        private static SharedBarcodeNotificationProvider SharedBarcode() => new(_ => Task.FromResult<IReadOnlyList<SharedBarcodeRow>>(new[]
        {
            new SharedBarcodeRow { Id = 4, Articulo = "Yerba", CodigoBarra = "779123" },
            new SharedBarcodeRow { Id = 9, Articulo = "Azúcar", CodigoBarra = "779123" },
        }));

        [Fact]
        public async Task Centro_JuntaLasSecciones_YElVistoQuedaGuardado()
        {
            var saved = new Dictionary<string, string?>();
            var center = new NotificationCenter(Store(saved));
            var shared = SharedBarcode();
            center.SetProviders(new INotificationProvider[] { shared, new FailingProvider() });

            var state = await center.RefreshAsync();

            // The failing provider shows its error without data; the other keeps its conflict.
            Assert.Equal(2, state.Sections.Count);
            // The failed section still appears among the two sections, with no data.
            Assert.True(state.Find("bajo-stock")!.HasFailed);
            Assert.Equal(1, state.Find(SharedBarcodeNotificationProvider.Id)!.UnseenCount);
            // The badge counts only the barcode conflict, since the failed section has no items.
            Assert.Equal("1", state.BadgeText);

            // MarkSeen returns true here because there was something unseen, and it writes the
            // conflict key into the dictionary.
            Assert.True(center.MarkSeen());
            Assert.Contains("mismo-codigo:779123:4-9", saved[SharedBarcodeNotificationProvider.Id]);

            // A new center reading the same dictionary finds the conflict already seen.
            var reopened = new NotificationCenter(Store(saved));
            reopened.SetProviders(new INotificationProvider[] { SharedBarcode() });
            Assert.Equal(0, (await reopened.RefreshAsync()).UnseenCount);
        }

        [Fact]
        public async Task Arca_RechazadosPrimero_YFaltaDeCertificadoEnElResumen()
        {
            // Local noon is used as "now". Creation times are UTC, and the expected 13:00 to 10:00
            // shows a three-hour shift; the same day is labeled "hoy" and the previous day gets
            // day/month.
            var hoy = new DateTime(2026, 3, 15, 12, 0, 0);
            var cola = new List<sistemaStock.Models.AfipPendiente>
            {
                new() { Id = 1, VentaId = 10, Estado = sistemaStock.Models.AfipPendienteEstado.Pendiente, FechaCreacion = new DateTime(2026, 3, 14, 13, 0, 0, DateTimeKind.Utc) },
                new() { Id = 2, VentaId = 11, Estado = sistemaStock.Models.AfipPendienteEstado.Error, UltimoError = "10016: fecha fuera de rango", FechaCreacion = new DateTime(2026, 3, 15, 13, 0, 0, DateTimeKind.Utc) },
            };
            // With the third delegate returning false, the summary adds the missing ARCA
            // certificate note.
            var provider = new ArcaNotificationProvider(_ => Task.FromResult<IReadOnlyList<sistemaStock.Models.AfipPendiente>>(cola), () => hoy, () => false);

            var section = await provider.GetSectionAsync(CancellationToken.None);

            Assert.Equal(2, section.TotalCount);
            // The rejected entry (Id 2) comes first even though it is listed second and was
            // created later.
            Assert.Equal("Venta #11 · Rechazado por ARCA", section.Items[0].Title);
            Assert.Equal("10016: fecha fuera de rango", section.Items[0].Detail);
            Assert.Equal("hoy 10:00", section.Items[0].Trailing);
            Assert.Equal("14/03 10:00", section.Items[1].Trailing);
            Assert.Equal("1 rechazado · 1 pendiente · falta configurar el certificado de ARCA en esta PC", section.Summary);
            Assert.Equal(NotificationTargetKind.ArcaHistorialConProblemas, section.ViewAllTarget.Kind);
        }

        [Fact]
        public void Badge_SeCortaEnNueveMas()
        {
            Assert.Equal(string.Empty, NotificationCenter.FormatBadge(0));
            // Zero gives an empty badge, and anything above nine, such as 12, is cut to "9+".
            Assert.Equal("9+", NotificationCenter.FormatBadge(12));
        }
    }
}
