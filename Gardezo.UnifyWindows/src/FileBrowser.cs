/*
 * Runs the platform save and open file dialogs for FileRequest objects and returns FileResult
 * objects. A save copies a prepared temporary file to the chosen path. An open returns a result
 * that reads the chosen file on demand. Both dialogs pick their starting folder with
 * SetInitialDirectory, which uses the request's Directory or else DefaultDirectory, whichever
 * exists first. Both are shown through ShowDialog, which retries once with no initial directory if
 * the dialog rejects it. Cancelling ends in a cancelled task either way.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Gardezo.GettextSharp;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Interfaces;
using Microsoft.Win32;

namespace Gardezo.UnifyWindows
{
    public class FileBrowser : IFileBrowser
    {
        /// <summary>
        /// Only names the saved file. Open throws, because the save result carries no readable
        /// stream.
        /// </summary>
        class SaveFileResult : FileResult
        {
            public SaveFileResult(string path)
            {
                FileName = Path.GetFileName(path);
                Directory = Path.GetDirectoryName(path);
            }

            public override Stream Open()
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Keeps the full path, so Open can read the chosen file later. Each call opens a new
        /// read-only stream that the caller must dispose.
        /// </summary>
        class OpenFileResult : FileResult
        {
            string path;

            public OpenFileResult(string path)
            {
                this.path = path;

                FileName = Path.GetFileName(path);
                Directory = Path.GetDirectoryName(path);
            }

            public override Stream Open()
            {
                return File.OpenRead(path);
            }
        }

        /// <summary>
        /// The data to save must already be in request.TemporaryFileName. The dialog only picks the
        /// destination, and the suggested name is the temporary file's own name.
        /// </summary>
        public async Task<FileResult> SaveFile(FileRequest request)
        {
            var dialog = new SaveFileDialog();
            dialog.Title = request.Title;
            SetInitialDirectory(dialog, request);
            dialog.FileName = Path.GetFileName(request.TemporaryFileName);
            if (request.FileExtension != null)
            {
                // For FileExtension ".txt" and description "Text", the filter becomes "Text
                // (*.txt)|*.txt|" followed by the translated all-files entry. DefaultExt with
                // AddExtension appends ".txt" when the user types a bare name.
                dialog.Filter = $"{request.FileExtensionDescription} (*{request.FileExtension})|*{request.FileExtension}|{Strings.T("AllFiles")} (*.*)|*.*";
                dialog.DefaultExt = request.FileExtension;
                dialog.AddExtension = true;
            }

            if (ShowDialog(dialog) == true)
            {
                using (Stream sourceStream = File.OpenRead(request.TemporaryFileName))
                using (Stream destinationStream = File.Open(dialog.FileName, FileMode.Create, FileAccess.Write))
                {
                    await sourceStream.CopyToAsync(destinationStream);
                }
                // The temporary file is deleted only after a full copy. If the copy throws, it
                // stays on disk.
                File.Delete(request.TemporaryFileName);

                return new SaveFileResult(dialog.FileName);
            }
            else
            {
                // The exception is thrown inside the async method, so callers see a cancelled
                // task.
                throw new TaskCanceledException();
            }
        }

        public Task<FileResult> OpenFile(FileRequest request)
        {
            var dialog = new OpenFileDialog();
            dialog.Title = request.Title;
            SetInitialDirectory(dialog, request);
            dialog.Multiselect = false;
            if (request.FileExtension != null)
            {
                dialog.Filter = $"{request.FileExtensionDescription} (*{request.FileExtension})|*{request.FileExtension}|{Strings.T("AllFiles")} (*.*)|*.*";
            }

            if (ShowDialog(dialog) == true)
            {
                return Task.FromResult<FileResult>(new OpenFileResult(dialog.FileName));
            }
            else
            {
                // A token already cancelled yields a task in the Canceled state, matching
                // SaveFile's cancel outcome.
                return Task.FromCanceled<FileResult>(new CancellationToken(true));
            }
        }

        static void SetInitialDirectory(FileDialog dialog, FileRequest request)
        {
            // A missing, blank or invalid Directory falls back to DefaultDirectory. If neither
            // exists, the dialog keeps its own default folder.
            string? directory = GetExistingDirectory(request.Directory) ?? GetExistingDirectory(request.DefaultDirectory);
            if (directory != null)
            {
                dialog.InitialDirectory = directory;
            }
        }

        static string? GetExistingDirectory(string? directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                return null;
            }

            try
            {
                // Malformed paths or denied access are caught below and treated as "no directory",
                // so a bad request path never stops the dialog from opening.
                return System.IO.Directory.Exists(directory) ? directory : null;
            }
            catch (Exception e) when (e is ArgumentException or
                                          IOException or
                                          NotSupportedException or
                                          UnauthorizedAccessException)
            {
                return null;
            }
        }

        static bool? ShowDialog(FileDialog dialog)
        {
            try
            {
                // Returns true when the user confirms, and false or null otherwise. Callers test
                // for == true.
                return dialog.ShowDialog();
            }
            catch (ArgumentException)
            when (!string.IsNullOrWhiteSpace(dialog.InitialDirectory))
            {
                //Wine doesn't honor InitialDirectory in Windows style format
                dialog.InitialDirectory = string.Empty;
                // The retry happens only when an initial directory was set. A second
                // ArgumentException is passed on to the caller.
                return dialog.ShowDialog();
            }
        }
    }
}
