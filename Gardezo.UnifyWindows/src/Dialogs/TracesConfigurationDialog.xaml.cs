/*
 * Code-behind for a dialog editing a ChannelViewModel's traces. It hides or disables the controls
 * that only apply to live sources. It restores its saved position and which of four expanders are
 * open from the application state. Later changes, including any expander opening or closing, come
 * back through DialogInfoManager's Changed event and are written to the same state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.ViewModels;

namespace Gardezo.UnifyWindows.Dialogs;

public partial class TracesConfigurationDialog : Window {
  ChannelViewModel m_vm;
  private DialogInfoManager m_dialogInfoManager;

  public TracesConfigurationDialog(ChannelViewModel vm) {
    // Subscribed before DataContext is assigned so the handler sees the first value and m_vm is
    // set.
    DataContextChanged += OnDataContextChanged;
    InitializeComponent();
    DataContext = vm;

    if (vm.LiveSource) {
      m_isVisibleCtl.Visibility = Visibility.Collapsed;
    } else {
      m_instrumentTypeCtl.Visibility = Visibility.Collapsed;
      m_instrumentModelCtl.Visibility = Visibility.Collapsed;
      m_bandCtl.Visibility = Visibility.Collapsed;
      m_stimulusTone1Panel.Visibility = Visibility.Collapsed;
      m_stimulusTone2Panel.Visibility = Visibility.Collapsed;
      m_pimResponsePanel.Visibility = Visibility.Collapsed;
      m_addButton.Visibility = Visibility.Collapsed;
      m_deleteButton.Visibility = Visibility.Collapsed;

      m_measurementTypeCtl.IsEnabled = false;
      m_timeModeCtl.IsEnabled = false;
      m_dtfRangeCtl.Visibility = Visibility.Collapsed;
      m_port1Ctl.Visibility = Visibility.Collapsed;
      m_powerRangeCtl.Visibility = Visibility.Collapsed;
      m_port2Ctl.Visibility = Visibility.Collapsed;
      m_groupCtl.Visibility = Visibility.Collapsed;
      m_traceMathCtl.Visibility = Visibility.Collapsed;
      m_cableTypePanel.Visibility = Visibility.Collapsed;

      m_powerMonitorAddRemove.Visibility = Visibility.Collapsed;
      m_powerMonitorControls.Visibility = Visibility.Collapsed;
      m_stimulusPanel.Visibility = Visibility.Collapsed;
    }

    // Restoring runs before the expander listeners are attached, so setting IsExpanded here does
    // not trigger a save.
    ApplyDialogInfo(AppResources.ConfigurationManager.AppState.TracesConfigurationDialogInfo);
    m_dialogInfoManager = new DialogInfoManager(this);
    m_dialogInfoManager.Changed += OnDialogInfoChanged;
    DependencyPropertyDescriptor.FromProperty(Expander.IsExpandedProperty,
      typeof(Expander))
      .AddValueChanged(m_measureExpander, m_dialogInfoManager.FireChangedHandler);
    DependencyPropertyDescriptor.FromProperty(Expander.IsExpandedProperty,
      typeof(Expander))
      .AddValueChanged(m_cableTypePanel, m_dialogInfoManager.FireChangedHandler);
    DependencyPropertyDescriptor.FromProperty(Expander.IsExpandedProperty,
      typeof(Expander))
      .AddValueChanged(m_powerMonitorPanel, m_dialogInfoManager.FireChangedHandler);
    DependencyPropertyDescriptor.FromProperty(Expander.IsExpandedProperty,
      typeof(Expander))
      .AddValueChanged(m_stimulusPanel, m_dialogInfoManager.FireChangedHandler);
  }
  private void ApplyDialogInfo(DialogInfo info) {
    if (info != null) {
      // Left is clamped so the whole window width stays on the virtual screen. Example: screen
      // left 0, width 1920, Width 600 and saved X 1700 give Left 1320. Top is only kept at least
      // 64 units above the bottom edge.
      Left = Math.Max(SystemParameters.VirtualScreenLeft,
        Math.Min(info.X,
          SystemParameters.VirtualScreenLeft +
          SystemParameters.VirtualScreenWidth - Width));
      Top = Math.Max(SystemParameters.VirtualScreenTop,
        Math.Min(info.Y,
          SystemParameters.VirtualScreenTop +
          SystemParameters.VirtualScreenHeight - 64));

      // Extras holds the names of the expanders that were open; any expander not listed is
      // collapsed. The HashSet constructor throws if Extras is null.
      var hash = new HashSet<string>(info.Extras);
      m_measureExpander.IsExpanded = hash.Contains(m_measureExpander.Name);
      m_cableTypePanel.IsExpanded = hash.Contains(m_cableTypePanel.Name);
      m_powerMonitorPanel.IsExpanded = hash.Contains(m_powerMonitorPanel.Name);
      m_stimulusPanel.IsExpanded = hash.Contains(m_stimulusPanel.Name);
    } else
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
  }

  /// <summary>
  /// Rebuilds Extras from the four expanders' current states, replacing whatever Extras the
  /// incoming info carried, then stores the whole info as the saved state for the next opening.
  /// </summary>
  private void OnDialogInfoChanged(object sender, DialogInfo e) {
    var extras = new List<string>();
    if (m_measureExpander.IsExpanded)
      extras.Add(m_measureExpander.Name);
    if (m_cableTypePanel.IsExpanded)
      extras.Add(m_cableTypePanel.Name);
    if (m_powerMonitorPanel.IsExpanded)
      extras.Add(m_powerMonitorPanel.Name);
    if (m_stimulusPanel.IsExpanded)
      extras.Add(m_stimulusPanel.Name);
    e.Extras = extras;

    AppResources.ConfigurationManager.AppState.TracesConfigurationDialogInfo = e;
  }

  /// <summary>
  /// Keeps m_vm matching DataContext; the cast throws if a non-ChannelViewModel is assigned.
  /// </summary>
  private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
    m_vm = (ChannelViewModel)e.NewValue;
  }
}
