/*
 * Describes the hardware configuration tied to one instrument state: the ADC mode, the enable
 * flags, the switch states and a mode for each synthesizer. The internal constructor unpacks a
 * protocol InstrumentStateDefinition, and ToIvaProtoman packs this object back into one,
 * converting each nested part through its own wrapper.
 */
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.IvaProtoMan;
using System.Collections.Generic;
using InstrumentState = Gardezo.CaaCommon.InstrumentState;
using SynthMode = Gardezo.CaaCore.Enums.SynthMode;

namespace Gardezo.CaaCore.Iva
{
    public class IvaInstrumentStateDefinition
    {
        public InstrumentState InstrumentState;
        public IvaEnableState EnableState;
        public IvaSwitchState IvaSwitchState;
        public AdcMode AdcMode;
        /// <summary>
        /// Whether or not to enable filter bank and sixPort switch settings while reading the ADC during measurements.
        /// </summary>
        public bool AdcModeExtras;

        /// <summary>
        /// Maps the number of the "local oscillator" synthesizer to its "mode".
        /// </summary>
        public Dictionary<SynthType, SynthMode> SynthModes;

        // Only used for testing
        public IvaInstrumentStateDefinition(
            InstrumentState instrumentState,
            AdcMode adcMode,
            bool adcModeExtras,
            IvaEnableState enableState,
            IvaSwitchState switchState,
            Dictionary<SynthType, SynthMode> synthModes
        )
        {
            this.InstrumentState = instrumentState;
            this.AdcMode = adcMode;
            this.AdcModeExtras = adcModeExtras;
            this.EnableState = enableState;
            this.IvaSwitchState = switchState;
            this.SynthModes = synthModes;
        }

        /// <summary>
        /// The state comes from the caller rather than from the definition, and ToIvaProtoman does
        /// not write it back, so the returned message holds only the hardware settings.
        /// </summary>
        internal IvaInstrumentStateDefinition(InstrumentState state, InstrumentStateDefinition definition)
        {
            this.InstrumentState = state;
            this.AdcMode = definition.ADCMode.FromIvaProtoman();
            this.AdcModeExtras = definition.ADCModeExtras;
            this.EnableState = new IvaEnableState(definition.EnableState);
            this.IvaSwitchState = new IvaSwitchState(definition.SwitchState);

            // The protocol array is read by position: element 0 becomes the Stimulus mode and
            // element 1 the LocalOsc mode. The array must therefore hold at least two entries, or
            // the indexing throws.
            this.SynthModes = new Dictionary<SynthType, SynthMode>
            { 
                { SynthType.Stimulus,   definition.SynthMode[0].FromIvaProtoman() },
                { SynthType.LocalOsc,   definition.SynthMode[1].FromIvaProtoman() }
            };
        }

        internal InstrumentStateDefinition ToIvaProtoman()
        {
            InstrumentStateDefinition ret = new InstrumentStateDefinition
            {
                ADCMode = this.AdcMode.ToIvaProtoman(),
                ADCModeExtras = this.AdcModeExtras,
                EnableState = this.EnableState.ToIvaProtoman(),
                SwitchState = this.IvaSwitchState.ToIvaProtoman()
            };

            // Each dictionary entry is written into the slot given by its key's protocol value. A
            // synthesizer missing from the dictionary keeps whatever the new
            // InstrumentStateDefinition holds in that slot, and a null dictionary throws here.
            foreach (KeyValuePair<SynthType, SynthMode> entry in this.SynthModes)
            {
                ret.SynthMode[(int)entry.Key.ToIvaProtoman()] = entry.Value.ToIvaProtoman();
            }

            return ret;
        }
    }
}
