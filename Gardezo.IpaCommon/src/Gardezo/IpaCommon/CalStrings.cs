/*
 * Builds the comma-joined string keys that index transmitter and receiver calibration inside
 * CalData, and groups port configurations by those keys. A transmitter name is
 * "{transceiver},{transmitter}" and its path is "{tx1 port},{tx2 port}". A receiver name is
 * "{transceiver},Rx" and its path is the receiver port.
 */
using System.Collections.Generic;
using System.Linq;
using Gardezo.Platform;
using Gardezo.Platform.Pim;

namespace Gardezo.IpaCommon
{
    public static class CalStrings
    {
        public static string TxName(TransceiverId trId, TransmitterID txId) => string.Format("{0},{1}", trId, txId);
        /// <summary>
        /// The dictionary must hold both Tx1 and Tx2, or the lookup throws KeyNotFoundException.
        /// </summary>
        public static string TxCal(IDictionary<TransmitterID, FrontPort> txPorts) => TxCal(txPorts[TransmitterID.Tx1], txPorts[TransmitterID.Tx2]);
        public static string TxCal(FrontPort tx1Port, FrontPort tx2Port) => string.Format("{0},{1}", tx1Port, tx2Port);

        public static string RxName(TransceiverId trId) => string.Format("{0},Rx", trId);
        public static string RxCal(FrontPort rxPort) => string.Format("{0}", rxPort);

        /// <summary>
        /// Keeps configurations that put txId on the given port, then groups them by (name, path).
        /// Configurations sharing both keys collapse into one entry carrying the first of them, so
        /// each calibration key appears once.
        /// </summary>
        public static List<(string calName, string calPath, Configuration.PortConfiguration config)> GetTransmitterCals(FrontPort port, TransmitterID txId, IEnumerable<Configuration.PortConfiguration> portConfigurations)
        {
            return
                portConfigurations
                .Where(x => x.Tx[txId] == port)
                .ToLookup(x => (name: TxName(x.Transceiver, txId), path: TxCal(x.Tx)))
                .Select(x => (x.Key.name, x.Key.path, x.First()))
                .ToList();
        }

        /// <summary>
        /// Same grouping as for transmitters, keyed by receiver name and the receiver port.
        /// </summary>
        public static List<(string calName, string calPath, Configuration.PortConfiguration config)> GetReceiverCals(FrontPort port, IEnumerable<Configuration.PortConfiguration> portConfigurations)
        {
            return
                portConfigurations
                    .Where(x => x.Rx == port)
                    .ToLookup(x => (name: RxName(x.Transceiver), path: RxCal(x.Rx)))
                    .Select(x => (x.Key.name, x.Key.path, x.First()))
                    .ToList();
        }
    }
}
