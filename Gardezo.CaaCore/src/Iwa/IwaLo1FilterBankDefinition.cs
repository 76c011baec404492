/*
 * Describes one LO1 filter bank: the frequency range it covers in kHz, the switch settings that
 * route to it, the synth output channel, power and amplifier to use, and whether it is enabled. It
 * converts to and from the protocol-layer Lo1FilterBankDefinition. ToIwaProtoman does not write
 * the ID, so the internal constructor takes the ID as a separate argument.
 */
using System;
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.IwaProtoMan;
using SynthOutputChannel = Gardezo.CaaCore.Enums.SynthOutputChannel;
using SynthPower = Gardezo.CaaCore.Enums.SynthPower;

namespace Gardezo.CaaCore.Iwa
{
    public class IwaLo1FilterBankDefinition
    {

        /// <summary>
        /// Values are stored exactly as given, with no check that rangeMin_kHz is not above
        /// rangeMax_kHz or that the ID is unique.
        /// </summary>
        public IwaLo1FilterBankDefinition(
            byte id,
            UInt32 rangeMin_kHz,
            UInt32 rangeMax_kHz,
            FilterBankSixWaySwitch inputSwitchState,
            FilterBankEightWaySwitch outputSwitchState,
            bool rfHighLowSwitchState,
            SynthOutputChannel outputChannel,
            SynthPower power,
            Enums.Lo1SynthAmplifier lo1SynthAmp,
            bool enabled)
        {
            this.ID = id;
            this.RangeMin_kHz = rangeMin_kHz;
            this.RangeMax_kHz = rangeMax_kHz;
            this.InputSwitchState = inputSwitchState;
            this.OutputSwitchState = outputSwitchState;
            this.RfHighLowSwitchState = rfHighLowSwitchState;
            this.OutputChannel = outputChannel;
            this.Power = power;
            this.Lo1SynthAmp = lo1SynthAmp;
            this.Enabled = enabled;
        }

        internal IwaLo1FilterBankDefinition(byte id, Lo1FilterBankDefinition definition)
        {
            this.ID = id;
            this.RangeMin_kHz = definition.RangeMin_kHz;
            this.RangeMax_kHz = definition.RangeMax_kHz;
            this.InputSwitchState = definition.InputSwitchState.FromIwaProtoman();
            this.OutputSwitchState = definition.OutputSwitchState.FromIwaProtoman();
            this.RfHighLowSwitchState = definition.RfHighLowSwitchState;
            this.OutputChannel = definition.OutputChannel.FromIwaProtoman();
            this.Power = definition.Power.FromIwaProtoman();
            // This is a numeric cast between the two Lo1SynthAmplifier enums, so the value is kept
            // as-is without checking that it names a member.
            this.Lo1SynthAmp = (Enums.Lo1SynthAmplifier)definition.Lo1SynthAmp;
            this.Enabled = definition.Enabled;

        }

        internal Lo1FilterBankDefinition ToIwaProtoman()
        {
            // Creates a new record on each call. The enum fields use the reverse of the
            // constructor's mappings, and the ID is left out.
            return new Lo1FilterBankDefinition()
                {
                    RangeMin_kHz = this.RangeMin_kHz,
                    RangeMax_kHz = this.RangeMax_kHz,
                    InputSwitchState = this.InputSwitchState.ToIwaProtoman(),
                    OutputSwitchState = this.OutputSwitchState.ToIwaProtoman(),
                    RfHighLowSwitchState = this.RfHighLowSwitchState,
                    OutputChannel = this.OutputChannel.ToIwaProtoman(),
                    Power = this.Power.ToIwaProtoman(),
                    Lo1SynthAmp = (IwaProtoMan.Lo1SynthAmplifier)this.Lo1SynthAmp,

                    Enabled = this.Enabled,
                };
        }

        public byte ID;
        public FilterBankSixWaySwitch InputSwitchState;
        public FilterBankEightWaySwitch OutputSwitchState;
        public bool RfHighLowSwitchState;
        /// <summary>
        /// The range limits are unsigned, so they cannot be negative.
        /// </summary>
        public UInt32 RangeMin_kHz;
        public UInt32 RangeMax_kHz;
        public SynthPower Power;
        public SynthOutputChannel OutputChannel;
        public Enums.Lo1SynthAmplifier Lo1SynthAmp;
        public bool Enabled;
    }
}
