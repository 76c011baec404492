/*
 * Carries one FET's readings as a CoreEvent. The ID is fixed by the constructor. The three
 * readings are unsigned 16-bit values (0 to 65535) that only code in this assembly can set.
 */
using Mirotix.Platform;

namespace Mirotix.IQACore
{
  ////////////////////////////////////////////
  // FETInfo is the item passed to application via FETInfoHandler
  ////////////////////////////////////////////
  public class FETInfo : CoreEvent
  {
    private FETID   m_id;
    private ushort  m_vgs_mV;
    private ushort  m_ids1_mA;
    private ushort  m_ids2_mA;

    // INTERNAL
    internal FETInfo(FETID id)
    {
      m_id = id;
    }

    // ID
    public FETID ID { get { return m_id; } }

    // VGS_mV
    public ushort VGS_mV { get { return m_vgs_mV; } internal set { m_vgs_mV = value; } }

    // IDS1_mA
    public ushort IDS1_mA { get { return m_ids1_mA; } internal set { m_ids1_mA = value; } }

    // IDS2_mA
    public ushort IDS2_mA { get { return m_ids2_mA; } internal set { m_ids2_mA = value; } }
  }
}
