/*
 * Carries the outcome of applying a mode configuration: a result type, an RTF range in metres,
 * and, optionally, which transmitter was swept.
 */
using System;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Newtonsoft.Json;

namespace Gardezo.IpaCommon
{
    [Preserve(AllMembers = true)]
    public class ModeConfigurationResult
    {
        public ModeConfigurationResult()
        {
        }
        public ModeConfigurationResultType Type { get; set; }
        public double RtfRange_m { get; set; }
        public TransmitterID? RtfTxSweepId { get; set; }
    }
}
