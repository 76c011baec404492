/*
 * Wraps a protocol-layer diagnostics record by building one wrapper per section: raw ADC values,
 * enable flags, switch positions and filter-bank switch positions, each converted by that
 * wrapper's own constructor.
 */
namespace Gardezo.CaaCore.Iwa
{
    public class IwaDiagnosticsInfo
    {
        public RawAdcValues RawAdcValues;
        public IwaEnableState EnableState;
        public IwaSwitchState SwitchState;
        public IwaFilterBankSwitchState FilterBankSwitchState;

        internal IwaDiagnosticsInfo(IwaProtoMan.DiagnosticsInfo info)
        {
            this.RawAdcValues = new RawAdcValues(info.ADCValues);
            this.EnableState = new IwaEnableState(info.HWEnableState);
            this.SwitchState = new IwaSwitchState(info.HWSwitchState);
            this.FilterBankSwitchState = new IwaFilterBankSwitchState(info.FilterBankSwitchState);
        }

    }
}
