/*
 * Shows application dialogs through CustomMessageWindow, always building and showing them on the
 * WPF UI thread, because every public entry point ends in InvokeOnUi. Each custom dialog is
 * centered on its owner window when that window can own it, and on the screen otherwise. The
 * MessageBox-style Show overloads reach ShowCore. ShowCore turns a MessageBoxButton value into an
 * ordered list of results and shows them as labelled buttons. It then maps the clicked index back
 * to a MessageBoxResult, or it uses the native MessageBox when the custom window cannot be used.
 */
using System;
using System.Windows;
using sistemaStock.Ventanas;

namespace sistemaStock.Helpers
{
    public static class CustomMessageBox
    {
        /// <summary>
        /// The custom window needs a running WPF Application. In resource-constrained mode ShowCore
        /// uses the native MessageBox instead.
        /// </summary>
        private static bool CanUseCustomDialog()
        {
            return Application.Current != null &&
                   !UiRenderSafetyHelper.IsResourceConstrainedModeEnabled;
        }

        /// <summary>
        /// Work runs directly when the caller is already on the UI thread, or when there is no
        /// dispatcher at all. Otherwise Dispatcher.Invoke runs it synchronously on the UI thread,
        /// and the calling thread waits for its return value.
        /// </summary>
        private static T InvokeOnUi<T>(Func<T> func)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                return func();
            }

            return dispatcher.Invoke(func);
        }

        /// <summary>
        /// The overload that takes an owner is used only when an owner is given. Otherwise the
        /// native box opens with no owner window.
        /// </summary>
        private static MessageBoxResult ShowNative(
            Window? owner,
            string message,
            string title,
            MessageBoxButton buttons,
            MessageBoxImage icon,
            MessageBoxResult defaultResult)
        {
            if (owner != null)
            {
                return MessageBox.Show(owner, message, title, buttons, icon, defaultResult);
            }

            return MessageBox.Show(message, title, buttons, icon, defaultResult);
        }

        /// <summary>
        /// Returns false and leaves the dialog unowned in these cases: there is no owner, the
        /// owner's dispatcher has begun or finished shutting down, or the owner is not both loaded
        /// and visible. WPF refuses a window as Owner before it has been shown. On success the
        /// dialog opens centered over the owner.
        /// </summary>
        private static bool TryConfigureOwner(Window? owner, Window dialog)
        {
            if (owner == null)
            {
                return false;
            }

            var ownerDispatcher = owner.Dispatcher;
            if ((ownerDispatcher?.HasShutdownStarted ?? false) ||
                (ownerDispatcher?.HasShutdownFinished ?? false))
            {
                return false;
            }

            if (!owner.IsLoaded || !owner.IsVisible)
            {
                return false;
            }

            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            return true;
        }

        /// <summary>
        /// Falls back to centering on the screen whenever the owner could not be attached, so every
        /// custom dialog gets an explicit startup location.
        /// </summary>
        private static void ConfigureStartupLocation(Window dialog, Window? owner)
        {
            if (!TryConfigureOwner(owner, dialog))
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        /// <summary>
        /// Plain OK box with an empty title. It resolves through the five-argument overload, which
        /// supplies the default buttons, icon and result.
        /// </summary>
        public static MessageBoxResult Show(string message)
        {
            return Show(message, string.Empty);
        }

        public static MessageBoxResult Show(
            string message,
            string title)
        {
            return Show(
                message,
                title,
                MessageBoxButton.OK,
                MessageBoxImage.None,
                MessageBoxResult.None);
        }

        /// <summary>
        /// Passes no icon and no preset default, so ShowCore makes the last button of the chosen
        /// set the default.
        /// </summary>
        public static MessageBoxResult Show(
            string message,
            string title,
            MessageBoxButton buttons)
        {
            return Show(
                message,
                title,
                buttons,
                MessageBoxImage.None,
                MessageBoxResult.None);
        }

        /// <summary>
        /// Modal single-button dialog owned by the main window when possible. It returns whatever
        /// ShowDialog reports for CustomMessageWindow.
        /// </summary>
        public static bool? ShowInfo(
            string message,
            string title = "Mensaje")
        {
            return InvokeOnUi(() =>
            {
                var owner = Application.Current?.MainWindow;
                var dialog = new CustomMessageWindow(
                    message,
                    title,
                    isConfirm: false);

                ConfigureStartupLocation(dialog, owner);
                return dialog.ShowDialog();
            });
        }

        /// <summary>
        /// Non-modal: Show returns at once and leaves the notice open while the caller continues.
        /// The duration is 8 seconds when none is passed. The lambda returns true only because
        /// InvokeOnUi needs a value to return.
        /// </summary>
        public static void ShowPassiveNotice(
            string message,
            string title = "Mensaje",
            TimeSpan? duration = null)
        {
            InvokeOnUi(() =>
            {
                var owner = Application.Current?.MainWindow;
                var dialog = new CustomMessageWindow(
                    message,
                    title,
                    isConfirm: false);

                ConfigureStartupLocation(dialog, owner);
                dialog.ConfigurePassiveNotice(
                    duration ?? TimeSpan.FromSeconds(8));
                dialog.Show();

                return true;
            });
        }

        /// <summary>
        /// Modal confirmation window (isConfirm true). The nullable bool comes straight from
        /// ShowDialog.
        /// </summary>
        public static bool? ShowQuestion(
            string message,
            string title
        )
        {
            return InvokeOnUi(() =>
            {
                var owner = Application.Current?.MainWindow;
                var dialog = new CustomMessageWindow(
                    message,
                    title,
                    isConfirm: true
                );

                ConfigureStartupLocation(dialog, owner);
                return dialog.ShowDialog();
            });
        }

        /// <summary>
        /// Forwards with a button width of 70.
        /// </summary>
        public static int ShowOptions(
            string message,
            string title,
            params string[] options
        )
        {
            return ShowOptions(message, title, 70, options);
        }

        /// <summary>
        /// Blocks in ShowDialog, then reads the chosen option's index from ResultIndex after the
        /// modal loop ends.
        /// </summary>
        public static int ShowOptions(
            string message,
            string title,
            double buttonWidth,
            params string[] options)
        {
            return InvokeOnUi(() =>
            {
                var owner = Application.Current?.MainWindow;
                var dialog = new CustomMessageWindow(
                    message,
                    title,
                    options,
                    buttonWidth,
                    stackButtons: false);

                ConfigureStartupLocation(dialog, owner);
                dialog.ShowDialog();
                return dialog.ResultIndex;
            });
        }

        /// <summary>
        /// Same flow as ShowOptions, but with stackButtons set to true.
        /// </summary>
        public static int ShowStackedOptions(
            string message,
            string title,
            double buttonWidth,
            params string[] options
        )
        {
            return InvokeOnUi(() =>
            {
                var owner = Application.Current?.MainWindow;
                var dialog = new CustomMessageWindow(
                    message,
                    title,
                    options,
                    buttonWidth,
                    stackButtons: true);

                ConfigureStartupLocation(dialog, owner);
                dialog.ShowDialog();
                return dialog.ResultIndex;
            });
        }

        /// <summary>
        /// Turns on the primary icon before positioning and showing. Otherwise it matches
        /// ShowStackedOptions.
        /// </summary>
        public static int ShowStackedOptionsWithPrimaryIcon(
            string message,
            string title,
            double buttonWidth,
            params string[] options
        )
        {
            return InvokeOnUi(() =>
            {
                var owner = Application.Current?.MainWindow;
                var dialog = new CustomMessageWindow(
                    message,
                    title,
                    options,
                    buttonWidth,
                    stackButtons: true);

                dialog.ShowPrimaryIcon();
                ConfigureStartupLocation(dialog, owner);
                dialog.ShowDialog();
                return dialog.ResultIndex;
            });
        }

        /// <summary>
        /// Offers the main window as owner. TryConfigureOwner still drops it if that window is
        /// hidden, not loaded or shutting down.
        /// </summary>
        public static MessageBoxResult Show(
            string message,
            string title,
            MessageBoxButton buttons =
                MessageBoxButton.OK,
            MessageBoxImage icon =
                MessageBoxImage.None,
            MessageBoxResult defaultResult =
                MessageBoxResult.None
        )
        {
            return InvokeOnUi(() => ShowCore(
                Application.Current?.MainWindow,
                message,
                title,
                buttons,
                icon,
                defaultResult));
        }

        /// <summary>
        /// Same as the overload above, except the caller chooses the owner window, which may be
        /// null.
        /// </summary>
        public static MessageBoxResult Show(
            Window? owner,
            string message,
            string title,
            MessageBoxButton buttons =
                MessageBoxButton.OK,
            MessageBoxImage icon =
                MessageBoxImage.None,
            MessageBoxResult defaultResult =
                MessageBoxResult.None
        )
        {
            return InvokeOnUi(() => ShowCore(
                owner,
                message,
                title,
                buttons,
                icon,
                defaultResult));
        }

        private static MessageBoxResult ShowCore(
            Window? owner,
            string message,
            string title,
            MessageBoxButton buttons,
            MessageBoxImage icon,
            MessageBoxResult defaultResult)
        {
            // Example: YesNoCancel gives the ordered results Yes, No, Cancel. The index of each
            // result in this array is the button index the dialog reports.
            var results = ResultsFor(buttons);
            // None means no preset default, so the last result becomes the default: Cancel for
            // YesNoCancel, No for YesNo, OK for OK.
            if (defaultResult == MessageBoxResult.None)
            {
                defaultResult = results[results.Length - 1];
            }

            if (!CanUseCustomDialog())
            {
                return ShowNative(owner, message, title, buttons, icon, defaultResult);
            }

            // Maps each result to its button label: Yes to Sí, Cancel to Cancelar, No stays No,
            // and anything else shows OK.
            var options = Array.ConvertAll(results, result => result switch
            {
                MessageBoxResult.Yes => "Sí",
                MessageBoxResult.No => "No",
                MessageBoxResult.Cancel => "Cancelar",
                _ => "OK"
            });

            var dialog = new CustomMessageWindow(
                message,
                title,
                options,
                70,
                false);

            // Preselects the default's button, for example index 2 for Cancel in YesNoCancel. A
            // default that is not in the list gives -1 from IndexOf and is clamped to 0, the first
            // button.
            dialog.SetDefaultAction(Math.Max(0, Array.IndexOf(results, defaultResult)));
            ConfigureStartupLocation(dialog, owner);
            dialog.ShowDialog();

            // Converts the clicked index back to a MessageBoxResult, using the same button order
            // that ResultsFor produced.
            return ResolveResult(buttons, dialog.ResultIndex);
        }

        /// <summary>
        /// Fixed button order shared by ShowCore and ResolveResult. Any value not listed, including
        /// OK, yields a single OK, so the array is never empty.
        /// </summary>
        internal static MessageBoxResult[] ResultsFor(MessageBoxButton buttons)
        {
            return buttons switch
            {
                MessageBoxButton.OKCancel =>
                    new[] { MessageBoxResult.OK, MessageBoxResult.Cancel },
                MessageBoxButton.YesNo =>
                    new[] { MessageBoxResult.Yes, MessageBoxResult.No },
                MessageBoxButton.YesNoCancel =>
                    new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel },
                _ =>
                    new[] { MessageBoxResult.OK }
            };
        }

        /// <summary>
        /// An index outside the result list resolves to the last result. For example, YesNo with
        /// index -1 gives No, and OKCancel with index 5 gives Cancel.
        /// </summary>
        internal static MessageBoxResult ResolveResult(
            MessageBoxButton buttons,
            int index)
        {
            var results = ResultsFor(buttons);
            return index >= 0 && index < results.Length
                ? results[index]
                : results[results.Length - 1];
        }
    }
}
