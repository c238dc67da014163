/*
 * Adds two-way bindable SelectedText and CaretIndex attached properties for TextBox. SelectedText
 * syncs both ways: a bound value replaces the current selection, and the SelectionChanged handler
 * writes the box's selected text back into the property. CaretIndex only flows from the property
 * to the box, because no handler writes caret moves back.
 */
namespace TorneTor.Tray.UIExtensions
{
    using System.Windows.Controls;
    using System.Windows;

    public static class TextBoxHelper
    {
        public static readonly DependencyProperty SELECTED_TEXT_PROPERTY =
            DependencyProperty.RegisterAttached("SelectedText",
                                            typeof(string),
                                            typeof(TextBoxHelper),
                                            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, SelectedTextChanged));

        public static readonly DependencyProperty CARET_INDEX_PROPERTY =
            DependencyProperty.RegisterAttached("CaretIndex",
                                                typeof(int),
                                                typeof(TextBoxHelper),
                                                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, CaretIndexChanged));

        public static string GetSelectedText(DependencyObject obj)
        {
            return (string)obj.GetValue(SELECTED_TEXT_PROPERTY);
        }

        public static void SetSelectedText(DependencyObject obj, string value)
        {
            obj.SetValue(SELECTED_TEXT_PROPERTY, value);
        }

        private static void SelectedTextChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is not TextBox textBox)
                return;

            // The selection handler is subscribed when the value leaves null and removed when it
            // returns to null, so a non-null value that changes to another non-null value leaves
            // exactly one subscription.
            if (e.OldValue == null && e.NewValue != null)
            {
                textBox.SelectionChanged += OnTextBoxSelectionChanged;
            }
            else if (e.OldValue != null && e.NewValue == null)
            {
                textBox.SelectionChanged -= OnTextBoxSelectionChanged;
            }

            // This comparison ends the feedback loop: when OnTextBoxSelectionChanged writes the
            // box's own text back, newValue equals SelectedText and nothing is replaced. A
            // different value replaces the selected characters, for example turning a selected
            // "ab" into "xyz".
            if (e.NewValue is string newValue && newValue != textBox.SelectedText)
            {
                textBox.SelectedText = newValue;
            }
        }

        private static void OnTextBoxSelectionChanged(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                SetSelectedText(textBox, textBox.SelectedText);
            }
        }

        public static int GetCaretIndex(DependencyObject obj)
        {
            return (int)obj.GetValue(CARET_INDEX_PROPERTY);
        }

        public static void SetCaretIndex(DependencyObject obj, int value)
        {
            obj.SetValue(CARET_INDEX_PROPERTY, value);
        }

        private static void CaretIndexChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is not TextBox textBox)
                return;

            // Any int set through the binding is assigned straight to the box's caret, with no
            // range check here.
            if (e.NewValue is int newValue)
            {			
                textBox.CaretIndex = newValue;
            }
        }
    }
}
