/*
 * Turns a navigation page shortcut into the control that shows that page, creating each control on
 * first request and returning the same instance afterwards. The cache is a public static
 * dictionary, so it is shared by every converter instance and lasts for the process. The page type
 * chooses which view is built.
 */
using Gardezo.UnifyShared.ViewModels;
using Gardezo.UnifyWindows.Views;
using Gardezo.UnifyWindows.Views.Calibration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace Gardezo.UnifyWindows.Converters
{
    public class NavigationPageShortcutConverter :  IValueConverter
    {
        public static Dictionary<NavigationViewModel.PageShortcut, Control> Views =
            new Dictionary<NavigationViewModel.PageShortcut, Control>();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            // A value that is not a PageShortcut throws InvalidCastException here.
            var shortcut = (NavigationViewModel.PageShortcut)value;

            // Create the associated control view all at once and cache it; views are constant once generated.
            if (!Views.TryGetValue(shortcut, out Control view))
            {
                view = CreateControl(shortcut);
                // Keys are compared with the shortcut's own equality, so two distinct shortcut
                // objects share a view only if they compare equal.
                Views.Add(shortcut, view);
            }

            return view;
        }

        private Control CreateControl(NavigationViewModel.PageShortcut shortcut)
        {
            switch (shortcut.PageType)
            {
                case NavigationViewModel.PageType.Settings:
                    return new SettingsView();
                case NavigationViewModel.PageType.Devices:
                    return new DevicesView();
                case NavigationViewModel.PageType.Test:
                    // Test pages carry a mode, so the shortcut must be a TestPageShortcut or this
                    // cast throws.
                    var info = (NavigationViewModel.TestPageShortcut)shortcut;
                    return new ModeView(info.Mode);
                case NavigationViewModel.PageType.Notifications:
                    return new NotificationsView();
                case NavigationViewModel.PageType.Report:
                    return new ReportView();
                case NavigationViewModel.PageType.Stimulus:
                    return new StimulusView();
                case NavigationViewModel.PageType.Calibration:
                    return new CalibrationView();
                default:
                    // The exception leaves Convert before Views.Add, so nothing is cached for that
                    // shortcut.
                    throw new ArgumentException(string.Format("Unsupported page type: {0}", shortcut.PageType), "shortcut");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
