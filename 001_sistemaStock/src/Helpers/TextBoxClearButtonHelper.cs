/*
 * Makes the MaterialDesign clear button on TextBox controls work through application-wide class
 * handlers registered once. Mouse and touch presses on a TextBox are matched against its
 * PART_ClearButton template part. A Click from a button with that name is traced back to its
 * TextBox. Both paths end in ClearTextSafely, which empties the text, refocuses the box and pushes
 * the empty value to the binding.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;

namespace sistemaStock.Helpers
{
    public static class TextBoxClearButtonHelper
    {
        private const string ClearButtonPartName = "PART_ClearButton";
        /// <summary>
        /// Set only after all four registrations, so repeated calls return early; WPF offers no way
        /// to remove class handlers once added.
        /// </summary>
        private static bool _initialized;

        public static void EnsureRegistered()
        {
            if (_initialized) return;

            // The final true asks for handled events too, so presses already marked handled by the
            // template still reach these handlers.
            EventManager.RegisterClassHandler(
                typeof(TextBox),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnTextBoxLoaded),
                true);

            EventManager.RegisterClassHandler(
                typeof(TextBox),
                UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(OnPreviewMouseDown),
                true);

            EventManager.RegisterClassHandler(
                typeof(TextBox),
                UIElement.PreviewTouchDownEvent,
                new EventHandler<TouchEventArgs>(OnPreviewTouchDown),
                true);

            EventManager.RegisterClassHandler(
                typeof(ButtonBase),
                ButtonBase.ClickEvent,
                new RoutedEventHandler(OnButtonClick),
                true);

            _initialized = true;
        }

        private static void OnTextBoxLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBox) return;
            if (!TextFieldAssist.GetHasClearButton(textBox)) return;

            // Queued through BeginInvoke so ApplyTemplate runs after the Loaded event finishes
            // rather than inside it.
            textBox.Dispatcher.BeginInvoke(new Func<bool>(textBox.ApplyTemplate));
        }

        private static void OnPreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (sender is not TextBox textBox) return;
            // Marking the preview handled keeps the press from reaching the TextBox, so it does
            // not move the caret or start a selection after clearing.
            if (TryHandleClearRequest(textBox, e.OriginalSource as DependencyObject))
                e.Handled = true;
        }

        private static void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox textBox) return;
            if (TryHandleClearRequest(textBox, e.OriginalSource as DependencyObject))
                e.Handled = true;
        }

        private static void OnButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is not ButtonBase button) return;
            if (button.Name != ClearButtonPartName) return;

            // TemplatedParent covers a button defined in the TextBox template; the ancestor search
            // covers a button nested elsewhere in the TextBox visual tree.
            var textBox = button.TemplatedParent as TextBox
                ?? VisualTreeHelpers.FindAncestor<TextBox>(button);
            if (textBox is null) return;
            if (!TextFieldAssist.GetHasClearButton(textBox)) return;

            ClearTextSafely(textBox);
            e.Handled = true;
        }

        private static bool TryHandleClearRequest(TextBox textBox, DependencyObject? sourceElement)
        {
            if (!TextFieldAssist.GetHasClearButton(textBox)) return false;
            if (!IsClearButtonElement(textBox, sourceElement)) return false;

            ClearTextSafely(textBox);
            return true;
        }

        private static bool IsClearButtonElement(TextBox textBox, DependencyObject? element)
        {
            if (element is null) return false;

            // The source is often an icon or border inside the button, so the search climbs to the
            // nearest ButtonBase; an element carrying the part name itself is also accepted.
            var button = VisualTreeHelpers.FindAncestor<ButtonBase>(element);
            if (button is null && element is FrameworkElement fe &&
                fe.Name == ClearButtonPartName)
            {
                button = VisualTreeHelpers.FindAncestor<ButtonBase>(fe) ?? fe as ButtonBase;
            }

            if (button is null) return false;

            try
            {
                // Template errors are swallowed, so a failed apply only leaves the name and
                // TemplatedParent tests below to decide.
                textBox.ApplyTemplate();
            }
            catch
            {
            }

            var clearButton = textBox.Template?.FindName(ClearButtonPartName, textBox) as FrameworkElement;
            // Tests run in order: the exact template part, then any button with the part name,
            // then any button templated by this TextBox.
            if (clearButton is not null && ReferenceEquals(clearButton, button))
            {
                return true;
            }

            if (button.Name == ClearButtonPartName)
                return true;

            return ReferenceEquals(button.TemplatedParent, textBox);
        }

        private static void ClearTextSafely(TextBox textBox)
        {
            try
            {
                // Clear is skipped on empty text, so no needless text change is raised.
                if (!string.IsNullOrEmpty(textBox.Text))
                {
                    textBox.Clear();
                }

                textBox.Focus();
                textBox.CaretIndex = 0;
                textBox.SelectionLength = 0;

                // Pushes the empty text to the source now, for bindings that would otherwise
                // update only on focus loss.
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
            catch (System.Exception)
            {
                // No romper la interacción de usuario.
            }
        }
    }
}
