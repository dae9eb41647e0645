// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): Snackbar, a bar that shows the messages
// of its MessageQueue one at a time, each with its optional action button, for the message's duration.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf
{
    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
            nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
            new FrameworkPropertyMetadata(null, OnMessageQueueChanged));

        private readonly DispatcherTimer _timer = new();

        public Snackbar()
        {
            Visibility = Visibility.Collapsed;
            _timer.Tick += (_, _) => Hide();
        }

        public SnackbarMessageQueue? MessageQueue
        {
            get => (SnackbarMessageQueue?)GetValue(MessageQueueProperty);
            set => SetValue(MessageQueueProperty, value);
        }

        internal bool IsShowing { get; private set; }

        private static void OnMessageQueueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var snackbar = (Snackbar)d;
            (e.OldValue as SnackbarMessageQueue)?.Detach(snackbar);
            (e.NewValue as SnackbarMessageQueue)?.Attach(snackbar);
        }

        internal void Show(SnackbarMessage message)
        {
            IsShowing = true;
            var panel = new DockPanel { LastChildFill = true };
            if (message.ActionContent is not null)
            {
                var action = new Button
                {
                    Content = message.ActionContent,
                    Margin = new Thickness(16, 0, 0, 0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = new SolidColorBrush(Color.FromRgb(0x90, 0xCA, 0xF9)),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                action.Click += (_, _) =>
                {
                    Hide();
                    message.Action?.Invoke();
                };
                DockPanel.SetDock(action, Dock.Right);
                panel.Children.Add(action);
            }
            panel.Children.Add(new TextBlock
            {
                Text = message.Content.ToString(),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.White
            });
            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x32, 0x32, 0x32)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(16, 10, 8, 10),
                MinWidth = 288,
                MaxWidth = 568,
                Child = panel
            };
            Visibility = Visibility.Visible;
            // This timer keeps running while the pointer is over the bar, unlike
            // MaterialDesignThemes, which holds the message until the pointer leaves.
            _timer.Interval = message.Duration;
            _timer.Start();
        }

        private void Hide()
        {
            _timer.Stop();
            Visibility = Visibility.Collapsed;
            Content = null;
            IsShowing = false;
            MessageQueue?.Pump();
        }
    }
}
