/*
 * Declares an attached boolean IsValid property, default true, that any UIElement can carry and
 * that is read or set through the static accessors below.
 */
using System.Windows;

namespace Gardezo.UnifyWindows
{
    public class Validity
    {
        public static readonly DependencyProperty IsValidProperty = DependencyProperty.RegisterAttached("IsValid", typeof(bool), typeof(Validity), new PropertyMetadata(true));
        public static void SetIsValid(UIElement element, bool value) => element.SetValue(IsValidProperty, value);
        public static bool GetIsValid(UIElement element) => (bool)element.GetValue(IsValidProperty);
    }
}
