/*
 * Opens a file with the default application for its type through the Windows shell; the type
 * argument is ignored.
 */
using Gardezo.UnifyShared.Interfaces;
using System.Diagnostics;

namespace Gardezo.UnifyWindows
{
    public class FileViewer : IFileViewer
    {
        public void View(string type, string fileName)
        {
            var startInfo = new ProcessStartInfo(fileName);
            startInfo.UseShellExecute = true;
            // Disposing releases only the process handle; the launched application keeps running.
            using (var p = Process.Start(startInfo))
            { };
        }
    }
}
