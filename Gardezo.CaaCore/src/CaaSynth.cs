/*
 * Abstract contract for a synthesizer, where every operation is asynchronous. Frequency and
 * resolution are in kHz. Power, mode, algorithm and output channel each have a getter and setter
 * pair. Driver, status and lock state are read-only. Register access works at the raw level,
 * through an array of values or a single key and value write.
 */
using Gardezo.CaaCore.Enums;

namespace Gardezo.CaaCore;

public abstract class CaaSynth
{
    public abstract Task PollInfoAsync();
    public abstract Task<double> GetFrequencyAsync_kHz();
    public abstract Task SetFrequencyAsync_kHz(double value);
    public abstract Task<double> GetResolutionAsync_kHz();
    public abstract Task SetResolutionAsync_kHz(double value);
    public abstract Task<SynthPower> GetPowerAsync();
    public abstract Task SetPowerAsync(SynthPower power);
    public abstract Task<SynthMode> GetModeAsync();
    public abstract Task SetModeAsync(SynthMode mode);
    public abstract Task<SynthAlgorithm> GetAlgorithmAsync();
    public abstract Task SetAlgorithmAsync(SynthAlgorithm algorithm);
    public abstract Task<SynthOutputChannel> GetOutputChannelAsync();
    public abstract Task SetOutputChannelAsync(SynthOutputChannel channel);
    public abstract Task<SynthDriver> GetDriverAsync();
    public abstract Task<SynthStatus> GetStatusAsync();
    public abstract Task<bool> GetLockAsync();
    public abstract Task<uint[]> GetRegisterValuesAsync();
    /// <summary>
    /// Writes one register value, addressed by a byte key.
    /// </summary>
    public abstract Task SetRegisterKeyValuePairAsync(byte key, uint val);
}
