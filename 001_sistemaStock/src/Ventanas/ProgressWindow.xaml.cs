/*
 * Collects text lines in an output box. Dispatcher.Invoke lets callers on any thread append a
 * line, and the box then scrolls to it.
 */
using System;
using System.Windows;

namespace sistemaStock.Ventanas
{
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            InitializeComponent();
        }

        public void AppendLine(string line)
        {
            Dispatcher.Invoke(() =>
            {
                txtOutput.AppendText(line + Environment.NewLine);
                txtOutput.ScrollToEnd();
            });
        }
    }
}
