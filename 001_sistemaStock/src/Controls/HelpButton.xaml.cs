using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using sistemaStock.Helpers;
using sistemaStock.Ventanas;

namespace sistemaStock.Controls;

/// <summary>
/// Botón &quot;Ayuda&quot; para la esquina inferior derecha de una ventana. Si la pantalla
/// tiene ayuda, el botón aparece; una pantalla sin contenido queda sin el botón.
/// </summary>
/// <remarks>
/// <para>La decisión de si hay ayuda la toma <see cref="HelpTopics"/>.</para>
/// </remarks>
public partial class HelpButton : UserControl
{
    /// <summary>
    /// Any change to Topic re-evaluates the offer, so a screen that swaps topics shows or hides the
    /// button at once.
    /// </summary>
    public static readonly DependencyProperty TopicProperty =
        DependencyProperty.Register(nameof(Topic), typeof(string), typeof(HelpButton),
            new PropertyMetadata(null, (d, _) => ((HelpButton)d).RefreshOffer()));

    public HelpButton()
    {
        InitializeComponent();
        // Topic may be set before the template exists, so the offer is checked again once the
        // control is loaded.
        Loaded += (_, _) => RefreshOffer();
    }

    public string? Topic
    {
        get => (string?)GetValue(TopicProperty);
        set => SetValue(TopicProperty, value);
    }

    public string ToolTipText { get; private set; } = "Ayuda";

    private void RefreshOffer()
    {
        HelpTopic? topic = null;
        try { topic = HelpTopics.Resolve(Topic); }
        catch (Exception)
        {
            // Un tema que no se puede resolver no rompe la pantalla: queda sin ayuda.
        }

        // Sin ayuda, el botón no existe en pantalla, no queda deshabilitado.
        HelpOffer offer = HelpTopics.GetOffer(topic);
        // Collapsed rather than Hidden, so the corner gives its space back to the layout.
        Visibility = offer == HelpOffer.None ? Visibility.Collapsed : Visibility.Visible;

        // The null-forgiving operator is fine here because a non-blank Title proves topic is not
        // null.
        ToolTipText = string.IsNullOrWhiteSpace(topic?.Title) ? "Ayuda" : $"Ayuda: {topic!.Title}";
        PartButton.ToolTip = ToolTipText;
    }

    private void PartButton_Click(object sender, RoutedEventArgs e)
    {
        // This resolves the topic again on each click instead of reusing the one from load time,
        // so the action always matches the current Topic.
        HelpTopic topic = HelpTopics.Resolve(Topic);

        switch (HelpTopics.GetOffer(topic))
        {
            case HelpOffer.Video:
                OpenVideo(topic);
                break;
            case HelpOffer.Manual:
                OpenManual(topic);
                break;
            case HelpOffer.Both:
                // Both contents exist, so the user picks one from the card instead of opening one
                // directly.
                OpenCard(topic);
                break;
            default:
                // There is nothing to offer right now, so the refresh hides a button that should
                // no longer be shown.
                RefreshOffer(); break;
        }
    }

    /// <summary>Muestra la tarjeta de dos opciones y le da el foco para que responda el teclado.</summary>
    private void OpenCard(HelpTopic topic)
    {
        PartTitle.Text = string.IsNullOrWhiteSpace(topic.Title) ? "Ayuda" : topic.Title;
        PartManualSection.Text = string.IsNullOrWhiteSpace(topic.Manual)
            ? "Abre la sección de esta pantalla"
            : $"Sección {topic.Manual}";

        // StaysOpen is False, so a click outside the card closes it without any code here.
        PartPopup.IsOpen = true;

        // Diferido: con el Popup recién abierto, enfocar antes no toma.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
            (Action)(() => PartCard.Focus()));
    }

    /// <summary>Esc cierra la tarjeta y devuelve el foco al botón de ayuda.</summary>
    private void PartPopup_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;

        PartPopup.IsOpen = false;
        // Without this, keyboard focus would be left on the closed popup instead of the button.
        PartButton.Focus();
        e.Handled = true;
    }

    private void OptionVideo_Click(object sender, RoutedEventArgs e)
    {
        // Close the card first so it is not left floating over the browser or the manual window.
        PartPopup.IsOpen = false;

        HelpTopic topic = HelpTopics.Resolve(Topic);
        // HasVideo is checked again because the topic is resolved once more and may have changed
        // since the card opened.
        if (topic != null && topic.HasVideo) OpenVideo(topic);
    }

    private void OptionManual_Click(object sender, RoutedEventArgs e)
    {
        PartPopup.IsOpen = false;

        HelpTopic topic = HelpTopics.Resolve(Topic);
        if (topic != null && topic.HasManual) OpenManual(topic);
    }

    /// <summary>Abre el video del tema con el navegador, y anota el origen en Bitácora.</summary>
    private static void OpenVideo(HelpTopic topic)
    {
        string? url = HelpTopics.NormalizeVideoUrl(topic.Video);
        // A video reference that can't be normalized opens nothing and logs nothing.
        if (url == null) return;

        try
        {
            // UseShellExecute para que el SO lo mande a su aplicación por defecto (el navegador).
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

            AppLog.Info("Ayuda", "AyudaContextual", $"Ayuda contextual «{topic.Key}»: se abrió el video.", "video");
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Ayuda", "AyudaContextual",
                $"Ayuda contextual «{topic.Key}»: no se pudo abrir el video ({ex.GetType().Name}).", "video-error");

            // Si nada abre, el usuario se puede llevar el enlace igual: en el aviso y en su portapapeles.
            string mensaje = "No se pudo abrir el video en tu navegador.";
            try
            {
                // The clipboard can throw if another process holds it, so this call has its own
                // try.
                System.Windows.Clipboard.SetText(url);
                mensaje += " Copiamos el enlace para que lo pegues en el navegador:\n" + url;
            }
            catch (Exception)
            {
                // The copy failed, so the text asks the user to copy the link by hand instead.
                mensaje += " Podés copiar el enlace y abrirlo en tu navegador:\n" + url;
            }

            CustomMessageBox.ShowInfo(mensaje, "Ayuda");
        }
    }

    /// <summary>Abre el Manual de Uso del capítulo del tema, y anota el origen en Bitácora.</summary>
    private void OpenManual(HelpTopic topic)
    {
        AppLog.Info("Ayuda", "AyudaContextual", $"Ayuda contextual «{topic.Key}»: se abrió el manual.", "manual");

        // topic.Manual selects the chapter the manual opens at.
        ManualDeUsoWindow ventana = new(topic.Manual);

        Window? owner = Window.GetWindow(this);
        if (owner != null)
        {
            // An owner keeps the modal manual centered over this screen and blocks that screen
            // until it closes.
            ventana.Owner = owner;
            ventana.ViewerOwner = owner;
        }

        ventana.ShowDialog();
    }
}
