/*
 * Bundles a diagnostics snapshot from four nested records: raw ADC values, enable flags, switch
 * positions and filter-bank switch state. Each nested type serialises itself in turn on the same
 * Core stream. The nested sizes 17 + 11 + 8 + 7 make up the 43-byte record.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class DiagnosticsInfo
    {
        public RawADCValues ADCValues;
        public EnableState HWEnableState;
        public SwitchState HWSwitchState;
        public FilterBankSwitchState FilterBankSwitchState;

        internal DiagnosticsInfo Read(Core _Core)
        {
            ADCValues = new RawADCValues().Read(_Core); //4	17	0	0	_Core._RawADCValues_t 
            HWEnableState = new EnableState().Read(_Core); //5	11	17	11	_Core._EnableState_t 
            HWSwitchState = new SwitchState().Read(_Core); //6	8	28	1C	_Core._SwitchState_t 
            FilterBankSwitchState = new FilterBankSwitchState().Read(_Core); //7	7	36	24	_Core._FilterBankSwitchState_t 
                                                                             //totalling 43 bytes
            return this;
        }
        /// <summary>
        /// Every nested field must be non-null before Write, or the call throws
        /// NullReferenceException. Read meets that by creating a fresh instance of each nested
        /// record.
        /// </summary>
        internal void Write(Core _Core)
        {
            ADCValues.Write(_Core); //4	17	0	0	_Core._RawADCValues_t 
            HWEnableState.Write(_Core); //5	11	17	11	_Core._EnableState_t 
            HWSwitchState.Write(_Core); //6	8	28	1C	_Core._SwitchState_t 
            FilterBankSwitchState.Write(_Core); //7	7	36	24	_Core._FilterBankSwitchState_t 
                                                //totalling 43 bytes
        }
    }
}
