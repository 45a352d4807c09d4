/*
 * Turns a WPF binding into its string result for any object. Evaluate makes the object the
 * DataContext, applies ValueBinding to the Value dependency property, and reads Value back, so
 * ValueBinding must be set beforehand.
 */
namespace WelreNex.MikroKasa.Components.AutoCompleteTextBox {
    using System.Net.Mime;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;

    public class BindingEvaluator : FrameworkElement {
        public BindingEvaluator(System.Windows.Data.Binding binding) {
            ValueBinding = binding;
        }

        public string Value {
            get { return (string)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Defaults to an empty string.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value",
                typeof(string),
                typeof(BindingEvaluator),
                new FrameworkPropertyMetadata(string.Empty));

        public Binding ValueBinding { get; set; }

        public string Evaluate(object dataItem) {
            // Set before the binding is applied, so its path resolves against dataItem.
            DataContext = dataItem;
            SetBinding(ValueProperty, ValueBinding);
            return Value;
        }
    }
}
