using Gardezo.CaaCore.Calibration;
using Gardezo.Platform.ProtoMan;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace Gardezo.CaaCore;

/// <summary>
/// This class implements the manager for the CAA cores.
/// It acts as a factory to create instances of CAA, such as the IVA and IWA.
/// It also contains global properties that apply to all CAA's and class 
/// where GUI code can subscribe to events related to the CAA's.
/// </summary>
public static partial class CaaManager
{
    public static event EventHandler<Caa> DeviceAdded;
    public static event EventHandler<Caa> DeviceRemoved;

    public static bool ScanningInProgress
    {
        get;
        private set;
    }

    /// <summary>
    /// This property determines whether the device list always updates
    /// regardless of whether the GUI is hooked into the events or not
    /// </summary>
    public static bool AlwaysUpdateDeviceList { get; set; }

    /// <summary>
    /// This flags when serial number tracking is turned on in an instrument
    /// </summary>
    public static bool IsSerialNumberTrackingOn { get; set; }

    /// <summary>
    /// This flags when start up diagnostics is turned on in an instrument
    /// </summary>
    public static bool StartUpDiagnosticsEnabled { get; set; }

    private static SynchronizationContext s_synchronizationContext = SynchronizationContext.Current;

    private static List<IStreamFactory> s_streamFactories = new List<IStreamFactory>();

    private static IDisposable s_scanning;

    /// <summary>
    /// Gets a mapping between protocol stream names and the factory classes that create them
    /// </summary>
    public static Dictionary<string, IStreamFactory> StreamFactories { get; }

    static CaaManager()
    {
        StreamFactories = new Dictionary<string, IStreamFactory>();
        DeviceList = new ReactiveList<Caa>();
    }

    public static void RegisterStreamFactory(IStreamFactory factory, bool first = false)
    {
        StreamFactories.Add(factory.Name, factory);
        if (first)
        {
            s_streamFactories.Insert(0, factory);
        }
        else
        {
            s_streamFactories.Add(factory);
        }
    }

    /// <summary>
    /// Creates a new instance of the Caa class by querying and searching the stream factories and identifying a matching device and stream combination for the given identifier
    /// </summary>
    /// <param name="streamUri">A system.Uri style identifier for the device with optional ?key=value pairs after the device identifier. e.g. w1tw161003?name=MyNewName</param>
    /// <returns>An instance of an <see cref="Caa"/></returns>
    public static Caa Create(string streamUri)
    {
        // Extract the name param if it exists
        string identifier = streamUri;
        string name = null;

        int namePos = streamUri.IndexOf("?name=");
        if (namePos > 0)
        {
            identifier = streamUri.Substring(0, namePos);
            name = streamUri.Substring(namePos + 6);
        }

        Gardezo.Platform.ProtoMan.Stream stream = null;

        // Loop through the stream factories to find a suitable instrument to communicate over
        // dependent on the identifier given for the device we wish to create
        foreach (var streamFactory in CaaManager.StreamFactories.Values)
        {
            stream = streamFactory.Create(identifier);
            if (stream != null)
            {
                break;
            }
        }

        if (stream != null)
        {
            // Now that we know which device type we are going to create, create and initialise
            Caa foundDevice = null;
            switch (stream.DeviceType)
            {
                case Gardezo.Platform.ProtoMan.DeviceType.Iva:
                    foundDevice = new Iva.Iva(identifier);
                    break;
                case Gardezo.Platform.ProtoMan.DeviceType.Iwa:
                    foundDevice = new Iwa.Iwa(identifier);
                    break;
            }

            if (foundDevice != null)
            {
                foundDevice.InitCommonOnly();
                foundDevice.Name = name;

                return foundDevice;
            }
            else
            {
                throw new Exception($"Unknown Device for identifier '{identifier}'");
            }
        }
        else
        {
            throw new Exception($"Invalid device identifier '{identifier}'");
        }
    }

    /// <summary>
    /// Gets a observable list of Caa instances that were either 
    /// discovered while scanning or were subsequently 
    /// added using AddDevice()
    /// </summary>
    public static ReactiveList<Caa> DeviceList { get; }

    /// <summary>
    /// Starts the scanning asynchronous thread to enumerate available CAA devices
    /// </summary>
    /// <param name="updateInterval">Number of ms to wait between device polls</param>
    public static void StartScanning(int updateInterval = 1000)
    {
        IDisposable GetDevicesA() =>
            s_streamFactories
            .ToObservable()
            .SelectMany(x => x.GetDevicesInfoAsync(default).ToObservable())
            .SelectMany(x => x)
            .DistinctUntilChanged()
            .Select(x => x.Identifier)
            .Subscribe(new Observer<string>(
                async (streamUrl) =>
                {
                    try
                    {
                        var caa = await Task.Run(() => CaaManager.Create(streamUrl));
                        string key = caa.Key;

                        var finder = DeviceList.Where(x => x.Key == key).FirstOrDefault();
                        if (finder == default(Caa))
                        {
                            DeviceList.Add(caa);
                            DeviceAdded?.Invoke(null, caa);
                        }
                        else if (finder != null && finder.Identifier != caa.Identifier)
                        {
                            // Update existing entry
                            int i = DeviceList.IndexOf(finder);
                            finder.Identifier = caa.Identifier;
                            DeviceList[i] = finder;
                        }
                        else
                        {
                            // CAA device already in list
                        }
                    }
                    catch
                    {
                        System.Diagnostics.Debug.Assert(false, $"Unexpectedly failed to create device ${streamUrl}");
                    }
                },
                (ex) =>
                {
                    System.Diagnostics.Debug.Assert(false, ex.Message);
                },
                () =>
                {
                    System.Diagnostics.Debug.WriteLine($"CaaManager:: Scanning observer completed : {DateTime.UtcNow}");
                }));

        IObservable<Unit> GetDevicesO() => Observable.Create<Unit>(o =>
        {
            var d = ScheduleCancelable(s_synchronizationContext, updateInterval, (ct) =>
            {
                System.Diagnostics.Debug.WriteLine($"CaaManager:: Scanning Started : {DateTime.UtcNow}");

                var d0 = GetDevicesA();
                Task.Delay(updateInterval, ct).ContinueWith(_ => d0.Dispose());

                System.Diagnostics.Debug.WriteLine($"CaaManager:: Scanning Ended : {DateTime.UtcNow}");
            });

            return d;
        });

        bool wasScanning = ScanningInProgress;
        ScanningInProgress = true;
        if (!wasScanning)
        {
            s_scanning = GetDevicesO().Subscribe();
        }
    }

    /// <summary>
    /// Stops the scanning thread
    /// </summary>
    public static void StopScanning()
    {
        ScanningInProgress = false;
        s_scanning?.Dispose();
        s_scanning = null;
    }

    /// <summary>
    /// Explicitly dispose of the given CAA object
    /// </summary>
    /// <param name="caa">The CAA device to dispose of</param>
    public static void Dispose(Caa caa)
    {
        throw new NotImplementedException("CaaManager::Dispose");
    }

    /// <summary>
    /// Update all currently stored calibration files with a new file from the iVAs
    /// </summary>
    /// <param name="spk">Custom SPK Data. If null, the iVA SPK will be used when updating the calibration files</param>
    public static void UpdateCalibrationFromDeviceListAsync(SPKData spk = null)
    {
        // Thread pool to asynchronously update all devices stored calibration
        System.Threading.ThreadPool.QueueUserWorkItem(o => UpdateCalibrationFromDeviceList(spk));
    }

    private static IDisposable ScheduleCancelable(SynchronizationContext? context, int interval, Action<System.Threading.CancellationToken> action)
    {
        var cts = new System.Threading.CancellationTokenSource();
        var ct = cts.Token;
        var d = new SerialDisposable();

        void loop(Action self)
        {
            if (!ct.IsCancellationRequested)
            {
                action(ct);
                var ctx = context ?? SynchronizationContext.Current;
                var dueTime = (int)interval;

#if DOTNET_CORE
                Timer timer = null;
                timer = new Timer(o =>
                {
                    if (!ct.IsCancellationRequested)
                    {
                        // Dispose of the timer after the callback is invoked.
                        timer.Dispose();
                        if (ctx == null)
                            self();
                        else
                            ctx.Post(_ => self(), null);
                    }
                }, null, dueTime, Timeout.Infinite);
                                
                d.Disposable = timer;
#endif
            }
            else
                d.Dispose();
        }

        void run() => loop(run);
        run();

        return new CompositeDisposable(cts, d);
    }

    /// <remarks>Used by CaaManagerTest.</remarks>
    internal static SynchronizationContext SetSynchronizationContext(SynchronizationContext context)
    {
        var old = s_synchronizationContext;
        s_synchronizationContext = context;
        return old;
    }
}

/// <summary>
/// This file contains a custom observable based upon the 
/// 'Reactive Extensions for .Net' from Microsoft.
/// The reason is that the MS version is not available for
/// Xamarin Mobile, and some mods are required to the
/// ObservableChangeList class in order to add snapshot functionality.
/// The implementation is the same from the Microsoft version but
/// copied into this file for ease.
/// </summary>
public class Observer<T> : IObserver<T>
{
    private readonly Action<T>? m_onNext;
    private readonly Action<Exception>? m_onError;
    private readonly Action? m_onCompleted;

    /// <summary>
    /// Creates a new <see cref="Observer"/> instance provided any of the <see cref="IObserver{T}"/>
    /// interface methods <see cref="OnNext"/>, <see cref="OnError"/>, or <see cref="OnCompleted"/>.
    /// </summary>
    /// <param name="onNext">Action to invoke for each element in the observable sequence.</param>
    /// <param name="onError">Action to invoke upon exceptional termination of the observable sequence.</param>
    /// <param name="onCompleted">Action to invoke upon graceful termination of the observable sequence.</param>
    public Observer(Action<T> onNext, Action<Exception> onError, Action onCompleted)
    {
        m_onNext = onNext;
        m_onError = onError;
        m_onCompleted = onCompleted;
    }

    /// <summary>
    /// Creates a new <see cref="Observer"/> instance provided any of the <see cref="IObserver{T}"/>
    /// interface methods <see cref="OnNext"/>, <see cref="OnError"/>, or <see cref="OnCompleted"/>.
    /// </summary>
    /// <param name="onNext">Action to invoke for each element in the observable sequence.</param>
    /// <param name="onError">Action to invoke upon exceptional termination of the observable sequence.</param>
    public Observer(Action<T> onNext, Action<Exception> onError)
    {
        m_onNext = onNext;
        m_onError = onError;
    }

    /// <summary>
    /// Creates a new <see cref="Observer"/> instance provided any of the <see cref="IObserver{T}"/>
    /// interface methods <see cref="OnNext"/>, <see cref="OnError"/>, or <see cref="OnCompleted"/>.
    /// </summary>
    /// <param name="onNext">Action to invoke for each element in the observable sequence.</param>
    public Observer(Action<T> onNext)
    {
        m_onNext = onNext;
    }

    /// <summary>
    /// Calls the action implementing <see cref="IObserver{T}.OnNext"/> with the sequence element.
    /// </summary>
    /// <param name="value">Current element in the observable sequence.</param>
    /// <exception cref="ArgumentNullException"/>
    /// <exception cref="InvalidOperationException"/>
    /// <exception cref="NullReferenceException"/>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown if the principal argument of the message checking primitive is outside the valid range.
    /// </exception>
    public void OnNext(T value)
    {
        if (m_onNext is not null)
        {
            m_onNext(value);
        }
    }

    /// <summary>
    /// Calls the action implementing <see cref="IObserver{T}.OnError"/> with the sequence element.
    /// </summary>
    /// <param name="ex">The exception that terminated the observable sequence.</param>
    /// <exception cref="ArgumentNullException"/>
    /// <exception cref="InvalidOperationException"/>
    /// <exception cref="NullReferenceException"/>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown if the principal argument of the message checking primitive is outside the valid range.
    /// </exception>
    public void OnError(Exception ex)
    {
        if (m_onError is not null)
        {
            m_onError(ex);
        }
    }


    /// <summary>
    /// Calls the action implementing <see cref="IObserver{T}.OnCompleted"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException"/>
    /// <exception cref="InvalidOperationException"/>
    /// <exception cref="NullReferenceException"/>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown if the principal argument of the message checking primitive is outside the valid range.
    /// </exception>
    public void OnCompleted()
    {
        if (m_onCompleted is not null)
        {
            m_onCompleted();
        }
    }
}

/// <summary>
/// Constructs an observer from the specified onNext, onError 
/// and onCompleted actions. It will also perform the 
/// SynchronizationContext on the thread.
/// </summary>
/// <typeparam name="T"></typeparam>
internal class SynchronizedObserver<T> : IObserver<T>
{
    IObserver<T> observer;
    SynchronizationContext synchronizationContext;

    /// <summary>
    /// Constructs an observer from the given observer
    /// </summary>
    /// <param name="observer"></param>
    public SynchronizedObserver(IObserver<T> observer)
    {
        if (observer is null) { throw new ArgumentNullException(nameof(observer)); }

        this.observer = observer;
        this.synchronizationContext = SynchronizationContext.Current;
        if (this.synchronizationContext == null) { throw new NullReferenceException("SynchronizedObserverNoSynchronizationContextCurrent"); }
    }

    /// <summary>
    /// Constructs an observer from the specified onNext, onError 
    /// and onCompleted actions. It will perform the 
    /// SynchronizationContext on the thread.
    /// </summary>
    public SynchronizedObserver(Action<T> onNext, Action<Exception> onError, Action onCompleted) : this(new Observer<T>(onNext, onError, onCompleted)) { }

    public void OnNext(T value)
    {
        synchronizationContext.Post(_ =>
        {
            observer.OnNext(value);
        }, null);
    }

    public void OnError(Exception ex)
    {
        synchronizationContext.Post(_ =>
        {
            observer.OnError(ex);
        }, null);
    }

    public void OnCompleted()
    {
        synchronizationContext.Post(_ =>
        {
            observer.OnCompleted();
        }, null);
    }
}
