/*
 * Holds one poll's RTF alarm flags, alarm set, change flag and temperature. Ranger creates it and
 * fills it through internal setters. Only Alarms, AlarmsChanged and Temperature_degC are visible
 * outside the assembly.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Mirotix.Platform;
using Mirotix.Platform.PIM;

namespace Mirotix.IQACore
{
  ////////////////////////////////////////////
  // RangerInfo is the item passed to application via Ranger.Info delegate
  ////////////////////////////////////////////
  public class RangerInfo : CoreEvent
  {
    private RangerAlarmID                 m_alarmFlags;
    /// <summary>
    /// Starts as an empty read-only dictionary, so a new instance used as the previous-poll
    /// baseline has no alarms and never a null collection.
    /// </summary>
    private ReadOnlyDictionary<RangerAlarmID, Alarm>  m_alarms        = new ReadOnlyDictionary<RangerAlarmID,Alarm>(new Dictionary<RangerAlarmID,Alarm>());
    private bool                          m_alarmsChanged;

    private double                        m_temperature_degC;
    
    // INTERNAL
    internal RangerInfo()
    {
    }

    /// <summary>
    /// The raw flags are internal; applications see the alarm dictionary built from them instead.
    /// </summary>
    internal RangerAlarmID AlarmFlags { get { return m_alarmFlags; } set { m_alarmFlags = value; } }

    // Alarms
    public ReadOnlyDictionary<RangerAlarmID, Alarm> Alarms { get { return m_alarms; } internal set { m_alarms = value; } }

    // AlarmsChanged
    public bool AlarmsChanged { get { return m_alarmsChanged; } internal set { m_alarmsChanged = value; } }

    // Temperature_degC
    public double Temperature_degC { get { return m_temperature_degC; } internal set { m_temperature_degC = value; } }

  }
}
