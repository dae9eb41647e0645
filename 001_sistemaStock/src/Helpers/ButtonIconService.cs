/*
 * Adds a Material Design icon beside the text of WPF buttons whose label it recognizes.
 * EnsureRegistered installs one class-wide Loaded handler for Button. On its first load, each
 * button gets a Content-change listener and an Unloaded handler, and every load or content change
 * reruns ApplyIcon. ApplyIcon normalizes the label, maps it to a PackIconKind through an ordered
 * keyword chain, and assigns a cached generated DataTemplate. Attached properties on each button
 * record whether it holds a generated template and which kind. The template cache and the
 * registration flag are static and shared by all buttons.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace sistemaStock.Helpers;

public static class ButtonIconService
{
    /// <summary>
    /// One template per icon kind, built lazily by GetTemplate, so every button showing the same
    /// icon reuses a single DataTemplate instance.
    /// </summary>
    private static readonly Dictionary<PackIconKind, DataTemplate> Templates = new();
    /// <summary>
    /// Content has no per-instance changed event, so this descriptor is used to attach and detach
    /// value-changed listeners on individual buttons; the null-conditional calls skip that when the
    /// descriptor is null.
    /// </summary>
    private static readonly System.ComponentModel.DependencyPropertyDescriptor ContentPropertyDescriptor =
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(Button));
    /// <summary>
    /// True while the button has the content listener and Unloaded handler attached, so repeated
    /// Loaded events don't stack duplicate subscriptions.
    /// </summary>
    private static readonly DependencyProperty IsRegisteredProperty =
        DependencyProperty.RegisterAttached("IsRegistered", typeof(bool), typeof(ButtonIconService), new FrameworkPropertyMetadata(false));
    /// <summary>
    /// True only while the button's ContentTemplate was set by this class; it separates generated
    /// templates, which may be replaced or cleared, from templates set elsewhere, which are left
    /// alone.
    /// </summary>
    private static readonly DependencyProperty IsDecoratedProperty =
        DependencyProperty.RegisterAttached("IsDecorated", typeof(bool), typeof(ButtonIconService), new FrameworkPropertyMetadata(false));
    /// <summary>
    /// Holds the PackIconKind as an int, with -1 meaning no generated icon, so a content change
    /// that resolves to the same kind can skip reassigning the template.
    /// </summary>
    private static readonly DependencyProperty AppliedKindProperty =
        DependencyProperty.RegisterAttached("AppliedKind", typeof(int), typeof(ButtonIconService), new FrameworkPropertyMetadata(-1));
    /// <summary>
    /// RegisterClassHandler adds a new handler on every call, so this flag keeps repeated
    /// EnsureRegistered calls from running ButtonLoaded several times per load.
    /// </summary>
    private static bool _registered;

    /// <summary>
    /// Only Loaded events raised after this call reach ButtonLoaded, so buttons already loaded get
    /// their icon the next time they load.
    /// </summary>
    public static void EnsureRegistered()
    {
        if (_registered)
        {
            return;
        }

        _registered = true;
        EventManager.RegisterClassHandler(typeof(Button), FrameworkElement.LoadedEvent, new RoutedEventHandler(ButtonLoaded));
    }

    private static void ButtonLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        // The subscription happens once per load cycle, but ApplyIcon below runs on every load so
        // content that changed while the button was unloaded is still picked up.
        if (!GetIsRegistered(button))
        {
            SetIsRegistered(button, true);
            // The descriptor keeps a reference to the button until RemoveValueChanged is called,
            // which is why ButtonUnloaded pairs with this subscription.
            ContentPropertyDescriptor?.AddValueChanged(button, ButtonContentChanged);
            button.Unloaded += ButtonUnloaded;
        }

        ApplyIcon(button);
    }

    private static void ButtonUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        // Detaches both handlers and clears the flag so the next Loaded subscribes again; the
        // generated template and IsDecorated stay on the button.
        ContentPropertyDescriptor?.RemoveValueChanged(button, ButtonContentChanged);
        button.Unloaded -= ButtonUnloaded;
        SetIsRegistered(button, false);
    }

    private static void ButtonContentChanged(object? sender, EventArgs e)
    {
        // Changes made while unloaded are ignored here because ButtonLoaded applies the current
        // content on the next load.
        if (sender is Button button && button.IsLoaded)
        {
            ApplyIcon(button);
        }
    }

    private static void ApplyIcon(Button button)
    {
        // A template selector takes precedence, so the button is returned from without adding or
        // clearing any template.
        if (button.ContentTemplateSelector is not null)
        {
            return;
        }

        // Non-string content such as a panel, or blank text, removes a template only if this class
        // generated it, since ClearGeneratedTemplate checks IsDecorated first.
        if (button.Content is not string text || string.IsNullOrWhiteSpace(text))
        {
            ClearGeneratedTemplate(button);
            return;
        }
        // Short symbol labels already read as icons, so they get no extra glyph.
        if (IsCompactGlyph(text))
        {
            ClearGeneratedTemplate(button);
            return;
        }

        var kind = ResolveIcon(text);
        if (kind is null)
        {
            ClearGeneratedTemplate(button);
            return;
        }

        var previouslyDecorated = GetIsDecorated(button);
        // A non-null local ContentTemplate that this class didn't set belongs to the caller and is
        // never overwritten; ReadLocalValue returns UnsetValue when there is none, and templates
        // coming from styles aren't local values, so they can still be replaced.
        if (!previouslyDecorated && button.ReadLocalValue(Button.ContentTemplateProperty) != DependencyProperty.UnsetValue && button.ReadLocalValue(Button.ContentTemplateProperty) is not null)
        {
            return;
        }
        // Example: content changing from "Guardar" to "Guardar cambios" resolves to
        // ContentSaveOutline both times, so the template stays; its TextBlock binding already
        // shows the new text.
        if (previouslyDecorated && GetAppliedKind(button) == (int)kind.Value)
        {
            return;
        }

        button.ContentTemplate = GetTemplate(kind.Value);
        SetIsDecorated(button, true);
        SetAppliedKind(button, (int)kind.Value);
    }

    private static void ClearGeneratedTemplate(Button button)
    {
        // Only templates generated here are removed, so caller-set templates survive a label that
        // no longer maps to an icon.
        if (!GetIsDecorated(button))
        {
            return;
        }

        // ClearValue drops the local value, letting the style or default template apply again.
        button.ClearValue(Button.ContentTemplateProperty);
        SetIsDecorated(button, false);
        SetAppliedKind(button, -1);
    }

    private static bool IsCompactGlyph(string text)
    {
        var clean = text.Trim();
        // The magnifier emoji is a surrogate pair, two UTF-16 chars, so every listed symbol passes
        // the length check.
        return clean.Length <= 2 && clean is "🔍" or "+" or "-" or "…" or "↑" or "↓" or "↻";
    }

    /// <summary>
    /// Builds a Viewbox holding a horizontal StackPanel of the PackIcon followed by a TextBlock
    /// with the label, then caches it under the kind.
    /// </summary>
    private static DataTemplate GetTemplate(PackIconKind kind)
    {
        if (Templates.TryGetValue(kind, out var template))
        {
            return template;
        }

        var viewbox = new FrameworkElementFactory(typeof(Viewbox));
        viewbox.SetValue(Viewbox.StretchProperty, Stretch.Uniform);
        // DownOnly lets the icon and label shrink to fit a small button but never scales them up.
        viewbox.SetValue(Viewbox.StretchDirectionProperty, StretchDirection.DownOnly);
        viewbox.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        viewbox.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        panel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var icon = new FrameworkElementFactory(typeof(PackIcon));
        icon.SetValue(PackIcon.KindProperty, kind);
        // The style is looked up dynamically by key from the resources in scope, so the icon's
        // appearance comes from the application's resources.
        icon.SetResourceReference(FrameworkElement.StyleProperty, "PriratoButtonIconStyle");
        // Binding to the nearest ancestor Button's Foreground makes the icon follow the button's
        // color whenever it changes; the TextBlock below does the same.
        icon.SetBinding(Control.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1)
        });

        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // An empty Binding targets the DataContext, which inside the button's ContentPresenter is
        // the Content string itself, so the label text is shown unchanged.
        text.SetBinding(TextBlock.TextProperty, new Binding());
        text.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1)
        });

        panel.AppendChild(icon);
        panel.AppendChild(text);
        viewbox.AppendChild(panel);
        template = new DataTemplate { VisualTree = viewbox };
        Templates[kind] = template;
        return template;
    }

    /// <summary>
    /// First match wins over the normalized label, and most tests are substring checks, so specific
    /// phrases sit above general words. Example: "Guardar e imprimir" becomes "guardar e imprimir"
    /// and hits the first rule, giving PrinterCheck rather than the save icon. "Ver actividad"
    /// skips the exact-match "ver" rule and lands on History. Returns null when nothing matches,
    /// which makes ApplyIcon clear any generated template.
    /// </summary>
    public static PackIconKind? ResolveIcon(string value)
    {
        var text = Normalize(value);
        // Both words present, e.g. "Guardar e imprimir", beats the plain "guardar" rule on the
        // next line.
        if (text.Contains("guardar") && text.Contains("imprimir")) return PackIconKind.PrinterCheck;
        if (text.Contains("guardar")) return PackIconKind.ContentSaveOutline;
        if (text.Contains("cancelar")) return PackIconKind.Cancel;
        // Must precede the generic "cerrar" rule, or "Cerrar caja" would get the close icon.
        if (text.Contains("cerrar caja")) return PackIconKind.CashRegister;
        if (text.Contains("cerrar") || text == "salir") return PackIconKind.CloseCircle;
        if (text.Contains("atras") || text.Contains("anterior")) return PackIconKind.ChevronLeft;
        if (text.Contains("siguiente") || text == "continuar" || text == "despues") return PackIconKind.ChevronRight;
        if (text.Contains("aceptar") || text.Contains("confirmar")) return PackIconKind.CheckboxMarkedCircle;
        if (text.Contains("aplicar filtro")) return PackIconKind.FilterCheck;
        if (text.Contains("aplicar ajuste")) return PackIconKind.PlaylistCheck;
        if (text.Contains("aplicar")) return PackIconKind.CheckboxMarkedCircleOutline;
        if (text.Contains("retomar")) return PackIconKind.Cart;
        if (text.Contains("filtro")) return PackIconKind.FilterVariant;
        if (text.Contains("buscar")) return PackIconKind.Magnify;
        if (text == "ordenar") return PackIconKind.Sort;
        if (text == "detalle" || text == "ver detalle" || text == "ver detalles") return PackIconKind.Magnify;
        if (text.Contains("corriente")) return PackIconKind.FileAccount;
        if (text.Contains("limpiar")) return PackIconKind.Broom;
        if (text.Contains("restablecer") || text.Contains("restaurar")) return PackIconKind.BackupRestore;
        if (text.Contains("exportar") && text.Contains("pdf")) return PackIconKind.FilePdfBox;
        if (text.Contains("exportar")) return PackIconKind.FileExport;
        if (text.Contains("abrir") && text.Contains("pdf")) return PackIconKind.FilePdfBox;
        if ((text.Contains("reporte") || text.Contains("informe") || text.Contains("ver informe")) && text.Contains("pdf")) return PackIconKind.FilePdfBox;
        if (text.Contains("abrir sitio")) return PackIconKind.OpenInApp;
        if (text.Contains("abrir ruta")) return PackIconKind.FolderOpen;
        if (text.Contains("abrir desinstal")) return PackIconKind.OpenInNew;
        if (text == "abrir") return PackIconKind.OpenInNew;
        if (text.Contains("generar resumen")) return PackIconKind.FileDocumentPlus;
        if (text.Contains("generar nuevos codigos") || text.Contains("codigo") && text.Contains("recuperacion")) return PackIconKind.ShieldKey;
        if (text.Contains("generar documento")) return PackIconKind.FileDocumentPlus;
        if (text.Contains("generar")) return PackIconKind.FileChart;
        if (text.Contains("imprimir")) return PackIconKind.PrinterCheck;
        if (text.Contains("nuevo cliente") || text.Contains("anadir usuario") || text.Contains("agregar usuario")) return PackIconKind.AccountPlus;
        if (text.Contains("agregar a ventas") || text.Contains("agregar producto") || text.Contains("ingreso multiple")) return PackIconKind.CartPlus;
        if (text.Contains("ingreso manual")) return PackIconKind.CartOutline;
        if (text.Contains("agregar")) return PackIconKind.PlusThick;
        if (text == "nuevo" || text == "nuevo producto") return PackIconKind.PlusThick;
        if (text.Contains("eliminar todo")) return PackIconKind.DeleteForeverOutline;
        if (text.Contains("eliminar")) return PackIconKind.DeleteOutline;
        if (text == "ajustes") return PackIconKind.Cog;
        if (text.Contains("ajustar saldo") || text.Contains("ajustar precios")) return PackIconKind.CurrencyUsdCircle;
        if (text.Contains("editar") || text.Contains("modificar") || text.Contains("ajustar")) return PackIconKind.Pencil;
        if (text.Contains("permiso")) return PackIconKind.ShieldAccountOutline;
        if (text == "ver") return PackIconKind.Eye;
        if (text.Contains("examinar")) return PackIconKind.FolderOpen;
        if (text == "cambiar") return PackIconKind.Pencil;
        if (text.Contains("subir logo") || text == "cargar") return PackIconKind.Upload;
        if (text.Contains("cargar factura")) return PackIconKind.FileUpload;
        if (text.Contains("crear copia")) return PackIconKind.BackupRestore;
        if (text.Contains("importar copia")) return PackIconKind.BackupRestore;
        if (text.Contains("importar")) return PackIconKind.FileImport;
        if (text.Contains("deshacer")) return PackIconKind.UndoVariant;
        if (text.Contains("copiar comandos")) return PackIconKind.ContentCopy;
        if (text.Contains("actualizar") || text.Contains("refrescar") || text.Contains("reintentar")) return PackIconKind.Refresh;
        if (text.Contains("olvido") || text.Contains("contrasena")) return PackIconKind.HelpCircleOutline;
        if (text.Contains("enviar codigo") || text.Contains("reenviar codigo") || text.Contains("email")) return PackIconKind.Email;
        if (text.Contains("hablar por whatsapp")) return PackIconKind.Whatsapp;
        if (text.Contains("enviar")) return PackIconKind.SendOutline;
        if (text == "ingresar") return PackIconKind.Login;
        if (text.Contains("desconectar")) return PackIconKind.CloudOff;
        if (text.Contains("conectar")) return PackIconKind.CloudCheck;
        if (text.Contains("vincular")) return PackIconKind.LinkVariant;
        if (text.Contains("olvidar integracion")) return PackIconKind.LinkOff;
        if (text.Contains("sincronizacion")) return PackIconKind.CloudSync;
        if (text.Contains("migrar a mysql")) return PackIconKind.Database;
        if (text.Contains("migrar a nube")) return PackIconKind.CloudUpload;
        if (text.Contains("configurar servidor")) return PackIconKind.ServerNetwork;
        if (text.Contains("que plan me conviene")) return PackIconKind.HelpCircleOutline;
        if (text.Contains("configurar")) return PackIconKind.Cog;
        if (text.Contains("buscar servidores")) return PackIconKind.ServerNetwork;
        if (text.Contains("probar conexion")) return PackIconKind.LanConnect;
        if (text.Contains("probar") || text.Contains("simular")) return PackIconKind.PlayCircleOutline;
        if (text.Contains("verificar")) return PackIconKind.CheckboxMarkedCircle;
        if (text.Contains("abrir bajo stock") || text.Contains("abrir reposicion")) return PackIconKind.AlertOutline;
        if (text.Contains("marcar no leido")) return PackIconKind.EmailMarkAsUnread;
        if (text.Contains("ver actividad")) return PackIconKind.History;
        if (text.Contains("resolver revisiones")) return PackIconKind.CheckboxMarkedCircleOutline;
        if (text.Contains("activar licencia")) return PackIconKind.RocketLaunch;
        if (text.Contains("reservar cupo")) return PackIconKind.CalendarCheck;
        if (text.Contains("leer balanza")) return PackIconKind.ScaleBalance;
        if (text.Contains("convertir remito")) return PackIconKind.ReceiptText;
        if (text.Contains("realizar nota")) return PackIconKind.NotePlus;
        if (text.Contains("generar remito")) return PackIconKind.TruckDeliveryOutline;
        if (text.Contains("reemplazar")) return PackIconKind.FileReplace;
        if (text.Contains("omitir") || text.Contains("ignorar")) return PackIconKind.SkipNext;
        if (text.Contains("registrar pago")) return PackIconKind.CashPlus;
        if (text.Contains("ajustar saldo")) return PackIconKind.CurrencyUsdCircle;
        if (text.Contains("actualizar limite")) return PackIconKind.Update;
        if (text.Contains("cambiar moneda")) return PackIconKind.CurrencyUsdCircle;
        if (text.Contains("espera")) return PackIconKind.PauseCircleOutline;
        if (text.Contains("cobrar venta")) return PackIconKind.CashRegister;
        if (text.Contains("presupuesto")) return PackIconKind.FileDocumentOutline;
        if (text.Contains("control de caja")) return PackIconKind.CashRegister;
        if (text.Contains("abrir caja") || text.Contains("cerrar caja") || text.Contains("arqueo")) return PackIconKind.CashRegister;
        if (text.Contains("aporte")) return PackIconKind.CashPlus;
        if (text.Contains("retiro") || text.Contains("gasto")) return PackIconKind.CashMinus;
        if (text.Contains("desperdicio")) return PackIconKind.DeleteOutline;
        if (text.Contains("pago")) return PackIconKind.CashCheck;
        if (text == "todos" || text == "todas" || text.Contains("sel todos")) return PackIconKind.CheckAll;
        if (text == "ninguno" || text.Contains("desel todos")) return PackIconKind.CloseOutline;
        if (text.Contains("quitar ocultos")) return PackIconKind.FilterRemoveOutline;
        // "Año" normalizes to "ano", so labels such as "Este año" reach this rule; "mes" and "ano"
        // are substring checks and match any label containing them.
        if (text == "hoy" || text == "ayer" || text.Contains("dias") || text.Contains("semana") || text.Contains("mes") || text.Contains("ano")) return PackIconKind.CalendarOutline;
        if (text.Contains("personalizar")) return PackIconKind.Palette;
        if (text.Contains("previsualizar")) return PackIconKind.Eye;
        if (text.Contains("seleccionar")) return PackIconKind.CheckboxMarkedCircleOutline;
        if (text.Contains("despues")) return PackIconKind.ChevronRight;
        if (text.Contains("iniciar sin datos")) return PackIconKind.Database;
        if (text.Contains("crear")) return PackIconKind.PlusThick;
        if (text.Contains("continuar")) return PackIconKind.ChevronRight;

        return null;
    }

    /// <summary>
    /// Lowercases the label, strips accents, and collapses punctuation and whitespace to single
    /// spaces so ResolveIcon can compare plain words. Example: "¿Olvidó la contraseña?" decomposes
    /// under FormD, loses its combining marks, turns "¿" and "?" into spaces, and after joining
    /// becomes "olvido la contrasena".
    /// </summary>
    private static string Normalize(string value)
    {
        var normalized = value.Normalize(System.Text.NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            // After FormD an accented letter such as "ó" is a base "o" plus a combining mark, and
            // dropping the mark leaves the bare letter.
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) == System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Any other non-alphanumeric character becomes a space, so "Exportar/PDF" yields
            // "exportar pdf" and matches both words.
            builder.Append(char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : ' ');
        }

        // FormC recomposes whatever sequences remain; splitting with RemoveEmptyEntries and
        // rejoining trims both ends and collapses runs of spaces, so "  Guardar   " becomes
        // "guardar" and exact-match rules still hit.
        return string.Join(' ', builder.ToString().Normalize(System.Text.NormalizationForm.FormC).Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Private accessors for the per-button attached flags; only this class reads or writes them.
    /// </summary>
    private static bool GetIsRegistered(DependencyObject target) => (bool)target.GetValue(IsRegisteredProperty);
    private static void SetIsRegistered(DependencyObject target, bool value) => target.SetValue(IsRegisteredProperty, value);
    private static bool GetIsDecorated(DependencyObject target) => (bool)target.GetValue(IsDecoratedProperty);
    private static void SetIsDecorated(DependencyObject target, bool value) => target.SetValue(IsDecoratedProperty, value);
    private static int GetAppliedKind(DependencyObject target) => (int)target.GetValue(AppliedKindProperty);
    private static void SetAppliedKind(DependencyObject target, int value) => target.SetValue(AppliedKindProperty, value);
}
