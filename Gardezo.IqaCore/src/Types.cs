/*
 * Declares the enums shared across the IQA core: component kinds, five FET positions, synthesizer
 * ids, and alarm flag sets for the IQA, ranger, receiver and synthesizer. Each flag enum is
 * ulong-based, with None as zero and one bit per member, so several alarms combine with bitwise
 * OR.
 */
#pragma warning disable 1591

using System;
using System.Xml.Serialization;
using System.Runtime;
using System.Runtime.CompilerServices;
using Gardezo.Pdp;
using Gardezo.Platform;

namespace Gardezo.IqaCore
{
	public enum Component
	{
		Iqa,
		Transmitter,
		Receiver,
		Synth,
	}

	[System.Flags]
	public enum IqaAlarmId : ulong
	{
		None = 0,
		/// <summary>
		/// Each member holds a single bit, so PowerOnReset | WatchdogTimeoutReset gives 1 + 32 =
		/// 33.
		/// </summary>
		PowerOnReset = 1 << 0, 
		TrapConflictReset = 1 << 1, 
		IllegalOpcodeReset = 1 << 2, 
		ExternalReset = 1 << 3, 
		SoftwareReset = 1 << 4, 
		WatchdogTimeoutReset = 1 << 5, 
		BrownOutReset = 1 << 6, 
		I2cDead = 1 << 7, 
		TrapErrorOscillatorFail = 1 << 8, 
		TrapErrorAddress = 1 << 9, 
		TrapErrorStack = 1 << 10, 
		TrapErrorMath = 1 << 11,
		I2cError = 1 << 12, 
		InterlockModuleFitted = 1 << 13, 
	}
	
	public enum FETID
	{
		PreAmp,
		AmpB,
		AmpC,
		AmpD,
		AmpE,
	}
	
	[System.Flags]
	public enum RangerAlarmId : ulong
	{
		None = 0,
		Iqa12vLow = 1 << 0, 
		Iqa12vHigh = 1 << 1, 
		SwitchFail = 1 << 2,
		Temperature = 1 << 3,
	}
	
	[System.Flags]
	public enum ReceiverAlarmId : ulong
	{
		None = 0,
		AttenuatorChanging = 1 << 0, 
		Amp1ABias = 1 << 1, 
		Amp1BBias = 1 << 2, 
		Amp2ABias = 1 << 3, 
		Amp2BBias = 1 << 4, 
	}
	
	[System.Flags]
	public enum SynthAlarmId : ulong
	{
		None = 0,
		BiasVoltage = 1 << 0, 
		OutputVoltage = 1 << 1, 
		LockVoltage = 1 << 2, 
	}
	
	public enum SynthId 
	{
		Tx1,
		Tx2,
		RxLo1,
		RxLo2,
	}
}
