/*
 * Shows a modal message dialog with up to four buttons, either a fixed OK or Yes/No set or a list
 * of options from the caller, and reports the clicked button through Result, ResultIndex and
 * DialogResult. Both constructors set up the buttons and then call ApplyMessage, which fills in
 * the text and sizes the window. AdjustWindowBounds runs again on Loaded and ContentRendered,
 * because the button heights it reads are only known after layout. With an option list,
 * RebalanceOptionButtons measures the row after the first render: it keeps the row horizontal and
 * records its width in _optionsRowMinWidth, or switches to a vertical stack when the row is wider
 * than 90% of the work area. ConfigurePassiveNotice turns the dialog into a notice with no buttons
 * that a timer closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace sistemaStock.Ventanas
{
    public partial class CustomMessageWindow : Window
    {
        /// <summary>
        /// Created only by ConfigurePassiveNotice; it stays null while the dialog waits for a
        /// button.
        /// </summary>
        private DispatcherTimer? _autoCloseTimer;
        /// <summary>
        /// Width of the horizontal button row, zero until RebalanceOptionButtons records it.
        /// AdjustWindowBounds passes it to CalcularAnchoMaximo so the window can grow past its 600
        /// base width to fit the row.
        /// </summary>
        private double _optionsRowMinWidth;
        /// <summary>
        /// True for the primary button and false for the secondary. It stays null when the third or
        /// fourth button, the close button or the timer ends the dialog.
        /// </summary>
        public bool? Result { get; private set; }
        /// <summary>
        /// Zero-based index of the clicked button; -1 means the dialog closed without a button
        /// click.
        /// </summary>
        public int ResultIndex { get; private set; } = -1;

        public CustomMessageWindow(string message, string title, bool isConfirm)
        {
            InitializeComponent();
            InitializeWindowBehavior();

            Title = title;

            // A plain notice shows a single OK button, and it is the default, so Enter answers
            // true.
            if (!isConfirm)
            {
                BtnPrimary.Content = "OK";
                BtnPrimary.IsDefault = true;
                BtnSecondary.Visibility = Visibility.Collapsed;
                BtnTertiary.Visibility = Visibility.Collapsed;
                BtnQuaternary.Visibility = Visibility.Collapsed;
            }
            else
            {
                BtnPrimary.Content = "Sí";
                BtnPrimary.IsDefault = false;
                BtnSecondary.Content = "No";
                // Esc answers No. SetDefaultAction(1) also makes No the default and focuses it on
                // load, so Enter answers No rather than Yes.
                BtnSecondary.IsCancel = true;
                SetDefaultAction(1);
                BtnTertiary.Visibility = Visibility.Collapsed;
                BtnQuaternary.Visibility = Visibility.Collapsed;
            }

            ApplyMessage(message);
        }

        // Constructor con opciones dinámicas
        public CustomMessageWindow(string message, string title, string[] options, double buttonWidth = 70, bool stackButtons = false)
        {
            InitializeComponent();
            InitializeWindowBehavior();

            Title = title;

            BtnPrimary.MinWidth = buttonWidth;
            BtnSecondary.MinWidth = buttonWidth;
            BtnTertiary.MinWidth = buttonWidth;
            BtnQuaternary.MinWidth = buttonWidth;

            // Each option fills the next button in order, and buttons without an option are
            // collapsed. Entries after the fourth are ignored. With an empty array every button is
            // hidden and only the close button remains.
            if (options.Length > 0)
            {
                BtnPrimary.Content = options[0];
                BtnPrimary.IsDefault = true;
            }
            else
            {
                BtnPrimary.Visibility = Visibility.Collapsed;
            }

            if (options.Length > 1)
            {
                BtnSecondary.Content = options[1];
            }
            else
            {
                BtnSecondary.Visibility = Visibility.Collapsed;
            }

            if (options.Length > 2)
            {
                BtnTertiary.Content = options[2];
            }
            else
            {
                BtnTertiary.Visibility = Visibility.Collapsed;
            }

            if (options.Length > 3)
            {
                BtnQuaternary.Content = options[3];
            }
            else
            {
                BtnQuaternary.Visibility = Visibility.Collapsed;
            }

            var visibleButtons = VisibleOptionButtons();
            // A single button is never stacked, even when stackButtons is true.
            var useStackedLayout = stackButtons && visibleButtons.Length > 1;

            if (useStackedLayout)
            {
                ConfigureStackedOptionsLayout(visibleButtons);
            }

            // Spacing goes only between buttons: below each one when stacked, to the right of each
            // one in a row, and none after the last.
            for (int i = 0; i < visibleButtons.Length; i++)
            {
                var last = i == visibleButtons.Length - 1;
                visibleButtons[i].Margin = useStackedLayout
                    ? new Thickness(0, 0, 0, last ? 0 : 5)
                    : last ? new Thickness(0) : new Thickness(0, 0, 5, 0);
            }

            // The last visible option answers Esc. With three options, Esc clicks BtnTertiary and
            // ResultIndex becomes 2. A single option gets no Esc binding.
            if (visibleButtons.Length > 1)
            {
                visibleButtons[^1].IsCancel = true;
            }

            // A row layout is measured after render and can still switch to stacked if it turns
            // out too wide.
            if (!useStackedLayout)
            {
                RebalanceOptionButtons(visibleButtons);
            }
            ApplyMessage(message);
        }

        public void ShowPrimaryIcon()
        {
            BtnPrimary.SetResourceReference(ContentControl.ContentTemplateProperty, "PriratoButtonIconContentTemplate");
        }

        private Button[] VisibleOptionButtons()
        {
            // Keeps the fixed primary-to-quaternary order, so the last element is the rightmost or
            // bottom button.
            return new[] { BtnPrimary, BtnSecondary, BtnTertiary, BtnQuaternary }
                .Where(button => button.Visibility == Visibility.Visible)
                .ToArray();
        }

        private void RebalanceOptionButtons(Button[] buttons)
        {
            if (buttons.Length < 2) return;

            // Espera el primer render: ActualWidth se resuelve recién ahí.
            EventHandler? handler = null;
            // The handler removes itself on the first ContentRendered, so the row is measured only
            // once.
            handler = (_, __) =>
            {
                ContentRendered -= handler;

                // Margins are counted too: three 70-wide buttons, with the first two carrying a
                // right margin of 5, give 75 + 75 + 70 = 220.
                double total = 0;
                foreach (var button in buttons)
                    total += button.ActualWidth + button.Margin.Left + button.Margin.Right;

                if (total <= 0) return; // no hay medidas disponibles; se deja el layout original.

                // Same cap as CalcularAnchoMaximo: 90% of the work area width, never below 120. On
                // a 1920-wide area that is 1728.
                double maxWidth = Math.Max(120, SystemParameters.WorkArea.Width * 0.9);
                if (total > maxWidth)
                {
                    ConfigureStackedOptionsLayout(buttons);
                    return;
                }

                // The width is stored before AdjustWindowBounds runs, so the window can widen to
                // the row width plus 42.
                _optionsRowMinWidth = total;
                OptionsPanel.Orientation = System.Windows.Controls.Orientation.Horizontal;
                AdjustWindowBounds();
            };
            ContentRendered += handler;
        }

        private void ConfigureStackedOptionsLayout(Button[] buttons)
        {
            // A vertical panel with stretched buttons gives full-width, left-aligned rows. Margins
            // are reset so the only space left is the gap between buttons.
            OptionsPanel.Orientation = System.Windows.Controls.Orientation.Vertical;
            OptionsPanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;

            for (int i = 0; i < buttons.Length; i++)
            {
                var button = buttons[i];
                button.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                button.Margin = i == buttons.Length - 1 ? new Thickness(0) : new Thickness(0, 0, 0, 5);
            }

            AdjustWindowBounds();
        }

        /// <summary>
        /// Bounds are computed again on Loaded and on ContentRendered, because ActualHeight is zero
        /// before layout and AdjustWindowBounds then falls back to estimates.
        /// </summary>
        private void InitializeWindowBehavior()
        {
            SourceInitialized += (_, __) => InvalidateMeasure();
            Loaded += (_, __) => AdjustWindowBounds();
            ContentRendered += (_, __) => AdjustWindowBounds();
        }

        public void SetDefaultAction(int index)
        {
            var buttons = new[] { BtnPrimary, BtnSecondary, BtnTertiary, BtnQuaternary };
            // Every button loses IsDefault first, so only one button reacts to Enter. An
            // out-of-range index leaves no default at all.
            foreach (var button in buttons)
            {
                button.IsDefault = false;
            }

            if (index < 0 || index >= buttons.Length)
            {
                return;
            }

            buttons[index].IsDefault = true;
            // Focus waits for Loaded. Each call adds another handler, and handlers run in the
            // order they were added, so the last call's button ends up focused.
            Loaded += (_, _) => buttons[index].Focus();
        }

        public void ConfigurePassiveNotice(TimeSpan duration)
        {
            BtnPrimary.Visibility = Visibility.Collapsed;
            BtnSecondary.Visibility = Visibility.Collapsed;
            BtnTertiary.Visibility = Visibility.Collapsed;
            BtnQuaternary.Visibility = Visibility.Collapsed;

            // Calling this again stops the previous timer before replacing it.
            _autoCloseTimer?.Stop();
            _autoCloseTimer = new DispatcherTimer { Interval = duration };
            _autoCloseTimer.Tick += (_, _) =>
            {
                _autoCloseTimer.Stop();
                Close();
            };
            // Stops the timer when the window closes some other way. After an auto-close, Result
            // stays null and ResultIndex stays -1.
            Closed += (_, _) => _autoCloseTimer.Stop();
            _autoCloseTimer.Start();
        }

        private void ApplyMessage(string message)
        {
            TxtMessage.Text = message;
            AdjustWindowBounds();
        }

        /// <summary>
        /// Clamps a target width to a cap of 90% of the work area, never below 120. Example: row
        /// 700 on a 1000-wide area gives cap 900 and a start of min(600, 900) = 600, then max(600,
        /// 742) = 742, and the result is 742. With no row width the result is 600, unless the cap
        /// is smaller.
        /// </summary>
        internal static double CalcularAnchoMaximo(double anchoFilaOpciones, double anchoAreaUtil,
            double anchoBase = 600, double margenFila = 42)
        {
            double tope = Math.Max(120, anchoAreaUtil * 0.9);
            double objetivo = Math.Min(anchoBase, tope);
            if (anchoFilaOpciones > 0)
            {
                objetivo = Math.Max(objetivo, anchoFilaOpciones + margenFila);
            }
            return Math.Min(objetivo, tope);
        }

        private void AdjustWindowBounds()
        {
            var workArea = SystemParameters.WorkArea;
            double maxWidth = CalcularAnchoMaximo(_optionsRowMinWidth, workArea.Width);

            double maxHeight = workArea.Height * 0.9;

            MaxWidth = maxWidth;
            MaxHeight = maxHeight;
            // Leaves 42 for the side margins, but the text never gets narrower than 120.
            TxtMessage.MaxWidth = Math.Max(120, maxWidth - 42); // restar márgenes laterales

            // Below this point only the height of the scroll viewer is limited.
            if (MessageScrollViewer == null)
            {
                return;
            }
            // Takes the tallest visible button, or 36 when no button has been measured yet.
            double actualButtonHeight = 0;

            if (BtnPrimary.IsVisible && BtnPrimary.ActualHeight > actualButtonHeight)
                actualButtonHeight = BtnPrimary.ActualHeight;
            if (BtnSecondary.IsVisible && BtnSecondary.ActualHeight > actualButtonHeight)
                actualButtonHeight = BtnSecondary.ActualHeight;
            if (BtnTertiary.IsVisible && BtnTertiary.ActualHeight > actualButtonHeight)
                actualButtonHeight = BtnTertiary.ActualHeight;
            if (BtnQuaternary.IsVisible && BtnQuaternary.ActualHeight > actualButtonHeight)
                actualButtonHeight = BtnQuaternary.ActualHeight;

            if (actualButtonHeight <= 0) actualButtonHeight = 36;

            // The button panel's own height wins when it is larger, which covers stacked buttons.
            var buttonContainer = BtnPrimary.Parent as FrameworkElement;
            if (buttonContainer != null)
            {
                actualButtonHeight = Math.Max(actualButtonHeight, buttonContainer.ActualHeight);
            }

            double estimatedHeaderHeight = 32;
            double estimatedButtonBarHeight = 40;
            double paddingSafety = 10;

            // Example: with the 36 fallback and no panel height, 32 + 40 + 36 + 10 = 118. On a
            // 1000-high area maxHeight is 900, so the scroll viewer gets 782, and it never gets
            // less than 120.
            double reservedHeight = estimatedHeaderHeight + estimatedButtonBarHeight + actualButtonHeight + paddingSafety;

            double scrollMaxHeight = Math.Max(120, maxHeight - reservedHeight);

            MessageScrollViewer.MaxHeight = scrollMaxHeight;
        }

        private void BtnPrimary_Click(object sender, RoutedEventArgs e)
        {
            Result = true;
            ResultIndex = 0;
            // Setting DialogResult closes the dialog, and ShowDialog returns true.
            DialogResult = true;
        }

        private void BtnSecondary_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            ResultIndex = 1;
            DialogResult = false;
        }

        private void BtnTertiary_Click(object sender, RoutedEventArgs e)
        {
            // The third and fourth buttons return false from ShowDialog just like the secondary,
            // so callers must read ResultIndex to tell them apart; Result stays null.
            ResultIndex = 2;
            DialogResult = false;
        }

        private void BtnQuaternary_Click(object sender, RoutedEventArgs e)
        {
            ResultIndex = 3;
            DialogResult = false;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Drag starts only on a single click. DragMove throws InvalidOperationException when
            // the left button is no longer pressed, and that exception is ignored here.
            if (e.ClickCount == 1)
            {
                try
                {
                    DragMove();
                }
                catch (InvalidOperationException)
                {
                    // ignorar si no es posible iniciar el drag en este momento
                }
            }
        }
    }
}
