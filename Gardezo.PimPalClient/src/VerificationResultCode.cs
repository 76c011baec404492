/*
 * Verification outcome as bit flags: Success is zero and each error has its own bit, so several
 * errors combine in one value.
 */
using System;

namespace Gardezo.PimPalClient
{
    [Flags]
    public enum VerificationResultCode
    {
        /// <summary>
        /// Because this is zero, HasFlag(Success) is true for every value; compare for equality
        /// instead.
        /// </summary>
        Success = 0,
        AccuracyError = 1 << 0,
        NoiseFloorError = 1 << 1,
        ResidualError = 1 << 2,
        PaymentFailure = 1 << 3,
        OpenCircuitReturnLossError = 1 << 4,
        ReturnLossError = 1 << 5,
        DtpCalError = 1 << 6,
        PimError = 1 << 7,
        BandpassError = 1 << 8,
        LowReturnLossError = 1 << 9,
        HighReturnLossError = 1 << 10,
        MatchedLoadReturnLossError = 1 << 11
    }
}
