/*
 * Carries a set of HPA readings as a CoreEvent whose values anyone can read but only code in this
 * assembly can assign.
 */
namespace Gardezo.IqaCore
{
    public class OemHpaInfo : CoreEvent
    {
        private ushort m_vswr;

        private ushort m_supplyCurrent_mA;

        private short m_temperature_C;

        private short m_interfaceboardTemperature_C;

        /// <summary>
        /// Instances are created only inside the assembly; every field stays zero until the
        /// internal setters run.
        /// </summary>
        internal OemHpaInfo()
        {
        }

        /// <summary>
        /// Gets Vswr.
        /// </summary>
        public ushort Vswr
        {
            get { return this.m_vswr; }

            internal set { this.m_vswr = value; }
        }

        /// <summary>
        /// Gets SupplyCurrent_mA.
        /// </summary>
        public ushort SupplyCurrent_mA
        {
            get { return this.m_supplyCurrent_mA; }

            internal set { this.m_supplyCurrent_mA = value; }
        }

        /// <summary>
        /// Gets Temperature_C.
        /// </summary>
        public short Temperature_C
        {
            get { return this.m_temperature_C; }

            internal set { this.m_temperature_C = value; }
        }

        /// <summary>
        /// Gets InterfaceboardTemperature_C.
        /// </summary>
        public short InterfaceboardTemperature_C
        {
            get { return this.m_interfaceboardTemperature_C; }

            internal set { this.m_interfaceboardTemperature_C = value; }
        }
    }
}
