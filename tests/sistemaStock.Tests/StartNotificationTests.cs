using sistemaStock.Helpers;
using sistemaStock.Services.Notifications;
using Xunit;

namespace sistemaStock.Tests
{
    public class StartNotificationTests
    {
        private sealed class FailingProvider : INotificationProvider
        {
            public string SectionId => "bajo-stock";
            public string Title => "Productos por agotarse";
            public NotificationPriority Priority => NotificationPriority.Alta;
            public Task<NotificationSection> GetSectionAsync(CancellationToken cancellationToken)
                => throw new InvalidOperationException("base caída");
        }

        private static JsonNotificationSeenStore Store(Dictionary<string, string?> saved)
            => new(id => saved.TryGetValue(id, out var json) ? json : null, (id, json) => saved[id] = json);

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
            Assert.True(state.Find("bajo-stock")!.HasFailed);
            Assert.Equal(1, state.Find(SharedBarcodeNotificationProvider.Id)!.UnseenCount);
            Assert.Equal("1", state.BadgeText);

            Assert.True(center.MarkSeen());
            Assert.Contains("mismo-codigo:779123:4-9", saved[SharedBarcodeNotificationProvider.Id]);

            var reopened = new NotificationCenter(Store(saved));
            reopened.SetProviders(new INotificationProvider[] { SharedBarcode() });
            Assert.Equal(0, (await reopened.RefreshAsync()).UnseenCount);
        }

        [Fact]
        public void Badge_SeCortaEnNueveMas()
        {
            Assert.Equal(string.Empty, NotificationCenter.FormatBadge(0));
            Assert.Equal("9+", NotificationCenter.FormatBadge(12));
        }
    }
}
