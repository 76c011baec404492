/*
 * Routes per-connection client commands to the Instrument or InstrumentGroup that the connection
 * is registered against in m_instrumentConnections or m_instrumentGroupConnections; the
 * notification methods also fall back to m_portalConnections. Each call takes a lock on the target
 * object, so commands for one instrument or group run one at a time, and asynchronous instrument
 * calls are waited on inside that lock. An unknown connection id is either logged at debug level
 * and answered with a default value, or rejected with an exception, depending on the method.
 * Calibration and test-list changes are also copied into SystemConfiguration and announced through
 * OnSystemConfigurationChanged. PimPal sweeps and steps start on the thread pool and report
 * failures back to the client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Wellebex.Bpim;
using Gardezo.AisgLibrary;
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.PimPal;
using Gardezo.BpimCommon.Production;
using static Gardezo.BpimCommon.SystemConfiguration;
using Gardezo.BpimCore;
using Gardezo.PimPalClient;
using Gardezo.IqaCore;
using Gardezo.Platform;
using Gardezo.Platform.Extensions;
using Gardezo.Platform.Pim;
using static System.Array;
using Notification = Gardezo.BpimCommon.Notification;
using Range = Gardezo.Platform.Range;
using Sweep = Gardezo.PimPalClient.Sweep;
using Product = Gardezo.Platform.Pim.Product;

namespace Gardezo.BpimBackEnd
{
   public partial class BpimServer : Server, INotifyPropertyChanged
   {
      /// <summary>
      /// The instrument map is checked before the group map, so an id registered in both is treated
      /// as an instrument connection.
      /// </summary>
      public override void SetMode(string connectionId, ModeId mode)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               // The wait stays inside the lock, so other commands for this instrument wait until
               // the mode change has completed. GetAwaiter().GetResult() rethrows the task's
               // original exception rather than an AggregateException.
               instrument.SetMode(connectionId, mode).GetAwaiter().GetResult();
            }
         }
         else if (m_instrumentGroupConnections.TryGetValue(connectionId, out InstrumentGroup instrumentGroup))
         {
            lock (instrumentGroup)
            {
               instrumentGroup.SetMode(connectionId, mode).GetAwaiter().GetResult();
            }
         }
         else
         {
            // An unknown connection is only logged; the caller gets no error and cannot tell that
            // nothing was changed.
            m_logger?.LogDebug("SetMode Error. Client " + connectionId + " is not associated with an instrument");
         }         
      }

      /// <summary>
      /// Reads the mode under the same lock that SetMode uses, so it never sees a change that is
      /// only partly applied.
      /// </summary>
      public override ModeId GetMode(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.GetMode();
            }
         }
         else if (m_instrumentGroupConnections.TryGetValue(connectionId, out InstrumentGroup instrumentGroup))
         {
            lock (instrumentGroup)
            {
               return instrumentGroup.GetMode();
            }
         }

         m_logger?.LogDebug("GetMode Error. Client " + connectionId + " is not associated with an instrument");
         // For an unknown connection this returns default(ModeId), which looks the same to the
         // caller as a real mode with that value.
         return default;
      }

      /// <summary>
      /// Only single-instrument connections are served here; an id found only in the group map gets
      /// the "Not connected to an instrument" result.
      /// </summary>
      public override ModeConfigurationResult Configure(string connectionId, ModeConfiguration m)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               var result = instrument.Configure(connectionId, m).GetAwaiter().GetResult();
               // When configuration fails, tones are switched off while the lock is still held, so
               // no other command can run between the failed configure and the tones-off call.
               if (!result.Configured)
               {
                  instrument.SetTonesOn(connectionId, false).GetAwaiter().GetResult();
               }

               // The instrument's own result is returned in both cases, so a failed configuration
               // keeps the instrument's error message instead of the generic one below.
               return result;
            }
         }

         m_logger?.LogDebug("Configure Error. Client " + connectionId + " is not associated with an instrument");
         return new ModeConfigurationResult
            {Configured = false, ConfigurationErrorMessage = "Not connected to an instrument"};
      }

      /// <summary>
      /// An unknown connection gets an empty list, so the caller sees the same thing as an
      /// instrument that has no products.
      /// </summary>
      public override List<Product> GetProducts(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.GetProducts();
            }
         }

         m_logger?.LogDebug("GetProducts Error. Client " + connectionId + " is not associated with an instrument");
         return new List<Product>();
      }

      /// <summary>
      /// The connection id is used only to find the instrument; only pimUnits reaches the export.
      /// </summary>
      public override void ExportPlotData(string connectionId, string pimUnits)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               instrument.ExportPlotData(pimUnits).GetAwaiter().GetResult();
            }
            return;
         }
         m_logger?.LogDebug("ExportPlotData Error. Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// A false return can mean either that the connection is unknown or that the instrument's
      /// calibration returned false.
      /// </summary>
      public override bool CalibrateDTP(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.CalibrateDTP(connectionId).GetAwaiter().GetResult();
            }
         }
         m_logger?.LogDebug("CalibrateDTP Error. Client " + connectionId + " is not associated with an instrument");
         return false;
      }

      /// <summary>
      /// Waits inside the lock until the instrument has finished cancelling.
      /// </summary>
      public override void CancelRTFSweep(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               instrument.CancelRTFSweep(connectionId).GetAwaiter().GetResult();
            }
            return;
         }
         m_logger?.LogDebug("CancelRTFSweep Error. Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Unlike the log-and-default methods, an unknown connection raises
      /// InvalidOperationException, so callers must be ready to handle it. The lock covers only
      /// building the dictionary, not the caller's later use of it.
      /// </summary>
      public override Dictionary<FrontPort, List<Sweep>> GetPimPalFactorySweeps(string connectionId, CharacterisationConfiguration configuration)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.GetPimPalFactorySweeps(configuration);
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Same lookup and lock as the factory variant, but asks the instrument for its field sweeps.
      /// </summary>
      public override Dictionary<FrontPort, List<Sweep>> GetPimPalFieldSweeps(string connectionId, CharacterisationConfiguration configuration)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.GetPimPalFieldSweeps(configuration);
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Passes the XML configuration, server version string and verification to the instrument as
      /// they are; false is also returned for an unknown connection.
      /// </summary>
      public override bool InitialisePimPalFieldSteps(string connectionId, string configurationXml, string unifyServerVersion, Verification verification)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.InitialisePimPalFieldSteps(connectionId, configurationXml, unifyServerVersion, verification);
            }
         }

         m_logger?.LogDebug("Client " + connectionId + " is not associated with an instrument");
         return false;
      }

      /// <summary>
      /// Throws for an unknown connection instead of returning an empty dictionary.
      /// </summary>
      public override Dictionary<FrontPort, Dictionary<CalStepId, PimPalStep>> GetPimPalFieldSteps(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.GetPimPalFieldSteps();
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Returns at once; the sweep runs on a thread-pool task. The lock is taken inside that task
      /// and held for the whole sweep, so the caller is never blocked waiting for it.
      /// </summary>
      public override void StartPimPalSweep(string connectionId, CharacterisationConfiguration configuration, Sweep sweep, SweepType type)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            Task.Run(() =>
            {
                try
                {
                    lock (instrument)
                    {
                        instrument.StartPimPalSweep(connectionId, configuration, sweep, type).GetAwaiter().GetResult();
                    }
                }
                catch (Exception exception)
                {
                    // A failure is sent as a sweep result with Error set, addressed only to this
                    // connection, so a client waiting for the result still gets one.
                    OnPimPalSweepResult(new SweepResultEventArgs { SweepType = type, Error = exception.Message}, new List<string> { connectionId });
                    // InstrumentLogger is accessed null-conditionally, so the error is dropped
                    // silently when the instrument has no logger.
                    instrument.InstrumentLogger?.LogError("Error during ACE sweep", exception);
                }
            });
            
            return;
         }
         m_logger?.LogDebug("StartPimPalSweep Error. Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Takes no lock, so it does not queue behind a StartPimPalSweep task that holds the
      /// instrument lock for the length of the sweep.
      /// </summary>
      public override void StopPimPalSweep(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            instrument.StopPimPalSweep(connectionId).GetAwaiter().GetResult();
            return;
         }
         m_logger?.LogDebug("StopPimPalSweep Error. Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Like StartPimPalSweep, this runs on the thread pool with the lock taken inside the task,
      /// but a failure reaches the client as an error notification instead of a sweep result.
      /// </summary>
      public override void StartPimPalStep(string connectionId, FrontPort port, CalStepId calStep)
      {
          if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
          {
              Task.Run(() =>
              {
                  try
                  {
                      lock (instrument)
                      {
                          instrument.StartPimPalStep(connectionId, port, calStep).GetAwaiter().GetResult();
                      }
                  }
                  catch (Exception ex)
                  {
                      // The notification uses the exception message as its text and an empty third
                      // field; the log entry below adds the port and step for diagnosis.
                      instrument.AddNotification(connectionId,
                          new Notification(NotificationType.Error, "Error Starting ACE Step", ex.Message, ""));
                      instrument.InstrumentLogger?.LogError($"Unable to start ACE step (Port: {port}, step: {calStep})", ex);
                  }
              });
              return;
          }

          m_logger?.LogDebug("StartPimPalStep Error. Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Throws for an unknown connection; the collection comes back as a string built by the
      /// instrument.
      /// </summary>
      public override string GetPimPalFieldResultCollection(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.GetPimPalFieldResultCollection();
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// The connection id is passed on, so the instrument may tailor the message to this client.
      /// </summary>
      public override string GetLastPimPalVerificationResultMessage(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.GetLastPimPalVerificationResultMessage(connectionId);
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// This method returns nothing, yet it still throws for an unknown connection instead of only
      /// logging.
      /// </summary>
      public override void ClearPimPalFieldResultCollection(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               instrument.ClearPimPalFieldResultCollection(connectionId);
            }
            return;
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Returns the instrument's answer; an unknown connection throws instead of returning false.
      /// </summary>
      public override bool UpdateVerificationResult(string connectionId, Verification verification)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.UpdateVerificationResult(connectionId, verification);
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Updates the instrument's calibration, mirrors it into SystemConfiguration and tells the
      /// client the outcome through a notification. The success path needs both the instrument to
      /// accept the change and an entry under instrument.Id in SystemConfiguration.Instruments.
      /// </summary>
      public override void SetCalibrationInfo(string connectionId, DateTime calDate, DateTime calDueDate, string signature, int? calibrationEventId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               // Because of the short-circuit &&, the configuration lookup happens only after the
               // instrument has accepted the change.
               if (instrument.SetCalibrationInfo(connectionId, calDate, calDueDate, signature, calibrationEventId) &&
                   SystemConfiguration.Instruments.TryGetValue(instrument.Id, out Gardezo.BpimCommon.SystemConfiguration.Instrument i))
               {
                  // The dates are stored as strings produced by FormatCalibationDateString, while
                  // the notification below shows the raw DateTime.
                  i.CalibrationDate = FormatCalibationDateString(calDate);
                  i.CalibrationDueDate = FormatCalibationDateString(calDueDate);
                  i.CalibrationEventId = calibrationEventId;

                  // Raised after all three fields are set, so listeners never see a partly updated
                  // entry.
                  OnSystemConfigurationChanged(SystemConfiguration);

                  instrument.AddNotification(connectionId, new Notification(NotificationType.Message, "Instrument Calibration Extended",
                     $"The calibration of your {instrument.InstrumentType} has successfully been extended",
                     $"The new calibration due date is {calDueDate}"));
               }
               else
               {
                  // Reached when the instrument rejects the change, or when it accepts it but has
                  // no SystemConfiguration entry; in both cases the client is told the extension
                  // failed.
                  instrument.AddNotification(connectionId, new Notification(NotificationType.Error, "Instrument Calibration Extension Failed",
                     $"The calibration of your {instrument.InstrumentType} has not been extended",
                     "Please request support from Gardezo"));
               }
            }
         }
         else
         {
            throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
         }
      }

      public override string GetTransceiverCalibration(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.GetTransceiverCalibration();
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      public override string GetFrontEndCalibration(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.GetFrontEndCalibration();
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// UpdateSystemConfiguration runs whatever the instrument returns, so it happens on failure
      /// as well as success.
      /// </summary>
      public override bool SetRtfCalibrationDate(string connectionId, DateTime calDate, DateTime calDueDate, string rtfSerialNumber)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               var ret = instrument.SetRtfCalibrationDate(connectionId, calDate, calDueDate, rtfSerialNumber);
               UpdateSystemConfiguration(false);
               return ret;
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// The modem state is read under the lock and logged at debug level before it is returned.
      /// </summary>
      public override bool AISGModemOpened(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               var isOpen = instrument.AisgModemOpened;
               m_logger?.LogDebug($"[BPIMServer] AISGModemOpened: {isOpen}");
               return isOpen;
            }
         }

         m_logger?.LogDebug("AISGModemOpened Error. Client " + connectionId + " is not associated with an instrument");
         return false;
      }

      /// <summary>
      /// Unknown connections are only logged; nothing is changed.
      /// </summary>
      public override void SetAISGModemPower(string connectionId, AISGModemPowerChannel channel)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               // The two power-channel enums are converted by their underlying numeric value, so
               // the members of both must keep matching values.
               instrument.AisgModemPowerChannel = (Gardezo.AisgLibrary.ModemPowerChannel)channel;
            }
            return;
         }

         m_logger?.LogDebug("SetAISGModemPower Error. Client " + connectionId + " is not associated with an instrument");
      }

      public override AISGModemPowerChannel GetAISGModemPower(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               // Converts back the other way by numeric value, mirroring SetAISGModemPower.
               return (AISGModemPowerChannel)instrument.AisgModemPowerChannel;
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// The connection id is passed to the instrument along with the reset request.
      /// </summary>
      public override void AISGBroadcastReset(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               instrument.AisgBroadcastReset(connectionId);
            }
            return;
         }

         m_logger?.LogDebug("AISGBroadcastReset Error. Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Starts a scan on the instrument; progress is read through GetScanningAISG and the results
      /// through GetAISGDevices.
      /// </summary>
      public override void ScanAISG(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               instrument.ScanAisg();
            }
            return;
         }

         m_logger?.LogDebug("ScanAISG Error. Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// For an unknown connection this returns false, which the caller cannot tell apart from "not
      /// scanning".
      /// </summary>
      public override bool GetScanningAISG(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.ScanningAisg;
            }
         }

         m_logger?.LogDebug("GetScanningAISG Error. Client " + connectionId + " is not associated with an instrument");
         return false;
      }

      /// <summary>
      /// An empty list is returned both for an unknown connection and when no devices were found.
      /// </summary>
      public override List<string> GetAISGDevices(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.GetAisgDevices();
            }
         }

         m_logger?.LogDebug("GetAISGDevices Error. Client " + connectionId + " is not associated with an instrument");
         return new List<string>();
      }

      /// <summary>
      /// Connects to the AISG node that matches the serial number; false covers both an unknown
      /// connection and the instrument's own refusal.
      /// </summary>
      public override bool ConnectAISGNode(string connectionId, string serialNumber)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.ConnectAisgNode(serialNumber);
            }
         }

         m_logger?.LogDebug("ConnectAISGNode Error. Client " + connectionId + " is not associated with an instrument");
         return false;
      }

      /// <summary>
      /// Returns false for an unknown connection as well as for a failed disconnect.
      /// </summary>
      public override bool DisconnectAISGNode(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.DisconnectAisgNode();
            }
         }

         m_logger?.LogDebug("DisconnectAISGNode Error. Client " + connectionId + " is not associated with an instrument");
         return false;
      }

      /// <summary>
      /// Throws for an unknown connection rather than returning zero, so zero always comes from the
      /// instrument itself.
      /// </summary>
      public override uint GetNumberAntennas(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.GetNumberAntennas();
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// The antenna is chosen by a byte index and the tilt is given in degrees; the range
      /// GetAntennaTiltRange returns for the same index describes what values make sense.
      /// </summary>
      public override bool SetAntennaTilt(string connectionId, byte antenna, double tilt_deg)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.SetAntennaTilt(antenna, tilt_deg);
            }
         }

         m_logger?.LogDebug("SetAntennaTilt Error. Client " + connectionId + " is not associated with an instrument");
         return false;
      }

      /// <summary>
      /// Throws for an unknown connection, so a returned tilt always comes from the instrument.
      /// </summary>
      public override double GetAntennaTilt(string connectionId, byte antenna)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.GetAntennaTilt(antenna);
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Range here is the Gardezo.Platform type from the alias above, not System.Range.
      /// </summary>
      public override Range GetAntennaTiltRange(string connectionId, byte antenna)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.GetAntennaTiltRange(antenna);
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// The subunit is chosen by a byte index and the gain is given in dB; false covers both an
      /// unknown connection and a rejected setting.
      /// </summary>
      public override bool SetTMAGain(string connectionId, byte subunit, double gain_dB)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.SetTmaGain(subunit, gain_dB);
            }
         }

         m_logger?.LogDebug("SetTMAGain Error. Client " + connectionId + " is not associated with an instrument");
         return false;
      }

      /// <summary>
      /// Throws for an unknown connection, so a returned gain always comes from the instrument.
      /// </summary>
      public override double GetTMAGain(string connectionId, byte subunit)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.GetTmaGain(subunit);
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Copies the product number, serial number, hardware version and software version from the
      /// instrument's AISG info into a new AISGData.
      /// </summary>
      public override AISGData GetAISGInfo(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               var info = instrument.GetAisgInfo();
               return new AISGData(info.ProductNumber, info.SerialNumber, info.HardwareVersion, info.SoftwareVersion);
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      public override int GetAISGDeviceType(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               // The device type is returned as its integer value, so clients must map the numbers
               // back to the enum themselves.
               return (int)instrument.GetAisgDeviceType();
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Throws for an unknown connection; otherwise returns the instrument's description of the
      /// connected node.
      /// </summary>
      public override string GetConnectedAISGNode(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.GetConnectedAisgNode();
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Unlike ConnectAISGNode and DisconnectAISGNode, this throws for an unknown connection
      /// instead of returning false.
      /// </summary>
      public override bool ResetAISGNode(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.ResetAisgNode();
            }
         }

         throw new InvalidOperationException("Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Waits inside the lock until the instrument has applied the pause state.
      /// </summary>
      public override void SetPaused(string connectionId, bool paused)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               instrument.SetPaused(connectionId, paused).GetAwaiter().GetResult();
            }
            return;
         }

         m_logger?.LogDebug("SetPaused Error. Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Only single-instrument connections are served; any other id, including a group connection,
      /// gets a new default InstrumentConfiguration.
      /// </summary>
      public override InstrumentConfiguration GetInstrumentConfiguration(string connectionId)
      {
         InstrumentConfiguration configurationCopy;
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               // GetConfiguration is called with true under the lock; its result is returned after
               // the lock is released.
               configurationCopy = instrument.GetConfiguration(true);
            }
         }
         else
         {
            return new InstrumentConfiguration();
         }

         return configurationCopy;
      }

      /// <summary>
      /// Looks in the instrument map, then the group map, then the portal map, and returns an empty
      /// list if none matches.
      /// </summary>
      public override List<Notification> GetNotifications(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.GetNotifications();
            }
         }

         if (m_instrumentGroupConnections.TryGetValue(connectionId, out InstrumentGroup instrumentGroup))
         {
            lock (instrumentGroup)
            {
               return instrumentGroup.GetNotifications();
            }
         }

         if (m_portalConnections.TryGetValue(connectionId, out PortalClient portal))
         {
            // Portal clients are not locked here, unlike instruments and groups.
            return portal.GetNotifications();
         }

         return new List<Notification>();
      }

      /// <summary>
      /// Uses the same three-way lookup as GetNotifications; an unknown id is only logged.
      /// </summary>
      public override void AddNotification(string connectionId, Notification n)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               instrument.AddNotification(connectionId, n);
            }
         }
         else if (m_instrumentGroupConnections.TryGetValue(connectionId, out InstrumentGroup instrumentGroup))
         {
            lock (instrumentGroup)
            {
               instrumentGroup.AddNotification(connectionId, n);
            }
         }
         else if (m_portalConnections.TryGetValue(connectionId, out PortalClient portal))
         {
            // Portal methods take no connection id, unlike the instrument and group calls.
            portal.AddNotification(n);
         }
         else
         {
            m_logger?.LogDebug("Client " + connectionId + " is not connected");
         }
      }

      /// <summary>
      /// The notification is removed by its integer id through whichever of the three targets owns
      /// the connection.
      /// </summary>
      public override void RemoveNotification(string connectionId, int id)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               instrument.RemoveNotification(connectionId, id);
            }
         }
         else if (m_instrumentGroupConnections.TryGetValue(connectionId, out InstrumentGroup instrumentGroup))
         {
            lock (instrumentGroup)
            {
               instrumentGroup.RemoveNotification(connectionId, id);
            }
         }
         else if (m_portalConnections.TryGetValue(connectionId, out PortalClient portal))
         {
            portal.RemoveNotification(id);
         }
         else
         {
            m_logger?.LogDebug("Client " + connectionId + " is not connected");
         }
      }

      /// <summary>
      /// Clears notifications through the same three-way lookup; an unknown id is only logged.
      /// </summary>
      public override void ClearNotifications(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               instrument.ClearNotifications(connectionId);
            }
         }
         else if (m_instrumentGroupConnections.TryGetValue(connectionId, out InstrumentGroup instrumentGroup))
         {
            lock (instrumentGroup)
            {
               instrumentGroup.ClearNotifications(connectionId);
            }
         }
         else if (m_portalConnections.TryGetValue(connectionId, out PortalClient portal))
         {
            portal.ClearNotifications();
         }
         else
         {
            m_logger?.LogDebug("Client " + connectionId + " is not connected");
         }
      }

      /// <summary>
      /// Portal connections are not checked; an unknown id raises a plain Exception rather than the
      /// InvalidOperationException used elsewhere.
      /// </summary>
      public override ProductionState GetProductionState(string connectionId)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               return instrument.GetProductionState();
            }
         }

         if (m_instrumentGroupConnections.TryGetValue(connectionId, out InstrumentGroup instrumentGroup))
         {
            lock (instrumentGroup)
            {
               return instrumentGroup.GetProductionState();
            }
         }

         throw new Exception("GetProductionState Error. Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Creates the test, refreshes the test-name list in SystemConfiguration, announces the
      /// change, and then selects the new test, all under the instrument or group lock.
      /// </summary>
      public override void NewTest(string connectionId, string name, string duplicate)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               instrument.NewTest(connectionId, name);
               if (SystemConfiguration.Instruments.TryGetValue(instrument.Id, out var i))
               {
                  // The List constructor copies the key names when the delegate runs, so later
                  // changes to the TestManager do not alter the stored list.
                  instrument.RunOnInstrumentThread(() => i.Tests = new List<string>(instrument.Runner.TestManager.Tests.Keys));
                  OnSystemConfigurationChanged(SystemConfiguration);
               }
               // Selecting last makes the newly created test the current one for this client.
               instrument.SelectTest(connectionId, name).GetAwaiter().GetResult();
            }

            return;
         }

         if (m_instrumentGroupConnections.TryGetValue(connectionId, out InstrumentGroup instrumentGroup))
         {
            lock (instrumentGroup)
            {
               // The group path repeats the instrument path, using InstrumentGroups and the
               // group's own thread runner.
               instrumentGroup.NewTest(connectionId, name);
               if (SystemConfiguration.InstrumentGroups.TryGetValue(instrumentGroup.Id, out var i))
               {
                  instrumentGroup.RunOnInstrumentGroupThread(() => i.Tests = new List<string>(instrumentGroup.Runner.TestManager.Tests.Keys));
                  OnSystemConfigurationChanged(SystemConfiguration);
               }
               instrumentGroup.SelectTest(connectionId, name).GetAwaiter().GetResult();
            }
            return;
         }
         m_logger?.LogDebug("NewTest Error. Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Deletes the test and then refreshes the configuration's test-name list; no other test is
      /// selected afterwards.
      /// </summary>
      public override void DeleteTest(string connectionId, string name)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               instrument.DeleteTest(connectionId, name).GetAwaiter().GetResult();
               if (SystemConfiguration.Instruments.TryGetValue(instrument.Id, out var i))
               {
                  // The list is rebuilt from the TestManager after deletion, so the deleted name
                  // no longer appears in SystemConfiguration.
                  instrument.RunOnInstrumentThread(() => i.Tests = new List<string>(instrument.Runner.TestManager.Tests.Keys));
                  OnSystemConfigurationChanged(SystemConfiguration);

               }
            }
            return;
         }

         if (m_instrumentGroupConnections.TryGetValue(connectionId, out InstrumentGroup instrumentGroup))
         {
            lock (instrumentGroup)
            {
               // The group deletion is waited on before its test list is refreshed, so the copied
               // names reflect the deletion.
               instrumentGroup.DeleteTest(connectionId, name).GetAwaiter().GetResult();
               if (SystemConfiguration.InstrumentGroups.TryGetValue(instrumentGroup.Id, out var i))
               {
                  instrumentGroup.RunOnInstrumentGroupThread(() => i.Tests = new List<string>(instrumentGroup.Runner.TestManager.Tests.Keys));
                  OnSystemConfigurationChanged(SystemConfiguration);

               }
            }
            return;
         }

         m_logger?.LogDebug("DeleteTest Error. Client " + connectionId + " is not associated with an instrument");
      }

      /// <summary>
      /// Instruments are checked before groups; an unknown id is only logged.
      /// </summary>
      public override void SelectTest(string connectionId, string test)
      {
         if (m_instrumentConnections.TryGetValue(connectionId, out Instrument instrument))
         {
            lock (instrument)
            {
               instrument.SelectTest(connectionId, test).GetAwaiter().GetResult();
            }
            return;
         }

         if (m_instrumentGroupConnections.TryGetValue(connectionId, out InstrumentGroup instrumentGroup))
         {
            lock (instrumentGroup)
            {
               instrumentGroup.SelectTest(connectionId, test).GetAwaiter().GetResult();
            }
            return;
         }

         m_logger?.LogDebug("SelectTest Error. Client " + connectionId + " is not associated with an instrument");
      }
   }
}
