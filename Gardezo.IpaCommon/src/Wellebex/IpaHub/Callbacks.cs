/*
 * Delegate signatures for hub events: an RL test failure with its source and front ports, an RTF
 * calibration result, and calibration progress.
 */
using System.Collections.Generic;
using Gardezo.Platform.Pim;
using static Gardezo.IpaCommon.IPAData;

namespace Wellebex.IpaHub
{
    public delegate void RLTestFailedEventHandler(Gardezo.IpaCommon.RLFailureSource source, List<FrontPort> ports);
    public delegate void RTFCalibrationUpdatedEventHandler(bool success);
    public delegate void RTFCalUpdateProgressEventHandler(int progress);
}
