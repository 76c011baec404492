/*
 * Maps the front ports assigned to a port configuration's two transmitters to a PIM instrument
 * state, and defines two plain classes of public boolean flags. GetPimState reads Tx1 and Tx2 and
 * accepts only three pairings, throwing for any other.
 */
using System;

using Gardezo.Platform.Pim;

namespace Gardezo.IpaCommon
{
   public static class IxaInstrumentStateHelper
   {
      public static IxaInstrumentState GetPimState(Configuration.PortConfiguration portConfiguration)
      {
         // The tuple order is (Tx1, Tx2), and tuple == compares element by element, so (Port2,
         // Port1) matches none of the cases and reaches the throw.
         var rxtx = (portConfiguration.Tx[TransmitterID.Tx1], portConfiguration.Tx[TransmitterID.Tx2]);
         if (rxtx == (FrontPort.Port1, FrontPort.Port1))
            return IxaInstrumentState.PimPort1;
         else if (rxtx == (FrontPort.Port2, FrontPort.Port2))
            return IxaInstrumentState.PimPort2;
         else if (rxtx == (FrontPort.Port1, FrontPort.Port2))
            return IxaInstrumentState.PimPort12;
         else
            throw new Exception(string.Format("Invalid PIM port configuration {0} '{1}'", portConfiguration.Id, portConfiguration.Name));
      }
   }

   public class IxaRtfSwitchModuleState
   {
      public bool REVPS;
      public bool SRCPS;
      public bool FWDP1S;
      public bool FWDP2S;
      public bool REFCALSW;
      public bool PRICALSW;
      public bool MONPS;
      public bool SHUTDN;
      public bool REVP2S;
      public bool SRCP2S;

      public override string ToString()
      {
         // Produces comma-separated NAME:value pairs in field order, with each bool printed as
         // True or False.
         return string.Format("REVPS:{0},SRCPS:{1},FWDP1S:{2},FWDP2S:{3},REFCALSW:{4},PRICALSW:{5},MONPS:{6},SHUTDN:{7},REVP2S:{8},SRCP2S:{9}",
            REVPS, SRCPS, FWDP1S, FWDP2S, REFCALSW, PRICALSW, MONPS, SHUTDN, REVP2S, SRCP2S);
      }
   }

   public class IxaTxSwitchModuleState
   {
      public bool RelaySw1;
      public bool RelaySw2;
      public bool RelaySw3;
      public bool RelaySw4;
      public bool RelaySw5;
      public bool LedSolid1;
      public bool LedSolid2;
      public bool LedFlash1;
      public bool LedFlash2;
   }
}
