using System;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers;

/// <summary>
/// Vuelve a consultar si una venta quedó registrada después de perder la confirmación del guardado.
/// Sólo devuelve el id encontrado o null (no registrada); nunca reintenta el guardado ni cobra.
/// </summary>
internal sealed class VentaVerificador
{
    private readonly Func<CancellationToken, Task<long?>> _buscarVentaId;
    private readonly Func<TimeSpan, CancellationToken, Task> _esperar;
    private readonly Action<VentaVerificacionEstado> _mostrar;
    private readonly Func<TimeSpan> _desdeElCorte;

    public VentaVerificador(
        Func<CancellationToken, Task<long?>> buscarVentaId,
        Func<TimeSpan, CancellationToken, Task> esperar,
        Action<VentaVerificacionEstado> mostrar,
        Func<TimeSpan> desdeElCorte)
    {
        _buscarVentaId = buscarVentaId ?? throw new ArgumentNullException(nameof(buscarVentaId));
        _esperar = esperar ?? throw new ArgumentNullException(nameof(esperar));
        _mostrar = mostrar ?? throw new ArgumentNullException(nameof(mostrar));
        _desdeElCorte = desdeElCorte ?? throw new ArgumentNullException(nameof(desdeElCorte));
    }

    /// <summary>
    /// Consulta hasta encontrar la venta (devuelve su id) o hasta que la base, respondiendo, la siga
    /// sin tener pasado el plazo mínimo desde el corte (devuelve null). Mientras la base no responde
    /// no se decide nada: se sigue consultando hasta que se cancele.
    /// </summary>
    public async Task<long?> VerificarAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            bool sinRespuesta;
            try
            {
                var ventaId = await _buscarVentaId(cancellationToken).ConfigureAwait(true);
                if (ventaId is > 0)
                    return ventaId;
                sinRespuesta = false;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                sinRespuesta = true;
            }

            var desdeElCorte = _desdeElCorte();
            if (!sinRespuesta && desdeElCorte >= VentaVerificacionPolicy.EsperaMinimaParaDarlaPorNoRegistrada)
                return null;

            _mostrar(new VentaVerificacionEstado(desdeElCorte, sinRespuesta));
            await _esperar(VentaVerificacionPolicy.EsperaEntreIntentos, cancellationToken).ConfigureAwait(true);
        }
    }
}
