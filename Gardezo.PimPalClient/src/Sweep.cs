/*
 * Builds sweep plans, keyed by front port, from a transceiver's band table and a characterisation
 * configuration. The base queries pair each transmit band twice with each receive band on ports
 * shared by all three. They keep configured bands whose every point lies inside the matching
 * frequency ranges. The factory plan keeps one combination per band, and the field plan keeps one
 * per band and port. Both bandpass plans expand field sweeps into per-product entries, filtered by
 * the configured product orders.
 */
using System.Collections.Generic;
using System.Linq;
using Gardezo.Platform.Pim;

namespace Gardezo.PimPalClient;

public class Sweep
{
  public string PimPalBand { get; set; }
  public FrontPort Port { get; set; }
  public string Tx1Band { get; set; }
  public string Tx2Band { get; set; }
  public string RxBand { get; set; }
  /// <summary>
  /// Set only by the bandpass plans.
  /// </summary>
  public string Product { get; set; }

  public static Dictionary<FrontPort, List<Sweep>> GetFactorySweeps(CharacterisationConfiguration configuration, Transceiver transceiver)
  {
    // One transmit band can fill both Tx1 and Tx2. A band with no points passes the All check
    // everywhere. Taking the first sweep per band name leaves one sweep per band across all ports.
    return (from tx1Band in transceiver.TxBands from tx2Band in transceiver.TxBands from rxBand in transceiver.RxBands
            from port in rxBand.Value.Ports
            where tx1Band.Value.Ports.Contains(port) && tx2Band.Value.Ports.Contains(port)
            from pimPalBand in configuration.Bands
            where pimPalBand.Points.All(point => tx1Band.Value.FrequencyRange1_kHz.Contains(point.Tx1Frequency_kHz) && tx2Band.Value.FrequencyRange2_kHz.Contains(point.Tx2Frequency_kHz) && rxBand.Value.FrequencyRange_kHz.Contains(point.RxFrequency_kHz))
            select new Sweep { PimPalBand = pimPalBand.Name, Port = port, Tx1Band = tx1Band.Key, Tx2Band = tx2Band.Key, RxBand = rxBand.Key })
           .GroupBy(s => s.PimPalBand).Select(g => g.First()).GroupBy(s => s.Port).Select(g => g).ToDictionary(g => g.Key, g => g.ToList());
  }

  public static Dictionary<FrontPort, List<Sweep>> GetFieldSweeps(CharacterisationConfiguration configuration, Transceiver transceiver)
  {
    return (from tx1Band in transceiver.TxBands from tx2Band in transceiver.TxBands from rxBand in transceiver.RxBands
            from port in rxBand.Value.Ports
            where tx1Band.Value.Ports.Contains(port) && tx2Band.Value.Ports.Contains(port)
            from pimPalBand in configuration.Bands
            where pimPalBand.Points.All(point => tx1Band.Value.FrequencyRange1_kHz.Contains(point.Tx1Frequency_kHz) && tx2Band.Value.FrequencyRange2_kHz.Contains(point.Tx2Frequency_kHz) && rxBand.Value.FrequencyRange_kHz.Contains(point.RxFrequency_kHz))
            group pimPalBand by new { Port = port, Tx1Band = tx1Band.Key, Tx2Band = tx2Band.Key, RxBand = rxBand.Key } into g
            select new Sweep { PimPalBand = g.Last().Name, Port = g.Key.Port, Tx1Band = g.Key.Tx1Band, Tx2Band = g.Key.Tx2Band, RxBand = g.Key.RxBand })
           .GroupBy(s => new { s.PimPalBand, s.Port }).Select(g => g.OrderBy(s => s.Tx1Band == s.RxBand && s.Tx2Band == s.RxBand ? 0 : 1).First()).GroupBy(s => s.Port).Select(g => g).ToDictionary(g => g.Key, g => g.ToList());
  }

  public static Dictionary<FrontPort, List<Sweep>> GetAnalyserBandpassSweeps(CharacterisationConfiguration configuration, Transceiver transceiver)
  {
    // Each field sweep expands to one entry per point of its band, and entries whose product order
    // is not configured are dropped. Only the first entry per receive band is kept. A port whose
    // entries are all dropped stays as an empty list.
    return GetFieldSweeps(configuration, transceiver).ToDictionary(pair => pair.Key, pair => (from fieldSweep in pair.Value from point in configuration.Bands.First(band => band.Name == fieldSweep.PimPalBand).Points select (fieldSweep, rxBand: fieldSweep.RxBand, product: Gardezo.Platform.Pim.Product.ByName(point.Product))).Where(y => configuration.ProductOrders.Contains(y.product.Order)).GroupBy(y => y.rxBand).Select(g => g.First()).Select(x => new Sweep { PimPalBand = x.fieldSweep.PimPalBand, Port = x.fieldSweep.Port, Tx1Band = x.fieldSweep.Tx1Band, Tx2Band = x.fieldSweep.Tx2Band, RxBand = x.fieldSweep.RxBand, Product = x.product.Name }).ToList());
  }

  public static Dictionary<FrontPort, List<Sweep>> GetRtfBandpassSweeps(CharacterisationConfiguration configuration, Transceiver transceiver)
  {
    // Expands field sweeps like the analyser plan, but keeps one entry per product order within
    // each port.
    return GetFieldSweeps(configuration, transceiver).ToDictionary(pair => pair.Key, pair => (from fieldSweep in pair.Value from point in configuration.Bands.First(band => band.Name == fieldSweep.PimPalBand).Points select (fieldSweep, product: Gardezo.Platform.Pim.Product.ByName(point.Product))).Where(y => configuration.ProductOrders.Contains(y.product.Order)).GroupBy(y => y.product.Order).Select(g => g.First()).Select(x => new Sweep { PimPalBand = x.fieldSweep.PimPalBand, Port = x.fieldSweep.Port, Tx1Band = x.fieldSweep.Tx1Band, Tx2Band = x.fieldSweep.Tx2Band, RxBand = x.fieldSweep.RxBand, Product = x.product.Name }).ToList());
  }
}
