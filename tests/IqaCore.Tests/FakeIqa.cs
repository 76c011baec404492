/*
 * Plays the iQA device in tests by running the part's own ProtoMan server over a simulated stream.
 * Start names the stream by host, accepts it, and then begins serving on a dedicated thread once
 * the client side has opened it. Each poll override builds its reply from public fields that a
 * test can change while the client is connected. Command overrides store what they were sent
 * (synth frequencies, FET bias factors, the sweep point) before replying, and a stored frequency
 * or sweep point feeds the later polls. Poll and SweepPoll share one cache counter.
 */
using System.Collections.Concurrent;
using Gardezo.IqaCore.ProtoMan.Iqa;
using Gardezo.Platform.Protoman;

namespace IqaCore.Tests;

/// <summary>
/// The iQA device side for tests: the part's own ProtoMan.Iqa.Server over a simulated stream,
/// answering every request with the readings set on it and recording what it was told to do.
/// </summary>
sealed class FakeIqa : Server
{
    private readonly SimulatedStream m_stream;
    /// <summary>
    /// Incremented by both Poll and SweepPoll, so each reply carries a fresh cache number; as a
    /// byte it wraps from 255 back to 0.
    /// </summary>
    private byte m_cacheNumber;

    public ushort VoltPIC = 3300;
    public ushort Alarms;
    /// <summary>
    /// Indexed by the Synth value cast to int, so only synths numbered 0 to 3 fit; SetFrequency
    /// writes here too, so a tuned frequency is read back by the next SynthPoll.
    /// </summary>
    public readonly ulong[] SynthFrequency_Hz = new ulong[4];
    public sbyte Temperature = 30;
    public ushort RxRawPower = 1000;
    /// <summary>
    /// Holds the last frequency sent per synth and has no entry for a synth the client never tuned.
    /// </summary>
    public readonly ConcurrentDictionary<Synth, ulong> SetFrequencies = new();

    private FakeIqa(SimulatedStream stream) : base(stream, false, null)
    {
        m_stream = stream;
    }

    /// <summary>
    /// The client must open with the same host, since the stream is named "Host=" + host.
    /// </summary>
    public static FakeIqa Start(string host)
    {
        var stream = new SimulatedStream("Host=" + host);
        var device = new FakeIqa(stream);
        stream.Accept();
        // A thread of its own: a busy thread pool could start the device after the client has given up.
        Task.Factory.StartNew(() =>
        {
            // The link reads the stream at once, so it starts only after the client has attached.
            while (!stream.IsOpen()) Thread.Sleep(1);
            device.Accept();
        }, TaskCreationOptions.LongRunning);
        return device;
    }

    /// <summary>
    /// The cache number rises on every poll, so consecutive Info replies never repeat it until the
    /// byte wraps.
    /// </summary>
    protected override void Poll() => PollReturn(new Info
    {
        Ready = true, VoltPIC = VoltPIC, CacheNumber = ++m_cacheNumber, CachePeriod = 10, PollInterval = 10, Alarms = Alarms
    });

    protected override void TxPoll(Tx device)
    {
        var info = new TxInfo { State = TxState.Off, RawPower = 100 };
        info.Temperature[0] = Temperature;
        // The second sensor reads five degrees below the first: with the default 30 the reply
        // carries 30 and 25.
        info.Temperature[1] = (sbyte)(Temperature - 5);
        // Every FET slot gets an object so the reply has no null entries.
        for (int i = 0; i < info.FET.Length; i++) info.FET[i] = new FETInfo();
        TxPollReturn(info);
    }

    protected override void SynthPoll(Synth device) => SynthPollReturn(new SynthInfo { Frequency = SynthFrequency_Hz[(int)device], LockDetectVoltage = 5000 });
    protected override void RxPoll() => RxPollReturn(new RxInfo { RawPower = RxRawPower });
    /// <summary>
    /// Null until the client sends SetSweepPoint; until then SweepPoll answers not ready.
    /// </summary>
    private SweepPoint? m_point;

    /// <summary>
    /// Once a sweep point is set, every poll reports one reading at that point's frequencies.
    /// </summary>
    protected override void SweepPoll()
    {
        var info = new SweepInfo();
        // Read once into a local, so a SetSweepPoint arriving during this poll cannot change the
        // point between the null check and the copy.
        var point = m_point;
        if (point != null)
        {
            info.Ready = true;
            info.CacheNumber = ++m_cacheNumber;
            // Copies three frequencies, so both arrays must hold at least three entries.
            Array.Copy(point.Frequency, info.Frequency, 3);
            info.RxRawPowerSum = RxRawPower;
            // A sum over a count of one makes the average equal to RxRawPower, 1000 by default.
            info.RxRawPowerCount = 1;
        }
        SweepPollReturn(info);
    }

    protected override void SetFrequency(Synth device, ulong freq)
    {
        SetFrequencies[device] = freq;
        SynthFrequency_Hz[(int)device] = freq;
        SetFrequencyReturn();
    }

    protected override void SetPartNumber(string pnum) => SetPartNumberReturn();
    protected override void GetPartNumber() => GetPartNumberReturn("iQA-TEST");
    protected override void SetBeeper(bool on, ushort interval) => SetBeeperReturn();
    /// <summary>
    /// Zeroing Alarms makes the next Poll report no alarms, which is what the alarm test waits for.
    /// </summary>
    protected override void ClearAlarms() { Alarms = 0; ClearAlarmsReturn(); }
    protected override void Shutdown() => ShutdownReturn();
    protected override void HPAEnable(Tx device, bool on) => HPAEnableReturn();
    public readonly ConcurrentDictionary<Tx, float[]> BiasFactors = new();
    /// <summary>
    /// Stores the array it was given, keyed by transmitter, so a test can read back the factors
    /// that were sent.
    /// </summary>
    protected override void SetFETBiasFactor(Tx device, float[] factor) { BiasFactors[device] = factor; SetFETBiasFactorReturn(); }
    protected override void GetFETBiasFactor(Tx device) => GetFETBiasFactorReturn(new float[5]);
    protected override void SetToneSwitchState(Tx device, bool on) => SetToneSwitchStateReturn();
    protected override void SetAttenuatorValue(Tx device, ushort value) => SetAttenuatorValueReturn();
    protected override void SetFrequencyStep(Synth device, uint fstep) => SetFrequencyStepReturn();
    protected override void SynthEnable(Synth device, bool on) => SynthEnableReturn();
    protected override void GetSynthRegVal(Synth device, byte reg) => GetSynthRegValReturn(0);
    protected override void SetReceiverAttenuation(byte att) => SetReceiverAttenuationReturn();
    protected override void SetReceiverBand(bool high) => SetReceiverBandReturn();
    protected override void SetSweepPoint(SweepPoint point) { m_point = point; SetSweepPointReturn(); }
    protected override void StopSweep() => StopSweepReturn();
    protected override void Switch10MHz(bool on) => Switch10MHzReturn();
    protected override void IssueReset() => IssueResetReturn();
}
