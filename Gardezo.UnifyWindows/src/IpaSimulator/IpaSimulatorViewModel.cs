/*
 * Exposes an IPASimulator and an IPADeviceModel to the simulator window through relay commands.
 * Opening a folder loads PimPal results into the simulator and caches the list it returns. The
 * connect command then picks an entry from that cache by its index. The connect command therefore
 * depends on a folder having been opened first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.ViewModels;
using WinForms = System.Windows.Forms;

namespace Gardezo.UnifyWindows.IpaSimulator
{
    public class IPASimulatorViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds the list only from the last folder opened with OK. Cancelling the folder picker
        /// keeps the earlier list. A SortedList orders the entries by key, so the indexes follow
        /// that order.
        /// </summary>
        private SortedList<string, string> m_pimPals;

        public IPASimulatorViewModel(IPASimulator simulator, IPADeviceModel deviceModel)
        {
            Simulator = simulator;
            DeviceModel = deviceModel;

            RefreshCalibrationDatesCommand = new RelayCommand(() => {
                DeviceModel.RefreshCalibrationDates();
            });

            OpenPimPalResultsFromFolderCommand = new RelayCommand(() => {
                var dialog = new WinForms.FolderBrowserDialog();
                WinForms.DialogResult result = dialog.ShowDialog();
                if (result == WinForms.DialogResult.OK) {
                    Simulator.OpenPimPalResultsFromFolder(dialog.SelectedPath);
                    m_pimPals = Simulator.GetPimPals();
                }
            });

            ConnectPimPalCommand = new RelayCommand<string>(async (index) => {
                // The command parameter must be a numeric string. int.Parse throws on any other
                // text.
                int i = int.Parse(index);

                // With no folder loaded, the user sees an alert and no connection is attempted.
                if (m_pimPals == null || m_pimPals.Count == 0) {
                    await AppResources.Popupper.Alert("Unable to connect", "Please first open PimPal results from folder", "Ok");
                    return;
                }
                // Keys[i] and Values[i] refer to the same entry, the i-th in key order, so i must
                // be less than m_pimPals.Count.
                Simulator.ConnectPimPal(m_pimPals.Keys[i], m_pimPals.Values[i]);
            });

            DisconnectPimPalCommand = new RelayCommand(() => {
                Simulator.DisconnectPimPal();
            });
        }

        public IPASimulator Simulator { get; private set; }

        public IPADeviceModel DeviceModel { get; private set; }

        public RelayCommand RefreshCalibrationDatesCommand { get; private set; }

        public RelayCommand OpenPimPalResultsFromFolderCommand { get; private set; }

        public RelayCommand<string> ConnectPimPalCommand { get; private set; }

        public RelayCommand DisconnectPimPalCommand { get; private set; }
    }
}
