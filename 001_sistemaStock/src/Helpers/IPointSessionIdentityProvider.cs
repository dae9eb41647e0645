using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers;

/// <summary>
/// Identidad técnica de la sesión Point (dispositivo, dataset y licencia) y huella del origen de datos.
/// </summary>
public interface IPointSessionIdentityProvider
{
    Task<PointSessionIdentity> GetIdentityAsync(CancellationToken ct = default);

    string ResolveSourceFingerprint();
}
