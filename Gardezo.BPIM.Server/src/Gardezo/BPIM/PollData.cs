/*
 * Collects instrument state into one object, and provides a generic segment type for windows of
 * indexed items. PollData groups transmitter, receiver and RTF settings and readings into nested
 * data classes, and only Tx, Rx and Rtf are created by its constructor. Segment<T> keeps items in
 * a list that may wrap around, with First, Last and Head mapping list slots to logical indices.
 * Update merges a newer segment in place, Resized copies out a linear tail, and Indexed and
 * Linearised are live views over the same list.
 */
namespace Gardezo.BPIM {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Newtonsoft.Json;
  using PIM = Gardezo.Platform.Pim;
  using Mirotix.IQACore;

  public class PollData {
    /// <summary>
    /// Every TransmitterID enum value gets its own TxData, so Tx can be indexed by any channel
    /// without a missing-key check; the other dictionaries and lists stay null until assigned.
    /// </summary>
    public PollData() {
      Tx = new Dictionary<PIM.TransmitterID, TxData>();
      foreach (PIM.TransmitterID ch in Enum.GetValues(typeof(PIM.TransmitterID))) {
        Tx[ch] = new TxData();
      }
      Rx = new RxData();
      Rtf = new RtfData();
    }

    public Dictionary<ModeID, MeasurementData> Measurements { get; set; }
    public List<PIM.Product> Products { get; set; }
    public Dictionary<string, PIM.FrontPort> RxPorts { get; set; }
    public Dictionary<string, PIM.FrontPort> TxPorts { get; set; }
    public Dictionary<PIM.FrontPort, double> TestPortCableLosses_dB { get; set; }
    public string Master { get; set; }
    public bool Locked { get; set; }
    public bool Paused { get; set; }
    public bool LowNoiseSpectrumMode { get; set; }
    public bool PeakHold { get; set; }
    public ModeID Mode { get; set; }
    public Use Use { get; set; }
    public bool Configured { get; set; }
    public double SweepStep_kHz { get; set; }
    public Dictionary<PIM.TransmitterID, TxData> Tx { get; set; }
    public RxData Rx { get; set; }
    public RtfData Rtf { get; set; }
    public bool Testing { get; set; }
    public int? Step { get; set; }
    public Dictionary<int, Production.Result> Results { get; set; }

    public class TxData {
      public TxData() {
      }
      public TxState State { get; set; }
      public bool Enabled { get; set; }
      public bool On { get; set; }
      public double PowerSetpoint_dBm { get; set; }
      public double? Power_dBm { get; set; }
      public bool PowerOK { get; set; }
      public double FrequencySetPoint_kHz { get; set; }
      public double Frequency_kHz { get; set; }
      public Gardezo.Platform.Range SweepRange_kHz { get; set; }
      public double Temperature_degC { get; set; }
    }
    public class RxData {
      public RxData() {
      }
      public double SweepStep_kHz { get; set; }
      public Gardezo.Platform.Range SweepRange_kHz { get; set; }
    }
    public class RtfData {
      public RtfData() {
      }
      public Ranger.State Status { get; set; }
      public RTFSweepState SweepState { get; set; }
      public bool Calibrated { get; set; }
      public double VelocityFactor { get; set; }
      public double MaxDistance_m { get; set; }
      public double Temperature_degC { get; set; }
      public double SweepProgress { get; set; }
      public List<PIM.Product> Products { get; set; }
      public double FixedToneFreq_kHz { get; set; }
      public Gardezo.Platform.Range SweptFreqRange_kHz { get; set; }
      public bool PerformRLSweep { get ; set; }
      public Gardezo.Platform.Range RLSweepRange_kHz { get; set; }
    }
  }

  /// <summary>
  /// Slots 0 to Z-1 of Items carry logical indices starting at First, and the remaining slots wrap
  /// round to carry 0 up to Last, where Z is Items.Count - 1 - Last. When First is 0 and Last is
  /// Items.Count - 1, Z is 0 and each slot equals its index. Head is the slot where the linear
  /// order begins.
  /// </summary>
  public class Segment<T> {
    // Description
    public List<T> Items { get; set; }
    public int First { get; set; }
    public int Last { get; set; }
    public int Head { get; set; }

    // Construction
    public Segment() {
    }
    public Segment(List<T> items, int first, int last, int head) {
      this.Items = items;
      this.First = first;
      this.Last = last;
      this.Head = head;
    }
    /// <summary>
    /// A one-item segment whose item has logical index index, so First and Last are equal.
    /// </summary>
    public Segment(T item, int index, int head)
      : this(new List<T>() { item }, index, index, head) {
    }
    /// <summary>
    /// Copies the list, so a later Update on either segment leaves the other's list unchanged; the
    /// items themselves are not cloned.
    /// </summary>
    public Segment(Segment<T> s)
      : this(new List<T>(s.Items), s.First, s.Last, s.Head) {
    }

    // Accessors
    [JsonIgnore]
    public IEnumerable<KeyValuePair<int, T>> Indexed {
      get { return new Indexer(this); }
    }
    [JsonIgnore]
    public IReadOnlyList<T> Linearised {
      get { return new Lineariser(this); }
    }

    // Copy updated items into the existing slots where they fit, otherwise append them to the buffer.
    public void Update(Segment<T> s) {
      // Z is read once before the loop; appending the key Last + 1 raises Items.Count and Last
      // together, so Z stays the same. Example: Count 5, First 10, Last 2 gives Z 2; key 11 maps
      // to slot 1, key 0 to slot 2, and key 3 gives slot 5, so it is appended and Last becomes 3.
      int Z = this.Z;
      foreach (KeyValuePair<int, T> pair in s.Indexed) {
        var j = (pair.Key >= First) ? (pair.Key - First) : (pair.Key + Z);
        if (0 <= j && j < Items.Count) {
          Items[j] = pair.Value;
        }
        else {
          Last = pair.Key;
          Items.Add(pair.Value);
        }
      }
      // Head is taken from the incoming segment only after all its items are merged.
      Head = s.Head;
    }

    // Create a new linear segment holding at most the given number of the most recent items
    public Segment<T> Resized(int size) {
      if (size > Items.Count) {
        size = Items.Count;
      }
      // Takes the size slots ending just before Head, wrapping. Example: Count 5, Head 2, size 3
      // gives first 4 and last 2, so the else branch copies slots 4, 0, 1. When size equals Count,
      // first equals last and the whole buffer is copied starting at Head. An empty Items makes
      // the modulo throw DivideByZeroException.
      var first = (Head + Items.Count - size) % Items.Count;
      var last = (first + size) % Items.Count;
      var items = new List<T>(size);
      if (first < last) {
        for (int i = first; i < last; i++) {
          items.Add(Items[i]);
        }
      }
      else {
        for (int i = first; i < Items.Count; i++) {
          items.Add(Items[i]);
        }
        for (int i = 0; i < last; i++) {
          items.Add(Items[i]);
        }
      }
      // The copy is already in order, so it gets First 0, Last at its final slot and Head 0, which
      // makes Z 0.
      return new Segment<T>(items, 0, items.Count - 1, 0);
    }

    // Internals
    private int Z {
      get { return Items.Count - 1 - Last; }
    }

    class Indexer : IEnumerable<KeyValuePair<int, T>> {
      Segment<T> m_outer;
      public Indexer(Segment<T> outer) {
        m_outer = outer;
      }
      public IEnumerator<KeyValuePair<int, T>> GetEnumerator() {
        int Z = m_outer.Z;
        for (int i = 0; i < m_outer.Items.Count; i++) {
          // Inverse of the slot mapping in Update: slots below Z get First + i, later slots wrap
          // to i - Z.
          int j = i < Z ? i + m_outer.First : i - Z;
          yield return new KeyValuePair<int, T>(j, m_outer.Items[i]);
        }
      }
      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
        return GetEnumerator();
      }
    }
    class Lineariser : IReadOnlyList<T> {
      Segment<T> m_outer;
      public Lineariser(Segment<T> outer) {
        m_outer = outer;
      }
      public int Count {
        get { return m_outer.Items.Count; }
      }
      public T this[int index] {
        // Linear position 0 is slot Head; positions past the end of the list wrap to its start.
        get { return m_outer.Items[(m_outer.Head + index) % m_outer.Items.Count]; }
      }
      public IEnumerator<T> GetEnumerator() {
        // Yields slots Head through the end, then 0 up to Head, the same order as the indexer.
        for (int i = m_outer.Head; i < m_outer.Items.Count; i++) {
          yield return m_outer.Items[i];
        }
        if (m_outer.Head > 0) {
          for (int i = 0; i < m_outer.Head; i++) {
            yield return m_outer.Items[i];
          }
        }
      }
      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
        return GetEnumerator();
      }
    }
  }
}
