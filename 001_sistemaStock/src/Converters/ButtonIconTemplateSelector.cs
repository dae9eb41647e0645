/*
 * Picks the icon template for string codes that ButtonIconService resolves to an icon and the text
 * template otherwise; non-string items get null, leaving WPF's default template choice.
 */
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;

namespace sistemaStock.Converters;

public sealed class ButtonIconTemplateSelector : DataTemplateSelector
{
    public DataTemplate? IconTemplate { get; set; }

    public DataTemplate? TextTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object? item, DependencyObject container)
    {
        if (item is not string code)
            return null;

        return ButtonIconService.ResolveIcon(code) == null
            ? TextTemplate
            : IconTemplate;
    }
}
