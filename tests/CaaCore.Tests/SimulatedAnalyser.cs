/*
 * Builds a simulated iVA whose readings and factory calibration come from the same six-port model,
 * so a correction made with that calibration gives back the Load set on the instance. ConnectAsync
 * registers the simulated stream factory once and starts the device listening. It then waits for
 * CaaManager to raise Added for the identifier and connects that analyser, removing its handler
 * whatever the outcome.
 */
using Gardezo.CaaCommon;
using Gardezo.CaaCore;
using Gardezo.CaaCore.Calibration;
using Gardezo.CaaCore.Iva.Calibration;
using Gardezo.Platform;
using Gardezo.Platform.Calibration;
using Gardezo.Platform.ProtoMan;

namespace CaaCore.Tests;

/// <summary>
/// A simulated iVA with a factory calibration, registered with CaaManager through the
/// platform's simulated stream factory. Port powers follow a six-port model; the ADC reads
/// raw = 30000 + 1000 * dBm.
/// </summary>
sealed class SimulatedAnalyser
{
    /// <summary>
    /// Q and A are the per-detector scale and complex factor for detectors 3 to 5; detector 6 is
    /// the reference at Reference_dBm.
    /// </summary>
    public static readonly double[] Q = { 1.2, 0.8, 1.5 };
    public static readonly ComplexNumber[] A = { new(-0.9, 0.5), new(0.7, 0.8), new(0.2, -1.1) };
    public const double Reference_dBm = -10;
    static readonly double[] CalFrequencies_kHz = { 1_000_000, 2_000_000, 3_000_000 };
    static int s_next;

    /// <summary>
    /// For example, -30 dBm gives 0 and 30 dBm gives 60000, both within ushort range.
    /// </summary>
    public static ushort Raw(double dBm) => (ushort)Math.Round(30000 + 1000 * dBm);

    /// <summary>Port 3..6 powers (dBm) for a reflection coefficient.</summary>
    public static double[] Powers_dBm(ComplexNumber g) =>
        Enumerable.Range(0, 3).Select(n => Reference_dBm + 10 * Math.Log10(Q[n] * ComplexMath.Norm(1.0 + A[n] * g))).Append(Reference_dBm).ToArray();

    public static byte[] FactoryCalibrationFile()
    {
        var cal = new IvaFactoryCalibration();
        // Every IvaCal kind gets the same receiver line: two points per frequency and side, placed
        // by Raw exactly on the ADC mapping.
        foreach (IvaCal kind in Enum.GetValues<IvaCal>())
        {
            var receiver = new IvaReceiverData();
            foreach (var side in new[] { LoInjectionSide.Low, LoInjectionSide.High })
                foreach (var f in CalFrequencies_kHz)
                {
                    receiver.AddPoint(side, f, -30, Raw(-30), 1, 0, 28);
                    receiver.AddPoint(side, f, 30, Raw(30), 1, 0, 28);
                }
            cal.SetReceiverCalibration(kind, receiver);
        }
        var standards = new[] { new ComplexNumber(1, 0), new(-1, 0), new(0, 0), new(0, 1), new(0.5, -0.5) };
        foreach (var side in new[] { LoInjectionSide.Low, LoInjectionSide.High })
            foreach (var f in CalFrequencies_kHz)
            {
                var measurements = new Dictionary<FiveCalStandard, Tuple<SixPortMeasurement, ComplexNumber>>();
                for (int i = 0; i < standards.Length; i++)
                {
                    var p = Powers_dBm(standards[i]);
                    measurements[(FiveCalStandard)i] = Tuple.Create(new SixPortMeasurement(p[0], p[1], p[2], p[3]), standards[i]);
                }
                // Each frequency and side must fit, or building the file fails the test.
                Assert.True(cal.ReflectometerData.AddPoint(f, measurements, side));
            }
        var stream = new MemoryStream();
        cal.Save(stream);
        return stream.ToArray();
    }

    public readonly string Identifier = NextIdentifier();
    public readonly SimulatedIva Device;
    public ComplexNumber Load = new(0, 0);

    public SimulatedAnalyser()
    {
        Device = new SimulatedIva(Identifier) { Calibration = FactoryCalibrationFile() };
        // Readings ignore frequency and side and use the current Load, so a test can change Load
        // between readings.
        Device.Reading = (f, side) => Powers_dBm(Load).Select(Raw).ToArray();
    }

    public Task<Caa> ConnectAsync() => ConnectAsync(Identifier, DeviceType.Iva, Device.Listen);

    /// <summary>
    /// Increments a shared counter atomically and keeps five digits, so concurrent callers get
    /// distinct identifiers until the counter wraps at 100000.
    /// </summary>
    public static string NextIdentifier() => $"TX10023{Interlocked.Increment(ref s_next) % 100000:D5}";

    static readonly object s_lock = new();

    /// <summary>
    /// Registers the simulated stream factory once, starts the device, lets CaaManager discover
    /// it and connects the analyser it creates.
    /// </summary>
    public static async Task<Caa> ConnectAsync(string identifier, DeviceType type, Func<Task> listen, Func<Caa, Task>? connect = null)
    {
        // The lock makes checking and registering the factory happen once across tests, and the
        // calibration path is set only if it is still unset.
        lock (s_lock)
        {
            CaaResources.CALIBRATION_PATH ??= Directory.CreateTempSubdirectory("caa-cal").FullName;
            if (!CaaManager.StreamFactories.ContainsKey("simulated"))
            {
                CaaManager.AddStreamFactory(new SimulatedStreamFactory());
            }
        }
        // Listening starts before the connection is added, so the device can accept it. Its task
        // is awaited only after the connect.
        var listening = listen();
        // RunContinuationsAsynchronously keeps the rest of this method from running inside
        // CaaManager's Added call.
        var added = new TaskCompletionSource<Caa>(TaskCreationOptions.RunContinuationsAsynchronously);
        CaaManager.DeviceEventHandler onAdded = caa => { if (caa.Identifier == identifier) added.TrySetResult(caa); };
        CaaManager.Added += onAdded;
        try
        {
            CaaManager.AddConnection(CaaManager.StreamFactories["simulated"], identifier, type, ConnectionType.Simulation, $"Stream=simulated;Host={identifier}");
            var caa = await added.Task.WaitAsync(TimeSpan.FromSeconds(10));
            await (connect ?? (c => c.ConnectAsync(c.ConnectionOptions[ConnectionType.Simulation])))(caa).WaitAsync(TimeSpan.FromSeconds(30));
            await listening.WaitAsync(TimeSpan.FromSeconds(10));
            return caa;
        }
        finally
        {
            CaaManager.Added -= onAdded;
        }
    }
}
