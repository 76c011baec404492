/*
 * Extends State with one string property, ProductionTestName, held in the current property bag,
 * plus a read-only twin that reads the same key from the defaults bag; both pass an empty string
 * to Get as the fallback.
 */
using Gardezo.BpimCommon;
using Gardezo.Platform;
namespace Gardezo.BpimBackEnd
{
    public class InstrumentGroupState : State
    {
        public InstrumentGroupState(string defaultsFileName = null)
            : base(defaultsFileName)
        {
        }

        public string ProductionTestName
        {
            get { return m_props.Get<string>("ProductionTestName", ""); }
            set { m_props.Set("ProductionTestName", value); }
        }

        public string DefaultProductionTestName
        {
            get { return m_defaults.Get<string>("ProductionTestName", ""); }
        }
    }
}
