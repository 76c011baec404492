/*
 * Describes the hardware setup for one instrument state: ADC mode and extras flag, enable flags,
 * switch positions, and a mode for each synthesizer. The internal constructor reads a protocol
 * definition and takes the state as a separate argument. ToIwaProtoman writes a definition back
 * without including the InstrumentState field.
 */
using System.Collections.Generic;
using Gardezo.CaaCommon;
using Gardezo.CaaCore.Enums;
using Gardezo.CaaCore.IwaProtoMan;
using InstrumentState = Gardezo.CaaCommon.InstrumentState;
using SynthMode = Gardezo.CaaCore.Enums.SynthMode;

namespace Gardezo.CaaCore.Iwa
{
    public class IwaInstrumentStateDefinition
    {
        public Gardezo.CaaCommon.InstrumentState InstrumentState;
        public IwaEnableState EnableState;
        public IwaSwitchState IwaSwitchState;
        public AdcMode AdcMode;
        public bool AdcModeExtras;
        public Dictionary<SynthType, SynthMode> SynthModes;
        public IwaInstrumentStateDefinition(
            InstrumentState instrumentState,
            AdcMode adcMode,
            bool adcModeExtras,
            IwaEnableState enableState,
            IwaSwitchState switchState,
            Dictionary<SynthType, SynthMode> synthModes)
        {
            this.InstrumentState = instrumentState;
            this.AdcMode = adcMode;
            this.AdcModeExtras = adcModeExtras;
            this.EnableState = enableState;
            this.IwaSwitchState = switchState;
            this.SynthModes = synthModes;
        }

        internal IwaInstrumentStateDefinition(InstrumentState state, InstrumentStateDefinition definition)
        {
            this.InstrumentState = state;
            this.AdcMode = definition.ADCMode.FromIwaProtoman();
            this.AdcModeExtras = definition.ADCModeExtras;
            this.EnableState = new IwaEnableState(definition.EnableState);
            this.IwaSwitchState = new IwaSwitchState(definition.SwitchState);
            // The protocol keeps synth modes in an indexed collection, read with slot 0 as
            // Stimulus, slot 1 as LocalOsc1 and slot 2 as LocalOsc2. It must therefore hold at
            // least three entries.
            this.SynthModes = new Dictionary<SynthType, SynthMode>()
            {
                { SynthType.Stimulus, definition.SynthMode[0].FromIwaProtoman() },
                { SynthType.LocalOsc1, definition.SynthMode[1].FromIwaProtoman() },
                { SynthType.LocalOsc2, definition.SynthMode[2].FromIwaProtoman() }
            };
        }

        internal InstrumentStateDefinition ToIwaProtoman()
        {
            IwaProtoMan.InstrumentStateDefinition definition = new InstrumentStateDefinition()
                {
                    ADCMode = AdcMode.ToIwaProtoman(),
                    ADCModeExtras = this.AdcModeExtras,
                    EnableState = this.EnableState.ToIwaProtoman(),
                    SwitchState = this.IwaSwitchState.ToIwaProtoman()
                };

            // Each dictionary entry goes into the slot given by its converted key. A synth type
            // missing from the dictionary leaves its slot as the new definition created it, and a
            // null SynthModes throws here.
            foreach (KeyValuePair<SynthType, SynthMode> mode in this.SynthModes)
            {
                definition.SynthMode[(byte)mode.Key.ToIwaProtoman()] = mode.Value.ToIwaProtoman();
            }

            return definition;

        }
    }
}
