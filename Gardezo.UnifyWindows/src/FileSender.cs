/*
 * Hands a file to another application by showing the Windows "Open with" chooser for it. The check
 * on the major OS version decides between the shell32 SHOpenWithDialog call and launching
 * shell32's OpenAs_RunDLL through rundll32.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Gardezo.UnifyShared.Interfaces;

namespace Gardezo.UnifyWindows
{
    public class FileSender : IFileSender
    {
        /// <summary>
        /// Marshalled layout of the shell's open-as info block. The strings are passed as wide
        /// (UTF-16) pointers and the flags as a 32-bit integer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct OPENASINFO
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string cszFile;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string cszClass;

            [MarshalAs(UnmanagedType.I4)]
            public OPEN_AS_INFO_FLAGS oaifInFlags;
        }

        [Flags]
        enum OPEN_AS_INFO_FLAGS
        {
            OAIF_ALLOW_REGISTRATION = 0x00000001,
            OAIF_REGISTER_EXT = 0x00000002,
            OAIF_EXEC = 0x00000004,
            OAIF_FORCE_REGISTRATION = 0x00000008,
            OAIF_HIDE_REGISTRATION = 0x00000020,
            OAIF_URL_PROTOCOL = 0x00000040,
            OAIF_FILE_IS_URI = 0x00000080,
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHOpenWithDialog(IntPtr hWndParent, ref OPENASINFO oOAI);

        static void OpenAs(string fileName)
        {
            // Major version 6 and above has SHOpenWithDialog. Older systems take the rundll32
            // route.
            if (System.Environment.OSVersion.Version.Major > 5) // Win Vista / W7 / W8
            {
                IntPtr hWnd = IntPtr.Zero;
                var window = new WindowInteropHelper(Application.Current.MainWindow);
                hWnd = window.Handle;

                OPENASINFO info = new OPENASINFO();
                info.cszFile = fileName;
                info.cszClass = String.Empty;
                // The flags let the user pick an application for the file and then run it on the
                // file. The empty class means no file type is supplied.
                info.oaifInFlags = OPEN_AS_INFO_FLAGS.OAIF_ALLOW_REGISTRATION | OPEN_AS_INFO_FLAGS.OAIF_EXEC;

                // The dialog is owned by the main window. The returned HRESULT is not checked.
                SHOpenWithDialog(hWnd, ref info);
            }
            else // Win XP (Untested)
            {
                string winDir = System.Environment.GetFolderPath(Environment.SpecialFolder.System);
                string strRunDll = System.IO.Path.Combine(winDir, "shell32.dll");
                // The file name is appended unquoted to the rundll32 argument string.
                strRunDll += ",OpenAs_RunDLL " + fileName;

                // The process handle is released at once; the method does not wait for the chooser
                // to close.
                using (var p = System.Diagnostics.Process.Start("rundll32.exe", strRunDll))
                { };
            }
        }

        public void Send(string type, string fileName, string title)
        {
            // Only fileName is used. The type and title are ignored.
            OpenAs(fileName);
        }
    }
}
