using System.Diagnostics;
using Gardezo.UnifyShared.Interfaces;

namespace Gardezo.UnifyWindows
{
    public class UriHandler : IUriHandler
    {
        public void OpenUri(System.Uri uri)
        {
            var sInfo = new ProcessStartInfo(uri.AbsoluteUri)
            {
                // Explicitly specify to use the shell... letting it use the default can
                // lead to firefox being used which is awesome, unless also running odin
                // in which case firefox will often open a new tab in the original
                // already-running firefox instance which isn't what we want.
                UseShellExecute = true
            };
            using var p = Process.Start(sInfo);
        }
    }
}
