/*
 * Serves the report and trace export calls, and adds lookup and validation helpers. SaveReport and
 * PrintReport write the report to a temp file and give Blob that file plus a callback that deletes
 * it. PrintTrace finds the trace's view models, renders the plot on the main thread dispatcher and
 * streams the PNG bytes from memory. The remaining helpers either throw when a device or trace is
 * missing or add error strings to a list.
 */
using GalaSoft.MvvmLight.Messaging;
using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.Report.Version2;
using Gardezo.UnifyApi;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.ViewModels;
using OxyPlot;
using System;
using System.Collections.Generic;
using System.IO;
using DeviceModel = Gardezo.UnifyShared.Models.DeviceModel;
using PortModel = Gardezo.UnifyShared.Models.PortModel;

namespace Gardezo.UnifyShared.Api
{
    public partial class UnifyApiServer : Server
    {
        #region Report APIs
        public override IStreamSource<byte[]> SaveReport(string connectionId)
        {
            // A new GUID in the name keeps concurrent saves from writing to the same temp file.
            string tempFileName = Path.Combine(AppResources.TempDirectory, Guid.NewGuid().ToString() + ".zip");
            AppResources.ReportModel.Save(tempFileName);
            return Blob.UploadFromFile(tempFileName, new Dictionary<string, string> { { "content-type", "application/zip" } },
                () => File.Delete(tempFileName));
        }

        public override IStreamSource<byte[]> PrintReport(string connectionId)
        {
            string fileName = Path.Combine(AppResources.TempDirectory, Guid.NewGuid().ToString() + ".pdf");
            AppResources.ReportModel.GenerateTestReport(fileName);
            return Blob.UploadFromFile(fileName, new Dictionary<string, string> { { "content-type", "application/pdf" } },
                () => File.Delete(fileName));
        }

        public override IStreamSource<byte[]> PrintTrace(string connectionId, string traceId, int width, int height)
        {
            byte[] data = null;
            // Blocking on the dispatcher call means data is filled in before the stream is built.
            AppResources.MainThreadDispatcher.Invoke(() =>
            {
                // Item4 is the TraceViewModel; GetViewModels throws if traceId matches no trace.
                PlotModel model = GetViewModels(traceId).Item4.Model.PrintVersion(true, null);
                data = Bundle.CreatePlot(new List<PlotModel> { model }, width, height);
            }).GetAwaiter().GetResult();
            IDictionary<string, string> headers = new Dictionary<string, string> { { "content-type", "image/png" } };
            // The PNG is held in memory, so there is no temp file to delete and no cleanup
            // callback.
            return Blob.UploadFromStream(new MemoryStream(data), headers, null);
        }
        #endregion
        #region Utility
        /// <summary>
        /// Searches every shortcut's mode, then its channels, then their traces, and returns the
        /// first match, so a duplicated id resolves to the earliest one in that order.
        /// </summary>
        private (NavigationViewModel.PageShortcut, ModeViewModel, ChannelViewModel, TraceViewModel) GetViewModels(string traceId)
        {
            foreach (NavigationViewModel.TestPageShortcut testPageShortcut in AppResources.NavigationViewModel.TestPageShortcuts)
            {
                ModeViewModel modeVM = testPageShortcut.Mode;
                foreach (ChannelViewModel channelVM in modeVM.Channels)
                {
                    foreach (TraceViewModel traceVM in channelVM.Traces)
                    {
                        if (traceVM.Model.Id == traceId)
                        {
                            return (testPageShortcut, modeVM, channelVM, traceVM);
                        }
                    }
                }
            }
            throw new Exception("The trace with id " + traceId + " does not exist");
        }

        /// <summary>
        /// Appends to errors instead of throwing, so a caller can gather every missing property
        /// before reporting.
        /// </summary>
        private void GenerateErrorIfNull(string propertyName, bool hasValue, List<string> errors)
        {
            if (!hasValue)
            {
                errors.Add("Property " + propertyName + " can not be null");
            }
        }
        private DeviceModel GetDeviceModel(string serialNumber)
        {
            if (m_deviceManager.Devices.TryGetValue(serialNumber, out DeviceModel ret)) return ret;
            throw new ArgumentException("Device '" + serialNumber + "' not found.");
        }

        /// <summary>
        /// Checks the limit versions of a trace's limits: a given version must be numbers joined by
        /// dots ("2", "1.3"). One error per malformed version.
        /// </summary>
        private List<string> CheckLimitVersionString(IList<TraceLimit> traceLimits)
        {
            var errors = new List<string>();
            // A null list counts as empty, and a null entry yields a null version, so it is
            // skipped.
            foreach (var traceLimit in traceLimits ?? new List<TraceLimit>())
            {
                var version = traceLimit?.LimitVersion;
                // Null or empty versions are allowed; "2" and "1.3" match, while "1.", ".3" and
                // "v2" fail.
                if (!string.IsNullOrEmpty(version) && !System.Text.RegularExpressions.Regex.IsMatch(version, @"^\d+(\.\d+)*$"))
                {
                    errors.Add($"Limit {traceLimit.Limit?.Id}: '{version}' is not a valid limit version.");
                }
            }
            return errors;
        }
        #endregion
    }
}
