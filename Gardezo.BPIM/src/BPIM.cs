/*
 * Pairs a transceiver with a front end and presents them as one instrument. The constructor loads
 * the front-end path losses into the transceiver calibration and builds the option and model
 * strings. It also subscribes so that each sweeper measurement re-routes the ports and the
 * transceiver RF state is mirrored onto FrontEnd.RFOn. SetPorts and SetTxOn share m_lock and the
 * m_txOn record of requested tone states. Because of this, a port change that forces the tones off
 * restores them to what the caller last asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mirotix.Platform;
using Mirotix.Platform.PIM;
using Gardezo.BPIM.FrontEnd;
using Gardezo.BPIM.Transceiver;

namespace Gardezo.BPIM
{
    public class BPIM
    {
        public ITransceiver Transceiver { get; private set; }
        public IFrontEnd FrontEnd { get; private set; }

        public string Options { get; private set; }
        public string Model { get; private set; }
        public FrontPort TxPort { get { return FrontEnd.TxPort; } }
        public FrontPort RxPort { get { return FrontEnd.RxPort; } }
        public RxSwitch RxSwitch { get { return FrontEnd.RxSwitch; } }

        /// <summary>
        /// Requested tone state per transmitter, written only by SetTxOn and read back by SetPorts
        /// after a switch; both start false.
        /// </summary>
        private Dictionary<TransmitterID, bool> m_txOn = new Dictionary<TransmitterID, bool>() { { TransmitterID.Tx1, false }, { TransmitterID.Tx2, false } };
        
        private Object m_lock = new Object();
        
        
        public BPIM(ITransceiver transceiver, IFrontEnd frontEnd)
        {
            Transceiver = transceiver;
            FrontEnd = frontEnd;

            SetFrontEndLosses();

            // Letters are appended in the fixed order D, B, F, then the custom number if positive.
            // For example, OptionD and OptionF set with CustomOption 3 gives "DF3".
            string options = "";

            if (frontEnd.OptionD)
                options += "D";

            if (frontEnd.OptionB)
                options += "B";

            if (frontEnd.OptionF)
                options += "F";


            if(frontEnd.CustomOption > 0)
                options += frontEnd.CustomOption.ToString();

            Options = options;

            string model = frontEnd.Configuration.Model;
            // The model is cut at the first "-FE", or kept whole if that marker is absent. For
            // example, "ABC-FE1" with options "DF3" becomes "ABC DF3".
            int i = model.IndexOf("-FE");

            if (i < 0)
                i = model.Length;

            model = model.Substring(0,i);

            if(!String.IsNullOrWhiteSpace(options))
                model += " " + Options;
           
            Model = model;
            
            Transceiver.Sweeper.MeasurementChanged += (s, e) => SetPorts(e.Value.Tx1Port, e.Value.RxPort, e.Value.RxSwitch);

            Transceiver.RFOnChanged += (s, e) => FrontEnd.RFOn = e.Value;

        }

        /// <summary>
        /// Fallback loss data used when the front-end calibration has no entry for a path.
        /// </summary>
        private static readonly Gardezo.Platform.Pim.FrontEndLosses.PathData m_emptyPathData = new Gardezo.Platform.Pim.FrontEndLosses.PathData();

       
        public void SetPorts(FrontPort txPort, FrontPort rxPort, RxSwitch rxSwitch)
        {
            
            
            // A call matching all three current settings does nothing, so repeated measurement
            // events with unchanged ports cost nothing.
            if (TxPort != txPort || RxPort != rxPort || RxSwitch != rxSwitch)
            {
                lock (m_lock)
                {
                    // The tones are stopped only when the Tx port changes, or when a fixed
                    // (non-Auto) Rx switch position currently routes to a different port than
                    // requested. An Rx port change under Auto switches without interrupting the
                    // tones.
                    bool stopAndStart = TxPort != txPort || (rxSwitch != RxSwitch.Auto && FrontEnd.RxSwitchState[rxSwitch] != rxPort);

                    if (stopAndStart)
                    {
                        Transceiver.Tx[TransmitterID.Tx1].On = false;
                        Transceiver.Tx[TransmitterID.Tx2].On = false;
                    }

                    FrontEnd.TxPort = txPort;
                    FrontEnd.RxSwitch = rxSwitch;
                    FrontEnd.RxPort = rxPort;

                    if (Transceiver is IBATransceiver)
                    {
                        ((IBATransceiver)Transceiver).IQA.TxPort = txPort;
                        ((IBATransceiver)Transceiver).IQA.RxPort = rxPort;
                    }
            
                    // Must run after the ports are set, because SetFrontEndLosses looks up paths
                    // by the current TxPort and RxPort.
                    SetFrontEndLosses();

                    if (stopAndStart)
                    {
                        // Restores the state requested through SetTxOn, not the state seen before
                        // the switch.
                        Transceiver.Tx[TransmitterID.Tx1].On = m_txOn[TransmitterID.Tx1];
                        Transceiver.Tx[TransmitterID.Tx2].On = m_txOn[TransmitterID.Tx2];
                    }
                }
            }
        }

        public void SetTxOn(TransmitterID id, bool on)
        {
            lock (m_lock)
            {
                // Recorded under the same lock as SetPorts, so a switch in progress restores the
                // latest request.
                m_txOn[id] = on;
                Transceiver.Tx[id].On = on;
            }
        }

        private void SetFrontEndLosses()
        {
            Gardezo.Platform.Pim.FrontEndLosses.PathData data;
            // Each path is keyed by the back port and the front port in use; Tx1 and Tx2 both use
            // TxPort, and a missing path gets the empty data.
            Transceiver.Calibration.FrontEndLosses.Tx[TransmitterID.Tx1] = FrontEnd.Calibration.Data.TryGetValue(new Gardezo.BPIM.FrontEnd.FrontEndCalibration.Path(BackPort.Tx1, TxPort), out data) ? data : m_emptyPathData;
            Transceiver.Calibration.FrontEndLosses.Tx[TransmitterID.Tx2] = FrontEnd.Calibration.Data.TryGetValue(new Gardezo.BPIM.FrontEnd.FrontEndCalibration.Path(BackPort.Tx2, TxPort), out data) ? data : m_emptyPathData;
            Transceiver.Calibration.FrontEndLosses.Rx = FrontEnd.Calibration.Data.TryGetValue(new Gardezo.BPIM.FrontEnd.FrontEndCalibration.Path(BackPort.Rx, RxPort), out data) ? data : m_emptyPathData;
        }
    }

    
}
