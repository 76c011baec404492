/*
 * Holds one verification record whose get-only properties are set once by the constructor. The
 * static GetInstructionSteps works without an instance: it turns a VerificationResultCode flag set
 * into the InstructionSteps to follow.
 */
using System;

namespace Gardezo.PimPalClient;

public class Verification
{
    public Verification(int id, DateTime newCalDate, DateTime newCalDueDate, decimal cost,
        VerificationResultCode? resultCode, string signature, int? calibrationEventId)
    {
        Id = id;
        NewCalDate = newCalDate;
        NewCalDueDate = newCalDueDate;
        Cost = cost;
        ResultCode = resultCode;
        Signature = signature;
        CalibrationEventId = calibrationEventId;
    }

    public int Id { get; }
    public DateTime NewCalDate { get; }
    public DateTime NewCalDueDate { get; }
    public decimal Cost { get; }
    /// <summary>
    /// Nullable, so "no result code" stays distinct from Success, which is zero.
    /// </summary>
    public VerificationResultCode? ResultCode { get; }
    public string Signature { get; }
    public int? CalibrationEventId { get; }

    /// <summary>
    /// Each checked error ORs in its steps, so overlapping steps merge; for example,
    /// AccuracyError|ResidualError gives PowerCycle|RunSpectrumMonitor|CleanConnectors. Success, or
    /// flags not checked here such as PaymentFailure, give None.
    /// </summary>
    public static InstructionSteps GetInstructionSteps(VerificationResultCode result)
    {
        var instructionSteps = InstructionSteps.None;

        if (result.HasFlag(VerificationResultCode.AccuracyError))
        {
            instructionSteps |= InstructionSteps.PowerCycle;
        }

        if (result.HasFlag(VerificationResultCode.NoiseFloorError))
        {
            instructionSteps |= InstructionSteps.RunSpectrumMonitor;
        }

        // NoiseFloorError may already have set RunSpectrumMonitor; OR-ing it again leaves it
        // unchanged.
        if (result.HasFlag(VerificationResultCode.ResidualError))
        {
            instructionSteps |= InstructionSteps.RunSpectrumMonitor | InstructionSteps.CleanConnectors;
        }

        return instructionSteps;
    }
}
