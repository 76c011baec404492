/*
 * Defines the shared, bindable base for connected instruments: derived classes supply connection,
 * identification, locking, sound and capability members, while this class holds observable
 * identity, firmware, calibration, battery, signal and progress values. Every plain property
 * setter goes through MvvmLight's Set, which stores the value and raises PropertyChanged only when
 * it differs from the current one. The single-port calibration collection is wired so that a
 * change to its Status shows up as a change of SinglePortCalCollectionStatus on the device,
 * letting bindings watch one property on the device instead of the collection.
 */
using GalaSoft.MvvmLight;
using Gardezo.Platform.ProtoMan;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models.Calibration;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Gardezo.NimbusCommon.Models;
using Feature = Gardezo.NimbusCommon.Models.Feature;
using MeasurementType = Gardezo.Platform.MeasurementType;
using System.ComponentModel;

namespace Gardezo.UnifyShared.Models
{
    /// <summary>
    /// Dispose is left abstract, so each derived device decides what it releases.
    /// </summary>
    public abstract class DeviceModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Starts at Disconnected, so a newly created device reports no connection until something
        /// assigns State.
        /// </summary>
        private DeviceState m_state = DeviceState.Disconnected;

        /// <summary>
        /// Kept so the setter can detach its handler from the previous collection before attaching
        /// to the new one.
        /// </summary>
        private CalCollection m_singlePortCalCollection;

        private string m_identifier;
        private DeviceType m_deviceType;
        private ConnectionType m_connectionType;

        private string m_instrumentModel;
        private string m_build;
        private string m_firmwareVersion;
        private DateTime? m_calibrationDate;
        private DateTime? m_calibrationDueDate;
        private string m_calibrationSignature;
        private bool m_calibrationSignatureIsValid;
        private int? m_calibrationEventId;

        private bool m_charging;
        private double m_batteryPercentage;

        private int? m_rssi;

        private double m_loadingProgress;

        private bool m_isIdentifying;
        private bool m_isSoundOn;
        /// <summary>
        /// Nullable, so null is kept distinct from both true and false.
        /// </summary>
        private bool? m_inSync;

        protected DeviceModel()
        {

        }

        /// <summary>
        /// Derived classes implement these transport-specific members; this base class does not
        /// call any of them itself.
        /// </summary>
        public abstract void Dispose();
        public abstract InstrumentType InstrumentType { get; }
        public abstract Task IdentifyAsync(string text, int timeout_ms);
        public abstract Task ConnectAsync();
        public abstract Task DisconnectAsync(bool turnOff);
        public abstract void SetLocked(bool locked);
        public abstract void SetSoundOn(bool soundOn);
        public abstract void ResetState();
        /// <summary>
        /// The return value says whether instrument was filled from the device's configuration.
        /// </summary>
        public abstract bool TryGetInstrumentByConfiguration(out Instrument instrument);
        public abstract IEnumerable<Feature> Features { get; }
        public abstract List<MeasurementType> SupportedMeasurementTypes { get; }
        public abstract bool ConfigOverride { get; }

        public CalCollection SinglePortCalCollection
        {
            get
            {
                return m_singlePortCalCollection;
            }
            set
            {
                // Assigning the value already held does nothing, which keeps the handler from
                // being attached twice to the same collection and avoids a needless notification.
                if (m_singlePortCalCollection != value)
                {
                    if (m_singlePortCalCollection != null)
                    {
                        // Unsubscribe provious value so its events are no longer processed.
                        m_singlePortCalCollection.PropertyChanged -= OnSinglePortCalCollectionPropertyChanged;
                    }

                    // Null is allowed. The old handler is still removed, and
                    // SinglePortCalCollectionStatus then reads null.
                    m_singlePortCalCollection = value;

                    if (m_singlePortCalCollection != null)
                    {
                        m_singlePortCalCollection.PropertyChanged += OnSinglePortCalCollectionPropertyChanged;
                    }

                    // The derived status is announced because swapping collections can change it.
                    // For example, replacing a collection with null turns the status into null
                    // without the old collection raising anything.
                    RaisePropertyChanged(nameof(SinglePortCalCollectionStatus));
                }
            }
        }

        private void OnSinglePortCalCollectionPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means all properties may have changed, so it is
            // treated like a Status change. Changes to any other named property are ignored.
            if (string.IsNullOrEmpty(e?.PropertyName) || (e.PropertyName == nameof(CalCollection.Status)))
            {
                RaisePropertyChanged(nameof(SinglePortCalCollectionStatus));
            }
        }

        /// <summary>
        /// Computed on every read from the current collection and null when none is set, which is
        /// why changes must be forwarded by hand above.
        /// </summary>
        public CaaCommon.CalStatus? SinglePortCalCollectionStatus => m_singlePortCalCollection?.Status;

        public string Identifier
        {
            get
            {
                return m_identifier;
            }
            set
            {
                // Set raises PropertyChanged for Identifier only when the new string differs from
                // the stored one.
                Set(ref m_identifier, value);
            }
        }
        public DeviceType DeviceType
        {
            get
            {
                return m_deviceType;
            }
            set
            {
                Set(ref m_deviceType, value);
            }
        }
        public ConnectionType ConnectionType
        {
            get
            {
                return m_connectionType;
            }
            set
            {
                Set(ref m_connectionType, value);
            }
        }
        public DeviceState State
        {
            get
            {
                return m_state;
            }
            set
            {
                Set(ref m_state, value);
            }
        }
        public string InstrumentModel
        {
            get
            {
                return m_instrumentModel;
            }
            set
            {
                Set(ref m_instrumentModel, value);
            }
        }
        public string Build
        {
            get
            {
                return m_build;
            }
            set
            {
                Set(ref m_build, value);
            }
        }
        public string FirmwareVersion
        {
            get
            {
                return m_firmwareVersion;
            }
            set
            {
                Set(ref m_firmwareVersion, value);
            }
        }
        public DateTime? CalibrationDate
        {
            get
            {
                return m_calibrationDate;
            }
            set
            {
                Set(ref m_calibrationDate, value);
            }
        }
        public DateTime? CalibrationDueDate
        {
            get
            {
                return m_calibrationDueDate;
            }
            set
            {
                Set(ref m_calibrationDueDate, value);
            }
        }
        public string CalibrationSignature
        {
            get
            {
                return m_calibrationSignature;
            }
            set
            {
                Set(ref m_calibrationSignature, value);
            }
        }
        public bool CalibrationSignatureIsValid
        {
            get
            {
                return m_calibrationSignatureIsValid;
            }
            set
            {
                Set(ref m_calibrationSignatureIsValid, value);
            }
        }
        public int? CalibrationEventId
        {
            get { return m_calibrationEventId; }
            set
            {
                Set(ref m_calibrationEventId, value);
            }
        }
        public bool Charging
        {
            get
            {
                return m_charging;
            }
            set
            {
                Set(ref m_charging, value);

            }
        }
        /// <summary>
        /// No range is enforced here. Any double, including values outside 0 to 100, is stored as
        /// given.
        /// </summary>
        public double BatteryPercentage
        {
            get
            {
                return m_batteryPercentage;
            }
            set
            {
                Set(ref m_batteryPercentage, value);
            }
        }

        /// <summary>
        /// These thresholds default to null, meaning the base device exposes none. Derived devices
        /// override them to supply real values.
        /// </summary>
        public virtual double? BatteryWarningPercentage => null;
        public virtual double? BatteryRFDisabledPercentage => null;
        public virtual double? BatteryShutdownPercentage => null;
        public virtual int? UnitOnTime_s => null;

        /// <summary>
        /// Nullable, so a missing reading is kept apart from any real signal value.
        /// </summary>
        public int? RSSI
        {
            get
            {
                return m_rssi;
            }
            set
            {
                Set(ref m_rssi, value);
            }
        }
        /// <summary>
        /// Stored without clamping; the scale is up to whoever sets it.
        /// </summary>
        public double LoadingProgress
        {
            get
            {
                return m_loadingProgress;
            }
            set
            {
                Set(ref m_loadingProgress, value);
            }
        }
        public bool IsIdentifying
        {
            get
            {
                return m_isIdentifying;
            }
            set
            {
                Set(ref m_isIdentifying, value);
            }
        }
        public bool IsSoundOn
        {
            get
            {
                return m_isSoundOn;
            }
            set
            {
                Set(ref m_isSoundOn, value);
            }
        }
        public bool? InSync
        {
            get
            {
                return m_inSync;
            }
            set
            {
                Set(ref m_inSync, value);
            }
        }
    }
}
