/*
 * Pairs an IpaData value with MeasurementData keyed by ModeId; the constructor stores both
 * references as given, and both properties stay settable.
 */
using System.Collections.Generic;

using Gardezo.Platform;

namespace Gardezo.IpaCommon
{
   [Gardezo.Platform.PreserveAttribute(AllMembers = true)]
   public class IpaMeasurementData
   {
      public IpaData Data { get; set; }
      public Dictionary<ModeId, MeasurementData> Measurements { get; set; }

      public IpaMeasurementData(IpaData data, Dictionary<ModeId, MeasurementData> measurements)
      {
         Data = data;
         Measurements = measurements;
      }
   }
}
