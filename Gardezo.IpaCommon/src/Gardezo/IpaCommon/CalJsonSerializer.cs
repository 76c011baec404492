/*
 * Converts calibration data (CalData) to and from JSON text and files with Newtonsoft.Json.
 * Writing stamps Version 4 onto the caller's object and then serializes it. Reading parses the
 * text into a JObject and branches on its integer "Version". Version 4 is deserialized directly.
 * Versions 3 and 2 are first rewritten in place inside the JObject until they match the current
 * classes. Version 1 is rebuilt by hand from a single-transceiver, single-port layout, using key
 * strings from CalStrings and the transceiver and port the caller passes in. The nested converter
 * writes a Range-keyed dictionary as a JSON object.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gardezo.Platform;
using Gardezo.Platform.Pim;

namespace Gardezo.IpaCommon
{
    using System;
    using Range = Gardezo.Platform.Range;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class CalJsonSerializer
    {
        public static string Serialize(CalData calData, Formatting formatting = Formatting.None)
        {
            // The caller's object is changed, not copied, so after this call its Version reads 4
            // even if it was loaded from an older file.
            calData.Version = 4;

            var text = JsonConvert.SerializeObject(calData, formatting);

            return text;
        }

        public static void Serialize(CalData calData, FileInfo file, Formatting formatting = Formatting.None)
        {
            var text = Serialize(calData, formatting);
            
            WriteToFile(text, file);
        }

        public static void WriteToFile(string text, FileInfo file)
        {
            // FileMode.Create truncates an existing file or creates a new one; disposing the
            // writer flushes the text and closes the stream.
            using (
                var sw = new StreamWriter(file.Open(FileMode.Create))
                )
            {
                sw.Write(text);
            }
        }

        /// <summary>
        /// Stores a Range-to-double dictionary as a JSON object whose property names are the Range
        /// string forms, so reading back depends on Range.Parse accepting what Range.ToString
        /// writes.
        /// </summary>
        public class CalibrationFreqOffsetConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                // Only this exact dictionary type matches; derived dictionary types are not
                // handled by this converter.
                return objectType == typeof(Dictionary<Range, double>);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }

                // A supplied existing dictionary is reused and emptied first, so entries from
                // before the read do not survive alongside the loaded ones.
                var dictionary = existingValue as Dictionary<Range, double> ?? new Dictionary<Range, double>();
                dictionary.Clear();

                var jObject = JObject.Load(reader);
                foreach (var jProperty in jObject)
                {
                    // Dictionary.Add throws if two property names parse to the same Range.
                    dictionary.Add(Range.Parse(jProperty.Key), (double)jProperty.Value);
                }

                return dictionary;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var dictionary = value as Dictionary<Range, double>;
                if (dictionary != null)
                {
                    writer.WriteStartObject();
                    foreach (var kvp in dictionary)
                    {
                        writer.WritePropertyName(kvp.Key.ToString());
                        writer.WriteValue(kvp.Value);
                    }
                    writer.WriteEndObject();
                }
                else
                {
                    // A null value, or any value that is not this dictionary type, is written as
                    // JSON null.
                    writer.WriteNull();
                }
            }
        }

        public static CalData Deserialize(FileInfo file, TransceiverId? trId = null, FrontPort? port = null)
        {
            // The transceiver and port are only consulted for version 1 content; other versions
            // ignore them.
            var text = File.ReadAllText(file.FullName);

            return Deserialize(text, trId, port);
        }

        public static CalData Deserialize(string jsonText, TransceiverId? trId = null, FrontPort? port = null)
        {
            var datajObject = JObject.Parse(jsonText);

            // A missing or non-numeric "Version" property makes this cast throw before any branch
            // is tried.
            var version = (int)datajObject["Version"];

            // Current format: dates are read with UTC time-zone handling, as in the upgrade
            // branches below.
            if (version == 4)
            {
                return datajObject.ToObject<CalData>(
                    JsonSerializer.Create(
                        new JsonSerializerSettings
                            {
                                DateTimeZoneHandling =
                                    DateTimeZoneHandling.Utc
                            }));
            }

            if (version == 3)
            {
                // Fixup old calibration files with unnecessary,
                // but simple to update, data.

                foreach (var rx in (JObject)datajObject["Rx"])
                {
                    // Each value under "Rx" is one receiver record, edited in place; only the
                    // record changes, not the "Rx" object being enumerated.
                    var rec = (JObject)rx.Value;

                    // Spread the single gain value over every RxCal path:
                    var val = (double)rec["MonitorPortGain_dB"];
                    // For example, a gain of 2.5 with RxCal keys "Port1" and "Port2" becomes
                    // {"Port1": 2.5, "Port2": 2.5}; a receiver with an empty RxCal gets an empty
                    // object.
                    var mpgain_dB = new JObject();
                    foreach (var kvp in (JObject)rec["RxCal"])
                    {
                        var key2 = kvp.Key;
                        mpgain_dB[key2] = val;
                    }
                    rec["MonitorPortGain_dB"] = mpgain_dB;
                }

                // Now the classes match and deserialization will work as-is.

                var newData = datajObject.ToObject<CalData>(
                    JsonSerializer.Create(
                         new JsonSerializerSettings
                         {
                             DateTimeZoneHandling =
                                 DateTimeZoneHandling.Utc
                         }));

                return newData;
            }

            if (version == 2)
            {
                // Version 2 has transmitters calibrated for only one port path, so we just port
                // version 2 to our new structures.
                var txData = (JObject)datajObject["Tx"];
                // Version 2 keyed transmitters by "Tx1" and "Tx2" alone; each is moved under the
                // "{transceiver},{transmitter}" form that CalStrings.TxName produces, with Tr1 as
                // the transceiver.
                var txIDs = new[] { TransmitterID.Tx1, TransmitterID.Tx2 };
                foreach (var txID in txIDs)
                {
                    var txIdString = $"{txID}";
                    var newTxName = string.Format("Tr1,{0}", txID);
                    var data = txData[txIdString];
                    // JObject properties cannot be renamed, so the value is removed and re-added
                    // under the new key with its content unchanged.
                    txData.Remove(txIdString);
                    txData.Add(newTxName, data);
                }

                // Receivers were for one port path as well.
                var rxData = (JObject)datajObject["Rx"];
                var newRx = new JObject();
                var newFreqOffsetRx = new JObject();
                var ports = new[] { FrontPort.Port1, FrontPort.Port2 };
                foreach (var frontPort in ports)
                {
                    // Old receiver records were keyed "Port1,Rx" and "Port2,Rx"; both must exist,
                    // because a missing one leaves oldRxData null and the indexing below throws.
                    var oldRxName = $"{frontPort},Rx";
                    var newRxName = $"{frontPort}";
                    var oldRxData = (JObject)rxData[oldRxName];

                    rxData.Remove(oldRxName);
                    // A frequency adjustment is carried over only when the old record had one, so
                    // the new FreqAdjustment_Hz object may have fewer entries than RxCal.
                    if (oldRxData["FreqAdjustment_Hz"] != null)
                    {
                        newFreqOffsetRx.Add(newRxName, oldRxData["FreqAdjustment_Hz"]);
                    }

                    // Each port's RxCal is regrouped under the bare port name inside the single
                    // Tr1 receiver added below.
                    newRx.Add(newRxName, oldRxData["RxCal"]);
                }

                // Create "Tr1" receiver with empty MonitorPortRxCal and MonitorPortGain_dB.
                rxData.Add("Tr1,Rx", new JObject(
                    new JProperty("FreqAdjustment_Hz", newFreqOffsetRx),
                    new JProperty("RxCal", newRx),
                    new JProperty("MonitorPortRxCal", null),
                    new JProperty("MonitorPortGain_dB", new JObject())));

                // The rewritten JObject now has the "Tr1,Rx" receiver alongside the renamed
                // transmitters and is deserialized with the same UTC settings.
                return datajObject.ToObject<CalData>(
                    JsonSerializer.Create(
                         new JsonSerializerSettings
                         {
                             DateTimeZoneHandling =
                                 DateTimeZoneHandling.Utc
                         }));
            }

            if (version == 1)
            {
                // Version 3 stores all of the calibration in one file.  So when we
                // import saved calibration files from previous revisions,
                // all we can do is extract the relevant portions and add them.
                List<DateTime> dates = new List<DateTime>();

                // A version 1 file holds one transceiver on one port, so the caller has to say
                // which ones; they become the keys of the rebuilt data.
                if (!trId.HasValue)
                {
                    throw new ArgumentException(
                        "You must specify a transceiver for version 1 calibration files.",
                        "trId");
                }

                if (!port.HasValue)
                {
                    throw new ArgumentException("You must specify a port for version 1 calibration files.", "port");
                }

                // Version keeps the file's value 1 here; it becomes 4 only if this object is later
                // passed to Serialize.
                var p = new CalData
                            {
                                Version = version,
                                DueDate = (DateTime)datajObject["DueDate"],
                                Signature = (string)datajObject["Signature"],
                            };

                foreach (var txid in new[] { TransmitterID.Tx1, TransmitterID.Tx2 })
                {
                    var tx1Name = CalStrings.TxName(trId.Value, txid);
                    // Both transmitters are recorded on the same port, giving a path such as
                    // "Port1,Port1".
                    var txp = CalStrings.TxCal(port.Value, port.Value);

                    p.Tx[tx1Name] = new CalData.Transmitter();

                    // Every section read in this branch, including each CalDate, must be present;
                    // a missing one throws rather than being skipped.
                    var txj = datajObject["Tx"][txid.ToString()];
                    dates.Add((DateTime)txj["CalDate"]);
                    p.Tx[tx1Name].TxCal[txp] = txj.ToObject<CalData.TxCalData>();

                    var rlj = datajObject["RL"][txid.ToString()];
                    dates.Add((DateTime)rlj["CalDate"]);
                    p.Tx[tx1Name].RlCal[txp] = rlj.ToObject<CalData.RlCalData>();
                }

                var rx1Name = CalStrings.RxName(trId.Value);
                var rxp = CalStrings.RxCal(port.Value);

                p.Rx[rx1Name] = new CalData.Receiver();
                var rxj = datajObject["Rx"];
                dates.Add((DateTime)rxj["CalDate"]);
                // The single frequency adjustment and gain become entries under the one port path
                // rxp.
                p.Rx[rx1Name].FreqAdjustment_Hz[rxp] = (double)rxj["FreqAdjustment_Hz"];
                p.Rx[rx1Name].RxCal[rxp] = rxj.ToObject<CalData.RxCalData>();

                var mprxj = datajObject["MonitorPortRx"];
                dates.Add((DateTime)mprxj["CalDate"]);
                // The monitor-port calibration is one value per receiver, not keyed by port path.
                p.Rx[rx1Name].MonitorPortRxCal = mprxj.ToObject<CalData.RxCalData>();

                p.Rx[rx1Name].MonitorPortGain_dB[rxp] = (double)datajObject["MonitorPortGain_dB"];

                // Six dates are always collected (two Tx, two RL, Rx and monitor-port Rx), and the
                // overall CalDate is the latest of them.
                p.CalDate = dates.Max();

                return p;
            }

            // Any version other than 1 to 4 ends here.
            throw new Exception("Calibration file is using an incompatible format.");
        }

    }
}
