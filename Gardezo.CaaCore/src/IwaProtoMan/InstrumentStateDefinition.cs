/*
 * Describes a full instrument hardware state: enable flags, switch positions, three synthesiser
 * modes, the ADC mode and one extra ADC flag. It serialises them in that order to a 24-byte
 * record: 11 + 8 bytes for the nested records, then 3 mode bytes at offset 19, ADCMode at 22 and
 * ADCModeExtras at 23.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class InstrumentStateDefinition
    {
        public EnableState EnableState;
        public SwitchState SwitchState;
        /// <summary>
        /// The field shares its name with the enum type; in a cast like (SynthMode) the name means
        /// the type, and in SynthMode[i] it means this array. The array is readonly, so Read fills
        /// it in place.
        /// </summary>
        public readonly SynthMode[] SynthMode = new SynthMode[3];
        public ADC_Mode ADCMode;
        public bool ADCModeExtras;

        internal InstrumentStateDefinition Read(Core _Core)
        {
            EnableState = new EnableState().Read(_Core);
            SwitchState = new SwitchState().Read(_Core);
            // The loops hard-code 3, matching the array length; changing one without the other
            // leaves entries unread or goes out of range.
            for (int i = 0; i < 3; i++)
            {
                SynthMode[i] = (SynthMode)_Core.ReadByte(); //6	3	19	13	_Core._InstrumentSynthMode_t
            }
            ADCMode = (ADC_Mode)_Core.ReadByte(); //7	1	22	16	_Core._ADC_Mode_t 
            ADCModeExtras = _Core.ReadBool();
            // totalling 24 bytes

            return this;
        }
        internal void Write(Core _Core)
        {
            EnableState.Write(_Core);
            SwitchState.Write(_Core);
            for (int i = 0; i < 3; i++)
            {
                _Core.WriteByte((byte)SynthMode[i]); //6	3	19	13	_Core._InstrumentSynthMode_t
            }
            _Core.WriteByte((byte)ADCMode); //7	1	22	16	_Core._ADC_Mode_t 
            _Core.WriteBool(ADCModeExtras);

            // totalling 24 bytes
        }
    }
}
