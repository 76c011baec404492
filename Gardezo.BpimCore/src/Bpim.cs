/*
 * Binds a transceiver to a front end and keeps the front end's port routing, tone states and
 * path-loss calibration consistent with each other. The constructor initializes the front end,
 * loads losses for the current ports and builds an option suffix and a display model name. It then
 * subscribes to sweeper measurement changes, which reroute ports through SetPorts. SetPorts and
 * SetTxOn share one lock, so tones muted during a port change are restored from the latest state
 * requested through SetTxOn.
 */
using System;
using System.Collections.Generic;
using Gardezo.BpimCore.FrontEnd;
using Gardezo.BpimCore.Transceiver;
using Gardezo.IqaCore;
using Gardezo.Platform.Pim;

namespace Gardezo.BpimCore
{
    public class Bpim
    {
        /// <summary>
        /// Last tone state requested through SetTxOn for each transmitter; SetPorts restores tones
        /// from this after muting them, so both start off.
        /// </summary>
        private readonly Dictionary<TransmitterID, bool> m_txOn = new()
        {
            { TransmitterID.Tx1, false },
            { TransmitterID.Tx2, false },
        };
        private readonly object m_lock = new();

        public Bpim(ITransceiver transceiver, IFrontEnd frontEnd)
        {
            Transceiver = transceiver;
            FrontEnd = frontEnd;
            if (FrontEnd is BpimFrontEnd bf)
                bf.Initialize();
            SetFrontEndLosses();
            var options = "";
            if (frontEnd.OptionD)
                options += "D";
            if (frontEnd.OptionB)
                options += "B";
            if (frontEnd.OptionF)
                options += "F";
            // E.g. OptionD with CustomOption 3 gives "D3".
            if (frontEnd.CustomOption > 0)
                options += frontEnd.CustomOption.ToString();
            Options = options;
            var model = frontEnd.Configuration.Model;
            // The model is cut at "-FE" if present, otherwise kept whole; e.g. "X-FE2" with
            // options "DB" becomes "X DB".
            var p = model.IndexOf("-FE");
            if (p < 0)
                p = model.Length;
            model = model[..p];
            if (!string.IsNullOrWhiteSpace(options))
                model += " " + Options;
            Model = model;

            // Routing follows each new sweeper measurement, and the transceiver's RF on state is
            // mirrored to the front end.
            Transceiver.Sweeper.MeasurementChanged += (s, e) => SetPorts(e.Value.Tx1Port, e.Value.RxPort, e.Value.RxSwitch);
            Transceiver.RfOnChanged += (s, e) => FrontEnd.RfOn = e.Value;
        }

        public ITransceiver Transceiver { get; private set; }

        public IFrontEnd FrontEnd { get; private set; }

        public string Options { get; private set; }

        public string Model { get; private set; }

        public FrontPort TxPort => FrontEnd.TxPort;
        public FrontPort RxPort => FrontEnd.RxPort;
        public RxSwitch RxSwitch => FrontEnd.RxSwitch;

        private static readonly FrontEndLosses.PathData m_emptyPathData = new();

        public void SetPorts(FrontPort txPort, FrontPort rxPort, RxSwitch rxSwitch)
        {
            // Nothing is done, not even taking the lock, when all three already match.
            if (TxPort != txPort || RxPort != rxPort || RxSwitch != rxSwitch)
            {
                lock (m_lock)
                {
                    // Muting is needed when the transmit port changes, or when a switch other than
                    // None or RearPort is requested and its recorded state differs from the
                    // requested receive port.
                    var toneBeingSwitchedOff = TxPort != txPort || (rxSwitch != RxSwitch.None && rxSwitch != RxSwitch.RearPort && FrontEnd.RxSwitchState[rxSwitch] != rxPort);
                    if (toneBeingSwitchedOff)
                    {
                        Console.WriteLine("Switching tones off while changing ports");
                        Transceiver.Tx[TransmitterID.Tx1].SetToneOn(false);
                        Transceiver.Tx[TransmitterID.Tx2].SetToneOn(false);
                        var start = Environment.TickCount;
                        // Busy-waits for both transmitters to report off, giving up after about
                        // 2000 ms with a log entry and switching anyway.
                        while (Transceiver.Tx[TransmitterID.Tx1].On || Transceiver.Tx[TransmitterID.Tx2].On)
                        {
                            if (Environment.TickCount - start > 2000)
                            {
                                Transceiver.Logger.Log("[BPIM] Failed to switch tones off while setting ports");
                                break;
                            }
                        }
                    }

                    // Ports are applied to the front end before losses are reloaded, because
                    // SetFrontEndLosses reads TxPort and RxPort back from it.
                    FrontEnd.TxPort = txPort;
                    FrontEnd.RxSwitch = rxSwitch;
                    FrontEnd.RxPort = rxPort;
                    if (Transceiver is IbaTransceiver iba)
                    {
                        iba.Iqa.TxPort = txPort;
                        iba.Iqa.RxPort = rxPort;
                        iba.Iqa.SetInterfaceBoardSwitches();
                    }

                    SetFrontEndLosses();

                    if (toneBeingSwitchedOff)
                    {
                        // Tones return to their last requested state rather than their state
                        // before muting.
                        Transceiver.Tx[TransmitterID.Tx1].SetToneOn(m_txOn[TransmitterID.Tx1]);
                        Transceiver.Tx[TransmitterID.Tx2].SetToneOn(m_txOn[TransmitterID.Tx2]);
                    }
                }
            }
        }

        public void SetTxOn(TransmitterID id, bool on)
        {
            // Taking the same lock as SetPorts keeps this request from landing between a mute and
            // its restore.
            lock (m_lock)
            {
                m_txOn[id] = on;
                Transceiver.Tx[id].SetToneOn(on);
            }
        }

        private void SetFrontEndLosses()
        {
            // PATH:    BACK - FRONT
            // TRANSMIT TX1   TX
            // TRANSMIT TX2   TX
            // RECEIVE  RX    RX
            Transceiver.Calibration.FrontEndLosses.Tx[TransmitterID.Tx1] = FrontEnd.Calibration.Data.TryGetValue(new FrontEndCalibration.Path(BackPort.Tx1, TxPort), out var d) ? d : m_emptyPathData;
            Transceiver.Calibration.FrontEndLosses.Tx[TransmitterID.Tx2] = FrontEnd.Calibration.Data.TryGetValue(new FrontEndCalibration.Path(BackPort.Tx2, TxPort), out d) ? d : m_emptyPathData;
            Transceiver.Calibration.FrontEndLosses.Rx = FrontEnd.Calibration.Data.TryGetValue(new FrontEndCalibration.Path(BackPort.Rx, RxPort), out d) ? d : m_emptyPathData;
        }
    }
}
