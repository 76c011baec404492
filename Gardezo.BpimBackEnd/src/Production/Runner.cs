/*
 * Drives a production test, an ordered list of test steps that each hold one step per instrument,
 * against either one Instrument or an InstrumentGroup, and reports its progress through events.
 * Editing calls such as SelectTest and the New, Delete, Move and Configure methods go to
 * TestManager and keep Results, keyed by step id, in line with the test; each refuses to run while
 * a test is running. StartTesting claims the m_testing flag, resets the counters and calls
 * StartMeasurement for the first valid test step. From then on OnMeasurement handles each
 * instrument's Measurement event and updates that step's result; once every step of the current
 * test step is complete, it starts the next valid test step or ends the run through
 * OnTestComplete. StopTesting cancels the token, releases any prompt wait, marks the current steps
 * aborted and ends the run, and PrintTestReport turns the finished results into report models that
 * are printed on a separate thread.
 */
using Gardezo.BpimBackEnd.Production.Reports;
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.Production;
using Gardezo.Platform.Pim;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Gardezo.BpimBackEnd.Production
{
	/// <summary>
	/// Each constructor sets one of m_instrument and m_instrumentGroup and leaves the other null.
	/// Most helpers test each for null and act on whichever is present, so single and group mode
	/// share the same code paths.
	/// </summary>
	public class Runner
	{
		/// <summary>
		/// Raised only from SelectTest, with a snapshot of the selection and a copied Results
		/// dictionary.
		/// </summary>
		public event EventHandler<Gardezo.Platform.EventArgs<ProductionState>> TestChanged;
		/// <summary>
		/// Raised whenever one step's result changes; it carries the step id, its test step id and
		/// the live StepResult object, not a copy.
		/// </summary>
		public event EventHandler<ResultEventArgs> ResultChanged;

		/// <summary>
		/// Raised at most once per run: OnTestComplete fires it only when it wins the 1 to 0
		/// exchange of m_testing. It carries Passed, Failed or Aborted.
		/// </summary>
		public event EventHandler<Gardezo.Platform.EventArgs<TestResult>> TestComplete;
		/// <summary>
		/// Raised once per completed step, that is once per instrument, with that step's pass flag,
		/// before the next test step is started.
		/// </summary>
		public event EventHandler<Gardezo.Platform.EventArgs<bool>> TestStepComplete;
		/// <summary>
		/// Carries the index into Test.TestSteps of the test step that is starting.
		/// </summary>
		public event EventHandler<Gardezo.Platform.EventArgs<int>> TestStepStarted;
		/// <summary>
		/// Carries the overall percentage computed by OnTestProgress.
		/// </summary>
		public event EventHandler<Gardezo.Platform.EventArgs<int>> TestProgress;

		/// <summary>
		/// Holds one StepResult per step id across all test steps of the selected test. It is
		/// concurrent because OnMeasurement runs its body on thread-pool tasks for several
		/// instruments at once.
		/// </summary>
		public ConcurrentDictionary<int, StepResult> Results = new ConcurrentDictionary<int, StepResult>();
		private readonly InstrumentGroup m_instrumentGroup;
		private readonly Instrument m_instrument;
		private readonly TestManager m_testManager;
		/// <summary>
		/// Per-step count of finished sweeps, raised each time a PIM-mode event has Data.Finished
		/// set; compared with step.SweepCount to detect completion.
		/// </summary>
		private Dictionary<int, int> m_sweepCount = [];
		/// <summary>
		/// Per-step count of PIM-mode events processed since the last data reset; it feeds the
		/// fractional part of the progress.
		/// </summary>
		private Dictionary<int, int> m_pointCount = [];
		/// <summary>
		/// Per-step total of points, summed from the metadata of the last reset event; zero means
		/// no totals have arrived yet.
		/// </summary>
		private Dictionary<int, int> m_totalPoints = [];

		private string m_name;
		/// <summary>
		/// Index into Test.TestSteps of the test step being measured; null before a run starts and
		/// after another test is selected.
		/// </summary>
		private int? m_testStepIndex;
		/// <summary>
		/// Starts each run as Passed. OnMeasurement lowers it to Failed or Aborted, and StopTesting
		/// sets it to Aborted.
		/// </summary>
		private TestResult m_testResult;

		/// <summary>
		/// StartMeasurement blocks on this at a prompt step until ContinueStepMeasurement or
		/// StopTesting sets it.
		/// </summary>
		private readonly AutoResetEvent m_continueStepMeasurement;
		/// <summary>
		/// A new source is created for each run. StopTesting cancels it, and the long-running
		/// methods check its token between awaits.
		/// </summary>
		private CancellationTokenSource m_cts;
		/// <summary>
		/// Consecutive lead points rejected per step because the tones were off or the Tx power was
		/// out of range; an accepted point resets it to zero.
		/// </summary>
		private Dictionary<int, int> m_invalidTxPowerSampleCount = [];
		/// <summary>
		/// Kept as an int so Interlocked.CompareExchange can claim it (0 to 1) in StartTesting and
		/// release it (1 to 0) in OnTestComplete as single atomic steps.
		/// </summary>
		private int m_testing = 0;
		/// <summary>
		/// NextStep sets this from a caller's thread and OnMeasurement reads it on a pool thread to
		/// finish manual-mode steps; volatile makes the write visible to the reader.
		/// </summary>
		private volatile bool m_next = false;
		/// <summary>
		/// When set, OnTestComplete reconfigures the instruments for the first test step once the
		/// run ends.
		/// </summary>
		private bool m_autoConfigureForNextTest;


		public Runner(Instrument instrument, string productionDataPath)
		{
			m_instrument = instrument;
			m_testManager = new TestManager(instrument, productionDataPath);
			m_continueStepMeasurement = new AutoResetEvent(false);
		}

		/// <summary>
		/// Group mode: each step picks its instrument from the group by the step's
		/// InstrumentSerialNumber.
		/// </summary>
		public Runner(InstrumentGroup instrumentGroup, string productionDataPath)
		{
			m_instrumentGroup = instrumentGroup;
			m_testManager = new TestManager(instrumentGroup, productionDataPath);
			m_continueStepMeasurement = new AutoResetEvent(false);
		}

		/// <summary>
		/// In single mode this returns the one instrument whatever serial number the step holds. In
		/// group mode it looks the instrument up by serial number and throws when the group has
		/// none with that serial.
		/// </summary>
		private Instrument GetStepInstrument(Step step)
		{
			return m_instrument ??
				m_instrumentGroup.GetInstrumentBySerialNumber(step.InstrumentSerialNumber) ??
				throw new Exception("[Runner] Invalid Test step. Instrument not found - " + step.InstrumentSerialNumber);
		}

		/// <summary>
		/// Returns false when neither an instrument nor a group is set, so callers then run their
		/// code on the current thread.
		/// </summary>
		private bool InvokeRequired()
		{
			if (m_instrument != null)
                return m_instrument.InvokeRequired;
			else if (m_instrumentGroup != null)
                return m_instrumentGroup.InvokeRequired;

            return false;
        }

		/// <summary>
		/// Does nothing when neither an instrument nor a group is set.
		/// </summary>
		private void RunOnInstrumentThread(Action action)
		{
			if (m_instrument != null)
				m_instrument.RunOnInstrumentThread(action);
			else if (m_instrumentGroup != null)
				m_instrumentGroup.RunOnInstrumentGroupThread(action);
		}

		/// <summary>
		/// Returns default(T) when neither an instrument nor a group is set.
		/// </summary>
		private T RunOnInstrumentThread<T>(Func<T> function)
		{
			if (m_instrument != null)
				return m_instrument.RunOnInstrumentThread(function);
			else if (m_instrumentGroup != null)
				return m_instrumentGroup.RunOnInstrumentGroupThread(function);
			return default;
		}

		public TestManager TestManager => m_testManager;

		public int? TestStepIndex => m_testStepIndex;

		public string Name => m_name;

		public int InstrumentId => m_instrument.Id;

		/// <summary>
		/// True from a successful claim in StartTesting until OnTestComplete releases the flag, or
		/// until StartTesting finds no valid step.
		/// </summary>
		public bool Testing => m_testing > 0;

		/// <summary>
		/// When called off the instrument thread, this re-enters itself there and awaits the
		/// returned task, so the checks, the Results rebuild and the first-step configuration all
		/// run on that thread. A null or empty name clears the selection, and a non-empty unknown
		/// name throws KeyNotFoundException. Selecting the name already selected does nothing and
		/// raises no event.
		/// </summary>
		public async Task SelectTest(string name, bool initFirstStep)
		{
			if (InvokeRequired())
			{
				await RunOnInstrumentThread(() => SelectTest(name, initFirstStep));
				return;
			}

			if (Testing)
				throw new InvalidOperationException("A test cannot be loaded while another is running.");

			// An empty or null name skips this check because it means "deselect".
			if (!string.IsNullOrEmpty(name) && !m_testManager.Tests.ContainsKey(name))
				throw new KeyNotFoundException($"Test {name} is not valid.");

			// Only a change of name rebuilds Results; re-selecting the same test keeps its results
			// and configuration as they are.
			if (name != m_name)
			{
				m_name = name;
				// The index and all old results are dropped before the rebuild, so no result from
				// the previous test survives.
				m_testStepIndex = null;
				Results.Clear();
				if (!string.IsNullOrWhiteSpace(m_name))
				{
					// A test with no test steps gets a default one at position 0, so there is at
					// least one step to create a result for.
					if (Test.TestSteps.Count == 0)
						m_testManager.AddNewTestStep(m_name, 0, new StepConfiguration());

					foreach (Gardezo.BpimCommon.Production.TestStep testStep in Test.TestSteps)
					{
						// Every step starts Waiting; TryAdd ignores a step id that is already
						// present.
						foreach (Step step in testStep.Steps)
							Results.TryAdd(step.Id, new StepResult() { Status = StepStatus.Waiting });
					}
					LogInfoToInstrument($"[Runner] Test selected: {m_name}");
				}
				// ToDictionary gives subscribers their own dictionary, but its values are the same
				// StepResult objects that Results holds.
				OnTestChanged(new Gardezo.Platform.EventArgs<ProductionState>(
					new ProductionState()
					{
						Name = Name,
						Test = Test,
						Results = Results.ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
					}));

				// no need to configure instrument after deleting a test (name == null)
				if (m_name == null || !initFirstStep)
					return;

				// This is the only place where selecting a test configures the instruments, and it
				// happens only when initFirstStep is true.
				await ConfigureInstrumentForFirstTestStep();
			}
		}

		/// <summary>
		/// Returns null when no name is selected, and throws when the selected name is missing from
		/// TestManager.Tests.
		/// </summary>
		public Test Test => string.IsNullOrWhiteSpace(m_name)
				? null
				: (m_testManager.Tests.TryGetValue(m_name, out Test test))
					? test
					: throw new KeyNotFoundException($"Test {m_name} is not valid.");

		/// <summary>
		/// TestManager returns the updated test step. Each of its steps that already has a result
		/// is set back to Waiting with progress, peak and lead cleared, and ResultChanged is raised
		/// for it. A step with no result yet gets a fresh Waiting result without an event. Pass and
		/// the measurement points are left as they are here.
		/// </summary>
		public void ConfigureTestStep(int id, StepConfiguration configuration)
		{
			if (Testing) throw new InvalidOperationException("Cannot configure a test step while a test is running.");

			m_testManager.ConfigureTestStep(m_name, id, configuration, true)
				.Steps.ForEach(step =>
				{
					if (Results.TryGetValue(step.Id, out StepResult result))
					{
						result.Status = StepStatus.Waiting;
                        result.Progress = 0.0;
                        result.Peak = null;
                        result.Lead = null;
                        OnResultChanged(new ResultEventArgs(step.Id, step.TestStepId, result));
                    }
					else
						Results.TryAdd(step.Id, new StepResult() { Status = StepStatus.Waiting });
				});
		}

		/// <summary>
		/// Works like ConfigureTestStep, but for the single step that TestManager returns.
		/// </summary>
		public void ConfigureStep(int id, StepConfiguration configuration)
		{
			if (Testing) throw new InvalidOperationException("Cannot configure a test step while a test is running.");

			Step step = m_testManager.ConfigureStep(m_name, id, configuration, true);
			if (Results.TryGetValue(step.Id, out StepResult result))
			{
                result.Status = StepStatus.Waiting;
                result.Progress = 0.0;
                result.Peak = null;
                result.Lead = null;
                OnResultChanged(new ResultEventArgs(step.Id, step.TestStepId, result));
            }
			else
				Results.TryAdd(step.Id, new StepResult() { Status = StepStatus.Waiting });
		}

		public void NewTest(string name)
		{
			if (Testing) throw new InvalidOperationException("Cannot add a test while a test is running.");

			m_testManager.AddNewTest(name);
		}

		/// <summary>
		/// When the deleted test is the selected one, the runner deselects it; initFirstStep is
		/// false because there is nothing left to configure.
		/// </summary>
		public async Task DeleteTest(string name)
		{
			if (Testing) throw new InvalidOperationException("Cannot delete a test while busy testing.");

			m_testManager.DeleteTest(name);
			if (name == Name)
                await SelectTest(null, initFirstStep:false);
		}

		public void SetTestMetadata(Metadata metadata, bool triggerEvent)
		{
			if (Testing) throw new InvalidOperationException("Cannot add a test step while a test is running.");

			// Writes the metadata to the currently selected test through TestManager.
			m_testManager.SetTestMetadata(m_name, metadata);
        }

		public void SetTestPimUnits(string pimUnits)
		{
			if (Testing) throw new InvalidOperationException("Cannot change units while a test is running.");

			m_testManager.SetTestPimUnits(m_name, pimUnits);
        }

        /// <summary>
        /// Only the first step of the new test step gets a result here. ClearTestResults then
        /// resets the results of every step, since earlier results no longer match the edited test.
        /// </summary>
        public async Task NewTestStep(int position, StepConfiguration configuration)
		{
			if (Testing) throw new InvalidOperationException("Cannot add a test step while a test is running.");

			LogInfoToInstrument($"[Runner] Creating New Test Step - {position}");
			Gardezo.BpimCommon.Production.TestStep testStep = m_testManager.AddNewTestStep(m_name, position, configuration);
			Results.TryAdd(testStep.Steps[0].Id, new StepResult());
			await ClearTestResults();
		}

		public async Task NewStep(int testStepId, int position, StepConfiguration configuration)
		{
			if (Testing) throw new InvalidOperationException("Cannot add a test step while a test is running.");

			Step step = m_testManager.AddNewStep(m_name, testStepId, position, configuration);
			Results.TryAdd(step.Id, new StepResult());
			await ClearTestResults();
		}

		/// <summary>
		/// Results of the test step's steps are removed before TestManager deletes it. A failure in
		/// TestManager becomes an alarm notification instead of an exception, and ClearTestResults
		/// still runs.
		/// </summary>
		public async Task DeleteTestStep(int id)
		{
			if (Testing) throw new InvalidOperationException("Cannot delete a test step while a test is running.");

			Gardezo.BpimCommon.Production.TestStep testStep = Test.TestSteps.Where(ts => ts.Id == id).FirstOrDefault();
			if (testStep == null)
			{
				LogWarningToInstrument($"[Runner] Test step {id} not found.");
				return;
            }

			foreach (Step step in testStep.Steps)
				Results.TryRemove(step.Id, out var _);

			try { m_testManager.DeleteTestStep(m_name, id); }
			catch (Exception ex) { NotificationManager?.AddNotification(new Notification(NotificationType.Alarm, "Cannot delete test step", "An error occurred while deleting the test step", ex.Message)); }

			await ClearTestResults();
		}

		/// <summary>
		/// TestManager deletes first. Its failure is reported as an alarm, and the result entry is
		/// removed and the results cleared in either case.
		/// </summary>
		public async Task DeleteStep(int id)
		{
			if (Testing) throw new InvalidOperationException("Cannot delete a test step while a test is running.");

			try { m_testManager.DeleteStep(m_name, id); }
			catch (Exception ex) { NotificationManager?.AddNotification(new Notification(NotificationType.Alarm, "Cannot delete test step", "An error occurred while deleting the test step", ex.Message)); }

			Results.TryRemove(id, out var _);

			await ClearTestResults();
		}

		/// <summary>
		/// Unlike the other editing methods, this one also logs a warning before throwing when a
		/// test is running.
		/// </summary>
		public async Task MoveTestStep(int id, int position)
		{
			if (Testing)
			{
                LogWarningToInstrument($"[Runner] Cannot move a step while testing.");
                throw new InvalidOperationException("Cannot move a step while testing.");
            }

			LogInfoToInstrument($"[Runner] Moving Test step {id} to {position}");
			m_testManager.MoveTestStep(m_name, id, position);
			await ClearTestResults();
		}

		/// <summary>
		/// Returns the id of the step in the current test step that uses the given instrument. It
		/// returns null when no test is selected, no run has set an index, or no step matches.
		/// </summary>
		public int? GetInstrumentTestStep(string instrumentSerialNumber)
		{
			if (Test == null || m_testStepIndex == null)
				return null;

			Step step = Test.TestSteps[m_testStepIndex.Value].Steps.Where(s => s.InstrumentSerialNumber == instrumentSerialNumber).FirstOrDefault();

			return step?.Id;
		}

		/// <summary>
		/// Runs on the instrument thread. It first resets the peaks on the instrument, or on every
		/// group instrument in parallel. It then returns to Waiting only those results that differ
		/// from a fresh Waiting state, so ResultChanged is raised only for results that actually
		/// changed.
		/// </summary>
		private async Task ClearTestResults()
		{
			if (InvokeRequired())
			{
				await RunOnInstrumentThread(() => ClearTestResults());
				return;
			}

			if (m_instrument != null)
				await m_instrument.ResetPeaks();
			if (m_instrumentGroup != null)
				await Task.WhenAll(m_instrumentGroup.Instruments.Values.Select(instrument => instrument.ResetPeaks()).ToList());

			if (Test == null)
				return;

            foreach (Gardezo.BpimCommon.Production.TestStep testStep in Test.TestSteps)
			{
				foreach (Step step in testStep.Steps)
				{
					// The indexer assumes every step of the test has an entry in Results, which
					// the editing methods add.
					StepResult result = Results[step.Id];
					// A result that is already Waiting with nothing recorded is skipped; its
					// RxRanges and MeasurementPoints are cleared only inside this branch.
					if (result.Pass != null || result.Status != StepStatus.Waiting || result.Progress != 0.0 || result.Lead != null || result.Peak != null)
					{
						result.Pass = null;
						result.Status = StepStatus.Waiting;
						result.Progress = 0.0;
						result.Lead = null;
						result.Peak = null;
						result.RxRanges_kHz.Clear();
						result.MeasurementPoints.Clear();
						OnResultChanged(new ResultEventArgs(step.Id, step.TestStepId, result));
					}
				}
			}
		}

		/// <summary>
		/// Used at the start of a run. Besides clearing the results, it empties every per-step
		/// counter and clears any pending NextStep request.
		/// </summary>
		private async Task ResetTestState()
		{
			await ClearTestResults();
			m_next = false;
			m_pointCount.Clear();
			m_sweepCount.Clear();
			m_totalPoints.Clear();
            m_invalidTxPowerSampleCount.Clear();
        }

        /// <summary>
        /// CompareExchange sets m_testing to 1 only if it was 0, so a second call during a run only
        /// logs a warning. When no valid test step exists, the flag goes back to 0 and no
        /// TestComplete is raised.
        /// </summary>
        public async Task StartTesting(bool autoConfigureForNextTest)
		{
			if (Interlocked.CompareExchange(ref m_testing, 1, 0) == 0)
			{
				// A fresh source per run means a cancellation from the previous StopTesting does
				// not leak into this run.
				m_cts = new CancellationTokenSource();

				LogDebugToInstrument($"[Runner] Starting Test {Name}");
				m_autoConfigureForNextTest = autoConfigureForNextTest;
				m_testStepIndex = GetNextValidTestStepIndex(null);
				if (m_testStepIndex != null)
				{
					await ResetTestState();
					Gardezo.BpimCommon.Production.TestStep testStep = Test.TestSteps[m_testStepIndex.Value];
					// The run starts as Passed; OnMeasurement or StopTesting can lower it later.
					m_testResult = TestResult.Passed;
					// StartMeasurement returns once the instruments are triggered; the rest of the
					// run is driven by OnMeasurement events.
					await StartMeasurement(testStep);
				}
				else
				{
					LogWarningToInstrument("[Runner] No valid step. Setting Testing to false.");
					m_testing = 0;
				}
			}
			else
			{
				LogWarningToInstrument("[Runner] Start called while testing in progress.");
			}
		}

        /// <summary>
        /// Cancelling and setting the event come first, so a StartMeasurement blocked at a prompt
        /// wakes and sees the cancellation, and polling loops stop. When no test is running, only
        /// these two steps take effect.
        /// </summary>
        public async Task StopTesting()
		{
			m_cts?.Cancel();
			ContinueStepMeasurement();
			LogInfoToInstrument("[Runner] StopTesting() called");
			if (Testing)
			{
				if (m_testStepIndex != null)
				{
					// Every step of the current test step is marked Aborted and failed, including
					// steps that had already completed.
					foreach (Step step in Test.TestSteps[m_testStepIndex.Value].Steps)
					{
						StepResult result = Results[step.Id];
						result.Status = StepStatus.Aborted;
						result.Pass = false;
						OnResultChanged(new ResultEventArgs(step.Id, step.TestStepId, result));
					}
				}
				try
				{
					// A failure to stop is reported as an alarm and logged; the run is still ended
					// below.
					await StopMeasurement();
				}
				catch (Exception ex)
				{
					NotificationManager?.AddNotification(new Notification(NotificationType.Alarm, "Test Aborted", "The current test has been aborted", ex.Message));
					LogErrorToInstrument("Test aborted. Error while stopping measurements.", ex);
				}
				// Any earlier Failed result is replaced by Aborted. Because OnTestComplete only
				// passes once per run, repeated StopTesting calls from SetTxOn, StartMeasurement
				// or OnMeasurement end the run only once.
				m_testResult = TestResult.Aborted;
				await OnTestComplete(new Gardezo.Platform.EventArgs<TestResult>(m_testResult));
			}
		}

		/// <summary>
		/// Stops each instrument and unsubscribes OnMeasurement, so later Measurement events are
		/// not handled. In group mode this covers every instrument in the group, not only those in
		/// the current step.
		/// </summary>
		private async Task StopMeasurement()
		{
			if (m_instrument != null)
			{
				await m_instrument.StopMeasurement();
				m_instrument.Measurement -= OnMeasurement;
			}

			if (m_instrumentGroup != null)
			{
				await Task.WhenAll(m_instrumentGroup.Instruments.Values.Select(instrument => instrument.StopMeasurement()).ToList());

				foreach (Instrument instrument in m_instrumentGroup.Instruments.Values)
				{
					instrument.Measurement -= OnMeasurement;
				}
			}
		}

		/// <summary>
		/// This only sets a flag. It takes effect at the next measurement event of a manual-mode
		/// test step and is ignored when no test is running.
		/// </summary>
		public void NextStep()
		{
			if (Testing) m_next = true;
		}

		/// <summary>
		/// An AutoResetEvent releases one waiter and then resets. With no waiter it stays signalled
		/// until StartMeasurement resets it for the next test step.
		/// </summary>
		public void ContinueStepMeasurement()
		{
			m_continueStepMeasurement?.Set();
		}

		/// <summary>
		/// Works in two phases. First it polls every 10 ms, for up to 10000 ms of
		/// Environment.TickCount, until both transmitters report Biased; if that time runs out it
		/// goes on to switch the tones on anyway. Then it polls until both report OnAndPowerOk,
		/// aborting the test if the interlock door opens or 5 seconds pass. It returns false on
		/// cancellation or abort and true once both transmitters are on with power ok.
		/// </summary>
		private async Task<bool> SetTxOn(Step step)
		{
			Instrument instrument = GetStepInstrument(step);

			try
			{
				int startTicks = Environment.TickCount;
				// The TickCount difference is computed in int arithmetic, so elapsed time stays
				// correct even when TickCount wraps around during the wait.
				while ((!instrument.Bpim.Transceiver.Tx[TransmitterID.Tx1].Biased || !instrument.Bpim.Transceiver.Tx[TransmitterID.Tx2].Biased) &&
						 Environment.TickCount - startTicks < 10000)
				{
					await Task.Delay(10);
					m_cts?.Token.ThrowIfCancellationRequested();
				}
			}
			catch (OperationCanceledException oce)
			{
				LogWarningToInstrument($"[Runner] Error biasing {instrument.SerialNumber}. Test cancelled. {oce.Message}");
				return false;
			}

			await instrument.SetTonesOn(null, tonesOn: true);

			try
			{
                Stopwatch sw = new Stopwatch();
                sw.Restart();
                while ((!instrument.Bpim.Transceiver.Tx[TransmitterID.Tx1].OnAndPowerOk ||
					    !instrument.Bpim.Transceiver.Tx[TransmitterID.Tx2].OnAndPowerOk))
                {
					if (instrument.InterlockDoorOpen)
					{
						// Errors from StopTesting are swallowed so the notification and the false
						// return still happen.
						try { await StopTesting(); }
						catch { }
						NotificationManager?.AddNotification(new Notification(NotificationType.Alarm, "Aborting Test", Strings.T("InterlockOpen_Title"), Strings.T("InterlockOpen_Message")));
						LogWarningToInstrument("[Runner] Error starting measurement. Interlock door open");
						return false;
					}
                    // The limit is a TimeSpan of 5 seconds, which compares as 5000 ms.
                    if (sw.ElapsedMilliseconds > new TimeSpan(days:0, hours:0, minutes:0, seconds:5).TotalMilliseconds)
					{
                        try { await StopTesting(); }
                        catch { }
                        NotificationManager?.AddNotification(new Notification(NotificationType.Alarm, "Aborting Test", "Transmitter Power Control Failed"));
                        // PowerOk is read after the stop so the log shows which transmitter failed
                        // power control.
                        bool tx1ok = instrument.Bpim.Transceiver.Tx[TransmitterID.Tx1].PowerOk;
						bool tx2ok = instrument.Bpim.Transceiver.Tx[TransmitterID.Tx2].PowerOk;
						LogWarningToInstrument($"[Runner] Error starting measurement. Power Control failed. Tx1 Ok: {tx1ok}, Tx2 Ok: {tx2ok}");
						return false;
                    }
                    await Task.Delay(10);
                    m_cts?.Token.ThrowIfCancellationRequested();
                }
                LogDebugToInstrument($"Production Test Step {step.Id}. Start Measurement - Power On delay: {sw.ElapsedMilliseconds}ms");
				sw = null;
            }
			catch (OperationCanceledException oce)
			{
				LogWarningToInstrument($"[Runner] Error setting tones on {instrument.SerialNumber}. Test cancelled. {oce.Message}");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Switches the tones off on the single instrument, or on every group instrument in
		/// parallel.
		/// </summary>
		private async Task SetTxOff()
		{
			if (m_instrument != null)
				await m_instrument.SetTonesOn(null, tonesOn: false);

			if (m_instrumentGroup != null)
				await Task.WhenAll(m_instrumentGroup.Instruments.Values.Select(instrument => instrument.SetTonesOn(null, tonesOn: false)).ToList());
		}

		/// <summary>
		/// Always uses TestSteps[0], whether or not it is valid. Each of its steps' instruments is
		/// configured in parallel, and failed configurations are only logged, not thrown.
		/// </summary>
		private async Task ConfigureInstrumentForFirstTestStep()
		{
            if (Test != null && Test.TestSteps.Count > 0)
			{
				// check configuration of all instruments in the first test step
				(await Task.WhenAll(Test.TestSteps[0].Steps.Select(step => ConfigureInstrumentForStep(step)).ToList()))
					.Where(r => !r.Configured).ToList()
					.ForEach(r => LogWarningToInstrument($"[Runner] Failed to configure first step of {m_name}. {r.ConfigurationErrorMessage}"));
			}
		}

		/// <summary>
		/// Validation comes first; an invalid configuration returns its result without touching the
		/// instrument. The mode is switched, after a ResetState, only when it is not already
		/// active, and peaks are reset each time.
		/// </summary>
		private async Task<ModeConfigurationResult> ConfigureInstrumentForStep(Step step)
		{
			Instrument instrument = GetStepInstrument(step);

			ModeConfigurationResult res = instrument.ValidateConfiguration(step.Mode, step.Configuration);
			if (!res.Configured)
			{
				LogWarningToInstrument($"[Runner.ConfigureInstrumentForStep] Invalid configuration for step {step.Id}. {res.ConfigurationErrorMessage}");
				return res;
			}

			LogDebugToInstrument($"[Runner.ConfigureInstrumentForStep] Configuring instrument ({instrument.SerialNumber}) for step {step.Id}");

			if (!instrument.IsModeActive(step.Mode))
			{
				await instrument.ResetState();
				await instrument.SetMode(null, step.Mode);
			}
			await instrument.ResetPeaks();

			// The step id is written into the configuration before Configure. OnMeasurement drops
			// any event whose ProductionStepId differs from the step's Id.
			step.Configuration.ProductionStepId = step.Id;

			res = await instrument.Configure(null, step.Configuration);

			return res;
		}

		/// <summary>
		/// The order is: reset the prompt event and NextStep flag, zero this test step's counters,
		/// raise TestStepStarted, wait at an optional prompt, mark the steps Running, configure all
		/// instruments in parallel, subscribe and reset them, bring the transmitters up, then
		/// trigger. Cancellation is only logged; any other exception stops the test and raises an
		/// alarm.
		/// </summary>
		private async Task StartMeasurement(Gardezo.BpimCommon.Production.TestStep testStep)
		{
			// Clears a signal left over from an earlier ContinueStepMeasurement, so the prompt
			// below really waits.
			m_continueStepMeasurement?.Reset();
			m_next = false;
			LogInfoToInstrument($"[Runner] Starting Measurement - {testStep.Id}");

			if (Testing)
			{
				try
				{
					// The rejection counters of all steps are cleared, so counts from the previous
					// test step do not carry over.
					m_invalidTxPowerSampleCount.Clear();
					foreach (Step step in testStep.Steps)
					{
						m_pointCount[step.Id] = 0;
						m_totalPoints[step.Id] = 0;
						m_sweepCount[step.Id] = 0;
						m_invalidTxPowerSampleCount[step.Id] = 0;
						Results[step.Id].MeasurementPoints.Clear();
					}

					OnTestStepStarted(new Gardezo.Platform.EventArgs<int>(m_testStepIndex.Value));
					// WaitOne blocks the current thread, not just this task, until
					// ContinueStepMeasurement or StopTesting sets the event. Meanwhile the steps
					// show ShowPrompt status.
					if (Test.TestSteps[m_testStepIndex.Value].ShowPrompt)
					{
						testStep.Steps.ForEach(step => { Results[step.Id].Status = StepStatus.ShowPrompt; });
						testStep.Steps.ForEach(step => OnResultChanged(new ResultEventArgs(step.Id, step.TestStepId, Results[step.Id])));
						m_continueStepMeasurement?.WaitOne();
						// After waking, a cancellation means StopTesting released the wait, so the
						// step is not started.
						m_cts?.Token.ThrowIfCancellationRequested();
						if (!Testing)
							return;
					}

					// The steps are set to Running before configuration. OnMeasurement ignores
					// events for any step that is not Running.
					testStep.Steps.ForEach(step => Results[step.Id].Status = StepStatus.Running);
					testStep.Steps.ForEach(step => OnResultChanged(new ResultEventArgs(step.Id, step.TestStepId, Results[step.Id])));

					ModeConfigurationResult[] res = await Task.WhenAll(testStep.Steps.Select(step => ConfigureInstrumentForStep(step)).ToList());
					// Any step that fails to configure is logged and then turned into an
					// exception, which the catch below handles by stopping the test.
					if (res.Any(res => !res.Configured))
					{
						res.Where(r => !r.Configured).ToList()
							.ForEach(r => LogWarningToInstrument($"[Runner] Failed to configure step {testStep.Id}. {r.ConfigurationErrorMessage}"));

						throw new InvalidOperationException("Failed to configure instrument for test step.");
					}
					m_cts?.Token.ThrowIfCancellationRequested();

					LogDebugToInstrument($"[Runner.StartMeasurement] Starting Test Step {m_testStepIndex.Value}");
					if (m_instrument != null)
					{
						// Removing before adding keeps a single subscription when the instrument
						// is still subscribed from an earlier test step.
						m_instrument.Measurement -= OnMeasurement;
						m_instrument.Measurement += OnMeasurement;
						await m_instrument.Reset();
					}
					if (m_instrumentGroup != null)
					{
						// In group mode only the instruments used by this test step are subscribed
						// and reset.
						List<Instrument> instruments = testStep.Steps.Select(GetStepInstrument).ToList();
						foreach (Instrument instrument in instruments)
						{
							instrument.Measurement -= OnMeasurement;
							instrument.Measurement += OnMeasurement;
						}
						await Task.WhenAll(instruments.Select(i => i.Reset()).ToList());
					}
					m_cts?.Token.ThrowIfCancellationRequested();

					// turn bias on for all frontends before turning on tones and starting measurements
					// this way a quicker frontend will not turn off tx bias while waiting for a slower one
					if ((await Task.WhenAll(testStep.Steps.Select(step => SetTxOn(step)))).Any(o => !o))
					{
						// SetTxOn may already have called StopTesting; calling it again is
						// harmless because OnTestComplete lets only one caller end the run.
						try { await StopTesting(); } catch {}
						// notification and log sent from SetTxOn
						return;
					}

					m_cts?.Token.ThrowIfCancellationRequested();

					// Triggering with switchTxOn true starts the measurement, whose events then
					// arrive in OnMeasurement.
					if (m_instrument != null)
						await m_instrument.Trigger(null, switchTxOn: true);
					if (m_instrumentGroup != null)
						await Task.WhenAll(testStep.Steps.Select(GetStepInstrument).Select(i => i.Trigger(null, switchTxOn: true)));
				}
				catch (OperationCanceledException oce)
				{
					LogWarningToInstrument($"[Runner] Not starting measurement. Test cancelled. {oce.Message}");
				}
				catch (Exception ex)
				{
					// The test is stopped first. The alarm then names an open interlock door when
					// the instrument, or any group instrument, reports one, and the exception
					// message otherwise.
					try { await StopTesting(); } catch { }

					if ((m_instrument != null && m_instrument.InterlockDoorOpen) ||
						(m_instrumentGroup != null && m_instrumentGroup.Instruments.Values.Any(i => i.InterlockDoorOpen)))
					{
						NotificationManager?.AddNotification(new Notification(NotificationType.Alarm, "Aborting Test", Strings.T("InterlockOpen_Title"), Strings.T("InterlockOpen_Message")));
						LogErrorToInstrument("[Runner] Error starting measurement. Interlock door open", ex);
					}
					else
					{
						NotificationManager?.AddNotification(new Notification(NotificationType.Alarm, "Aborting Test", "Failed to start measurement", ex.Message));
						LogErrorToInstrument("[Runner] Failed to start measurement.", ex);
					}
				}
			}
			else
			{
				LogWarningToInstrument($"[Runner] StartMeasurement (TestStep {testStep.Id}), while Testing is false");
			}
		}

		private void OnTestChanged(Gardezo.Platform.EventArgs<ProductionState> e)
		{
			TestChanged?.Invoke(this, e);
		}

		private void OnResultChanged(ResultEventArgs e)
		{
			ResultChanged?.Invoke(this, e);
		}

		/// <summary>
		/// CompareExchange from 1 to 0 lets only the first caller raise TestComplete, switch the
		/// tones off and reconfigure. Testing is already false when subscribers run. Errors in the
		/// later steps are only logged.
		/// </summary>
		private async Task OnTestComplete(Gardezo.Platform.EventArgs<TestResult> e)
		{
			if (Interlocked.CompareExchange(ref m_testing, 0, 1) == 1)
			{
				TestComplete?.Invoke(this, e);

				try { await SetTxOff(); }
				catch (Exception ex) { LogErrorToInstrument("[Runner] Error setting Tx off", ex); }

				if (m_autoConfigureForNextTest)
				{
					try { await ConfigureInstrumentForFirstTestStep(); }
					catch (Exception ex) { LogErrorToInstrument("[Runner] Error configuring instrument for next test", ex); }
                }
			}
		}

		private void OnStepComplete(Gardezo.Platform.EventArgs<bool> e)
		{
			TestStepComplete?.Invoke(this, e);
		}

		private void OnTestStepStarted(Gardezo.Platform.EventArgs<int> e)
        {
            TestStepStarted?.Invoke(this, e);
		}

		/// <summary>
		/// Overall percentage is (test step index + step progress) / test step count × 100,
		/// truncated. For example, with 4 test steps, index 1 and step progress 0.5, the result is
		/// 1.5 / 4 × 100 = 37.5, which becomes 37. Step progress comes from whichever instrument's
		/// event is being handled.
		/// </summary>
		private void OnTestProgress(int testStep, double stepProgress)
		{
			int progress = (int)(((Test.TestSteps.Count > 0) ? (testStep + stepProgress) / Test.TestSteps.Count : 0.0) * 100);
			TestProgress?.Invoke(this, new Gardezo.Platform.EventArgs<int>(progress));
		}

		/// <summary>
		/// Scans forward from testStep + 1, or from 0 when testStep is null, for the first IsValid
		/// test step. For example, with [invalid, valid, invalid, valid], a start of null gives 1,
		/// a start of 1 gives 3, and a start of 3 gives null.
		/// </summary>
		private int? GetNextValidTestStepIndex(int? testStep)
		{
			if (m_name == null || Test.TestSteps.Count < 1)
			{
				return null;
			}

			for (int i = (testStep == null) ? 0 : testStep.Value + 1; i < Test.TestSteps.Count; i++)
			{
				if (Test.TestSteps[i].IsValid)
				{
					return i;
				}
			}

			return null;
		}

		/// <summary>
		/// Event handler for every subscribed instrument. The body runs through Task.Run, and the
		/// raiser's call returns at the first await. Each event is filtered, its lead and peak
		/// points are checked, and progress is updated; when the step completes, the handler judges
		/// pass or fail and either starts the next test step or ends the run.
		/// </summary>
		public async void OnMeasurement(object sender, MeasurementEventArgs e)
		{
			await Task.Run(async () =>
			{
                try
				{
					// Events that arrive after the run has ended, or before an index is set, are
					// ignored.
					if (Testing && m_testStepIndex.HasValue)
					{
						Instrument instrument = sender as Instrument;

						// The index is captured once, so this handler keeps working on the same
						// test step even if a concurrent handler advances m_testStepIndex.
						int testStepIndex = m_testStepIndex.Value;
						Gardezo.BpimCommon.Production.TestStep testStep = Test.TestSteps[testStepIndex];

						Step step = testStep.Steps.Where(s => s.InstrumentSerialNumber == instrument.SerialNumber).FirstOrDefault();
						if (step == null)
						{
							LogWarningToInstrument($"[Runner.OnMeasurement] Step not found for instrument {instrument.SerialNumber}");
							return;
						}

						// Events tagged with a different ProductionStepId, for example from the
						// instrument's previous step, are dropped.
						if (e.ProductionStepId != step.Id)
						{
							LogWarningToInstrument($"[Runner.OnMeasurement] ProductionStepId {e.ProductionStepId} does not match step {step.Id}");
							return;
						}
							
						StepResult result = Results[step.Id];
						// Only the first product in the step's configuration is evaluated.
						Gardezo.Platform.Pim.Product product = step.Configuration.Products[0];

						//do not process the measurement event if the step result is not measuring
						if (result.Status != StepStatus.Running)
						{
							return;
						}

						// A reset event restarts the counters and records the points-per-sweep
						// total and the receive ranges from its metadata; it carries no point to
						// process. For example, two metadata entries with 50 and 30 points give a
						// total of 80.
						if (e.Data.Reset)
						{
							LogDebugToInstrument($"[Runner.OnMeasurement] Data reset - Step {step.Id}");
							m_pointCount[step.Id] = 0;
							m_sweepCount[step.Id] = 0;
							m_totalPoints[step.Id] = 0;
							result.RxRanges_kHz.Clear();

							foreach (MeasurementMetadata mm in e.Data.Metadata.Values)
							{
								m_totalPoints[step.Id] += mm.PointCount;
								result.RxRanges_kHz.Add(mm.XRange);
							}
							return;
						}

						double tempProgress = 0;

						// A measurement exception from the instrument aborts the whole test.
						if (e.Exception != null)
						{
							NotificationManager?.AddNotification(new Notification(NotificationType.Alarm, "Aborting Test", "A Measurement Error has occurred", e.Exception.Message));
							LogErrorToInstrument("[Runner] Aborting measurement. Exception: ", e.Exception);
							try { await StopTesting(); } catch (Exception ex) { LogErrorToInstrument("[Runner] Error stopping test", ex); }
							return;
						}

						if (instrument.InterlockDoorOpen)
						{
							NotificationManager?.AddNotification(new Notification(NotificationType.Alarm, "Aborting Test", Strings.T("InterlockOpen_Title"), Strings.T("InterlockOpen_Message")));
							LogWarningToInstrument("[Runner] Aborting measurement. Interlock door open");
							try { await StopTesting(); } catch (Exception ex) { LogErrorToInstrument("[Runner] Error stopping test", ex); }
							return;
						}

						// A lead point is kept only when both tones are on and both Tx powers are
						// within the transceiver's allowed variance; otherwise it is skipped and
						// counted as a rejection.
						if (e.Data.Lead.TryGetValue(product, out MeasurementPoint value) && value != null)
						{
							m_cts?.Token.ThrowIfCancellationRequested();

							// Makes sure the counter exists before it is indexed below.
							if (!m_invalidTxPowerSampleCount.ContainsKey(step.Id))
								m_invalidTxPowerSampleCount.Add(step.Id, 0);

                            LogDebugToInstrument($"[Runner.OnMeasurement] Step {step.Id}, P: ({value.X}, {value.Y}), Power ({value.Tx[TransmitterID.Tx1].Power_dBm}, {value.Tx[TransmitterID.Tx2].Power_dBm})");

							if (!value.Tx[TransmitterID.Tx1].On || !value.Tx[TransmitterID.Tx2].On)
							{
								LogWarningToInstrument($"[Runner]. Skipping point data in test {m_name}, step {step.Id}. Tx Tones on: Tx1 {value.Tx[TransmitterID.Tx1].On}, Tx2 {value.Tx[TransmitterID.Tx2].On}");
                                // The post-increment compares the old value. Rejections with old
                                // values 0 through 10 are only skipped; the 12th consecutive
                                // rejection sees 11, which is greater than 10, and throws to the
                                // outer catch, which stops the test.
                                if (m_invalidTxPowerSampleCount[step.Id]++ > 10)
		                            throw new Exception("Power Control Failed. Tones are off");
                                return;
							}

	                        // A point is rejected when |target − actual| exceeds the variance. For
	                        // example, with a target of 43 dBm, a variance of 0.5 dB and an actual
	                        // of 42.3 dBm, the difference of 0.7 is over the limit.
	                        double txVariance = instrument.Bpim.Transceiver.Configuration.Tx.PowerVariance_dB;
		                    if (Math.Abs(step.Configuration.Tx1Power_dBm.Value - value.Tx[TransmitterID.Tx1].Power_dBm) > txVariance ||
			                    Math.Abs(step.Configuration.Tx2Power_dBm.Value - value.Tx[TransmitterID.Tx2].Power_dBm) > txVariance)
		                    {
								LogWarningToInstrument($"[Runner]. Skipping point data in test {m_name}, step {step.Id}. " +
									$"Step point Power out of range ({txVariance}dB). " +
									$"Tx1 Target {step.Configuration.Tx1Power_dBm.Value}dBm, Actual {value.Tx[TransmitterID.Tx1].Power_dBm}dBm; " +
									$"Tx2 Target {step.Configuration.Tx2Power_dBm.Value}dBm, Actual {value.Tx[TransmitterID.Tx2].Power_dBm}dBm");
                                if (m_invalidTxPowerSampleCount[step.Id]++ > 10)
                                    throw new Exception("Power Control Failed. Tx power is out of range");
                                return;
		                    }

                            // An accepted point resets the rejection run, so only consecutive
                            // rejections can reach the limit.
                            m_invalidTxPowerSampleCount[step.Id] = 0;

                            // PIM mode groups points by sweep number; every other mode stores all
                            // points under sweep 0.
                            int sweep = (step.Mode == ModeId.Pim) ? e.SweepNumber : 0;
							if (!result.MeasurementPoints.ContainsKey(sweep))
							{
								result.MeasurementPoints.Add(sweep, new List<MeasurementPoint>());
							}
							result.MeasurementPoints[sweep].Add(value);
							
							result.Lead = value;
							
							// The progress formula below multiplies X by 1000 and divides by
							// TestDuration_ms, so X is taken as elapsed seconds.
							if (step.Mode == ModeId.Time)
							{
								tempProgress = value.X;
							}
						}

						// The peak is replaced only by a higher Y whose two transmitters are on
						// with power ok. A lower peak is ignored without a log entry.
						if (e.Data.Peak.TryGetValue(product, out value) && value != null)
						{
							if (result.Peak == null || result.Peak.Y < value.Y)
							{
								if (value.Tx[TransmitterID.Tx1].On && value.Tx[TransmitterID.Tx2].On &&
									value.Tx[TransmitterID.Tx1].PowerOk && value.Tx[TransmitterID.Tx2].PowerOk)
								{
									result.Peak = value;
								}
								else
								{
									LogWarningToInstrument($"[Runner]. Skipping peak point data in test {m_name}, step {step.Id}. Step point Power not ok");
								}
							}
						}

                        double totalPoints;

                        
                        // A manual-mode step stays Running at progress 0 until NextStep sets
                        // m_next; the next event then completes it.
                        if (testStep.ManualMode)
						{
							result.Progress = m_next ? 1.0 : 0.0;
							result.Status = m_next ? StepStatus.Complete : StepStatus.Running;
						}
						else if (step.Mode == ModeId.Time)
						{
							// A zero duration completes the step on its first event and avoids
							// dividing by zero.
							if (step.TestDuration_ms == 0)
							{
								result.Progress = 1.0;
								result.Status = StepStatus.Complete;
							}
							else
							{
								// For example, with X = 3.0 s and a duration of 10000 ms, progress
								// is 3000 / 10000 = 0.3; it is capped at 1.0.
								result.Progress = Math.Min(1.0, (1000.0 * tempProgress / step.TestDuration_ms));
								result.Status = (result.Progress < 1.0) ? StepStatus.Running : StepStatus.Complete;
							}						
						}
						else if (step.Mode == ModeId.Pim)
						{
							// Without a reset event giving the totals, a division by zero is
							// avoided by treating the step as complete (below).
							if (m_totalPoints[step.Id] == 0)
							{
								LogWarningToInstrument($"[Runner.OnMeasurement] PIM Sweep measurement with totalPoints == 0.");
							}
							// Each processed event counts as one point; an event with Finished set
							// also closes a sweep.
							m_pointCount[step.Id]++;
							if (e.Data.Finished) m_sweepCount[step.Id]++;

							if (m_totalPoints[step.Id] == 0 || m_sweepCount[step.Id] >= step.SweepCount)
							{
								result.Progress = 1.0;
								result.Status = StepStatus.Complete;
							}
							else
							{
								totalPoints = m_totalPoints[step.Id];
								// totalPoints is a double, so the division is in floating point.
								// For example, with 40 of 80 points, 1 finished sweep and a
								// SweepCount of 3, progress is (0.5 + 1) / 3 = 0.5.
								result.Progress = ((m_pointCount[step.Id] / totalPoints) + (m_sweepCount[step.Id])) / step.SweepCount;
								result.Status = StepStatus.Running;
							}
						}

						// Overall progress is reported on every processed event, including
						// manual-mode events.
						OnTestProgress(testStepIndex, result.Progress);

                        m_cts?.Token.ThrowIfCancellationRequested();

						// Unsubscribing stops further events from this instrument for the finished
						// step; StartMeasurement subscribes it again for the next test step.
						if (result.Status == StepStatus.Complete)
						{
							instrument.Measurement -= OnMeasurement;

						    LogDebugToInstrument($"Step {step.Id} Complete");

                            int? nextStep = GetNextValidTestStepIndex(testStepIndex);

							bool startMeasurements = true;
							if (nextStep != null)
							{
								Gardezo.BpimCommon.Production.TestStep nextTestStep = Test.TestSteps[nextStep.Value];
								Step nextStepSameInstrument = nextTestStep.Steps.Where(s => s.InstrumentSerialNumber == instrument.SerialNumber).FirstOrDefault();
								if (nextStepSameInstrument != null)
								{
									// The instrument keeps measuring into the next step only when
									// that step has no prompt and matches in mode, both Tx powers,
									// and the first Tx and Rx port. Otherwise its measurement is
									// stopped.
									if (!nextTestStep.ShowPrompt && nextStepSameInstrument.Mode == step.Mode &&
										nextStepSameInstrument.Configuration.Tx1Power_dBm == step.Configuration.Tx1Power_dBm && 
										nextStepSameInstrument.Configuration.Tx2Power_dBm == step.Configuration.Tx2Power_dBm &&
										nextStepSameInstrument.Configuration.TxPorts.Values.FirstOrDefault() == step.Configuration.TxPorts.Values.FirstOrDefault() &&
										nextStepSameInstrument.Configuration.RxPorts.Values.FirstOrDefault() == step.Configuration.RxPorts.Values.FirstOrDefault())
									{
										// Skip stop and restart measurement - this will quicken the data-capture (pause) time between Time Domain production tests.
										startMeasurements = false;
									}

									// reset the step counters in case we come back to this step
									m_pointCount[nextStepSameInstrument.Id] = 0;
									m_totalPoints[nextStepSameInstrument.Id] = 0;
									m_sweepCount[nextStepSameInstrument.Id] = 0;
								}
							}

							// The measurement is stopped only when it will not carry on into the
							// next step.
							if (startMeasurements)
							{
								try { await instrument.StopMeasurement(); } catch (Exception ex) { LogErrorToInstrument("[Runner] Error stopping test", ex); }
							}
                            
							m_cts?.Token.ThrowIfCancellationRequested();

							// Pass is inclusive. For example, a peak of −120 dBm against a
							// threshold of −110 dBm passes, and a peak equal to the threshold also
							// passes.
							if (result.Peak != null)
							{
								result.Pass = (result.Peak.Y <= step.PimThreshold_dBm);

                                if (!result.Pass.Value)
								{
									m_testResult = TestResult.Failed;
									// With StopTestOnFail set, StopTesting ends the run and sets
									// m_testResult to Aborted, replacing the Failed set just
									// above.
									if (step.StopTestOnFail)
									{
										try { await StopTesting(); } catch (Exception ex) { LogErrorToInstrument("[Runner] Error stopping test", ex); }

                                        return;
									}
								}

								// Even a passing step is aborted when its peak was measured at a
								// Tx power outside the allowed variance.
								double txVariance = instrument.Bpim.Transceiver.Configuration.Tx.PowerVariance_dB;
								if (Math.Abs(step.Configuration.Tx1Power_dBm.Value - result.Peak.Tx[TransmitterID.Tx1].Power_dBm) > txVariance ||
									Math.Abs(step.Configuration.Tx2Power_dBm.Value - result.Peak.Tx[TransmitterID.Tx2].Power_dBm) > txVariance)
								{
									result.Pass = false;
									result.Status = StepStatus.Aborted;
									m_testResult = TestResult.Aborted;
									try { await StopTesting(); } catch (Exception ex) { LogErrorToInstrument("[Runner] Error stopping test", ex); }
									NotificationManager?.AddNotification(new Notification(NotificationType.Alarm, "Aborting Test", "Power Control failed", ""));
									return;
								}
							}
							else
							{
								// A step that completes without any accepted peak is treated as
								// aborted and ends the test.
								result.Pass = false;
								result.Status = StepStatus.Aborted;
								m_testResult = TestResult.Aborted;
								try { await StopTesting(); } catch (Exception ex) { LogErrorToInstrument("[Runner] Error stopping test", ex); }
								NotificationManager?.AddNotification(new Notification(NotificationType.Alarm, "Aborting Test", "Test step peak has no value on completion", ""));
								return;
							}


							// fire off event that a step completed. Report can be printed asynchronously while the next step continues measuring
							OnStepComplete(new Gardezo.Platform.EventArgs<bool>(result.Pass.Value));

							// instrument will not respond to SCPI while processing triggers (meas off), only start after turning tx off.
							if (startMeasurements)
							{
								// Waits for the tones to go off only when the measurement was
								// stopped; a continuing measurement keeps its tones on.
								await instrument.Bpim.Transceiver.WaitForTonesOff();
								LogDebugToInstrument($"Production Test Step {step.Id} complete. Tx is off");
							}
						}

                        // Raised for every processed event, so subscribers see running progress as
                        // well as the final state.
                        OnResultChanged(new ResultEventArgs(step.Id, step.TestStepId, result));

                        // Testing may already be false here if StopTesting ran above or on another
                        // handler.
                        if (Testing)
						{
							m_cts?.Token.ThrowIfCancellationRequested();

							// The handler whose step completes last in the test step is the one
							// that finds every step Complete and advances.
							if (result.Status == StepStatus.Complete && testStep.Steps.All(s => Results[s.Id].Status == StepStatus.Complete))
							{
								int? nextStep = GetNextValidTestStepIndex(testStepIndex);

								// Comparing with the captured index lets only a handler whose test
								// step is still the current one start the next test step.
								if (nextStep != null && m_testStepIndex == testStepIndex)
								{
									// Start next test step without waiting for tests from all instruments in the current one to complete (finish the measure - report)
									m_testStepIndex = nextStep.Value;
									Gardezo.BpimCommon.Production.TestStep nextTestStep = Test.TestSteps[nextStep.Value];
									await StartMeasurement(nextTestStep);
								}
								else if (nextStep == null)
								{
									// No valid test step remains, so the run ends with the
									// accumulated m_testResult.
									await OnTestComplete(new Gardezo.Platform.EventArgs<TestResult>(m_testResult));
								}
							}
							else if (e.Data.Finished)
							{
								// The step is not complete but a sweep finished, so the instrument
								// is triggered again with switchTxOn false to continue.
								await instrument.Trigger(null, switchTxOn: false);
							}
						}
					}
				}
				catch (OperationCanceledException oce)
				{
					LogWarningToInstrument($"[Runner] measurement event ignored. Test cancelled. {oce.Message}");
				}
				catch (Exception ex)
				{
					// Other exceptions, including the power-control exceptions thrown above, stop
					// the test and raise an alarm.
					try { await StopTesting(); } catch { }
					NotificationManager?.AddNotification(new Notification(NotificationType.Alarm, "Test Measurement failed", ex.Message));
					LogErrorToInstrument("[Runner] Production Test Measurement failed.", ex);
				}
            });
		}

		/// <summary>
		/// Splits on every character that is invalid in a file name and joins the pieces with "_".
		/// For example, "a::b" becomes "a__b" where ':' is invalid.
		/// </summary>
		private static string GetSafeFilename(string filename)
		{
			return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
		}

		/// <summary>
		/// Refuses to print when any result is aborted or has no peak. Otherwise it builds a
		/// TestModel, a SettingsModel and one ReportItemModel per step in test order, then prints
		/// on a separate thread so the caller returns at once. An exception thrown while building
		/// the items reaches the caller, because the thread has not started yet.
		/// </summary>
		public void PrintTestReport(string pimUnits, string language, string softwareVersion, bool detailedFilename, bool generateZipFile, bool reportsUseInstrumentFolders)
		{
			if (Results.Values.Any(r => r.Status == StepStatus.Aborted || r.Peak == null))
			{
				LogWarningToServer($"No Test report was generated. The test was aborted - {Name}");
				return;
			}

			LogInfoToInstrument("[Runner] Printing Test Report");
			// if Pass is null it means there were no measurements to prove PASS so result is FAIL
			bool failed = Results.Values.Where(r => r.Pass == null || r.Pass.Value == false).Any();

			// Takes the result with the highest peak Y; the check at the top of the method
			// guarantees that every Peak is set. Its step is then found by id.
			var (maxStepId, maxStep) = Results.OrderByDescending(r => r.Value.Peak.Y).First();
			Step peakStep = Test.TestSteps.FirstOrDefault(ts => ts.Steps.Exists(x => x.Id == maxStepId)).Steps.First(t => t.Id == maxStepId);

			// The setpoint is the mean of the two Tx powers, for example (43 + 45) / 2 = 44 dBm.
			// It is null when either power is null.
			double? peakPimPowerSetpoint_dBm
				= peakStep.Configuration.Tx1Power_dBm != null && peakStep.Configuration.Tx2Power_dBm != null
						? ((peakStep.Configuration.Tx1Power_dBm + peakStep.Configuration.Tx2Power_dBm) / 2)
					: (double?)null;

            TestModel test = new TestModel()
			{
				SoftwareVersion = softwareVersion,
				Operator = Test.Metadata.Operator,
				Description = Test.Metadata.Description,
				TestName = Name,
				DutModel = Test.Metadata.ModelNumber,
				DutSerialNumber = Test.Metadata.SerialNumber,
				DateUtc = DateTime.Now.ToUniversalTime(),
				Passed = !failed,
				PeakPim_dBm = maxStep.Peak.Y,
				PeakPimPowerSetpoint_dBm = peakPimPowerSetpoint_dBm
			};

			// The base name is the local time stamp. A detailed name appends "-model" and
			// "-serial" when they are present; otherwise a non-blank serial number replaces the
			// time stamp entirely.
			string outputFilename = test.DateUtc.ToLocalTime().ToString("yyyyMMdd_HHmmss");
			if (detailedFilename)
			{
				if (!string.IsNullOrWhiteSpace(test.DutModel))
					outputFilename += "-" + test.DutModel;
				if (!string.IsNullOrWhiteSpace(test.DutSerialNumber))
					outputFilename += "-" + test.DutSerialNumber;
			}
			else if (!string.IsNullOrWhiteSpace(test.DutSerialNumber))
			{
				outputFilename = test.DutSerialNumber;
			}

            string reportsPath = m_instrument?.ReportsPath ?? m_instrumentGroup?.ReportsPath;
			int? instrumentOrGroupId = m_instrument?.Id ?? m_instrumentGroup?.Id;

			SettingsModel settings = new SettingsModel()
			{
				Language = language,
				PimUnit = (pimUnits == "dBm") ? Gardezo.Platform.Units.Unit.dBm : Gardezo.Platform.Units.Unit.dBc,
				ReportPath = reportsUseInstrumentFolders ? Path.Combine(reportsPath, "CurrentReport") : Path.Combine(reportsPath, $"CurrentReport - {instrumentOrGroupId}"),
				ZipPath = (generateZipFile) ? Path.Combine(reportsPath, GetSafeFilename(outputFilename + ".zip")) : null,
				PdfPath = Path.Combine(reportsPath, GetSafeFilename(outputFilename + ".pdf")),
				XlsxPath = Path.Combine(reportsPath, $"Reports - {test.TestName}.xlsx"),
				ContractorLogoPath = Test.Metadata.ContractorLogoPath
			};

            // A custom logo that cannot be found raises an alarm and is dropped, so the report
            // still prints without it.
            if (settings.UsingCustomLogo && !File.Exists(settings.ContractorLogoPath))
			{
                NotificationManager?.AddNotification(
                    new Notification(
                        NotificationType.Alarm,
                        "File not found",
                        $"The logo file ({settings.ContractorLogoPath}) does not exist",
                        "Please check the path given for the contractor logo"));
				settings.ContractorLogoPath = null;
            }


            List<ReportItemModel> items = new List<ReportItemModel>();
			// Numbers steps from 1 across all test steps, in order.
			int testStepNumber = 0;

			foreach (Gardezo.BpimCommon.Production.TestStep testStep in Test.TestSteps)
			{
				foreach (Step step in testStep.Steps)
				{
					Instrument instrument = GetStepInstrument(step);
					InstrumentConfiguration instrumentCfg = instrument.InstrumentConfiguration;

					InstrumentModel instrumentModel;
					// A Bpim instrument reports front-end and transceiver details separately. A
					// missing calibration date falls back to the due date minus 365 days.
					if (instrument.InstrumentType == Gardezo.BpimCommon.InstrumentType.Bpim)
					{
						instrumentModel = new BpimModel()
						{
							FrontEndSerialNumber = instrument.Bpim.FrontEnd.SerialNumber,
							FrontEndModel = instrument.Model,
							FrontEndSoftwareVersions = softwareVersion,
							FrontEndCalDueDateUtc = instrument.Bpim.FrontEnd.Calibration.DueDate.ToUniversalTime(),
                            FrontEndCalDateUtc = instrument.Bpim.FrontEnd.Calibration.CalDate?.ToUniversalTime() ?? instrument.Bpim.FrontEnd.Calibration.DueDate.ToUniversalTime().Subtract(TimeSpan.FromDays(365)),
							FrontEndSignature = instrument.Bpim.FrontEnd.Calibration.Signature,
							TransceiverSerialNumber = instrument.Bpim.Transceiver.SerialNumber,
							TransceiverModel = instrument.Bpim.Transceiver.Configuration.Model,
							TransceiverSoftwareVersions = softwareVersion,
							TransceiverCalDueDateUtc = instrument.Bpim.Transceiver.Calibration.DueDate.ToUniversalTime(),
							TransceiverCalDateUtc = instrument.Bpim.Transceiver.Calibration.CalDate?.ToUniversalTime() ?? instrument.Bpim.Transceiver.Calibration.DueDate.ToUniversalTime().Subtract(TimeSpan.FromDays(365)),
							TransceiverSignature = instrument.Bpim.Transceiver.Calibration.Signature
						};
					}
					else
					{
						instrumentModel = new InstrumentModel()
						{
							TransceiverSerialNumber = instrument.Bpim.Transceiver.SerialNumber,
							TransceiverModel = instrument.Model,
							TransceiverSoftwareVersions = softwareVersion,
							TransceiverCalDueDateUtc = instrument.CalibrationDueDate,
							TransceiverCalDateUtc = instrument.CalibrationDate,
							TransceiverSignature = instrument.Bpim.Transceiver.Calibration.Signature
						};
					}

					StepResult result = Results[step.Id];

                    // Only Time and Pim steps can be reported; any other mode throws
                    // NotSupportedException to the caller.
                    ReportItemModel item = step.Mode switch
					{
						ModeId.Time => new TimeModeModel(),
						ModeId.Pim => new PimModeModel(),
						_ => throw new NotSupportedException($"Unsupported step mode {step.Mode}.")
					};
					item.Instrument = instrumentModel;
					item.StepNumber = ++testStepNumber;
					item.Product = step.Configuration.Products.First();
					// Port values are zero-based and shown one-based, so port value 0 prints as 1.
					item.TxPortNumber = (int)step.Configuration.TxPorts.First().Value + 1;
					item.RxPortNumber = (int)step.Configuration.RxPorts.First().Value + 1;
                    // Set from the first Rx port's key; the mode-specific code below overwrites
                    // it.
                    item.Band = step.Configuration.RxPorts.First().Key;
					item.Tx1Power_dBm = step.Configuration.Tx1Power_dBm;
					item.Tx2Power_dBm = step.Configuration.Tx2Power_dBm;
					item.PowerSetpoint = (item.Tx1Power_dBm != null && item.Tx2Power_dBm != null) ? (item.Tx1Power_dBm + item.Tx2Power_dBm) / 2.0 : null;
					item.PimThreshold_dBm = step.PimThreshold_dBm;
					item.Description = step.Description;
					item.CreatePlot = step.CreatePlot;
					item.Pass = result.Pass;
					// The peak is rebuilt through MeasurementPoint's constructor, and each sweep's
					// list is copied with ToList, so later changes to the result's lists do not
					// reach the report thread.
					item.Peak = new MeasurementPoint(result.Peak);
                    item.MeasurementPoints = result.MeasurementPoints.Values.Select(m => m.ToList()).ToList();

					if (item is PimModeModel sweepItem)
					{
						sweepItem.Tx1SweepRange_kHz = new Gardezo.Platform.Range(step.Configuration.Tx1SweepRange_kHz);
						sweepItem.Tx2SweepRange_kHz = new Gardezo.Platform.Range(step.Configuration.Tx2SweepRange_kHz);
						sweepItem.RxRanges_kHz = result.RxRanges_kHz.Select(r => new Gardezo.Platform.Range(r)).ToList();

						// Lists every band whose response range contains any recorded receive
						// range, each band once, joined by newlines.
						List<string> bands = new List<string>();
						foreach (Gardezo.Platform.Range rxRange_kHz in sweepItem.RxRanges_kHz)
						{
							foreach (KeyValuePair<string, InstrumentConfiguration.BandData> band in instrumentCfg.Bands)
							{
								if (band.Value.Response.FrequencyRange_kHz.Contains(rxRange_kHz))
								{
									if (!bands.Contains(band.Key))
										bands.Add(band.Key);
								}
							}
						}
						sweepItem.Band = string.Join("\n", bands);
					}
					else if (item is TimeModeModel tdItem)
					{
						// Time mode needs both Tx frequencies to derive the Rx frequency through
						// the product. The last band whose range contains that frequency wins.
						tdItem.Tx1Freq_kHz = step.Configuration.Tx1Freq_kHz ?? throw new Exception("Invalid step configuration. Tx1 must be set.");
						tdItem.Tx2Freq_kHz = step.Configuration.Tx2Freq_kHz ?? throw new Exception("Invalid step configuration. Tx2 must be set.");
						tdItem.RxFreq_kHz = item.Product.GetRxFrequency_kHz(tdItem.Tx1Freq_kHz, tdItem.Tx2Freq_kHz);

						foreach (KeyValuePair<string, InstrumentConfiguration.BandData> band in instrumentCfg.Bands)
						{
							if (band.Value.Response.FrequencyRange_kHz.Contains(tdItem.RxFreq_kHz))
							{
								tdItem.Band = band.Key;
							}
						}
					}

					items.Add(item);
				}
			}

			// Failures on the report thread are logged and raised as an alarm instead of being
			// thrown. Notifications returned by the printer are forwarded to NotificationManager.
			Thread reportThread = new Thread(() =>
			{
				try
				{
					ReportPrinter.PrintTestReport(settings, test, items, out List<Notification> notifications);
					if (notifications.Any())
					{
						foreach (Notification notification in notifications)
							NotificationManager?.AddNotification(notification);
					}
				}
				catch (Exception ex)
				{
					LogErrorToInstrument("Failed to print test report.", ex);
					NotificationManager?.AddNotification(new Notification(NotificationType.Alarm, "Failed to print test report", ex.Message, ex.ToString()));
				}
			})
            { Name = "ReportPrinterThread" };
            // Apartments exist only on Windows; elsewhere the thread runs as it is.
            if (OperatingSystem.IsWindows())
                reportThread.SetApartmentState(ApartmentState.STA);
			reportThread.Start();

		}

		/// <summary>
		/// Each logging helper writes to the instrument's and the group's logger, and skips any
		/// that is null.
		/// </summary>
		private void LogInfoToServer(string message)
		{
			m_instrument?.ServerLogger?.LogInfo(message);
			m_instrumentGroup?.ServerLogger?.LogInfo(message);
		}

		private void LogWarningToServer(string message)
		{
            m_instrument?.ServerLogger?.LogWarning(message);
            m_instrumentGroup?.ServerLogger?.LogWarning(message);
		}

		private void LogErrorToServer(string message, Exception ex)
		{
            m_instrument?.ServerLogger?.LogError(message, ex);
            m_instrumentGroup?.ServerLogger?.LogError(message, ex);
		}

		private void LogDebugToInstrument(string message)
		{
            m_instrument?.InstrumentLogger?.LogDebug(message);
            m_instrumentGroup?.InstrumentLogger?.LogDebug(message);
		}

		private void LogInfoToInstrument(string message)
		{
			m_instrument?.InstrumentLogger?.LogInfo(message);
			m_instrumentGroup?.InstrumentLogger?.LogInfo(message);
		}

		private void LogWarningToInstrument(string message)
		{
			m_instrument?.InstrumentLogger?.LogWarning(message);
			m_instrumentGroup?.InstrumentLogger?.LogWarning(message);
		}

		private void LogErrorToInstrument(string message, Exception ex)
		{
			m_instrument?.InstrumentLogger?.LogError(message, ex);
			m_instrumentGroup?.InstrumentLogger?.LogError(message, ex);
		}

		/// <summary>
		/// Null when the instrument or group has no NotificationManager, which is why every caller
		/// uses ?. on it.
		/// </summary>
		private NotificationManager NotificationManager => m_instrument?.NotificationManager ?? m_instrumentGroup?.NotificationManager;
	}
}
