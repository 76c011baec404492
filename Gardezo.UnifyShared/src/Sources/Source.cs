using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

using Gardezo.Platform;
using Gardezo.Platform.Plots;
using Gardezo.SpectralAnalysis.Processing;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Models.Calibration;

namespace Gardezo.UnifyShared.Sources
{
  /// <summary>
  /// Base class for MNA trace sources and receivers
  /// </summary>
  public abstract class Source : IDisposable
  {
    #region Properties (public)

    /// <summary>
    /// Instrument type for port 1 (source port)
    /// </summary>
    public InstrumentType InstrumentType1 { get; protected set; }

    /// <summary>
    /// Instrument type for port 2 (receive port if non-null)
    /// </summary>
    public InstrumentType? InstrumentType2 { get; protected set; }

    /// <summary>
    /// Trace group
    /// </summary>
    public int Group { get; protected set; }

    /// <summary>
    /// Source port
    /// </summary>
    protected PortModel TxPort { get; set; }

    /// <summary>
    /// Receive ports
    /// </summary>
    protected ConcurrentDictionary<PortModel, RxPort> RxPorts { get; set; }

    /// <summary>
    /// All ports
    /// </summary>
    public IEnumerable<PortModel> Ports
    {
      get
      {
        // TxPort is listed first when present, followed by the receive ports in dictionary order,
        // which is not guaranteed to be stable.
        if (TxPort != null) yield return TxPort;
        foreach (var p in RxPorts) yield return p.Key;
      }
    }

    #endregion

    #region Properties (protected)

    /// <summary>
    /// Receive port
    /// </summary>
    protected class RxPort
    {
      public RxPort(Cal cal)
      {
        Cal = cal;
        Buffer = new Buffer<TraceData>();
        Attached = true;
      }

      public Cal Cal { get; private set; }
      public Buffer<TraceData> Buffer { get; private set; }
      public bool Attached { get; set; }
    }

    #endregion

    #region Protected members

    protected bool Verbose { get; set; } = true;

    #endregion

    #region Events

    /// <summary>
    /// Source progress
    /// </summary>
    public event EventHandler<ProgressEventArgs> Progress;        // Collection progress

    /// <summary>
    /// Source stopped / completed
    /// </summary>
    public event EventHandler<ExceptionEventArgs> Stopped;        // Collection stopped / completed

    /// <summary>
    /// True if the CanStart state changed
    /// </summary>
    public event EventHandler CanStartChanged;                    // Change in CanStart

    #endregion

    #region Abstract members

    /// <summary>
    /// Try to attach this source to a trace
    /// </summary>
    /// <param name="trace">trace</param>
    /// <returns></returns>
    public abstract bool TryAttach(TraceModel trace);

    /// <summary>
    /// True if this source can start
    /// </summary>
    public abstract bool CanStart { get;  }
    
    /// <summary>
    /// Start the source
    /// </summary>
    /// <param name="checkRl">always re-check return loss when disconnected</param>
    /// <param name="continuous">enable continuous collection</param>
    /// <param name="cancellationToken">cancellation token</param>
    /// <returns>awaitable Task</returns>
    public abstract Task StartAsync(bool checkRl, bool continuous, CancellationToken cancellationToken);

    #endregion

    #region Constructor

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="trace">trace model</param>
    protected Source(TraceModel trace)
    {
      InstrumentType1 = trace.InstrumentType1;
      InstrumentType2 = trace.InstrumentType2;
      Group = trace.Group;
      
      RxPorts = new ConcurrentDictionary<PortModel, RxPort>();

      // The buffer is handed to the trace before the port is known, so the trace is attached even
      // when the receive port turns out to be null and AddRxPort skips it.
      var rxPort = new RxPort(trace.Cal);
      trace.Attach(this, rxPort.Buffer);

      // With a second instrument type, Port1 transmits and Port2 receives; otherwise Port1 is the
      // only, receive, port and TxPort stays null.
      if (InstrumentType2.HasValue)
      {
        TxPort = trace.Port1;
        if (TxPort != null)
        {
          TxPort.DeviceChanged += OnDeviceChanged;
        }
        else
        {
          LogVerbose($"Creating Source for Trace {trace.Name} ({trace.Type}). TxPort is null");
        }

        AddRxPort(trace.Port2, rxPort);
      }
      else
        AddRxPort(trace.Port1, rxPort);
    }

    protected void AddRxPort(PortModel port, RxPort rxPort)
    {
      if (port == null) return;

      // A port already present keeps its original RxPort, and the new one is ignored without
      // hooking any handlers, so a duplicate port never subscribes twice.
      if (RxPorts.TryAdd(port, rxPort))
      {
        port.DeviceChanged += OnDeviceChanged;
        if (rxPort.Cal != null) rxPort.Cal.PropertyChanged += OnCalPropertyChanged;
      }
    }

    #endregion

    #region Dispose

    public virtual void Dispose()
    {
      if (TxPort != null)
        TxPort.DeviceChanged -= OnDeviceChanged;

      // The null check covers a constructor that threw before RxPorts was created.
      if (RxPorts != null)
        foreach (var p in RxPorts)
        {
          p.Key.DeviceChanged -= OnDeviceChanged;
          if (p.Value.Cal != null) p.Value.Cal.PropertyChanged -= OnCalPropertyChanged;
        }
    }

    #endregion

    #region Interface

    /// <summary>
    /// Clear any buffered data from this source
    /// </summary>
    public void Clear()
    {
      foreach (var p in RxPorts)
      {
        // Pushing null through each buffer is the signal used to clear buffered trace data.
        p.Value.Buffer.OnNext(null);
      }
    }

    /// <summary>
    /// Start attachment
    /// </summary>
    public void BeginUpdate()
    {
      // Marks every receive port as detached; a port re-attached before EndUpdate keeps Attached
      // true and survives the sweep.
      foreach (var p in RxPorts)
      {
        p.Value.Attached=false;
      }
    }

    /// <summary>
    /// End attachment
    /// </summary>
    public void EndUpdate()
    {
      // Snapshot the keys so entries can be removed while iterating. Ports still marked detached
      // after BeginUpdate are dropped here and their calibration handler is unhooked; their
      // DeviceChanged handler stays attached until Dispose, which only walks the remaining ports.
      foreach (PortModel p in RxPorts.Keys.ToList())
      {
        RxPort rxPort = RxPorts[p];
        if (!rxPort.Attached)
        {
          // TryRemove can fail if another thread removed the port first; then nothing is unhooked
          // twice.
          if (RxPorts.TryRemove(p, out rxPort))
          {
            if (rxPort.Cal != null) rxPort.Cal.PropertyChanged -= OnCalPropertyChanged;
          }
        }
      }
    }

    #endregion

    #region Event support

    /// <summary>
    /// Fire progress event
    /// </summary>
    /// <param name="e">arguments</param>
    protected void FireProgress(ProgressEventArgs e)
    {
      Progress?.Invoke(this, e);
    }

    /// <summary>
    /// Fire stopped event
    /// </summary>
    /// <param name="e">arguments</param>
    protected void FireStopped(ExceptionEventArgs e)
    {
      Stopped?.Invoke(this, e);
    }

    /// <summary>
    /// Fire CanStart changed event
    /// </summary>
    /// <param name="e">arguments</param>
    protected void FireCanStartChanged(EventArgs e)
    {
      CanStartChanged?.Invoke(this, e);
    }

    #endregion

    #region Event handlers

    /// <summary>
    /// A device <see cref="PortModel"/> was edited
    /// </summary>
    protected virtual void OnDeviceChanged(object sender, ChangeEventArgs<DeviceModel> e)
    {
      // Any device edit on a tracked port may change whether the source can start, so listeners
      // re-query CanStart.
      FireCanStartChanged(EventArgs.Empty);
    }

    /// <summary>
    /// Calibration property changed
    /// </summary>
    protected virtual void OnCalPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // A null or empty property name means every property may have changed, so it is treated like
      // a Status change.
      if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == "Status")
        FireCanStartChanged(EventArgs.Empty);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Generate a string
    /// </summary>
    /// <returns>string</returns>
    public override string ToString()
    {
      // For example "MySource (P1) -> (P2,P3)"; the transmit part is empty when there is no
      // TxPort.
      return string.Format("{0} ({1}) -> ({2})", GetType().Name, TxPort != null ? TxPort.Name : "", string.Join(",", RxPorts.Select(p=>p.Key.Name)));
    }
    #endregion

    protected void LogVerbose(string entry)
    {
      if (Verbose)
      {
        Console.WriteLine(entry);
      }
    }
  }
}
