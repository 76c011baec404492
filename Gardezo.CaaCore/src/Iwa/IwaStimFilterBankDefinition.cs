using Gardezo.CaaCore.IwaProtoMan;

namespace Gardezo.CaaCore.Iwa
{
    /// <summary>
    /// Defines all the settings of an iWA stim filter bank.
    /// </summary>
    public class IwaStimFilterBankDefinition
    {
        /// <summary>Assigned ID of the filter bank. Set to 1 - 255.</summary>
        public byte ID;

        /// <summary>Input switch state of the filter bank.</summary>
        public FilterBankEightWaySwitch InputSwitchState;

        /// <summary>Output switch state of the filter bank.</summary>
        public FilterBankEightWaySwitch OutputSwitchState;

        /// <summary>Minimum range frequency (in kHz) of the filter bank.</summary>
        public uint RangeMin_kHz;

        /// <summary>Maximum range frequency (in kHz) of the filter bank.</summary>
        public uint RangeMax_kHz;

        /// <summary>Power of the ADF4351 ICs used within the filter bank.</summary>
        public CaaCore.Enums.SynthPower Power;

        /// <summary>Output channel of the filter bank. <see cref="CaaCore.Enums.SynthOutputChannel" /></summary>
        public CaaCore.Enums.SynthOutputChannel OutputChannel;

        /// <summary>Active amplifier for the stim path of the filter bank. <see cref="CaaCore.Enums.StimSynthAmplifier" /></summary>
        public CaaCore.Enums.StimSynthAmplifier StimSynthAmp;

        /// <summary>Output attenuator value for the stim path of the filter bank.</summary>
        public double Attenuator_dB;

        /// <summary>True if the filter bank is enabled and being reported as an option to CAA.</summary>
        public bool Enabled;

        /// <summary>
        /// Define a custom stim filter bank.
        /// </summary>
        /// <param name="id">Filter bank ID, must be unique and in range 1 - 255</param>
        /// <param name="rangeMin_kHz">Minimum frequency range (in kHz)</param>
        /// <param name="rangeMax_kHz">Maximum frequency range (in kHz)</param>
        /// <param name="inputSwitchState">Input switch state for the filter bank</param>
        /// <param name="outputSwitchState">Output switch state for the filter bank</param>
        /// <param name="power"><see cref="CaaCore.Enums.SynthPower"/></param>
        /// <param name="outputChannel"><see cref="CaaCore.Enums.SynthOutputChannel"/></param>
        /// <param name="stimSynthAmp"><see cref="CaaCore.Enums.StimSynthAmplifier"/></param>
        /// <param name="txAtten_dB">Output attenuation, in dB</param>
        /// <param name="enabled">True if the filter bank is enabled and available to CAA</param>
        public IwaStimFilterBankDefinition(byte id, uint rangeMin_kHz, uint rangeMax_kHz, FilterBankEightWaySwitch inputSwitchState, FilterBankEightWaySwitch outputSwitchState, CaaCore.Enums.SynthOutputChannel outputChannel, CaaCore.Enums.SynthPower power, CaaCore.Enums.StimSynthAmplifier stimSynthAmp, double txAtten_dB, bool enabled)
        {
            ID = id;
            RangeMin_kHz = rangeMin_kHz;
            RangeMax_kHz = rangeMax_kHz;
            InputSwitchState = inputSwitchState;
            OutputSwitchState = outputSwitchState;
            Power = power;
            OutputChannel = outputChannel;
            StimSynthAmp = stimSynthAmp;
            Attenuator_dB = txAtten_dB;
            Enabled = enabled;
        }

        /// <summary>
        /// Create stim filter bank definition of available filter bank options.
        /// </summary>
        /// <param name="id">Unique filter bank identifier (1 to 255)</param>
        /// <param name="definition">Filter bank definition</param>
        internal IwaStimFilterBankDefinition(byte id, StimFilterBankDefinition definition)
        {
            ID = id;
            RangeMin_kHz = definition.RangeMin_kHz;
            RangeMax_kHz = definition.RangeMax_kHz;
            // The same ID is used for this definition as for the device record; ToIwaProtoman does
            // not write the ID back.
            InputSwitchState = definition.InputSwitchState.FromIwaProtoman();
            OutputSwitchState = definition.OutputSwitchState.FromIwaProtoman();
            Power = definition.Power.FromIwaProtoman();
            OutputChannel = definition.OutputChannel.FromIwaProtoman();
            // Cast directly between the two amplifier enums, so their numeric values must stay
            // aligned.
            StimSynthAmp = (CaaCore.Enums.StimSynthAmplifier)definition.StimSynthAmp;
            // The device stores attenuation in quarter-dB steps, so a raw value of 10 is 2.5 dB.
            Attenuator_dB = definition.AttenuatorValue / 4.0;
            Enabled = definition.Enabled;
        }

        /// <summary>
        /// Convert this definition to a StimFilterBankDefinition.
        /// </summary>
        /// <returns>StimFilterBankDefinition</returns>
        internal StimFilterBankDefinition ToIwaProtoman()
        {
            StimFilterBankDefinition stimfilterBank = new StimFilterBankDefinition();
            stimfilterBank.RangeMin_kHz = RangeMin_kHz;
            stimfilterBank.RangeMax_kHz = RangeMax_kHz;
            stimfilterBank.InputSwitchState = InputSwitchState.ToIwaProtoman();
            stimfilterBank.OutputSwitchState = OutputSwitchState.ToIwaProtoman();
            stimfilterBank.Power = Power.ToIwaProtoman();
            stimfilterBank.OutputChannel = OutputChannel.ToIwaProtoman();
            stimfilterBank.StimSynthAmp = (StimSynthAmplifier)StimSynthAmp;
            // Multiplies by 4 and truncates into a byte. 2.6 dB becomes 10 (2.5 dB), and anything
            // above 63.75 dB does not fit in a byte.
            stimfilterBank.AttenuatorValue = (byte)(Attenuator_dB * 4);
            stimfilterBank.Enabled = Enabled;
            return stimfilterBank;
        }
    }
}
