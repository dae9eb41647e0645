/*
 * Attached double property that keeps a ScrollViewer's horizontal offset and a bound value in step
 * both ways. Setting the property scrolls the viewer, and the viewer's own scrolling writes back
 * through SetCurrentValue, which leaves an existing binding in place.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace sistemaStock.Helpers
{
    public static class ScrollViewerHelper
    {
        /// <summary>
        /// Default 0.0 and two-way binding by default, so a plain binding in XAML also receives
        /// scroll changes.
        /// </summary>
        public static readonly DependencyProperty HorizontalOffsetProperty =
            DependencyProperty.RegisterAttached(
                "HorizontalOffset",
                typeof(double),
                typeof(ScrollViewerHelper),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnHorizontalOffsetChanged));

        public static double GetHorizontalOffset(DependencyObject obj)
        {
            return (double)obj.GetValue(HorizontalOffsetProperty);
        }

        public static void SetHorizontalOffset(DependencyObject obj, double value)
        {
            obj.SetValue(HorizontalOffsetProperty, value);
        }

        private static void OnHorizontalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ScrollViewer viewer && e.NewValue is double offset)
            {
                // Removing before adding keeps a single handler per viewer however many times the
                // value changes.
                viewer.ScrollChanged -= OnScrollChanged;
                viewer.ScrollChanged += OnScrollChanged;
                // Clamp the offset between 0 and the ScrollableWidth to avoid errors
                offset = Math.Max(0.0, Math.Min(offset, viewer.ScrollableWidth));
                // The 0.5 tolerance skips scrolling when the write-back from OnScrollChanged
                // arrives with the current offset, which ends the feedback loop.
                if (Math.Abs(viewer.HorizontalOffset - offset) > 0.5)
                {
                    viewer.ScrollToHorizontalOffset(offset);
                }
            }
        }

        private static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Reacts only to horizontal changes of this viewer itself; ScrollChanged events
            // bubbling up from nested scroll viewers carry a different OriginalSource.
            if (sender is ScrollViewer viewer && ReferenceEquals(e.OriginalSource, viewer) && e.HorizontalChange != 0)
            {
                viewer.SetCurrentValue(HorizontalOffsetProperty, viewer.HorizontalOffset);
            }
        }
    }
}
