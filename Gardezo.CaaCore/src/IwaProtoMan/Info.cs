/*
 * Holds a status poll of battery, charging, poll interval, alarm bits and two temperatures, and
 * serialises it to and from a Core stream in a packed 20-byte layout. Scalar fields go through
 * Core directly, while each temperature is a nested ValidatedInt16 of 3 bytes (value plus update
 * flag).
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class Info
    {
        public ushort BatteryVoltage_mV;
        public byte BatteryPercentage;
        public ushort ChargeCurrent_mA;
        public ushort DrawnCurrent_mA;
        public bool Charging;
        public ChargingMode ChargeMode;
        public uint PollInterval_ms;
        public byte Alarms;
        public ValidatedInt16 ControlBoardTemp_sixteenthC;
        public ValidatedInt16 ReceiverTemp_sixteenthC;

        internal Info Read(Core _Core)
        {
            // The layout has no alignment padding: after the one-byte BatteryPercentage at offset
            // 2, ChargeCurrent_mA starts at the odd offset 3, and PollInterval_ms starts at 9.
            BatteryVoltage_mV = _Core.ReadUInt16(); //4	2	0	0	mV
            BatteryPercentage = _Core.ReadByte(); //5	1	2	2	%
            ChargeCurrent_mA = _Core.ReadUInt16(); //6	2	3	3	mA
            DrawnCurrent_mA = _Core.ReadUInt16(); //7	2	5	5	mA
            Charging = _Core.ReadBool(); //8	1	7	7	boolean
            // The charge-mode byte is cast without range checking, so an undefined value is kept
            // as a number.
            ChargeMode = (ChargingMode)_Core.ReadByte(); //9	1	8	8	_Core._BatteryChargeMode_t
            PollInterval_ms = _Core.ReadUInt32(); //10	4	9	9	ms
            Alarms = _Core.ReadByte(); //11	1	13	D	bitfield
            // The temperature Value is in sixteenths of a degree C: for example, a raw 400 is 400
            // / 16 = 25 °C, and -32 is -2 °C. The Updated flag travels with it.
            ControlBoardTemp_sixteenthC = new ValidatedInt16().Read(_Core);       //12	3	14	E	_Core._ValidatedInt16_t Degrees C (1/16)
            ReceiverTemp_sixteenthC = new ValidatedInt16().Read(_Core);           //13	3	17	11	_Core._ValidatedInt16_t Degrees C (1/16)
            //totalling 20 bytes
            return this;
        }
        /// <summary>
        /// Both ValidatedInt16 fields must be non-null before Write, or it throws
        /// NullReferenceException; Read supplies new instances.
        /// </summary>
        internal void Write(Core _Core)
        {
            _Core.WriteUInt16(BatteryVoltage_mV); //4	2	0	0	mV
            _Core.WriteByte(BatteryPercentage); //5	1	2	2	%
            _Core.WriteUInt16(ChargeCurrent_mA); //6	2	3	3	mA
            _Core.WriteUInt16(DrawnCurrent_mA); //7	2	5	5	mA
            _Core.WriteBool(Charging); //8	1	7	7	boolean
            _Core.WriteByte((byte)ChargeMode); //9	1	8	8	_Core._BatteryChargeMode_t
            _Core.WriteUInt32(PollInterval_ms); //10	4	9	9	ms
            _Core.WriteByte(Alarms); //11	1	13	D	bitfield
            ControlBoardTemp_sixteenthC.Write(_Core);        //12	3	14	E	_Core._ValidatedInt16_t Degrees C (1/16)
            ReceiverTemp_sixteenthC.Write(_Core);            //13	3	17	11	_Core._ValidatedInt16_t Degrees C (1/16)
                                                             //totalling 20 bytes
        }
    }
}
