/*
 * Adapts the server and the app log into string properties the main window binds to. Its
 * constructor subscribes to the server's property and configuration events and to the log's Text
 * changes, copying values across and raising its own PropertyChanged. On each configuration change
 * it rebuilds the instrument dictionary. It refreshes the port, derives a status for each
 * instrument, creates or updates rows, drops instruments no longer configured and then publishes
 * the new dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;



namespace Gardezo.BPIM.ViewModels
{
    internal sealed class ServerViewModel : INotifyPropertyChanged
    {
        BPIMServer m_pimServer;
        AppLog m_appLogger;

        string m_text;
        /// <summary>
        /// Defaults shown until the server raises a change or App assigns the address.
        /// </summary>
        string m_serverStatus = "Stopped";
        string m_serverIpAddress = "127.0.0.1";
        string m_serverIpPort = "80";
        string m_serverConnectedClients = "0";
        Dictionary<int, InstrumentViewModel> m_instruments = new Dictionary<int, InstrumentViewModel>();


        public ServerViewModel(BPIMServer pimServer, AppLog appLogger)
        {
            // Assigning through the property raises PropertyChanged before anyone can have
            // subscribed, so it only replaces the initial dictionary.
            this.Instruments = new Dictionary<int, InstrumentViewModel>();

            m_pimServer = pimServer;
            m_pimServer.PropertyChanged += OnPimServerPropertyChanged;
            m_pimServer.SystemConfigurationChanged += OnPimServerSystemConfigurationChanged;

            m_appLogger = appLogger;
            m_appLogger.PropertyChanged += OnAppLoggerPropertyChanged;

            // Initial text only; the first AppLog Text change overwrites it with the log's full
            // text.
            m_text = DateTime.Now.ToString() + "   Log created - " + Gardezo.Platform.SoftwareInfo.GetText() + "\r\n";
        }

        private void OnPimServerSystemConfigurationChanged(IEnumerable<string> connectionIds, SystemConfiguration configuration)
        {
            // A port is assigned only when it differs, so an unchanged port raises no ServerIPPort
            // notification.
            if (m_serverIpPort != configuration.Ports.WebServer.ToString())
            {
                ServerIPPort = configuration.Ports.WebServer.ToString();
            }

            // Copy the current dictionary to be modified
            Dictionary<int, InstrumentViewModel> newInstruments = new Dictionary<int, InstrumentViewModel>(this.Instruments);

            // iterate through all instruments in the configuration
            foreach (KeyValuePair<int, SystemConfiguration.Instrument> kvpInstrument in configuration.Instruments)
            {
                // Each instrument's transceiver is looked up by its serial number and its front
                // end by its device ID.
                ModuleStatus tranceiverStatus = configuration.Transceivers[kvpInstrument.Value.TransceiverSerialNumber].Status;
                ModuleStatus frontEndStatus = configuration.FrontEnds[kvpInstrument.Value.FrontEndDeviceID].Status;

                // Both modules Available gives Available; otherwise either one InUse gives In Use;
                // otherwise a Powered transceiver gives No Power, and anything else Not Connected.
                // A Powered transceiver with an InUse front end reads In Use, since that check
                // comes first.
                string status;
                if (tranceiverStatus == ModuleStatus.Available && frontEndStatus == ModuleStatus.Available)
                {
                    status = "Available";
                }
                else if (tranceiverStatus == ModuleStatus.InUse || frontEndStatus == ModuleStatus.InUse)
                {
                    status = "In Use";
                }
                else if (tranceiverStatus == ModuleStatus.Powered)
                {
                    status = "No Power";
                }
                else
                {
                    status = "Not Connected";
                }

                InstrumentViewModel instrument;
                // Existing rows are the same objects in both dictionaries, so updating them below
                // changes rows the view already holds.
                if (Instruments.TryGetValue(kvpInstrument.Key, out instrument) == false)
                {
                    // new instrument - create it and add it to the newInstruments dictionary
                    instrument = new InstrumentViewModel()
                    {
                        ID = kvpInstrument.Key,
                        Name = kvpInstrument.Value.Name,
                        Model = kvpInstrument.Value.Model,
                        SerialNumber = kvpInstrument.Value.TransceiverSerialNumber,
                        Status = status
                    };
                    newInstruments.Add(kvpInstrument.Key, instrument);
                    Console.WriteLine(string.Format("Instrument added to viewmodel: {0} - {1}", kvpInstrument.Key, instrument));
                }
                else
                {
                    // update any modified field
                    if (kvpInstrument.Value.Name != instrument.Name)
                    {
                        // Only Name and Status are refreshed for an existing row; Model and
                        // SerialNumber keep their first values, and a field is set only when it
                        // changed.
                        instrument.Name = kvpInstrument.Value.Name;
                    }

                    // update the status
                    if (instrument.Status != status)
                    {
                        instrument.Status = status;
                    }
                }
            }

            // remove any removed instruments from the newInstruments dictionary
            foreach (int instrumentId in new List<int>(newInstruments.Keys))
            {
                // The keys are copied to a list first, because removing from a Dictionary while
                // enumerating its Keys throws.
                if (configuration.Instruments.ContainsKey(instrumentId) == false)
                {
                    newInstruments.Remove(instrumentId);
                }
            }

            // update the property - this will notify any subscribers to the dictionary (using PropertyChanged event)
            this.Instruments = newInstruments;

            // A plain Dictionary raises no change events, so bindings see additions and removals
            // only through the new instance and PropertyChanged; the setter has already raised it
            // once.
            OnPropertyChanged("Instruments");
        }

        private void OnPimServerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only two server property names are mapped, each converted with ToString; any other
            // name goes to the console and is ignored.
            switch (e.PropertyName)
            {
                case "ServerStatus":
                    this.ServerStatus = m_pimServer.ServerStatus.ToString();
                    break;

                case "ServerConnectedClients":
                    this.ServerConnectedClients = m_pimServer.ServerConnectedClients.ToString();
                    break;

                default:
                    Console.WriteLine(string.Format("[ServerViewModel] Unknown Property Changed: {0}", e.PropertyName));
                    break;

            }
        }

        private void OnAppLoggerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Text")
            {
                // Copies the whole log text so the window shows each new AppLog entry.
                Text = m_appLogger.Text;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            Console.WriteLine(string.Format("Property changed: {0}", propertyName));
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public string Text
        {
            get
            {
                return m_text;
            }
            set
            {
                m_text = value;
                OnPropertyChanged("Text");
            }
        }

        public string ServerStatus
        {
            get
            {
                return m_serverStatus;
            }
            set
            {
                m_serverStatus = value;
                OnPropertyChanged("ServerStatus");
            }
        }

        public string ServerIPAddress
        {
            get
            {
                return m_serverIpAddress;
            }
            set
            {
                m_serverIpAddress = value;
                OnPropertyChanged("ServerIPAddress");
            }
        }

        public string ServerIPPort
        {
            get
            {
                return m_serverIpPort;
            }
            set
            {
                m_serverIpPort = value;
                OnPropertyChanged("ServerIPPort");
            }
        }

        public string ServerConnectedClients
        {
            get { return m_serverConnectedClients; }
            set
            {
                m_serverConnectedClients = value;
                OnPropertyChanged("ServerConnectedClients");
            }
        }

        /// <summary>
        /// Replaced as a whole on each configuration change rather than edited in place.
        /// </summary>
        public Dictionary<int, InstrumentViewModel> Instruments
        {
            get
            {
                return m_instruments;
            }
            set
            {
                m_instruments = value;
                OnPropertyChanged("Instruments");
                Console.WriteLine("Instruments viewmodel changed");
            }
        }
    }
}
