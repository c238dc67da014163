using System.Windows;

namespace TorneTor.Tray.UIExtensions
{
    /// <summary>
    /// Provides a two-way bindable IsFocused attached property for framework elements. Setting it
    /// to true moves keyboard focus to the element, or waits until the element becomes visible if
    /// it is hidden. In the other direction, GotFocus and LostFocus write true or false back into
    /// the property, so a bound view model follows the element's real focus.
    /// </summary>
    public static class FocusExtension
    {
        public static readonly DependencyProperty IS_FOCUSED_PROPERTY =
            DependencyProperty.RegisterAttached(
                "IsFocused",
                typeof(bool?),
                typeof(FocusExtension),
                new FrameworkPropertyMetadata(IsFocusedChanged) { BindsTwoWayByDefault = true });

        public static bool? GetIsFocused(DependencyObject element)
        {
            ArgumentNullException.ThrowIfNull(element);
            return (bool?)element.GetValue(IS_FOCUSED_PROPERTY);
        }

        public static void SetIsFocused(DependencyObject element, bool? value)
        {
            ArgumentNullException.ThrowIfNull(element);
            element.SetValue(IS_FOCUSED_PROPERTY, value);
        }

        private static void IsFocusedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (FrameworkElement)d;
            // The focus handlers are attached only on the first change away from the null default;
            // later changes between true and false reuse them, so they are not subscribed twice.
            if (e.OldValue == null)
            {
                element.GotFocus += OnFrameworkElementGotFocus;
                element.LostFocus += OnFrameworkElementLostFocus;
            }

            // A hidden element cannot take focus, so the visibility handler retries the pending
            // focus request once the element is shown.
            if (!element.IsVisible)
            {
                element.IsVisibleChanged += OnVisibilityChanged;
            }

            if (e.NewValue is bool value && value)
            {
                element.Focus();
            }
        }

        private static void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var frameworkElement = (FrameworkElement)sender;
            // The handler removes itself only after it has focused the element; if the element
            // becomes visible while the property is false, the handler stays attached and keeps
            // listening.
            if (frameworkElement.IsVisible && (bool?)frameworkElement.GetValue(IS_FOCUSED_PROPERTY) == true)
            {
                frameworkElement.IsVisibleChanged -= OnVisibilityChanged;
                frameworkElement.Focus();
            }
        }

        private static void OnFrameworkElementGotFocus(object sender, RoutedEventArgs e)
        {
            ((FrameworkElement)sender).SetValue(IS_FOCUSED_PROPERTY, true);
        }

        private static void OnFrameworkElementLostFocus(object sender, RoutedEventArgs e)
        {
            ((FrameworkElement)sender).SetValue(IS_FOCUSED_PROPERTY, false);
        }
    }
}
