using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Windows.Forms;

namespace Gardezo.UtilityCommon
{
    /// <summary>
    /// This class was designed to receive system messages about plug and play
    /// device changes or about volume changes.  Its primary function is to create
    /// an invisible window that can receive messages from Windows.  This window
    /// will remain active and listen to Windows events in addition to whatever
    /// window is active.
    /// </summary>
    public class USBDetector : Form
    {
        /// <summary>
        /// Structure for information about changes to USB device paths
        /// </summary>
        // Nested Types
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcc_name;
        }
        /// <summary>
        /// Information about changes to USB device paths
        /// </summary>
        public struct DEV_BROADCAST_HANDLE
        {
            public int dbch_size;
            public int dbch_devicetype;
            public int dbch_reserved;
            public nint dbch_handle;
            public nint dbch_hdevnotify;
            public Guid dbch_eventguid;
            public long dbch_nameoffset;
            public byte dbch_data;
            public byte dbch_data1;
        }

        /// <summary>
        /// Structure for information about changes to devices that use ports
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DEV_BROADCAST_PORT
        {
            public int dbcp_size;
            public int dbcp_devicetype;
            public int dbcp_reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcp_name;
        }

        // Source from http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winui/winui/windowsuserinterface/windowing/windowreference/windowmessages/wm_devicechange.asp

        private const int BROADCAST_QUERY_DENY = 0x424D5144; // Return this value to deny a query.
        private const int WM_DEVICECHANGE = 0x0219;        // device change event

        /// <summary>
        /// Event that indicates completion of configuration changes
        /// </summary>
        private const int DBT_DEVNODES_CHANGED = 0x0007;
        /// <summary>
        /// Device arrival event
        /// </summary>
        private const int DBT_DEVICEARRIVAL = 0x8000;  // system detected a new device
        /// <summary>
        /// Request about whether a device can be removed
        /// </summary>
        private const int DBT_DEVICEQUERYREMOVE = 0x8001;  // Preparing to remove (any app can cancel).
        /// <summary>
        /// Device has been removed
        /// </summary>
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004; // removed 
        // device type
        /// <summary>
        /// Device events that use device interfaces
        /// </summary>
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        /// <summary>
        /// Device events that use file handles
        /// </summary>
        private const int DBT_DEVTYP_HANDLE = 6;
        /// <summary>
        /// Device event that uses OEM Information. Cannot be used for filtering.
        /// </summary>
        private const int DBT_DEVTYP_OEM = 0x00000000;
        /// <summary>
        /// Device events that use ports
        /// </summary>
        private const int DBT_DEVTYP_PORT = 3;
        /// <summary>
        /// Device events that use logical volumes
        /// </summary>
        private const int DBT_DEVTYP_VOLUME = 2;

        /// <summary>
        /// USB Device change event.
        /// </summary>
        public event USBDetectorEventHandler DeviceAdded;
        /// <summary>
        /// USB Device removal event.
        /// </summary>
        public event USBDetectorEventHandler DeviceRemoved;
        /// <summary>
        /// USB Device property change event.
        /// </summary>
        public event EventHandler DevicesChanged;

        #region Constructor and Forms creation

        /// <summary>
        /// Default constructor that creates an unmoveable window with no border
        /// that remains hidden from the system
        /// </summary>
        public USBDetector()
        {
            // The events are raised from the hidden form's message loop, so the detector must be
            // created on a thread that pumps messages.
            var messagingForm = new USBDetectorForm(this);
            messagingForm.Show();
        }

        #endregion

        #region Inner class
        private class USBDetectorForm : Form
        {
            private USBDetector m_detector;

            public USBDetectorForm(USBDetector detector)
            {
                m_detector = detector;
                MinimizeBox = false;
                MaximizeBox = false;
                ShowInTaskbar = false;
                ShowIcon = false;
                FormBorderStyle = FormBorderStyle.None;
                Load += new EventHandler(Load_Form);
            }

            /// <summary>
            /// Make the form of minimum size and invisible
            /// </summary>
            private void Load_Form(object sender, EventArgs e)
            {
                // Hiding the form in Load keeps the window handle alive for WM_DEVICECHANGE while
                // nothing shows on screen.
                Visible = false;
                Size = new Size(5, 5);
            }

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                // Every message this window receives is forwarded to the detector's WndProc for
                // device-change handling.
                m_detector?.WndProc(ref m); // pass message to detector
            }
        }

        #endregion

        #region Event handler methods

        public delegate void USBDetectorEventHandler(string name);

        /// <summary>
        /// Method that receives window messages.
        /// </summary>
        [SupportedOSPlatform("WINDOWS")]
        protected override void WndProc(ref Message m)
        {
            // Code adapated From http://msdn.microsoft.com/library/default.asp?url=/library/en-us/devio/base/detecting_media_insertion_or_removal.asp
            var rawName = "";

            if (m.Msg == WM_DEVICECHANGE)
            { // WParam contains the service provider event that has occured
                // The event code sits in the low bits of WParam. Codes not listed below, including
                // DBT_DEVICEQUERYREMOVE, are ignored and never denied.
                switch (m.WParam.ToInt32())
                {
                    case DBT_DEVNODES_CHANGED:
                        // Handlers run on a thread-pool thread, so subscribers must marshal back
                        // to the UI thread before they touch controls.
                        ThreadPool.QueueUserWorkItem((_) =>
                        {
                            var evt = DevicesChanged;
                            evt?.Invoke(this, EventArgs.Empty);
                        });
                        break;
                    case DBT_DEVICEARRIVAL:
                        // LParam contains the pointer to the structure indicating which device was added
                        int devType = Marshal.ReadInt32(m.LParam, 4);
                        if (devType == DBT_DEVTYP_DEVICEINTERFACE)
                        { //  Verify that the device is what we are expecting
                            // The structure is read only after its device type is confirmed, so
                            // the LParam layout matches this struct.
                            var vDevInfo = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));
                            rawName = vDevInfo.dbcc_name;
                        }
                        else if (devType == DBT_DEVTYP_PORT)
                        { //  Verify that the device is what we are expecting
                            var vDevInfo = (DEV_BROADCAST_PORT)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_PORT));
                            rawName = vDevInfo.dbcp_name;
                        }
                        else
                        {
                            // Volume, handle and OEM arrivals are not decoded. The event still
                            // fires, with the name "Unknown".
                            rawName = "Unknown";
                        }

                        // rawName is captured by the closure, and each message sets it before the
                        // work item is queued.
                        ThreadPool.QueueUserWorkItem((_) =>
                        {
                            var evt = DeviceAdded;
                            evt?.Invoke(rawName);
                        });
                        break;

                    case DBT_DEVICEREMOVECOMPLETE:
                        // Take a look at http://msdn.microsoft.com/library/default.asp?url=/library/en-us/devio/base/detecting_media_insertion_or_removal.asp
                        // for more information about what is being done here.
                        devType = Marshal.ReadInt32(m.LParam, 4);
                        if (devType == DBT_DEVTYP_DEVICEINTERFACE)
                        { //  Verify that the device is what we are expecting
                            var vDevInfo = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));
                            rawName = vDevInfo.dbcc_name;
                        }
                        else if (devType == DBT_DEVTYP_PORT)
                        { //  Verify that the device is what we are expecting
                            var vDevInfo = (DEV_BROADCAST_PORT)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_PORT));
                            rawName = vDevInfo.dbcp_name;
                        }
                        else
                        {
                            rawName = "Unknown";
                        }

                        // Removal follows the same decoding as arrival, so both events report
                        // names in the same form for the same device.
                        ThreadPool.QueueUserWorkItem((_) =>
                        {
                            var evt = DeviceRemoved;
                            evt?.Invoke(rawName);
                        });
                        break;

                    default:
                        break;
                }
            }
        }

        #endregion
    }
}
