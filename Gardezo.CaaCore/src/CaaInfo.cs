using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.Iva;
using Gardezo.CaaCore.Iwa;

namespace Gardezo.CaaCore
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Provides polled information about the target.
    /// </summary>
    public class CaaInfo
    {
        #region Charging

        /// <summary>
        /// If true, the battery is charging in any way.
        /// </summary>
        public bool Charging;

        /// <summary>
        /// Mode of the current charger.
        /// </summary>
        public ChargingMode ChargeMode;

        /// <summary>
        /// The approximate current being used to charge the battery.
        /// </summary>
        public UInt16 ChargeCurrent_mA;

        /// <summary>
        /// Get the current the battery is providing.
        /// </summary>
        public UInt16 DrawnCurrent_mA;

        #endregion // Charging

        #region Battery

        /// <summary>
        /// The current battery voltage. No value indicates that the
        /// battery cannot be monitored.
        /// </summary>
        public UInt16 BatteryVoltage_mV;

        /// <summary>
        /// The remaining charge in the battery. No value indicates that the
        /// battery cannot be monitored.
        /// </summary>
        public UInt16 BatteryPercentage;

        #endregion // Battery

        #region Data

        /// <summary>
        /// Get the interval at which the analyzer runs a polling loop. This value will
        /// only change with a poll call if the value is dynamic in nature. Dynamic only
        /// applies to IVA; this is not used for IWA.
        ///
        /// However, it's possible to slow down a poll for this device for the purposes of
        /// saving power. Use the CaaManager.Poll(...) method instead of a one-time poll
        /// to have an extended, temporary poll interval.
        /// </summary>
        public UInt32 PollInterval_ms;

        /// <summary>
        /// Any connected alarms
        /// </summary>
        public List<AlarmFlags> Alarms;

        /// <summary>
        /// Temperature of processor as measured directly on the control board.
        /// Represents the signified value if TemperatureValid is true.
        /// </summary>
        public ValidatedFloat ControlBoardTemp_C;

        /// <summary>
        /// Temperature of receiver as measured by the Peregrine PE9801 DTC Synthesizer.
        /// Represents the signified value if TemperatureValid is true.
        /// </summary>
        public ValidatedFloat ReceiverTemp_C;

        /// <summary>
        /// Construct an empty instance.
        /// </summary>
        public CaaInfo() { }

        /// <summary>
        /// Convert from protoman format to this type.
        /// </summary>
        internal CaaInfo(IvaProtoMan.Info info)
        {
            // Data
            PollInterval_ms = info.PollInterval_ms;
            // The IVA poll packet carries temperatures as values ready to wrap directly.
            Alarms = CaaInfo.GetIvaAlarms(info.Alarms);
            ControlBoardTemp_C = new ValidatedFloat(info.ControlBoardTemp_C);
            ReceiverTemp_C = new ValidatedFloat(info.ReceiverTemp_C);

            // Charging
            Charging = info.Charging;
            ChargeMode = info.ChargeMode.FromIvaProtoman();
            ChargeCurrent_mA = info.ChargeCurrent_mA;
            DrawnCurrent_mA = info.DrawnCurrent_mA;

            // Battery
            BatteryVoltage_mV = info.BatteryVoltage_mV;
            BatteryPercentage = info.BatteryPercentage;
        }

        internal CaaInfo(IwaProtoMan.Info info)
        {
            // Data
            PollInterval_ms = info.PollInterval_ms;
            Alarms = CaaInfo.GetIwaAlarms(info.Alarms);
            // IWA reports temperatures in sixteenths of a degree, for example 400 / 16.0 = 25.0
            // °C. The Updated flag carries over as validity.
            ControlBoardTemp_C = new ValidatedFloat(info.ControlBoardTemp_sixteenthC.Value / 16.0f, info.ControlBoardTemp_sixteenthC.Updated);
            ReceiverTemp_C = new ValidatedFloat(info.ReceiverTemp_sixteenthC.Value / 16.0f, info.ReceiverTemp_sixteenthC.Updated);

            // Charging
            Charging = info.Charging;
            ChargeMode = info.ChargeMode.FromIwaProtoman();
            ChargeCurrent_mA = info.ChargeCurrent_mA;
            DrawnCurrent_mA = info.DrawnCurrent_mA;

            // Battery
            BatteryVoltage_mV = info.BatteryVoltage_mV;
            BatteryPercentage = info.BatteryPercentage;
        }

        /// <summary>
        /// Each flag defined in the protocol enum whose bits overlap alarmByte is mapped once, in
        /// enum value order. Bits with no defined flag are ignored, and 0 yields an empty list.
        /// </summary>
        public static List<AlarmFlags> GetIvaAlarms(byte alarmByte)
        {
            List<AlarmFlags> activeAlarms = new List<AlarmFlags>();
            foreach (var suppliedAlarm in Enum.GetValues(typeof(IvaProtoMan.AlarmFlags)))
            {
                // Any overlap counts, so a multi-bit enum member matches even if only one of its
                // bits is set.
                if (((byte)suppliedAlarm & alarmByte) != 0)
                {
                    activeAlarms.Add(((IvaProtoMan.AlarmFlags)suppliedAlarm).FromIvaProtoman());
                }
            }

            return activeAlarms;
        }

        public static List<AlarmFlags> GetIwaAlarms(byte alarmByte)
        {
            List<AlarmFlags> activeAlarms = new List<AlarmFlags>();
            foreach (var suppliedAlarm in Enum.GetValues(typeof(IwaProtoMan.AlarmFlags)))
            {
                if (((byte)suppliedAlarm & alarmByte) != 0)
                {
                    activeAlarms.Add(((IwaProtoMan.AlarmFlags)suppliedAlarm).FromIwaProtoman());
                }
            }

            return activeAlarms;
        }
        #endregion

    }

}
