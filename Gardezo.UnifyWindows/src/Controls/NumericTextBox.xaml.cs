/*
 * Provides a numeric text box that keeps a string Text and a double Value in step. Typed text is
 * committed to Value only on Enter or on losing focus, through SaveValueFromString. Text that
 * parses becomes Value, and text that does not parse is reset from Value. Whenever Value changes,
 * its change callback writes the value back into Text, rounded to DecimalPlaces. Spinner handlers
 * shift Value by fixed steps. Two converters split Mask at its "{0}" placeholder into prefix and
 * suffix text. A trigger action focuses a target text box and selects all of its text.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Xaml.Behaviors;

namespace Gardezo.UnifyWindows.Controls
{
    public class NumericTextBox : TextBox
    {
        /// <summary>
        /// Defaults to true; nothing in this class writes it.
        /// </summary>
        public static readonly DependencyProperty IsValidProperty = DependencyProperty.Register("IsValid", typeof(bool), typeof(NumericTextBox), new PropertyMetadata(true));
        /// <summary>
        /// Number of decimal places used when Value is turned back into Text, for example 2
        /// displays 3.14159 as 3.14.
        /// </summary>
        public static readonly DependencyProperty DecimalPlacesProperty = DependencyProperty.Register("DecimalPlaces", typeof(uint), typeof(NumericTextBox), new PropertyMetadata((uint)0));
        /// <summary>
        /// Registers a separate "Text" property owned by NumericTextBox rather than reusing
        /// TextBox.Text, with the coerce callback applied on every set.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text",
                                typeof(string),
                                typeof(NumericTextBox),
                                new FrameworkPropertyMetadata("", 
                                        TextPropertyChangedCallback,
                                        TextPropertyCoerceValueCallback));
        /// <summary>
        /// Starts as NaN, which the change callback treats as no value and does not copy into Text.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value",
                                typeof(double),
                                typeof(NumericTextBox),
                                new FrameworkPropertyMetadata(Double.NaN,
                                        ValuePropertyChangedCallback,
                                        ValuePropertyCoerceValueCallback));
        /// <summary>
        /// Meant to be attached to an element inside the control template: it reaches the owning
        /// NumericTextBox through TemplatedParent. Only the Enter key commits the typed text; other
        /// keys are ignored.
        /// </summary>
        public static readonly RoutedEventHandler OnKeyPress = new RoutedEventHandler((object sender, RoutedEventArgs e) => {
            if (Key.Enter == (e as KeyEventArgs).Key) {
                NumericTextBox tb = (sender as FrameworkElement).TemplatedParent as NumericTextBox;
                tb.SaveValueFromString(tb.Text);
            }
        });

        /// <summary>
        /// Commits the typed text whenever the templated element loses focus, so leaving the field
        /// has the same effect as pressing Enter.
        /// </summary>
        public static readonly RoutedEventHandler OnLostFocus = new RoutedEventHandler((object sender, RoutedEventArgs e) => {
            NumericTextBox tb = (sender as FrameworkElement).TemplatedParent as NumericTextBox;
            tb.SaveValueFromString(tb.Text);
        });

        /// <summary>
        /// Prefix, Mask and UnitSuffix carry change callbacks that do nothing, so changing them
        /// triggers no logic in this class.
        /// </summary>
        public static readonly DependencyProperty PrefixProperty = DependencyProperty.Register("Prefix",
                                typeof(string),
                                typeof(NumericTextBox),
                                new FrameworkPropertyMetadata("",
                                        OnPrefixPropertyChanged));
        /// <summary>
        /// Defaults to "{0}", which the mask converters below split into an empty prefix and an
        /// empty suffix.
        /// </summary>
        public static readonly DependencyProperty MaskProperty = DependencyProperty.Register("Mask",
                                typeof(string),
                                typeof(NumericTextBox),
                                new FrameworkPropertyMetadata("{0}",
                                        OnMaskPropertyChanged));
        public static readonly DependencyProperty UnitSuffixProperty = DependencyProperty.Register("UnitSuffix",
                                typeof(string),
                                typeof(NumericTextBox),
                                new FrameworkPropertyMetadata("",
                                        OnUnitSuffixPropertyChanged));

        /// <summary>
        /// Step sizes for the spinner handlers, both 1.0 by default and kept as separate values.
        /// </summary>
        public static readonly DependencyProperty SpinnerIncrementProperty = DependencyProperty.Register("SpinnerIncrement",
                                typeof(double),
                                typeof(NumericTextBox),
                                new PropertyMetadata(1.0));
        public static readonly DependencyProperty SpinnerDecrementProperty = DependencyProperty.Register("SpinnerDecrement",
                                typeof(double),
                                typeof(NumericTextBox),
                                new PropertyMetadata(1.0));
        /// <summary>
        /// Adds SpinnerIncrement to Value. If Value is still NaN, the sum stays NaN and the change
        /// callback leaves Text as it is.
        /// </summary>
        public static readonly RoutedEventHandler OnSpinUp = new RoutedEventHandler((object sender, RoutedEventArgs e) => {
            NumericTextBox tb = (sender as FrameworkElement).TemplatedParent as NumericTextBox;
            tb.Value += tb.SpinnerIncrement;
        });
        /// <summary>
        /// Unlike the other handlers, this one requires the sender to be a Button before it takes
        /// its TemplatedParent.
        /// </summary>
        public static readonly RoutedEventHandler OnSpinDown = new RoutedEventHandler((object sender, RoutedEventArgs e) => {
            NumericTextBox tb = ((sender as Button).TemplatedParent) as NumericTextBox;
            tb.Value -= tb.SpinnerDecrement;
        });

        /// <summary>
        /// Defaults to a black brush; its change callback does nothing.
        /// </summary>
        public static readonly DependencyProperty ValueForegroundProperty = DependencyProperty.Register("ValueForeground", typeof(Brush), typeof(NumericTextBox), new FrameworkPropertyMetadata(Brushes.Black, OnValueForegroundPropertyChanged));

        static NumericTextBox()
        {
            // Makes WPF look up the default style keyed by the NumericTextBox type, which supplies
            // the template the routed handlers above rely on.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericTextBox), new FrameworkPropertyMetadata(typeof(NumericTextBox)));
        }

        public bool IsValid
        {
            get { return (bool)GetValue(IsValidProperty); }
            set { SetValue(IsValidProperty, value); }
        }

        public uint DecimalPlaces
        {
            get { return (uint)GetValue(DecimalPlacesProperty); }
            set { SetValue(DecimalPlacesProperty, value); }
        }

        /// <summary>
        /// Hides TextBox.Text with the property registered above; every read and write of Text
        /// inside this class goes to that property.
        /// </summary>
        public new string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// The literal strings "Infinity" and "-Infinity" skip the regex and pass through
        /// unchanged. Any other string has every match of the pattern replaced with nothing before
        /// it is stored.
        /// </summary>
        private static object TextPropertyCoerceValueCallback(DependencyObject d, object baseValue)
        {
            var value = (string)baseValue;
            if (value != "Infinity" && value != "-Infinity")
            {
                value = Regex.Replace(value, @"[^\d-+.,]+[Ee][+-]?\d+", "", RegexOptions.Compiled);
            }
            return value;
        }

        private static void TextPropertyChangedCallback(
            DependencyObject d, /* Represents the object where the property was changed */
            DependencyPropertyChangedEventArgs e) /* Provides data for DependencyPropertyChanged events */
        {
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Returns the value unchanged, so any double, including NaN and infinities, is accepted.
        /// </summary>
        private static object ValuePropertyCoerceValueCallback(DependencyObject d, object baseValue)
        {
            double value = (double)baseValue;
            
            return value;
        }

        private static void ValuePropertyChangedCallback(
            DependencyObject d, /* Represents the object where the property was changed */
            DependencyPropertyChangedEventArgs e) /* Provides data for DependencyPropertyChanged events */
        {
            // In .NET, double.Equals treats NaN as equal to NaN. A change to NaN therefore returns
            // here, as does a change that repeats the old value.
            if (e.NewValue.Equals(e.OldValue) || e.NewValue.Equals(Double.NaN))
                return;

            var ntb = d as NumericTextBox;

            // Only the displayed text is rounded; the stored Value keeps full precision. For
            // example, Value 2.675 with DecimalPlaces 1 is written to Text as Math.Round's result
            // formatted with ToString.
            double newval = Math.Round((double)e.NewValue, (int)ntb.DecimalPlaces);

            ntb.Text = newval.ToString();
        }

        protected virtual void SaveValueFromString(string text)
        {
            double newval;

            // Parses with the current culture. On success, setting Value fires the change
            // callback, which rewrites Text rounded. If the parsed number equals the current
            // Value, that callback returns early, so text such as "3.140" stays as typed.
            if (double.TryParse(text, out newval))
            {
                Value = newval;
            }
            else
            {
                // Unparseable input is thrown away by restoring Text from the unrounded Value,
                // which gives NaN's string form while Value is still unset.
                Text = Value.ToString();
            }
        }

        public string Prefix
        {
            get { return (string)GetValue(PrefixProperty); }
            set { SetValue(PrefixProperty, value); }
        }

        private static void OnPrefixPropertyChanged(
            DependencyObject d, /* Represents the object where the property was changed */
            DependencyPropertyChangedEventArgs args) /* Provides data for DependencyPropertyChanged events */
        {
            // NOP
        }

        public string Mask
        {
            get { return (string)GetValue(MaskProperty); }
            set { SetValue(MaskProperty, value); }
        }

        private static void OnMaskPropertyChanged(
            DependencyObject d, /* Represents the object where the property was changed */
            DependencyPropertyChangedEventArgs args) /* Provides data for DependencyPropertyChanged events */
        {
            // NOP
        }

        public string UnitSuffix
        {
            get { return (string)GetValue(UnitSuffixProperty); }
            set { SetValue(UnitSuffixProperty, value); }
        }

        private static void OnUnitSuffixPropertyChanged(
            DependencyObject d, /* Represents the object where the property was changed */
            DependencyPropertyChangedEventArgs args) /* Provides data for DependencyPropertyChanged events */
        {
            // NOP
        }

        public double SpinnerIncrement
        {
            get { return (double)GetValue(SpinnerIncrementProperty); }
            set { SetValue(SpinnerIncrementProperty, value); }
        }

        public double SpinnerDecrement
        {
            get { return (double)GetValue(SpinnerDecrementProperty); }
            set { SetValue(SpinnerDecrementProperty, value); }
        }

        public Brush ValueForeground
        {
            get { return (Brush)GetValue(ValueForegroundProperty); }
            set { SetValue(ValueForegroundProperty, value); }
        }

        private static void OnValueForegroundPropertyChanged(
            DependencyObject d, /* Represents the object where the property was changed */
            DependencyPropertyChangedEventArgs args) /* Provides data for DependencyPropertyChanged events */
        {
            // NOP
        }
    }

    public class NumericTextBox_MaskSuffixConverter : IValueConverter
    {
        /// <summary>
        /// Returns what follows the first "{0}" in the mask, or an empty string when there is no
        /// placeholder. For example, "{0} mm" gives " mm".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var stringValue = (string)value;
            var pos = stringValue.IndexOf("{0}");
            if (-1 == pos)
                return "";
            else
                return stringValue.Substring(pos + 3);
        }

        /// <summary>
        /// Both converters support only one-way use and throw if a binding tries to convert back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class NumericTextBox_MaskPrefixConverter : IValueConverter
    {
        /// <summary>
        /// Returns what precedes the first "{0}", or the whole mask when there is no placeholder.
        /// For example, "$ {0}" gives "$ " and "{0} mm" gives "".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var stringValue = (string)value;
            var pos = stringValue.IndexOf("{0}");
            if (-1 == pos)
                return stringValue;
            else
                return stringValue.Substring(0, pos);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class NumericTextBox_FocusAction : TargetedTriggerAction<TextBox>
    {
        /// <summary>
        /// When its trigger fires, it moves keyboard focus to the target text box and selects all
        /// of the text, so the next keystroke replaces the whole value.
        /// </summary>
        protected override void Invoke(object o)
        {
            System.Windows.Input.Keyboard.Focus(Target);
            Target.SelectAll();
        }
    }
}
