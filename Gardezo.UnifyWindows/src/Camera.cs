/*
 * Gives image selection through the standard WPF open-file dialog, run on the UI thread through
 * the dispatcher that the constructor receives. Taking a photo is not available and always throws.
 */
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Interfaces;
using Microsoft.Win32;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Gardezo.UnifyWindows
{
    public class Camera : ICamera
    {
        Dispatcher m_dispatcher;

        public Camera(Dispatcher dispatcher)
        {
            m_dispatcher = dispatcher;
        }

        /// <summary>
        /// Callers get a NotSupportedException thrown at once, not a faulted task.
        /// </summary>
        public Task<string?> TakePhoto()
        {
            throw new NotSupportedException();
        }

        public Task<string?> ChoosePhoto()
        {
            // The pool thread blocks inside Dispatcher.Invoke until the dialog closes. The
            // returned task completes only after the user picks a file or cancels.
            return Task.Run<string?>(() =>
            {
                string? filename = null;

                m_dispatcher.Invoke(() =>
                {
                    // m_dispatcher.Invoke not to show a dialog on a backgroud thread
                    var fileDialog = new OpenFileDialog();
                    fileDialog.Title = Strings.T("FileOperation_Open");
                    fileDialog.Multiselect = false;
                    fileDialog.Filter = $"{Strings.T("ImageFiles")} (*.jpg, *.jpeg, *.png)|*.jpg;*.jpeg;*.png|{Strings.T("AllFiles")} (*.*)|*.*";

                    // The dialog is modal to the main window. If the user cancels, filename stays
                    // null and the task yields null.
                    if (fileDialog.ShowDialog(Application.Current.MainWindow) == true)
                    {
                        filename = fileDialog.FileName;
                    }
                });

                return filename;
            });
        }
    }
}
