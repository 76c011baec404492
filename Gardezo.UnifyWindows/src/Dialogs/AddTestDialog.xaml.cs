/*
 * Shows a fixed-width window bound to an AddTestViewModel, places it at the position last saved in
 * AppState.AddTestDialogInfo, and writes later position changes back to that same slot through a
 * DialogInfoManager. The Add and Cancel buttons both only close the window, and the help button
 * shows or hides a right-hand panel by changing the window's width.
 */
using System;
using System.Windows;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.ViewModels;

namespace Gardezo.UnifyWindows.Dialogs
{
    public partial class AddTestDialog : Window
    {
        public AddTestDialog(AddTestViewModel vm)
        {
            m_isHelpShowing = false;
            InitializeComponent();
            this.DataContext = vm;
            // The width is fixed at 400 before ApplyDialogInfo runs, because the horizontal clamp
            // there subtracts this.Width from the right edge of the virtual screen.
            this.Width = this.MaxWidth = this.MinWidth = 400;
            m_helpButton.Click += HandleHelpButton;
            m_addTestButton.Click += (s, e) => this.Close();
            m_cancelButton.Click += (s, e) => this.Close();

            ApplyDialogInfo(AppResources.ConfigurationManager.AppState.AddTestDialogInfo);
            // The Changed handler is attached only after the initial placement has been applied.
            m_dialogInfoManager = new DialogInfoManager(this);
            m_dialogInfoManager.Changed += OnDialogInfoChanged;
        }

        private void ApplyDialogInfo(DialogInfo info)
        {
            if (info != null) {
                // Clamps the saved X so the whole window stays on the virtual screen. For example,
                // with a screen at 0 and 1920 wide, a width of 400 and a saved X of 1800,
                // min(1800, 1520) gives 1520.
                this.Left = Math.Max(SystemParameters.VirtualScreenLeft, Math.Min(info.X, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - this.Width));
                // Clamps the saved Y so at least 64 units stay above the bottom of the virtual
                // screen. For example, with a height of 1080 and Y = 1200, the result is 1016.
                this.Top = Math.Max(SystemParameters.VirtualScreenTop, Math.Min(info.Y, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 64));
            } else {
                this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }
        }

        private void OnDialogInfoChanged(object sender, DialogInfo e)
        {
            AppResources.ConfigurationManager.AppState.AddTestDialogInfo = e;
        }

        private DialogInfoManager m_dialogInfoManager;
        private bool m_isHelpShowing;

        /// <summary>
        /// The flag starts false, so the first click shows the panel. Column 1 goes to one star,
        /// and the window is locked at 778. The next click reverses this and locks the window back
        /// at 400.
        /// </summary>
        private void HandleHelpButton(object s, RoutedEventArgs e)
        {
            if (m_isHelpShowing) {
                this.m_grid.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Star);
                this.m_rightPanel.Visibility = Visibility.Collapsed;
                this.Width = this.MaxWidth = this.MinWidth = 400;
            } else {
                this.m_grid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                this.m_rightPanel.Visibility = Visibility.Visible;
                this.Width = this.MaxWidth = this.MinWidth = 778;
            }
            m_isHelpShowing = !m_isHelpShowing;
        }
    }
}
