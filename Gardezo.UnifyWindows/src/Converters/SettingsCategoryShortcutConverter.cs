using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.ViewModels;
using Gardezo.UnifyWindows.SettingsPanels;

namespace Gardezo.UnifyWindows.Converters
{
    /// <summary>
    /// Maps a settings category to its panel, building each panel type once per converter instance.
    /// </summary>
    public class SettingsCategoryShortcutConverter : IValueConverter
    {
        /// <summary>
        /// Per instance, unlike the navigation cache, so two converter resources each build their
        /// own panels.
        /// </summary>
        private Dictionary<SettingsPanelType, Control> m_viewCache;

        public SettingsCategoryShortcutConverter()
        {
            m_viewCache = new Dictionary<SettingsPanelType, Control>();    
        }

        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        /// <param name="value">The value produced by the binding source.</param><param name="targetType">The type of the binding target property.</param><param name="parameter">The converter parameter to use.</param><param name="culture">The culture to use in the converter.</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            // Any value other than a CategoryShortcut becomes null here, and reading PanelType
            // then throws NullReferenceException.
            var category = value as SettingsViewModel.CategoryShortcut;

            // Create the associated service control view all at once and cache it; views are constant once generated.
            Control view;
            // Keyed by panel type, so two categories with the same type share one panel.
            if (!m_viewCache.TryGetValue(category.PanelType, out view))
            {
                view = CreatePanelControl(category.PanelType);
                m_viewCache.Add(category.PanelType, view);
            }

            return view;
        }

        private Control CreatePanelControl(SettingsPanelType panelType)
        {
            switch (panelType)
            {
                case SettingsPanelType.About:
                    return new AboutSettingsPanel();
                case SettingsPanelType.Account:
                    return new AccountSettingsPanel();
                case SettingsPanelType.General:
                    return new GeneralSettingsPanel();
                case SettingsPanelType.Reports:
                    return new ReportsSettingsPanel();
                case SettingsPanelType.Units:
                    return new UnitsSettingsPanel();
                default:
                    // Unknown panel types get a white label naming the type, and that label is
                    // cached like a real panel.
                    return new System.Windows.Controls.Label() { Content = $"Empty {panelType.ToString()} Settings Panel", Foreground = System.Windows.Media.Brushes.White };
            }
        }

        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        /// <param name="value">The value that is produced by the binding target.</param><param name="targetType">The type to convert to.</param><param name="parameter">The converter parameter to use.</param><param name="culture">The culture to use in the converter.</param>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
