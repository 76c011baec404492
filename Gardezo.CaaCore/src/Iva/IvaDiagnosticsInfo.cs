/*
 * Wraps a diagnostics reply from the instrument protocol layer in public snapshot objects. The
 * constructor hands each part of the reply (raw ADC readings, hardware enable and switch states,
 * filter-bank and six-port switches) to that wrapper's own constructor.
 */
using Gardezo.CaaCommon;
using Gardezo.CaaCore.IvaProtoMan;

namespace Gardezo.CaaCore.Iva
{
    public class IvaDiagnosticsInfo
    {
        public RawAdcValues RawAdcValues;
        public IvaEnableState EnableState;
        public IvaSwitchState SwitchState;
        public IvaFilterBankSwitches FilterBankSwitches;
        public SixPortSwitches SixPortSwitches;
  
        internal IvaDiagnosticsInfo(DiagnosticsInfo info)
        {
            this.RawAdcValues = new RawAdcValues(info.ADCValues);
            this.EnableState = new IvaEnableState(info.HWEnableState);
            this.SwitchState = new IvaSwitchState(info.HWSwitchState);
            this.FilterBankSwitches = new IvaFilterBankSwitches(info.FBSwitchState);
            this.SixPortSwitches = new SixPortSwitches(info.SPRSwitchState);
        }
    }
}
