/*
 * Event data naming a drive plus Cancel and HookQueryRemove flags that handlers can set; the
 * defaults are an empty drive and both flags false.
 */
using System;
using System.Windows.Forms;
using System.Management;
using Gardezo.Platform;

namespace Gardezo.UtilityCommon
{
    public class DriveDetectorEventArgs : EventArgs
    {
        public bool Cancel;
        public string Drive;
        public bool HookQueryRemove;

        public DriveDetectorEventArgs()
        {
            Cancel = false;
            Drive = "";
            HookQueryRemove = false;
        }
    }
}
