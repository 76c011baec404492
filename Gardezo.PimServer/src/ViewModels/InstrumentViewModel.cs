/*
 * Holds one instrument's name, model, serial number, ID and status for display. Each setter stores
 * the value and then raises PropertyChanged, even when the value is unchanged, so bound views
 * refresh.
 */
using System;

using System.ComponentModel;

namespace Gardezo.PimServer.ViewModels {
    sealed class InstrumentViewModel :  INotifyPropertyChanged {
        private string m_name;
        private string m_model;
        private string m_serialNumber;
        private int m_id;
        private string m_status;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Writes every change to the console first, then raises the event only when a handler is
        /// attached.
        /// </summary>
        public void OnPropertyChanged(string propertyName) {
            Console.WriteLine("Instrument Property changed - " + propertyName);
            if(PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public string Name {
            get { return m_name; }
            set { m_name = value; OnPropertyChanged("Name"); }
        }
        public string Model {
            get { return m_model; }
            set { m_model = value; OnPropertyChanged("Model"); }
        }
        public string SerialNumber {
            get { return m_serialNumber; }
            set { m_serialNumber = value; OnPropertyChanged("SerialNumber");  }
        }
        public int ID {
            get { return m_id; }
            set { m_id = value; OnPropertyChanged("ID"); }
        }
        public string Status {
            get { return m_status; }
            set { m_status = value; OnPropertyChanged("Status"); }
        }

        /// <summary>
        /// For example, Name "Bench 1", Model "M2" and SerialNumber "42" give "Bench 1 - M2 (42)".
        /// A null field shows as empty text.
        /// </summary>
        public override string ToString() {
            return $"{Name} - {Model} ({SerialNumber})";
        }
    }
}
