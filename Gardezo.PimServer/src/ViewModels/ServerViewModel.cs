/*
 * Mirrors server, logger and instrument state as display strings for a bound UI. The constructor
 * subscribes to the BpimServer's property and configuration events and to the AppLog's property
 * event. Each handler copies values into properties whose setters raise PropertyChanged and write
 * to the console. A configuration change builds a new instrument dictionary from a copy of the
 * current one, reusing existing InstrumentViewModel objects, then swaps it in whole so the bound
 * UI receives a new collection.
 */
using System.Collections.Generic;
using System.ComponentModel;

using Gardezo.BpimBackEnd;
using Gardezo.BpimCommon;
using Gardezo.Platform;

namespace Gardezo.PimServer.ViewModels
{
    /// <summary>
    /// Server and logger events are read here; only the view reads the properties.
    /// </summary>
    internal sealed class ServerViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Kept so the server property handler can read the current values after a name-only
        /// notification.
        /// </summary>
        private BpimServer m_pimServer;

        /// <summary>
        /// Both sources must be non-null, because their events are subscribed at once.
        /// </summary>
        public ServerViewModel(BpimServer pimServer, AppLog appLogger)
        {
            // The setter raises PropertyChanged here, but nothing can be subscribed yet, so only
            // the console line appears.
            Instruments = new Dictionary<int, InstrumentViewModel>();

            m_pimServer = pimServer;
            m_pimServer.PropertyChanged += OnPimServerPropertyChanged;
            m_pimServer.SystemConfigurationChanged += OnPimServerSystemConfigurationChanged;

            m_appLogger = appLogger;
            m_appLogger.PropertyChanged += OnAppLoggerPropertyChanged;
            // This opening line stays only until the logger first reports a Text change, which
            // replaces it.
            m_text = System.DateTime.Now.ToString() + "   Log created - " + SoftwareInfo.GetText() + "\r\n";
        }

        #region OnPimConfigurationChanged

        /// <summary>
        /// The connection ids are not used; only the configuration drives the update.
        /// </summary>
        private void OnPimServerSystemConfigurationChanged(IEnumerable<string> connectionIds, SystemConfiguration c)
        {
            // The setters do not compare values, so this check avoids a notification when the web
            // server port is unchanged.
            if (m_serverIpPort != c.ServerPorts.WebServer.ToString())
            {
                ServerIPPort = c.ServerPorts.WebServer.ToString();
            }

            // Create new device instruments collection

            var updatedInstruments = new Dictionary<int, InstrumentViewModel>(Instruments); // UI bound to Instruments

            // Update Instruments with current device instruments and also new ones

            foreach (KeyValuePair<int, SystemConfiguration.Instrument> entry in c.Instruments)
            {
                // Status comes from the transceiver and front end the instrument refers to, looked
                // up by serial number and device id.
                ModuleStatus moduleTxStatus = c.Transceivers[entry.Value.TransceiverSerialNumber].Status;
                ModuleStatus moduleRxStatus = c.FrontEnds[entry.Value.FrontEndDeviceId].Status;

                string instrumentStatus;
                // Precedence: both Available gives "Available", either InUse gives "In Use", a
                // transceiver at NoPower gives "No Power", and anything else gives "Not
                // Connected". For example, Tx Available and Rx NoPower yields "Not Connected",
                // while Tx NoPower and Rx InUse yields "In Use".
                if ((moduleTxStatus == ModuleStatus.Available) && (moduleRxStatus == ModuleStatus.Available))
                {
                    instrumentStatus = "Available";
                }
                else if ((moduleTxStatus == ModuleStatus.InUse) || (moduleRxStatus == ModuleStatus.InUse))
                {
                    instrumentStatus = "In Use";
                }
                else if (moduleTxStatus == ModuleStatus.NoPower)
                {
                    instrumentStatus = "No Power";
                }
                else
                {
                    instrumentStatus = "Not Connected";
                }

                // The lookup uses the old Instruments. An existing entry is the same object in the
                // copy, so the edits below reach both. Only Name and Status are refreshed; Model
                // and SerialNumber keep their first values.
                if (Instruments.TryGetValue(entry.Key, out InstrumentViewModel? instrument) == false)
                {
                    // If key is not present create same key with default value

                    instrument = new InstrumentViewModel
                    {
                        ID = entry.Key,
                        Name = entry.Value.Name,
                        Model = entry.Value.Model,
                        SerialNumber = entry.Value.TransceiverSerialNumber,
                        Status = instrumentStatus
                    };

                    // Add cannot hit a duplicate, because the copy began with exactly the keys
                    // that TryGetValue just missed.
                    updatedInstruments.Add(entry.Key, instrument);
                    System.Console.WriteLine($"Instrument added to viewmodel: {entry.Key} - {instrument}");
                }
                else
                {
                    // If key is present

                    if (entry.Value.Name != instrument.Name)
                    {
                        instrument.Name = entry.Value.Name;
                    }

                    if (instrument.Status != instrumentStatus)
                    {
                        instrument.Status = instrumentStatus;
                    }
                }
            }

            // Remove Instruments that are no longer in device instruments collection (should not happen)

            foreach (var key in new List<int>(updatedInstruments.Keys))
            {
                // The keys were copied into a list above, so removing entries does not change the
                // dictionary being enumerated.
                if (c.Instruments.ContainsKey(key) == false)
                {
                    updatedInstruments.Remove(key);
                }
            }

            // Trigger Instruments property changed, trigger UI notification

            Instruments = updatedInstruments;
            OnPropertyChanged(nameof(Instruments));
        }
        #endregion

        #region OnPimServerPropertyChanged

        /// <summary>
        /// Values are read from the server, not the event args, and turned into strings for
        /// display.
        /// </summary>
        private void OnPimServerPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "ServerStatus":
                    ServerStatus = m_pimServer.ServerStatus.ToString();
                    break;

                case "ServerConnectedClients":
                    ServerConnectedClients = m_pimServer.ServerConnectedClients.ToString();
                    break;

                default:
                    System.Console.WriteLine("[ServerViewModel] Unknown Property Changed: " + e.PropertyName);
                    break;
            }
        }
        #endregion

        #region OnAppLoggerPropertyChanged

        /// <summary>
        /// Any other property name is ignored silently.
        /// </summary>
        private void OnAppLoggerPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Text":    // Only 'Text' property is used by the class AppLogger
                    {
                        Text = m_appLogger.Text;
                    }
                    break;
            }
        }
        #endregion

        #region OnPropertyChanged

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Every property setter sends its notification through here.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            System.Console.WriteLine("Property changed: " + propertyName);

            // With no subscribers the null-conditional skips the call rather than throwing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region ViewModel Properties

        #region Log
        private AppLog m_appLogger;
        private string m_text;
        public string Text
        {
            get
            {
                return m_text;
            }
            set
            {
                m_text = value;
                OnPropertyChanged(nameof(Text));
            }
        }
        #endregion

        #region Server
        /// <summary>
        /// These defaults show until the server raises its first matching notification.
        /// </summary>
        private string m_serverStatus = "Stopped";
        public string ServerStatus
        {
            get
            {
                return m_serverStatus;
            }
            set
            {
                m_serverStatus = value;
                OnPropertyChanged(nameof(ServerStatus));
            }
        }

        /// <summary>
        /// No handler in this class assigns this, so it keeps this value unless set from outside.
        /// </summary>
        private string m_serverIpAddress = "127.0.0.1";
        public string ServerIPAddress
        {
            get
            {
                return m_serverIpAddress;
            }
            set
            {
                m_serverIpAddress = value;
                OnPropertyChanged(nameof(ServerIPAddress));
            }
        }

        /// <summary>
        /// Replaced whenever a configuration reports a different web server port.
        /// </summary>
        private string m_serverIpPort = "80";
        public string ServerIPPort
        {
            get
            {
                return m_serverIpPort;
            }
            set
            {
                m_serverIpPort = value;
                OnPropertyChanged(nameof(ServerIPPort));
            }
        }

        private string m_serverConnectedClients = "0";
        public string ServerConnectedClients
        {
            get
            {
                return m_serverConnectedClients;
            }
            set
            {
                m_serverConnectedClients = value;
                OnPropertyChanged(nameof(ServerConnectedClients));
            }
        }
        #endregion

        #region Instruments

        /// <summary>
        /// The constructor replaces this instance at once.
        /// </summary>
        private Dictionary<int, InstrumentViewModel> m_instruments = new Dictionary<int, InstrumentViewModel>();
        public Dictionary<int, InstrumentViewModel> Instruments
        {
            get
            {
                return m_instruments;
            }
            set
            {
                // No equality check is made, so each assignment notifies even when the same
                // dictionary is set again.
                m_instruments = value;
                OnPropertyChanged(nameof(Instruments));
                System.Console.WriteLine("Instruments viewmodel changed");
            }
        }
        #endregion
        #endregion
    }
}
