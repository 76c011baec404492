using System.Collections.Generic;
using GalaSoft.MvvmLight;

namespace Gardezo.UnifyShared.Ace
{
    /// <summary>
    /// The standard that fills one slot of an ACE kit: its type, and the model and serial number
    /// of the standard assigned to it once measured.
    /// </summary>
    public class AceStandard : ObservableObject
    {
        /// <summary>
        /// The model name prefix of each type of standard (the kit's models are ACE-2000… and ACE-3000…).
        /// </summary>
        public static readonly Dictionary<AceStandardType, string> Prefixes = new Dictionary<AceStandardType, string>
        {
            [AceStandardType.Source] = "ACE-2000",
            [AceStandardType.Load] = "ACE-3000",
        };

        private string m_model;
        private string m_serialNumber;

        public AceStandard(AceStandardType type)
        {
            Type = type;
        }

        public AceStandardType Type { get; }

        public string Prefix => Prefixes[Type];

        public string Model
        {
            get => m_model;
            private set => Set(ref m_model, value);
        }

        public string SerialNumber
        {
            get => m_serialNumber;
            private set => Set(ref m_serialNumber, value);
        }

        public bool Assigned => !string.IsNullOrEmpty(SerialNumber);

        public void Assign(string model, string serialNumber)
        {
            Model = model;
            SerialNumber = serialNumber;
            RaisePropertyChanged(nameof(Assigned));
        }
    }
}
