/*
 * Lets a click on the already-selected tag clear the selection. The press notes that the tag was
 * selected, and the release sets the list's selection to null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Gardezo.UnifyShared.ViewModels;

namespace Gardezo.UnifyWindows.Views
{
    /// <summary>
    /// Interaction logic for TagsBarView.xaml
    /// </summary>
    public partial class TagsBarView : UserControl
    {
        /// <summary>
        /// True only between a press on the currently selected tag and the next release.
        /// </summary>
        private bool m_deselect;

        public TagsBarView()
        {
            InitializeComponent();
            m_deselect = false;
        }

        private void OnTagMouseDown(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement).DataContext is TagViewModel tag &&
                tag.Equals(m_tagsListView.SelectedItem))
            {
                m_deselect = true;
            }
        }

        private void OnTagMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (m_deselect)
            {
                m_tagsListView.SelectedItem = null;
                m_deselect = false;
            }
        }
    }
}
