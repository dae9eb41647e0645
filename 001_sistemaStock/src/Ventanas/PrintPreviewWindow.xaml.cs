/*
 * Shows a fixed document in a viewer and works as a yes/no dialog: the caller reads ShouldPrint
 * after the window closes, and the viewer never prints by itself. Print requests from the Print
 * button, or from the viewer's own Print command (its toolbar button or keyboard gesture), are
 * caught and routed to TryFinishWithPrintRequest. That method sets ShouldPrint and closes the
 * window with DialogResult true, while Cancel closes it with false. Once the viewer loads, the
 * items in the find toolbar's options menu get Spanish headers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas;

public partial class PrintPreviewWindow : Window
{
    /// <summary>
    /// Becomes true only through TryFinishWithPrintRequest. It stays false on Cancel or when the
    /// window is closed any other way.
    /// </summary>
    public bool ShouldPrint { get; private set; }

    public PrintPreviewWindow(FixedDocument document)
    {
        InitializeComponent();
        DocViewer.Document = document;
        // Deferred to Loaded because the viewer's template parts, including the find toolbar host,
        // do not exist before then.
        DocViewer.Loaded += DocViewer_Loaded;
        AttachSafePrintCommand();
    }

    private void DocViewer_Loaded(object sender, RoutedEventArgs e)
    {
        // If any piece is missing, the method stops silently and the default headers remain.
        if (DocViewer.Template.FindName("PART_FindToolBarHost", DocViewer) is not System.Windows.Controls.ContentControl toolbarHost)
            return;

        if (toolbarHost.Content is not FrameworkElement toolbar)
            return;

        toolbar.Language = XmlLanguage.GetLanguage("es-ES");

        // Takes the options menu from the first toggle button in the toolbar that has a context
        // menu.
        var toggle = FindVisualChildren<System.Windows.Controls.Primitives.ToggleButton>(toolbar).FirstOrDefault(t => t.ContextMenu != null);
        if (toggle?.ContextMenu is not { } menu)
            return;

        foreach (var menuItem in menu.Items.OfType<System.Windows.Controls.MenuItem>())
        {
            if (menuItem.Command is not System.Windows.Input.RoutedCommand command)
                continue;

            // Items are matched by command name, so only known find options are relabelled and any
            // other item keeps its text.
            switch (command.Name)
            {
                case "FindWholeWordOnly":
                    menuItem.Header = "Coincidir palabra completa";
                    break;
                case "FindMatchCase":
                    menuItem.Header = "Coincidir mayúsculas y minúsculas";
                    break;
                case "FindMatchDiacritics":
                    menuItem.Header = "Coincidir diacríticos";
                    break;
                case "FindMatchKashida":
                    menuItem.Header = "Coincidir kashida";
                    break;
                case "FindMatchAlefHamza":
                    menuItem.Header = "Coincidir alef hamza";
                    break;
            }
        }
    }

    /// <summary>
    /// Lazy depth-first walk: each child is yielded before its own descendants, and the parent
    /// itself is never yielded.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
                yield return match;

            foreach (var nested in FindVisualChildren<T>(child))
                yield return nested;
        }
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        TryFinishWithPrintRequest();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void AttachSafePrintCommand()
    {
        // The binding handles Print when the command reaches the viewer. The two handlers added
        // below use handledEventsToo true on the preview events, so they run during tunnelling,
        // before elements inside the viewer, and still fire if something has already marked the
        // event handled.
        var printBinding = new System.Windows.Input.CommandBinding(
            System.Windows.Input.ApplicationCommands.Print,
            (_, e) =>
            {
                if (!Equals(e.Command, System.Windows.Input.ApplicationCommands.Print))
                    return;

                e.Handled = true;
                TryFinishWithPrintRequest();
            },
            (_, e) =>
            {
                if (!Equals(e.Command, System.Windows.Input.ApplicationCommands.Print))
                    return;

                // Forces Print to report as executable, so the viewer's print button and gesture
                // stay enabled.
                e.CanExecute = true;
                e.Handled = true;
            });

        DocViewer.CommandBindings.Add(printBinding);
        DocViewer.AddHandler(
            System.Windows.Input.CommandManager.PreviewExecutedEvent,
            new System.Windows.Input.ExecutedRoutedEventHandler(
                (_, e) =>
                {
                    if (!Equals(e.Command, System.Windows.Input.ApplicationCommands.Print))
                        return;

                    e.Handled = true;
                    TryFinishWithPrintRequest();
                }),
            true);
        DocViewer.AddHandler(
            System.Windows.Input.CommandManager.PreviewCanExecuteEvent,
            new System.Windows.Input.CanExecuteRoutedEventHandler(
                (_, e) =>
                {
                    if (!Equals(e.Command, System.Windows.Input.ApplicationCommands.Print))
                        return;

                    e.CanExecute = true;
                    e.Handled = true;
                }),
            true);
    }

    /// <summary>
    /// Setting DialogResult closes the window. It throws when the window was not opened with
    /// ShowDialog, and that error is shown to the user instead of escaping.
    /// </summary>
    private void TryFinishWithPrintRequest()
    {
        try
        {
            ShouldPrint = true;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            CustomMessageBox.Show(
                "No se pudo iniciar la impresión desde la vista previa. " + ex.Message,
                "Impresión",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
