using System;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Identidad de sesión Point ya resuelta para una operación de backend.
    /// </summary>
    public sealed class PointSessionIdentity
    {
        public string DeviceId { get; init; } = string.Empty;

        public string DatasetId { get; init; } = string.Empty;

        /// <summary>Licencia almacenada de la máquina.</summary>
        internal string LicenseKey { get; init; } = string.Empty;
    }

    /// <summary>
    /// Resuelve la identidad técnica de una sesión Point (<c>DeviceId</c>, <c>DatasetId</c> y
    /// licencia) con las mismas fuentes que <see cref="PointIdentityProvider"/>.
    /// </summary>
    public sealed class PointSessionIdentityProvider : IPointSessionIdentityProvider
    {
        private readonly IPointDatasetIdProvider _datasetIdProvider;

        public PointSessionIdentityProvider(IPointDatasetIdProvider datasetIdProvider)
        {
            _datasetIdProvider = datasetIdProvider ?? throw new ArgumentNullException(nameof(datasetIdProvider));
        }

        public async Task<PointSessionIdentity> GetIdentityAsync(CancellationToken ct = default)
        {
            // A null dataset id is treated like an empty one and rejected after trimming.
            var datasetId = (await _datasetIdProvider.GetDatasetIdAsync(ct).ConfigureAwait(false) ?? string.Empty).Trim();
            if (datasetId.Length == 0)
            {
                throw new InvalidOperationException("El dataset de Point no está configurado.");
            }

            // A missing license stops the identity from being built. The stored key is trimmed
            // before it is kept.
            var licenseKey = PointIdentityProvider.TryResolveLicenseKey();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                throw new InvalidOperationException("No hay una licencia local disponible para habilitar Point.");
            }

            return new PointSessionIdentity
            {
                DeviceId = PointIdentityProvider.ResolveDeviceId(),
                DatasetId = datasetId,
                LicenseKey = licenseKey.Trim(),
            };
        }

        public string ResolveSourceFingerprint() => PointIdentityProvider.ResolveSourceFingerprint();
    }
}
