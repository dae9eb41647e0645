/*
 * Decides which onboarding steps to list and whether to show them. Build adds a step only for each
 * area the user may access, always in the order product, sale, ticket. Each step is marked done
 * from the caller's flags. Mostrar turns that list into a show-or-hide decision.
 */
using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Helpers
{
    internal sealed record PrimerPaso(PrimerPasoTipo Tipo, bool Hecho, string Texto, string Accion);

    internal static class PrimerosPasosPolicy
    {
        internal static IReadOnlyList<PrimerPaso> Build(bool puedeStock, bool tieneProductos, bool puedeVentas, bool tieneVentas, bool puedeTicket, string? nombreNegocio, string? direccionNegocio)
        {
            var pasos = new List<PrimerPaso>(capacity: 3);

            if (puedeStock)
            {
                pasos.Add(new PrimerPaso(PrimerPasoTipo.Producto, tieneProductos,
                    tieneProductos ? "Cargaste tu primer producto" : "Cargá tu primer producto", "Ir a Stock"));
            }

            if (puedeVentas)
            {
                pasos.Add(new PrimerPaso(PrimerPasoTipo.Venta, tieneVentas,
                    tieneVentas ? "Hiciste tu primera venta" : "Hacé tu primera venta", "Ir a Ventas"));
            }

            if (puedeTicket)
            {
                // The ticket step counts as done only when BusinessDataDefaults.IsMissingOrDefault
                // rejects both the name and the address against their placeholder texts.
                var datosCompletos = !BusinessDataDefaults.IsMissingOrDefault(nombreNegocio, "Nombre de mi negocio") &&
                                     !BusinessDataDefaults.IsMissingOrDefault(direccionNegocio, "Dirección de mi negocio");
                pasos.Add(new PrimerPaso(PrimerPasoTipo.Ticket, datosCompletos,
                    datosCompletos ? "Tu ticket sale con los datos de tu negocio" : "Cargá el nombre y la dirección de tu negocio para el ticket",
                    "Completar datos"));
            }

            return pasos;
        }

        internal static bool Mostrar(IReadOnlyList<PrimerPaso> pasos, bool usuarioNuevo, bool oculta)
        {
            // An empty list gives false because Any finds no pending step. A new user who has not
            // hidden the panel sees it only while at least one step is undone.
            return usuarioNuevo && !oculta && pasos.Any(p => !p.Hecho);
        }
    }
}
