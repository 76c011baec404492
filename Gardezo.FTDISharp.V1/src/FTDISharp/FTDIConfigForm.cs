/*
 * Lets the user pick a connected FTDI device by serial number, type a new serial and optionally
 * choose a configuration file, then writes the change through FTDIUtil. The device list is rebuilt
 * when the form is shown and every two seconds by the timer, which stops on closing. The Apply
 * button's enabled state doubles as the pending-changes flag: edits and file selection set it, and
 * a successful Apply clears it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace Gardezo.FTDISharp
{
    public partial class FTDIConfigForm : Form
    {
        /// <summary>
        /// This is the Windows Forms timer, so Tick runs on the UI thread and can update the combo
        /// box directly.
        /// </summary>
        private Timer m_timer = new Timer();
        public FTDIConfigForm()
        {
            InitializeComponent();

            m_timer.Tick += new EventHandler(OnTimerTick);
            m_timer.Interval = 2000;
        }

        void OnTimerTick(object sender, EventArgs e)
        {
            UpdateDevices();
        }

        /// <summary>
        /// Rebuilds the combo box from the current device list and keeps the earlier selection if
        /// that serial is still present. Devices with no serial appear as "Unknown". With no
        /// devices the list is left empty and nothing is selected.
        /// </summary>
        void UpdateDevices()
        {
            string selectedDev = (string)m_devCB.SelectedItem;
            List<string> devInfo = new List<string>();
            foreach (FTDIUtil.DeviceInfo info in FTDIUtil.GetDeviceList())
            {
                if (String.IsNullOrEmpty(info.SerialNumber))
                    devInfo.Add("Unknown");
                else
                    devInfo.Add(info.SerialNumber);
            }

            m_devCB.Items.Clear();

            if (devInfo.Count > 0)
            {
                m_devCB.Items.AddRange(devInfo.ToArray());

                // try to select the previously selected device
                // or select first one if not found
                if (!String.IsNullOrEmpty(selectedDev) && m_devCB.Items.Contains(selectedDev))
                    m_devCB.SelectedItem = selectedDev;
                else
                    m_devCB.SelectedIndex = 0;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            UpdateDevices();

            // Disabled after the first population so the form opens with no pending changes.
            m_applyBtn.Enabled = false;
            m_timer.Start();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            m_timer.Stop();
        }

        bool HasChanged
        {
            get { return m_applyBtn.Enabled; }
        }

        void Apply()
        {
            try
            {
                // capitalize SN
                string newSN = m_snTB.Text.Trim().ToUpper();
                string selectedSN = (string)m_devCB.SelectedItem;

                if (String.IsNullOrEmpty(selectedSN))
                    return;

                // Without a config file only the serial is written. With a file, ConfigureFTDI
                // gets the path and newSN, which may be empty, and null for the other three
                // arguments.
                if (String.IsNullOrEmpty(m_confFileTB.Text))
                {
                    // cannot write an empty string to a device
                    if (String.IsNullOrEmpty(newSN))
                        return;

                    FTDIUtil.SetSerialNumber(selectedSN, newSN);
                }
                else
                {
                    FTDIUtil.ConfigureFTDI(selectedSN, m_confFileTB.Text,
                        newSN, null, null, null);
                }

                // Only reached when nothing threw and no early return happened, so those cases
                // leave Apply enabled.
                m_applyBtn.Enabled = false;
                UpdateDevices();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
            }
        }

        void OnOkBtnClick(object sender, EventArgs e)
        {
            // apply before closing
            if (HasChanged)
                Apply();

            // Closes even if Apply returned early or showed an error.
            Close();
        }

        void OnSelectFileBtnClick(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.Filter = "FTDI configurations (*.xml)|*.xml|All files|*.*";
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                m_confFileTB.Text = dlg.FileName;
                m_applyBtn.Enabled = true;
            }
        }

        void OnCancelBtnClick(object sender, EventArgs e)
        {
            Close();
        }

        void OnApplyBtnClick(object sender, EventArgs e)
        {
            Apply();
        }

        void OnSNTBChanged(object sender, EventArgs e)
        {
            m_applyBtn.Enabled = true;
        }

        void OnDevCBChanged(object sender, EventArgs e)
        {
        }
    }
}
