/*
 * Holds one instrument row for display, created and updated by ServerViewModel from the system
 * configuration. Each setter stores its value and raises PropertyChanged with the property name,
 * even when the value is unchanged, and writes the change to the console.
 */
using System;
using System.ComponentModel;

namespace Gardezo.BPIM.ViewModels
{
    internal sealed class InstrumentViewModel : INotifyPropertyChanged
    {
        string m_name;
        string m_model;
        string m_serialNumber;
        int m_id;
        string m_status;

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            Console.WriteLine(string.Format("Instrument Property changed - {0}", propertyName));
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
                OnPropertyChanged("Name");
            }
        }

        public string Model
        {
            get
            {
                return m_model;
            }
            set
            {
                m_model = value;
                OnPropertyChanged("Model");
            }
        }
        
        public string SerialNumber
        {
            get
            {
                return m_serialNumber;
            }
            set
            {
                m_serialNumber = value;
                OnPropertyChanged("SerialNumber");
            }
        }

        /// <summary>
        /// The instrument's key in the configuration's Instruments dictionary, also used as its key
        /// in ServerViewModel.Instruments.
        /// </summary>
        public int ID
        {
            get
            {
                return m_id;
            }
            set
            {
                m_id = value;
                OnPropertyChanged("ID");
            }
        }

        public string Status
        {
            get
            {
                return m_status;
            }
            set
            {
                m_status = value;
                OnPropertyChanged("Status");
            }
        }

        /// <summary>
        /// Formats as name, model and serial number: name A, model M and serial S give "A - M (S)";
        /// used in the console line written when an instrument is added.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} - {1} ({2})", Name, Model, SerialNumber);
        }
    }
}
