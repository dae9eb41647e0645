/*
 * Selects the TabGanancias tab by climbing from any element up to its enclosing Informes view and
 * looking the tab up by name there. The climb uses the visual parent and falls back to the logical
 * one. A hidden or missing tab counts as not found, and IrAGanancias then returns false without
 * selecting anything.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using sistemaStock.Ventanas;

namespace sistemaStock.Helpers;

internal static class CajaGananciasNavegacion
{
    internal const string NombreTab = "TabGanancias";

    internal static TabItem? ResolverTab(Func<string, object?> buscarPorNombre)
    {
        ArgumentNullException.ThrowIfNull(buscarPorNombre);
        return buscarPorNombre(NombreTab) is TabItem tab
               && tab.Visibility == Visibility.Visible
            ? tab
            : null;
    }

    internal static TabItem? ResolverTab(DependencyObject? origen)
    {
        for (var nodo = origen; nodo is not null; nodo = ObtenerPadre(nodo))
        {
            if (nodo is Informes informes)
                return ResolverTab(informes.FindName);
        }
        return null;
    }

    internal static bool IrAGanancias(DependencyObject? origen)
    {
        if (ResolverTab(origen) is not { } tab)
            return false;
        tab.IsSelected = true;
        return true;
    }

    private static DependencyObject? ObtenerPadre(DependencyObject nodo)
    {
        DependencyObject? padre = null;
        // VisualTreeHelper.GetParent throws for nodes that are not visuals, such as content
        // elements, so those continue through the logical tree.
        try { padre = VisualTreeHelper.GetParent(nodo); }
        catch (InvalidOperationException) { }
        return padre ?? LogicalTreeHelper.GetParent(nodo);
    }
}
