using System.Globalization;
using Microsoft.Extensions.DependencyInjection;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// La política de actualizaciones del negocio leída de la base compartida y recordada en esta
    /// sesión: si la base no contesta a tiempo se sigue con la última leída (o la de fábrica).
    /// </summary>
    internal static class ActualizacionesNegocioStore
    {
        /// <summary>Espera máxima de una lectura que no debe frenar la pantalla ni el chequeo.</summary>
        internal static readonly TimeSpan EsperaCorta = TimeSpan.FromSeconds(3);

        private static readonly object Sync = new();
        private static ActualizacionesNegocioPolitica _actual = ActualizacionesNegocioPolitica.PorDefecto;
        private static bool _leidaDeLaBase;
        private static DateTime? _ultimaBusquedaUtc;

        /// <summary>Se dispara cuando una lectura o un guardado cambia la política recordada.</summary>
        internal static event Action<ActualizacionesNegocioPolitica>? PoliticaCambiada;

        internal static ActualizacionesNegocioPolitica Actual
        {
            get { lock (Sync) return _actual; }
        }

        internal static ActualizacionesNegocioPolitica ActualParaInstalar => ParaInstalar(Actual);

        /// <summary>La política vista desde esta PC: si necesita actualizarse, no la frena nada.</summary>
        internal static ActualizacionesNegocioPolitica ParaInstalar(ActualizacionesNegocioPolitica politica)
            => ActualizacionesNegocioPolicy.ParaEstaPc(politica, App.HasCompatibilityRestrictions);

        internal static DateTime? UltimaBusquedaUtc
        {
            get { lock (Sync) return _ultimaBusquedaUtc; }
        }

        internal static void RegistrarBusquedaExitosa()
        {
            lock (Sync) _ultimaBusquedaUtc = DateTime.UtcNow;
        }

        internal static bool UsuarioActualEsAdministrador
            => ActualizacionesNegocioPolicy.EsAdministrador(App.CurrentUser?.Role);

        internal static bool UsuarioActualPuedeCambiarAjustes
            => ActualizacionesNegocioPolicy.PuedeCambiarAjustes(
                App.CurrentUser?.Role,
                SucursalContextHelper.GetCurrentSucursalId(),
                !SucursalContextHelper.ShouldOmitSucursalFromUserInterface);

        internal static Task<ActualizacionesNegocioLectura> LeerAmbienteAsync(TimeSpan espera, CancellationToken cancellationToken = default)
            => LeerAmbienteAsync(App.ServiceProvider?.GetService<IDatabaseHelper>(), espera, cancellationToken);

        /// <summary>
        /// Lee las tres claves de la base con una espera máxima. Sin base, con error o pasada la
        /// espera, devuelve la última política leída (CopiaLocal) o la de fábrica (PorDefecto).
        /// </summary>
        internal static async Task<ActualizacionesNegocioLectura> LeerAmbienteAsync(
            IDatabaseHelper? db, TimeSpan espera, CancellationToken cancellationToken = default)
        {
            if (db != null)
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(espera);
                try
                {
                    var pausa = await db.GetAjusteNegocioAsync(ActualizacionesNegocioPolicy.ClavePausaHastaUtc, cts.Token).ConfigureAwait(false);
                    var quien = await db.GetAjusteNegocioAsync(ActualizacionesNegocioPolicy.ClaveQuienInstala, cts.Token).ConfigureAwait(false);
                    var frecuencia = await db.GetAjusteNegocioAsync(ActualizacionesNegocioPolicy.ClaveFrecuenciaMinutos, cts.Token).ConfigureAwait(false);
                    var politica = ActualizacionesNegocioPolicy.Construir(pausa, quien, frecuencia);
                    Recordar(politica, deLaBase: true);
                    return new ActualizacionesNegocioLectura(politica, ActualizacionesOrigen.Base);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    AppLog.Advertencia("Actualizaciones", "LeerPoliticaNegocio",
                        "No se pudo leer la política de actualizaciones del negocio; se usa la última conocida.",
                        resultado: "FALLA", extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name });
                }
            }

            lock (Sync)
            {
                return new ActualizacionesNegocioLectura(_actual,
                    _leidaDeLaBase ? ActualizacionesOrigen.CopiaLocal : ActualizacionesOrigen.PorDefecto);
            }
        }

        /// <summary>Escribe solo las claves que cambiaron, con el usuario que las cambió.</summary>
        internal static async Task GuardarAsync(
            IDatabaseHelper db,
            ActualizacionesNegocioPolitica nueva,
            ActualizacionesNegocioPolitica anterior,
            string? usuario,
            CancellationToken cancellationToken = default)
        {
            var quien = usuario ?? string.Empty;
            if (nueva.PausaHastaUtc != anterior.PausaHastaUtc || nueva.PausaDesdeUtc != anterior.PausaDesdeUtc)
            {
                await db.SaveAjusteNegocioAsync(ActualizacionesNegocioPolicy.ClavePausaHastaUtc,
                    ActualizacionesNegocioPolicy.SerializarPausa(nueva) ?? string.Empty, quien, cancellationToken).ConfigureAwait(false);
            }

            if (nueva.QuienInstala != anterior.QuienInstala)
            {
                await db.SaveAjusteNegocioAsync(ActualizacionesNegocioPolicy.ClaveQuienInstala,
                    ActualizacionesNegocioPolicy.SerializarQuienInstala(nueva.QuienInstala), quien, cancellationToken).ConfigureAwait(false);
            }

            if (nueva.FrecuenciaMinutos != anterior.FrecuenciaMinutos)
            {
                await db.SaveAjusteNegocioAsync(ActualizacionesNegocioPolicy.ClaveFrecuenciaMinutos,
                    nueva.FrecuenciaMinutos.ToString(CultureInfo.InvariantCulture), quien, cancellationToken).ConfigureAwait(false);
            }

            Recordar(nueva, deLaBase: true);
        }

        private static void Recordar(ActualizacionesNegocioPolitica politica, bool deLaBase)
        {
            bool cambio;
            lock (Sync)
            {
                cambio = politica != _actual;
                _actual = politica;
                _leidaDeLaBase |= deLaBase;
            }

            if (cambio)
                PoliticaCambiada?.Invoke(politica);
        }
    }
}
