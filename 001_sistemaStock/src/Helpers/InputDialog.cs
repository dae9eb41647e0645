/*
 * Builds modal WPF input dialogs in code: an email prompt with an optional checkbox to save the
 * email to the customer's record, and a plain text or password prompt with an optional external
 * link. Each dialog stacks its fields in a StackPanel, puts the Aceptar and Cancelar buttons in a
 * WrapPanel, and passes both to CreateWindow. CreateWindow wraps them in a titled, themed card and
 * makes the window owned by the active window when there is one. The Aceptar click handler copies
 * the values into local variables, which are read only after ShowDialog returns true. Cancelling
 * or closing the window yields null. CrearDialogoDeEntrada returns the window unshown together
 * with a reader delegate, so callers can show it themselves, and it sizes the window through
 * AltoNecesario.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace sistemaStock.Helpers
{
    /// Dialogos de entrada estilizados.
    public static class InputDialog
    {
        /// Altura comun de los campos y acciones del dialogo.
        internal const double AlturaCampoEstandar = 40;

        /// Altura base del dialogo cuando no hay texto adicional.
        private const double AlturaDialogoBase = 300;

        /// Espacio extra tras un enlace secundario.
        private const double MargenSeguridadEnlace = 10;

        /// Altura reservada para el marco del dialogo y sus margenes.
        private const double AltoDelMarco = 34;

        /// Pide el email de salida y ofrece guardarlo en la ficha del cliente.
        public static (string? Email, bool Guardar) PromptEmail(
            string title,
            string prompt,
            string valorInicial = "",
            string valorOriginal = "",
            bool mostrarGuardar = true,
            bool guardarPorDefecto = false)
        {
            // The fields are stacked in this order: prompt text, email box, help line and
            // checkbox. The checkbox starts collapsed until Actualizar decides whether to show it.
            var panel = new StackPanel();
            panel.Children.Add(CreatePrompt(prompt));
            var txt = new TextBox
            {
                Text = valorInicial
            };
            // The visible label is a separate TextBlock, so the prompt text is also set as the
            // box's accessible name.
            AutomationProperties.SetName(txt, prompt);
            panel.Children.Add(txt);
            var help = new TextBlock
            {
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13.894
            };
            // SetResourceReference looks the brush up by key at runtime, so the text follows theme
            // changes instead of keeping a fixed colour.
            help.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedTextBrush");
            panel.Children.Add(help);
            var chk = new CheckBox
            {
                Content = "Guardar este email en la ficha del cliente",
                IsChecked = guardarPorDefecto,
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed
            };
            panel.Children.Add(chk);

            // Recomputes the checkbox visibility, the checkbox label and the help text from the
            // current text. It runs once on load and again on every edit, so all three stay
            // consistent.
            void Actualizar()
            {
                var actual = (txt.Text ?? string.Empty).Trim();
                var original = (valorOriginal ?? string.Empty).Trim();
                var cambio = string.IsNullOrWhiteSpace(original)
                    || !string.Equals(actual, original, StringComparison.OrdinalIgnoreCase);

                chk.Visibility = mostrarGuardar && cambio ? Visibility.Visible : Visibility.Collapsed;
                // Clearing the check whenever the checkbox is hidden means a pre-checked
                // guardarPorDefecto cannot be submitted for an unchanged email or when saving is
                // disabled.
                if (!mostrarGuardar || !cambio)
                {
                    chk.IsChecked = false;
                }
                // The label depends only on whether an original email exists: it offers to save a
                // new email or to update the stored one.
                chk.Content = string.IsNullOrWhiteSpace(original)
                    ? "Guardar este email en la ficha del cliente"
                    : "Actualizar el email guardado en la ficha del cliente";
                // Picks one of three help texts: no saved email, a different email from the saved
                // one, or the same saved email.
                help.Text = string.IsNullOrWhiteSpace(original)
                    ? "Se enviará en formato A4. Si querés, podés guardar este email para la próxima."
                    : cambio
                        ? "Se enviará en formato A4. Estás usando un email distinto al guardado; marcá la casilla si querés actualizarlo."
                        : "Se enviará en formato A4 al email ya guardado del cliente.";
            }

            // Focus is set on Loaded because a control cannot take focus before it is part of a
            // shown window. Actualizar also runs here so the initial state matches valorInicial
            // before any typing.
            txt.Loaded += (_, _) =>
            {
                txt.Focus();
                txt.CaretIndex = txt.Text.Length;
                // Setting CaretIndex and then SelectAll leaves the whole text selected, so typing
                // replaces the prefilled email.
                txt.SelectAll();
                Actualizar();
            };
            txt.TextChanged += (_, _) => Actualizar();

            var actions = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            var ok = CreateAction("Aceptar", true);
            var cancel = CreateAction("Cancelar", false);
            actions.Children.Add(ok);
            actions.Children.Add(cancel);

            // This dialog keeps a fixed height of 420; unlike the simple prompt, it is not
            // remeasured.
            var win = CreateWindow(title, panel, actions, 420);
            string? result = null;
            var guardar = guardarPorDefecto;
            ok.Click += (_, _) =>
            {
                // The raw text is returned untrimmed, even though the change comparison trims it.
                result = txt.Text;
                guardar = chk.IsChecked == true;
                // Setting DialogResult makes ShowDialog return true. The Cancelar button is
                // IsCancel, so it closes the dialog with a non-true result.
                win.DialogResult = true;
                win.Close();
            };
            // On cancel or window close, the email is null and the save flag falls back to
            // guardarPorDefecto, ignoring the checkbox state.
            return win.ShowDialog() == true ? (result, guardar) : (null, guardarPorDefecto);
        }

        /// Mantiene la firma usada por los flujos existentes del sistema.
        /// Admite un enlace secundario opcional debajo del campo principal.
        public static string? Prompt(
            string title,
            string prompt,
            string v = "",
            bool isPassword = false,
            double? alturaEntrada = null,
            string? enlaceTexto = null,
            string? enlaceUrl = null)
        {
            var window = CrearDialogoDeEntrada(title, prompt, v, isPassword, alturaEntrada, out var leerValor, enlaceTexto, enlaceUrl);
            // Returns null on cancel or close. An accepted empty field returns an empty string, so
            // callers can tell the two cases apart.
            return window.ShowDialog() == true ? leerValor() : null;
        }

        /// Crea el dialogo de entrada simple y deja disponible el texto capturado.
        internal static Window CrearDialogoDeEntrada(
            string title,
            string prompt,
            string v,
            bool isPassword,
            double? alturaEntrada,
            out Func<string?> leerValor,
            string? enlaceTexto = null,
            string? enlaceUrl = null)
        {
            var panel = new StackPanel();
            panel.Children.Add(CreatePrompt(prompt));

            // Only one of the two controls is created; the other stays null, and isPassword
            // decides which one is read on accept.
            TextBox? txt = null;
            PasswordBox? pwd = null;
            if (isPassword)
            {
                pwd = new PasswordBox { Password = v };
                AutomationProperties.SetName(pwd, prompt);
                pwd.Loaded += (_, _) =>
                {
                    pwd.Focus();
                    pwd.SelectAll();
                };
                panel.Children.Add(pwd);
            }
            else
            {
                txt = new TextBox { Text = v };
                // A height is applied only when a positive value is given; null, zero or a
                // negative value keeps the default. In password mode alturaEntrada is ignored.
                if (alturaEntrada is > 0)
                {
                    txt.Height = alturaEntrada.Value;
                }
                AutomationProperties.SetName(txt, prompt);
                txt.Loaded += (_, _) =>
                {
                    // The caret goes to the end without selecting, so prefilled text is extended
                    // rather than replaced.
                    txt.CaretIndex = txt.Text.Length;
                    txt.Focus();
                };
                panel.Children.Add(txt);
            }

            // The link appears only when both the text and the URL are non-blank; one without the
            // other is ignored.
            var tieneEnlace = !string.IsNullOrWhiteSpace(enlaceTexto) && !string.IsNullOrWhiteSpace(enlaceUrl);
            if (tieneEnlace)
            {
                panel.Children.Add(CrearEnlaceSecundario(enlaceTexto!, enlaceUrl!));
            }

            var actions = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            var ok = CreateAction("Aceptar", true);
            var cancel = CreateAction("Cancelar", false);
            actions.Children.Add(ok);
            actions.Children.Add(cancel);

            // The window is first created at the base height, then resized once its content exists
            // and can be measured.
            var win = CreateWindow(title, panel, actions, AlturaDialogoBase);
            // Uses the larger of the base and the measured need, plus the link margin when there
            // is a link. For example, content measuring 310 gives AltoNecesario 344, max(300, 344)
            // is 344, and a link adds 10 for 354.
            win.Height = Math.Max(AlturaDialogoBase, AltoNecesario(win)) + (tieneEnlace ? MargenSeguridadEnlace : 0);
            string? result = null;
            ok.Click += (_, _) =>
            {
                // The null-forgiving operators hold because this branch matches the control
                // created above.
                result = isPassword ? pwd!.Password : txt!.Text;
                win.DialogResult = true;
                win.Close();
            };

            // The delegate reads the captured local when it is invoked. It returns null until
            // Aceptar is clicked and the accepted text afterwards.
            leerValor = () => result;

            return win;
        }

        /// Calcula la altura suficiente para mostrar todo el contenido sin cortarlo.
        internal static double AltoNecesario(Window window)
        {
            // A window whose content is not a FrameworkElement falls back to the base height.
            if (window.Content is not FrameworkElement content)
            {
                return AlturaDialogoBase;
            }

            // Measures at the window width minus 2 (at least 1) with unlimited height, so wrapped
            // text reports its full height. A 480-wide window, for example, is measured at 478.
            content.Measure(new Size(Math.Max(1, window.Width - 2), double.PositiveInfinity));
            // Measuring covers only the content, so AltoDelMarco is added for the frame.
            return content.DesiredSize.Height + AltoDelMarco;
        }

        /// Texto descriptivo del campo.
        private static TextBlock CreatePrompt(string prompt)
        {
            var block = new TextBlock
            {
                Text = prompt,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            block.SetResourceReference(TextBlock.ForegroundProperty, "DialogForegroundBrush");
            return block;
        }

        /// Enlace secundario que abre la URL indicada en el navegador predeterminado.
        private static Button CrearEnlaceSecundario(string texto, string url)
        {
            // A borderless, transparent button looks like a link but stays focusable and
            // keyboard-clickable. Its tooltip shows the target URL.
            var link = new Button
            {
                Content = texto,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, MargenSeguridadEnlace, 0, 0),
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 13.894,
                ToolTip = url,
                Focusable = true
            };
            link.SetResourceReference(Control.ForegroundProperty, "AppMutedTextBrush");
            AutomationProperties.SetName(link, texto);
            AutomationProperties.SetHelpText(link, "Abre la página en el navegador predeterminado");
            // Replaces the plain string content with a wrapping, underlined TextBlock.
            link.Content = new TextBlock
            {
                Text = texto,
                TextWrapping = TextWrapping.Wrap,
                TextDecorations = TextDecorations.Underline
            };
            if (link.Content is TextBlock textBlock)
            {
                textBlock.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedTextBrush");
            }

            // Each link captures its own URL, and a click hands that URL to AbrirEnlaceExterno.
            link.Click += (_, _) => AbrirEnlaceExterno(url);
            return link;
        }

        /// Abre una URL en el navegador predeterminado con fallo controlado.
        private static void AbrirEnlaceExterno(string url)
        {
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler
                // instead of trying to start it as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // Any launch failure is caught and shown as a warning box, so the exception does
                // not propagate out of the click handler.
                CustomMessageBox.Show("No se pudo abrir el enlace en el navegador predeterminado.", "PRIRATO", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// Crea los botones de accion del dialogo.
        private static Button CreateAction(string text, bool primary)
        {
            // The primary button becomes IsDefault, so Enter triggers it. The other becomes
            // IsCancel, so Escape closes the dialog without a true result.
            var action = new Button
            {
                Content = text,
                Width = 112,
                MinHeight = 38,
                Margin = new Thickness(4, 4, 0, 0),
                IsDefault = primary,
                IsCancel = !primary
            };
            // Only the secondary action gets the outlined style; both buttons share the icon
            // content template.
            if (!primary)
            {
                action.SetResourceReference(FrameworkElement.StyleProperty, "PriratoOutlinedButtonStyle");
            }
            action.SetResourceReference(ContentControl.ContentTemplateProperty, "PriratoButtonIconContentTemplate");
            return action;
        }

        /// Ventana comun para prompts con espacio suficiente para pasar datos sin truncarlos.
        private static Window CreateWindow(string title, StackPanel fields, WrapPanel actions, double height)
        {
            var root = new Grid
            {
                Margin = new Thickness(20),
                Background = Brushes.Transparent
            };
            // Three rows: the title sized to its content, the card filling the remaining space,
            // and the actions sized to their content.
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var heading = new TextBlock
            {
                Text = title,
                FontSize = 23.513,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "InicioTitleBrush");
            root.Children.Add(heading);

            // The card's ScrollViewer scrolls vertically when the fields are taller than the space
            // left. Horizontal scrolling is disabled, so text wraps instead.
            var card = new Border
            {
                Padding = new Thickness(16),
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Child = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = fields
                }
            };
            card.SetResourceReference(Border.BackgroundProperty, "InicioCardBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "InicioBorderBrush");
            Grid.SetRow(card, 1);
            root.Children.Add(card);

            Grid.SetRow(actions, 2);
            root.Children.Add(actions);

            // The owner is the first active window of the application, if any. The dialog then
            // stays above that window and centres on it; with no owner it centres on the screen.
            var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);
            var win = new Window
            {
                Title = title,
                Content = root,
                Width = 480,
                Height = height,
                MinWidth = 360,
                MinHeight = 260,
                ResizeMode = ResizeMode.CanResize,
                Owner = owner,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
            };
            win.SetResourceReference(Control.BackgroundProperty, "InicioPageBrush");
            win.SetResourceReference(Control.ForegroundProperty, "DialogForegroundBrush");
            return win;
        }
    }
}
