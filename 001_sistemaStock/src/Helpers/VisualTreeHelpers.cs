using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace sistemaStock.Helpers;

/// <summary>
/// Búsquedas en el árbol visual: el ancestro o el descendiente más cercano de un tipo.
/// </summary>
public static class VisualTreeHelpers
{
    /// <summary>
    /// Primer ancestro del tipo pedido, empezando por el propio elemento. Para elementos de contenido
    /// (un Run dentro de un TextBlock) sube por el árbol lógico.
    /// </summary>
    public static T? FindAncestor<T>(this DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T encontrado)
                return encontrado;

            current = current is Visual or Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// Primer descendiente (en profundidad) del tipo pedido que cumple el filtro, sin contar el propio elemento.
    /// </summary>
    public static T? FindDescendant<T>(this DependencyObject? root, Func<T, bool>? predicate = null) where T : DependencyObject
    {
        if (root is not (Visual or Visual3D))
            return null;

        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T encontrado && (predicate is null || predicate(encontrado)))
                return encontrado;

            var anidado = FindDescendant(child, predicate);
            if (anidado is not null)
                return anidado;
        }

        return null;
    }
}
