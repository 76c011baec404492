using System;
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.IvaProtoMan;
using SynthPower = Gardezo.CaaCore.Enums.SynthPower;

namespace Gardezo.CaaCore.Iva
{
    /// <summary>
    /// Information about a preselector filter bank used to enable system-level accuracy and predictabilty when measuring.
    /// A set of seven FBs are defined by default. This class encodes a preselector band ("filter bank") by storing
    /// the switch configuration to access the filter corresponding to that band and a range of frequencies to which
    /// they map.
    /// </summary>
    public class IvaFilterBankDefinition
    {
        /// <summary>
        /// This user-defined identifier is used to send data from the instrument.
        /// Currently, ID's greater than 5 are not packaged with data and will return no data.
        /// Zero is reserved by IvaProtoMan.
        /// </summary>
        public byte ID;

        /// <summary>
        /// Contains a single bool variable for each preselector switch on the instrument that can be controlled externally.
        /// </summary>
        public IvaFilterBankSwitches SwitchState;

        /// <summary>
        /// The filter/band is valid for all frequencies greater than this value.
        /// Stored in kHz.
        /// </summary>
        public uint RangeMin_kHz;

        /// <summary>
        /// The filter/band is valid for all frequencies less than this value.
        /// Stored in kHz.
        /// </summary>
        public uint RangeMax_kHz;

        /// <summary>
        /// The power setting for the synthesizer to apply while operating in the pass range. See Iva::SynthPower
        /// docs for more info.
        /// </summary>
        public SynthPower Power;

        // Only used for testing
        public IvaFilterBankDefinition(
            byte id,
            UInt32 rangeMin_kHz,
            UInt32 rangeMax_kHz,
            IvaFilterBankSwitches switchState,
            SynthPower power
        )
        {
            // No range check here: RangeMin_kHz may exceed RangeMax_kHz, and ID may be zero or
            // above 5.
            this.ID = id;
            this.RangeMin_kHz = rangeMin_kHz;
            this.RangeMax_kHz = rangeMax_kHz;
            this.SwitchState = switchState;
            this.Power = power;
        }

        /// <summary>
        /// The ID comes from the caller, not from the wire definition, which holds no ID field of
        /// its own.
        /// </summary>
        internal IvaFilterBankDefinition(byte id, FilterBankDefinition definition)
        {
            this.ID = id;
            this.RangeMin_kHz = definition.RangeMin_kHz;
            this.RangeMax_kHz = definition.RangeMax_kHz;
            this.SwitchState = new IvaFilterBankSwitches(definition.SwitchState);
            // Power is mapped through its enum converter rather than a cast, so both sides have to
            // stay in step when a new SynthPower value is added.
            this.Power = definition.Power.FromIvaProtoman();
        }

        /// <summary>
        /// ID is left out of the wire message; whoever sends it must carry the ID separately, or
        /// the band is lost on a round trip.
        /// </summary>
        internal FilterBankDefinition ToIvaProtoman()
        {
            return new FilterBankDefinition
            {
                RangeMin_kHz = this.RangeMin_kHz,
                RangeMax_kHz = this.RangeMax_kHz,
                SwitchState = this.SwitchState.ToIvaProtoman(),
                Power = this.Power.ToIvaProtoman()
            };
        }
    }
}
