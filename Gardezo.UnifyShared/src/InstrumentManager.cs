/*
 * Builds instrument capability records from versioned XML configuration files read through two
 * resource providers, one for the IVA family and one for the IPA family. The constructor groups
 * the core and state files by model and numeric version and builds one Instrument per model from
 * its highest versions. It also folds each model's bands, frequency resolution and point range
 * into one combined Instrument per type; models run in sorted order, so later models overwrite
 * bands of the same name and the last model's resolution and range remain. IPA instruments are
 * cached by (model, core version, state version), and TryGetIpaByConfiguration builds and caches
 * other combinations on demand. IPA defaults come from a state property bag, and building throws
 * when a required default is missing.
 */
using Gardezo.CaaCommon;
using Gardezo.CaaCore;
using Gardezo.IpaCommon;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Gardezo.Platform.Resources;
using Gardezo.UnifyShared.Enums;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using InstrumentType = Gardezo.UnifyShared.Enums.InstrumentType;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared;
public class InstrumentManager
{
    /// <summary>
    /// Set as MeasurementTypes on every per-model IVA instrument, while SupportedMeasurementTypes
    /// chooses between the IWA and IVA lists.
    /// </summary>
    private static List<MeasurementType> m_caaMeasurementTypes = [
        MeasurementType.DTF,
        MeasurementType.ReturnLoss,
        MeasurementType.Spectrum,
        MeasurementType.CableLoss,
        MeasurementType.Transmission,
        MeasurementType.PIMFinder
    ];
    private static List<MeasurementType> m_ivaMeasurementTypes = [
        MeasurementType.DTF,
        MeasurementType.ReturnLoss,
        MeasurementType.Spectrum,
        MeasurementType.CableLoss,
        MeasurementType.Transmission,
        MeasurementType.PIMFinder
    ];
    /// <summary>
    /// SupportedMeasurementTypes for IVA models whose name starts with "iWA".
    /// </summary>
    private static List<MeasurementType> m_iwaMeasurementTypes = [
        MeasurementType.DTF,
        MeasurementType.ReturnLoss,
        MeasurementType.Spectrum,
    ];
    /// <summary>
    /// Used as both MeasurementTypes and SupportedMeasurementTypes for the combined IPA instrument
    /// and for each per-model IPA instrument.
    /// </summary>
    private static List<MeasurementType> m_ipaMeasurementTypes = [
        MeasurementType.DTF,
        MeasurementType.PIM,
        MeasurementType.ReturnLoss,
        MeasurementType.Spectrum,
        MeasurementType.DTP,
    ];

    /// <summary>
    /// Separators removed from band names by ReplaceInvalidCharacters before they are used in
    /// state-file keys.
    /// </summary>
    private static readonly char[] INVALID_CHARACTERS = [' ', '+', '(', ')', '/'];

    /// <summary>
    /// Model name to (version string to file path as returned by the resource provider), filled
    /// once by the constructor from the IVA core directory.
    /// </summary>
    public SortedList<string, SortedList<string, string>> IvaCoreFiles { get; private set; }
    public SortedList<string, SortedList<string, string>> IpaCoreFiles { get; private set; }
    /// <summary>
    /// Keyed like IpaCoreFiles. The constructor indexes this with every IPA core model, so a core
    /// model that has no state files throws KeyNotFoundException.
    /// </summary>
    public SortedList<string, SortedList<string, string>> IpaStateFiles { get; private set; }

    /// <summary>
    /// Holds one combined instrument for IVA and one for IPA, each with a null Model.
    /// </summary>
    public Dictionary<InstrumentType, Instrument> InstrumentsByType { get; } = [];
    /// <summary>
    /// Per-model instruments from both families share this map, so the same model name in both
    /// would make Add throw ArgumentException.
    /// </summary>
    public SortedDictionary<string, Instrument> InstrumentsByModel { get; } = [];

    /// <summary>
    /// Seeded by the constructor with each model's latest version pair and extended by
    /// TryGetIpaByConfiguration.
    /// </summary>
    private Dictionary<(string model, string coreVersion, string stateVersion), Instrument> m_ipasByConfiguration = [];
    /// <summary>
    /// Checks the cache first. On a miss it looks up the exact core and state versions, and each
    /// falls back to version "0" on its own. For example, a request for core "7" and state "3"
    /// against core files {"0","5"} and state files {"3"} uses core "0" and state "3". If either
    /// file cannot be resolved, it returns false and instrument is null.
    /// </summary>
    public bool TryGetIpaByConfiguration(string model, string coreVersion, string stateVersion, out Instrument instrument)
    {
        if (m_ipasByConfiguration.TryGetValue((model, coreVersion, stateVersion), out instrument))
        {
            return true;
        }
        else if (IpaCoreFiles.TryGetValue(model, out var coreFiles) &&
            (coreFiles.TryGetValue(coreVersion, out var coreFile) || coreFiles.TryGetValue("0", out coreFile)) &&
            IpaStateFiles.TryGetValue(model, out var stateFiles) &&
            (stateFiles.TryGetValue(stateVersion, out var stateFile) || stateFiles.TryGetValue("0", out stateFile)))
        {
            instrument = CreateIpaInstrument(model, coreFile, stateFile);
            // Caches under the requested versions rather than the resolved ones, so a repeated
            // request for the same triple returns this same instance.
            m_ipasByConfiguration.Add((model, coreVersion, stateVersion), instrument);
            return true;
        }
        return false;
    }

    public InstrumentManager()
    {
        // The IVA core files come from the CAA resource provider; both IPA directories come from
        // the IPA provider.
        IvaCoreFiles = GetConfigurationFiles(CaaResources.ResourceProvider, Path.Combine("Configuration", "Core"));
        IpaCoreFiles = GetConfigurationFiles(IpaResources.ResourceProvider, Path.Combine("Configuration", "Core"));
        IpaStateFiles = GetConfigurationFiles(IpaResources.ResourceProvider, Path.Combine("Configuration", "State"));

        // The combined record starts with empty band maps and takes its receive bands from every
        // model.
        Instrument combinedIva = new()
        {
            Type = InstrumentType.IVA,
            Model = null,
            MeasurementTypes = m_ivaMeasurementTypes,

            RxBands = [],
            TxBands = [],
        };

        // Uses the numerically highest version, so "10" wins over "9" when both exist.
        List<string> models = IvaCoreFiles.Keys.ToList();
        foreach (string model in models)
        {
            var (modelName, coreFile) = LatestVersion(IvaCoreFiles[model]);

            Instrument instrument = CreateIvaInstrument(model, coreFile);
            InstrumentsByModel.Add(model, instrument);

            // Every per-model IVA receive band is keyed "", so each model overwrites the same
            // entry and the last model in sorted order wins.
            foreach (var (key, value) in instrument.RxBands) { combinedIva.RxBands[key] = value; }
            // Overwritten on every pass, so the last model's values remain; with no models they
            // keep the Instrument defaults.
            combinedIva.FrequencyResolution_kHz = instrument.FrequencyResolution_kHz;
            combinedIva.MeasurementPointsRange = instrument.MeasurementPointsRange;
        }

        InstrumentsByType.Add(combinedIva.Type, combinedIva);

        Instrument combinedIpa = new()
        {
            Type = InstrumentType.IPA,
            Model = null,
            MeasurementTypes = m_ipaMeasurementTypes,

            RxBands = [],
            TxBands = [],
        };
        models = IpaCoreFiles.Keys.ToList();
        foreach (string model in models)
        {
            var (modelName, coreFile) = LatestVersion(IpaCoreFiles[model]);
            // The state version is chosen on its own, as the highest numeric state version, not
            // matched to the core version.
            var (modelName2, stateFile) = LatestVersion(IpaStateFiles[model]);

            Instrument instrument = CreateIpaInstrument(model, coreFile, stateFile);
            InstrumentsByModel.Add(model, instrument);
            // Seeds the cache with the version strings actually chosen, so
            // TryGetIpaByConfiguration with those strings returns this instance without reading
            // files again.
            m_ipasByConfiguration.Add((model, modelName, modelName2), instrument);

            // Bands are keyed by band-port pair name, so a name shared by several models keeps the
            // last model's entry.
            foreach (var (key, value) in instrument.RxBands) { combinedIpa.RxBands[key] = value; }
            foreach (var (key, value) in instrument.TxBands) { combinedIpa.TxBands[key] = value; }
            combinedIpa.FrequencyResolution_kHz = instrument.FrequencyResolution_kHz;
            combinedIpa.MeasurementPointsRange = instrument.MeasurementPointsRange;
        }

        InstrumentsByType.Add(combinedIpa.Type, combinedIpa);
    }

    /// <summary>
    /// The version and file of the numerically highest version in one model's list, so "10" wins
    /// over "9" although the list sorts "10" first. Throws InvalidOperationException when the list
    /// is empty.
    /// </summary>
    public static KeyValuePair<string, string> LatestVersion(SortedList<string, string> versions)
    {
        // Keys come from the digit group matched in GetConfigurationFiles, so they parse; a key
        // beyond int range would throw OverflowException.
        return versions.MaxBy(kv => int.Parse(kv.Key));
    }

    /// <summary>
    /// Groups files by model, then by version. Only names matching model-version.xml count, and
    /// models whose name contains exclude are skipped when exclude is given.
    /// </summary>
    private SortedList<string, SortedList<string, string>> GetConfigurationFiles(IResourceProvider resources, string directory, string? exclude = null)
    {
        SortedList<string, SortedList<string, string>> configurations = [];

        foreach (string file in resources.GetFiles(directory))
        {
            // The pattern is not anchored. "AB-CD-12.xml" yields model "AB-CD" and version "12",
            // and a name with trailing text such as "AB-CD-12.xml.bak" matches as well.
            MatchCollection matches = Regex.Matches(Path.GetFileName(file), @"([^-]+-[^-]+)-(\d+)\.xml");
            // Names with no match, or with more than one, are ignored.
            if (matches.Count == 1)
            {
                var match = matches[0];
                string model = match.Groups[1].Value;
                if (exclude is null || !model.Contains(exclude))
                {
                    string version = match.Groups[2].Value;
                    if (!configurations.TryGetValue(model, out var versions))
                    {
                        versions = new();
                        configurations.Add(model, versions);
                    }
                    versions.Add(version, file);
                }
            }
        }
        return configurations;
    }

    /// <summary>
    /// Reads the CAA core XML and builds a single receive band keyed "" on Port1 from its input
    /// band and step, with no transmit bands.
    /// </summary>
    private Instrument CreateIvaInstrument(string model, string coreFileName)
    {
        CaaConfiguration core = new();
        using (var stream = CaaResources.ResourceProvider.GetStream(coreFileName, FileMode.Open, FileAccess.Read))
        {
            // Included files are resolved relative to Configuration/Core in the same provider;
            // XDocument.Load reads each one fully before its stream is disposed.
            core.ReadXml(stream, (includePath) => 
            {
                using (var substream = CaaResources.ResourceProvider.GetStream(Path.Combine("Configuration", "Core", includePath), FileMode.Open, FileAccess.Read))
                {
                    return XDocument.Load(substream);
                }
            });
        }

        Instrument instrument = new()
        {
            Type = InstrumentType.IVA,
            Model = model,
            MeasurementTypes = m_caaMeasurementTypes,
            SupportedMeasurementTypes = model.StartsWith("iWA") ? m_iwaMeasurementTypes : m_ivaMeasurementTypes,

            RxBands = new SortedDictionary<string, Instrument.RxBand>()
            {
                [""] = new()
                {
                    FrequencyRange_kHz = core.InputFrequencyBand_kHz,
                    Ports = [FrontPort.Port1],
                }
            },
            TxBands = [],

            FrequencyResolution_kHz = core.InputFrequencyStep_kHz,
            MeasurementPointsRange = core.MeasurementPointsRange,
        };

        return instrument;
    }

    /// <summary>
    /// For each band-port pair in the core configuration, resolves its port configuration and
    /// transceiver, then adds a receive band and a transmit band under the pair's name.
    /// </summary>
    private Instrument CreateIpaInstrument(string model, string coreFileName, string stateFileName)
    {
        Configuration core = new() { Model = model };
        core.Read(IpaResources.ResourceProvider, coreFileName);
        PropertyBag state = new(IpaResources.ResourceProvider, stateFileName);

        Instrument instrument = new()
        {
            Type = InstrumentType.IPA,
            Model = model,
            MeasurementTypes = m_ipaMeasurementTypes,
            SupportedMeasurementTypes = m_ipaMeasurementTypes,

            RxBands = [],
            TxBands = [],

            FrequencyResolution_kHz = 100,
            MeasurementPointsRange = new Range(1, 2191),
        };

        foreach (var (bandPortPairName, bandPortPair) in core.BandPortPairs)
        {
            // Both lookups use indexers, so a missing port configuration or transceiver id throws.
            var portConfiguration = core.PortConfigurations[bandPortPair.PortConfigurationId];
            var tr = core.Transceivers[portConfiguration.Transceiver];

            // BandNumbers lists every Band whose uplink overlaps the receiver range. RTFProducts
            // use only the first tr.RTF entry, and First throws when tr.RTF is empty, while
            // RTFModels lists every RTF key.
            instrument.RxBands[bandPortPairName] = new()
            {
                TransceiverConfiguration = tr.Model + "-" + tr.ConfigVersion,
                BandNumbers = Band.All
                                .Where(band => !tr.Rx.Bands[bandPortPair.BandName].FrequencyBand_kHz.Intersect(band.Uplink_kHz).IsEmpty)
                                .Select(band => band.Number)
                                .ToList(),
                FrequencyRange_kHz = tr.Rx.Bands[bandPortPair.BandName].FrequencyBand_kHz,
                Ports = [portConfiguration.Rx],
                PIMProducts = tr.Rx.Products.Select(order => Product.ByOrderAndSide(order, tr.Rx.Bands[bandPortPair.BandName].IMSide)).ToList(),
                RTFProducts = tr.RTF.First().Value.Products.Select(order => Product.ByOrderAndSide(order, tr.Rx.Bands[bandPortPair.BandName].IMSide)).ToList(),
                RTFModels = tr.RTF.Keys.ToList(),
                DefaultRTFRange_m = GetDefaultRTFRange_m(stateFileName, state, portConfiguration.Rx),
            };

            // Each of these products gets one default frequency per transmitter in the transmit
            // band below.
            var products = instrument.RxBands[bandPortPairName].PIMProducts;

            var frequencyRange1_kHz = tr.Tx[TransmitterID.Tx1].Bands[bandPortPair.BandName].FrequencyBand_kHz;
            var frequencyRange2_kHz = tr.Tx[TransmitterID.Tx2].Bands[bandPortPair.BandName].FrequencyBand_kHz;
            // Bands count when their downlink overlaps either transmitter's range. Power limits
            // are lowered by the port's transmit path loss; for example, 20 to 46 dBm with a 0.5
            // dB loss gives 19.5 to 45.5 dBm.
            instrument.TxBands[bandPortPairName] = new()
            {
                BandNumbers = Band.All
                                .Where(band => !frequencyRange1_kHz.Intersect(band.Downlink_kHz).IsEmpty || !frequencyRange2_kHz.Intersect(band.Downlink_kHz).IsEmpty)
                                .Select(band => band.Number)
                                .ToList(),

                FrequencyRange1_kHz = frequencyRange1_kHz,
                FrequencyRange2_kHz = frequencyRange2_kHz,
                PowerRange1_dBm = new Range(
                        tr.Tx[TransmitterID.Tx1].PowerRange_dBm.Start - portConfiguration.TxPathLoss_dB,
                        tr.Tx[TransmitterID.Tx1].PowerRange_dBm.End - portConfiguration.TxPathLoss_dB),
                PowerRange2_dBm = new Range(
                        tr.Tx[TransmitterID.Tx2].PowerRange_dBm.Start - portConfiguration.TxPathLoss_dB,
                        tr.Tx[TransmitterID.Tx2].PowerRange_dBm.End - portConfiguration.TxPathLoss_dB),

                Ports = [portConfiguration.Tx[TransmitterID.Tx1], portConfiguration.Tx[TransmitterID.Tx2]],

                DefaultFrequency1_kHz = products.ToDictionary(p => p, p => GetDefaultFrequency(stateFileName, state, TransmitterID.Tx1, p, bandPortPair.BandName)),
                DefaultFrequency2_kHz = products.ToDictionary(p => p, p => GetDefaultFrequency(stateFileName, state, TransmitterID.Tx2, p, bandPortPair.BandName)),
            };            
        }
        return instrument;
    }

    /// <summary>
    /// Reads User, then the transmitter's enum name, then the key "IM" + order + "_" + cleaned band
    /// + "_Frequency_kHz". The default of -1 marks a missing key, so any stored negative value also
    /// throws.
    /// </summary>
    private double GetDefaultFrequency(string stateFileName, PropertyBag state, TransmitterID txId, Product product, string band)
    {
        var frequency = state
            .Get<PropertyBag>("User")
            .Get<PropertyBag>(txId.ToString())
            .Get($"IM{product.Order}_{ReplaceInvalidCharacters(band)}_Frequency_kHz", -1.0);
        if (frequency < 0)
        {
            throw new Exception($"{stateFileName} is missing {txId} default frequency for {product} in band {band}.");
        }
        return frequency;
    }

    private double GetDefaultRTFRange_m(string stateFileName, PropertyBag state, FrontPort port)
    {
        // Port1 tries "RTF" and then "RTFPort1"; every other port tries only "RTFPort2".
        var portIds = port == FrontPort.Port1 ? new[] {"RTF", "RTFPort1" } : new[] { "RTFPort2"};
        foreach (var portId in portIds)
        {
            var bag = state.Get<PropertyBag>("User").Get<PropertyBag>(portId);
            if (bag != null)
            {
                // The first bag found wins, and a missing Range_m inside it gives 0.0 rather than
                // an exception.
                return bag.Get("Range_m", 0.0);
            }
        }
        
        throw new Exception($"{stateFileName} is missing default RTF range for {port}.");
    }

    /// <summary>
    /// Empty pieces are dropped, so runs of separators collapse into one underscore and separators
    /// at either end vanish: "B1 (2100)" becomes "B1_2100".
    /// </summary>
    private string ReplaceInvalidCharacters(string s)
    {
        return string.Join("_", s.Split(INVALID_CHARACTERS, StringSplitOptions.RemoveEmptyEntries));
    }
}
