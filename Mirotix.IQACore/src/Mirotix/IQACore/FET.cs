/*
 * Exposes one FET's gate voltage and two drain currents, read from a stored FETInfo snapshot.
 * Every reading first checks a stored exception and rethrows it when set. The object starts with a
 * "Connection closed" exception and no snapshot, so readings throw until m_exception is cleared
 * and m_info is assigned.
 */
using System;
using Gardezo.FTDISharp;
using Mirotix.Platform;
using Mirotix.Platform.PIM;

namespace Mirotix.IQACore
{
  ////////////////////////////////////////////
  // FET is the interface to the individual FET finder
  ////////////////////////////////////////////
  ////////////////////////////////////////////
  // FET is the interface to the individual FET finder
  ////////////////////////////////////////////
  public class FET
  {
    private FETID       m_id;
    /// <summary>
    /// Source of every reading; it is null after construction and is internal, so other code in the
    /// assembly may replace it.
    /// </summary>
    internal FETInfo    m_info;
    /// <summary>
    /// While this is non-null, each getter rethrows it before m_info is touched, which also keeps
    /// the initially null m_info from being dereferenced.
    /// </summary>
    internal Exception  m_exception;

    // INTERNAL
    internal FET(FETID id, TransmitterID transmitterID)
    {
      m_id         = id;
      m_info       = null;
      m_exception  = new ConnectionException("Connection closed");
    }

    // ID
    public FETID ID
    {
      get { return m_id; }
    }

    // VGS_mV
    public double VGS_mV
    {
      get
      {
        if (m_exception != null) { throw m_exception; }
        return m_info.VGS_mV;
      }
    }

    // IDS1_mA
    public double IDS1_mA
    {
      get
      {
        if (m_exception != null) { throw m_exception; }
        return m_info.IDS1_mA;
      }
    }

    // IDS2_mA
    public double IDS2_mA
    {
      get
      {
        if (m_exception != null) { throw m_exception; }
        return m_info.IDS2_mA;
      }
    }
  }
}
