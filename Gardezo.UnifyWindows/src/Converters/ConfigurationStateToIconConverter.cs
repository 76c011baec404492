/*
 * Chooses a notification icon for a ConfigurationState by looking up a fixed key in the
 * application's resources, for one-way bindings. Good yields null so no icon shows, and an
 * unlisted state throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Gardezo.UnifyShared.Enums;

namespace Gardezo.UnifyWindows.Converters;

public class ConfigurationStateToIconConverter : IValueConverter {

  public object Convert(object value, Type targetType, object parameter,
    CultureInfo culture) {
    // The value is unboxed directly. A null value throws NullReferenceException and a boxed value
    // of another type throws InvalidCastException before any case is tested.
    switch ((ConfigurationState)value) {
      case ConfigurationState.Good:
        return null;
      case ConfigurationState.Warning:
        return Application.Current.Resources["iconNotifyWarning"];
      case ConfigurationState.FeatureLockError:
        return Application.Current.Resources["iconNotifyDenied"];
      case ConfigurationState.Error:
        return Application.Current.Resources["iconNotifyError"];
      default:
        throw new ArgumentOutOfRangeException("Unknown Configuration State");
    }
  }

  public object ConvertBack(object value, Type targetType, object parameter,
  CultureInfo culture) {
    throw new NotSupportedException();
  }
}
