/*
 * Runs production tests made of ordered steps, loaded from XML files in a Tests folder under the
 * production data path, and lets callers select, edit and save those tests. Selecting a test
 * through Name rebuilds Results, one entry per step keyed by step Id. Edits update a step, write
 * the test file back and raise step and result events. Setting Testing to true calls Start, which
 * picks the first valid step and calls StartMeasurement; that starts a new thread which configures
 * the instrument, turns both transmitters on and triggers acquisition. Instrument data then
 * arrives through OnMeasurement, which records points, computes progress, judges pass or fail
 * against the step threshold, and either starts the next valid step or ends the run, with
 * m_testing, m_step and the sweep counters shared between these threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Mirotix.Platform;
using Mirotix.Platform.PIM;

namespace Gardezo.BPIM.Production
{
    /// <summary>
    /// A single instance reads every test file once at construction; after that, Tests in memory is
    /// the working copy and SaveTest writes only the selected test back to its file.
    /// </summary>
    internal class Runner
    {
        #region Public Events

        /// <summary>
        /// Raised by the Name setter with a snapshot of the name, the selected test and the results
        /// dictionary, including when the selection is cleared.
        /// </summary>
        public event EventHandler<EventArgs<ProductionState>> TestChanged;
        /// <summary>
        /// Raised after a step is added, updated, deleted or moved, once the change has been saved.
        /// </summary>
        public event EventHandler<EventArgs<StepEvent>> TestStepEvent;
        /// <summary>
        /// Raised whenever one step's Result changes; handlers run on the thread that made the
        /// change, which can be the measurement thread.
        /// </summary>
        public event EventHandler<ResultEventArgs> ResultChanged;
        public event EventHandler<EventArgs<Metadata>> TestMetadataChanged;
        /// <summary>
        /// Carries the overall outcome: Passed unless a step failed, or Aborted when the run was
        /// stopped or a step could not complete.
        /// </summary>
        public event EventHandler<EventArgs<TestResult>> TestComplete;
        /// <summary>
        /// Carries the step's Pass value each time a step reaches completion in OnMeasurement.
        /// </summary>
        public event EventHandler<EventArgs<bool>> TestStepComplete;

        #endregion

        #region Public Variables

        /// <summary>
        /// Keyed by the test file name without its extension; Name must be one of these keys, and
        /// SaveTest writes back to that key plus ".xml".
        /// </summary>
        public Dictionary<string, Test> Tests = new Dictionary<string, Test>();
        /// <summary>
        /// Keyed by step Id rather than by position, so moving a step keeps its result attached to
        /// it.
        /// </summary>
        public Dictionary<int, Result> Results = new Dictionary<int, Result>();

        #endregion

        #region Private Variables

        private Instrument m_instrument;
        private ILogger m_logger;
        private Stopwatch m_stopwatch = new Stopwatch();
        private string m_name;
        /// <summary>
        /// Index into Test.Steps of the step being run; null before Start or when no step is valid.
        /// </summary>
        private int? m_step;
        /// <summary>
        /// True from Start until Stop, a stop condition in OnMeasurement, or the last valid step
        /// finishing; both the measurement thread and OnMeasurement read and clear it.
        /// </summary>
        private bool m_testing;
        /// <summary>
        /// Set to Passed at Start and only lowered afterwards, to Failed by a threshold miss or to
        /// Aborted by Stop or a power-control or missing-peak failure.
        /// </summary>
        private TestResult m_testResult;
        /// <summary>
        /// Only ever incremented, so every step loaded or created during this Runner's life gets a
        /// distinct Id, across all tests.
        /// </summary>
        private int m_nextUniqueId;
        /// <summary>
        /// PIM-mode progress counters: completed sweeps, points received in the current step, and
        /// points expected per sweep as reported by the last Reset message.
        /// </summary>
        private int m_sweepCount;
        private int m_pointCount;
        private int m_totalPoints;
        private string m_testDataPath;
        private List<MeasurementPoint> m_measurementPoints;
        /// <summary>
        /// Gate the measurement thread waits on while a step prompt is shown;
        /// ContinueStepMeasurement releases it.
        /// </summary>
        private AutoResetEvent m_continueStepMeasurement;

        /// <summary>
        /// Set by NextStep so the next measurement marks the current step complete whatever its
        /// mode.
        /// </summary>
        private bool m_next;
        /// <summary>
        /// When set, the next measurement completes the current step and ends the run.
        /// </summary>
        private bool m_stop;

        #endregion

        #region Constructor

        /// <summary>
        /// Builds the test list from disk: each XML file in the Tests folder becomes one Test, and
        /// each of its steps gets a fresh Id, default cable losses if none were stored, and a
        /// validity flag.
        /// </summary>
        public Runner(Instrument instrument, ILogger logger, string productionDataPath)
        {
            m_instrument = instrument;
            m_logger = logger;

            m_testDataPath = Path.Combine(productionDataPath, "Tests");
            // Creates the folder on first use; an existing folder is left as is.
            Directory.CreateDirectory(m_testDataPath);

            m_name = null;
            m_continueStepMeasurement = new AutoResetEvent(false);

            Tests.Clear();

            var testFiles = Directory.GetFiles(m_testDataPath, "*.xml");
            m_instrument.LogToInstrument($"[Runner] Scanning {m_testDataPath} for Production Tests");

            foreach (var testFile in testFiles)
            {
                // Each file is read in its own try, so one unreadable or invalid file is logged
                // and skipped while the others still load.
                try
                {
                    var test = new Test();
                    test.Read(testFile);
                    foreach (var step in test.Steps)
                    {
                        // Ids follow load order across files; for example, files with three and
                        // two steps give Ids 0–2 and 3–4.
                        step.Id = m_nextUniqueId++;
                        if (step.Configuration.TestPortCableLosses_dB == null)
                        {
                            // The loaded step may now hold the same dictionary object as the
                            // instrument default, which is why ConfigureStep replaces it with a
                            // copy instead of writing into it.
                            step.Configuration.TestPortCableLosses_dB = m_instrument.State.DefaultTestPortCableLosses_dB;
                        }
                        // Validity is stored on the step so GetNextValidStepIndex can skip invalid
                        // steps when a run starts or moves on.
                        var result = m_instrument.ValidateConfiguration(step.Mode, step.Configuration);
                        step.IsValid = result.Configured;
                    }
                    m_instrument.LogToInstrument($"[Runner] Adding Test - {testFile}");
                    Tests.Add(Path.GetFileNameWithoutExtension(testFile), test);
                }
                catch (Exception e)
                {
                    m_instrument.LogToInstrument($"[Runner] Invalid Test - {testFile}. {e.ToString()}");
                    Log("Invalid test " + testFile);
                }
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Index of the running step, not its Id; read-only to callers because only Start and
        /// OnMeasurement move it.
        /// </summary>
        public int? Step
        {
            get
            {
                return m_step;
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }

            // Changing the selection discards all results and the step index, so results never
            // refer to steps of a different test.
            set
            {
                if (m_testing)
                {
                    throw new InvalidOperationException("A test cannot be loaded while another is running.");
                }

                // Assigning the current name again does nothing and raises no event.
                if (value != m_name)
                {
                    m_name = value;
                    m_step = null;

                    Results.Clear();

                    if (!string.IsNullOrWhiteSpace(m_name))
                    {
                        // A test with no steps gets one default step here, so a selected test
                        // always has something to configure and run.
                        if (Test.Steps.Count == 0)
                        {
                            Test.Steps.Add(DefaultStep);
                        }

                        // Every step starts with a Waiting result; ClearTestResults and
                        // OnMeasurement later index Results by step Id and rely on these entries
                        // existing.
                        foreach (var step in Tests[m_name].Steps)
                        {
                            Results.Add(step.Id, new Result() {
                                Status = Status.Waiting
                            });
                        }

                        m_instrument.LogToInstrument($"[Runner] Test selected: {m_name}");
                    }

                    OnTestChanged(new EventArgs<ProductionState>(new ProductionState
                    {
                        Name = Name,
                        Test = Test,
                        Results = Results
                    }));
                }
            }
        }

        /// <summary>
        /// Looks up the selected test by Name; returns null when nothing is selected and throws if
        /// the name is not a key of Tests.
        /// </summary>
        public Test Test
        {
            get
            {
                if (string.IsNullOrWhiteSpace(m_name))
                {
                    return null;
                }

                Test test;
                if (!Tests.TryGetValue(m_name, out test))
                {
                    throw new KeyNotFoundException($"Test {m_name} is not valid.");
                }
                return test;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Applies a partial configuration to the step with the given Id of the selected test,
        /// announces and saves it, then resets only that step's result to Waiting so an outcome
        /// measured under the old settings is not shown.
        /// </summary>
        public void ConfigureStep(int id, StepConfiguration c)
        {
            var step = Test.Steps.Find(x => x.Id == id);
            ConfigureStep(step, c);
            OnTestStepEvent(new EventArgs<StepEvent>(StepEvent.NewUpdateEvent(step)));

            SaveTest();

            Result result;
            if (Results.TryGetValue(step.Id, out result))
            {
                result.Status = Status.Waiting;
                result.Progress = 0.0;
                result.Peak = null;
                result.Lead = null;
                OnResultChanged(new ResultEventArgs(step.Id, result));
            }
        }

        /// <summary>
        /// Only the fields of c that are non-null are applied; every other setting of the step
        /// keeps its current value, and the step is revalidated at the end.
        /// </summary>
        private void ConfigureStep(Step step, StepConfiguration c)
        {
            m_instrument.LogToInstrument($"[Runner] Configure step: {step.Id} - {c}");
            var config = step.Configuration;

            if (c.Mode != null)
                step.Mode = (ModeID)c.Mode;

            if (c.Description != null)
                step.Description = c.Description;

            if (c.ShowPrompt != null)
                step.ShowPrompt = (bool)c.ShowPrompt;

            if (c.PromptMessage != null)
                step.PromptMessage = c.PromptMessage;

            if (c.PIMThreshold_dBm != null)
            {
                step.PIMThreshold_dBm = (double)c.PIMThreshold_dBm;
            }

            if (c.TxPowersLinked != null)
            {
                step.TxPowersLinked = (bool)c.TxPowersLinked;
            }

            if (c.Product != null)
            {
                // The product list is replaced by the single product given, which matches
                // OnMeasurement reading only Products[0].
                config.Products.Clear();
                config.Products.Add(c.Product);
            }

            if (c.TxPorts != null)
                config.TxPorts = c.TxPorts;

            if (c.RxPorts != null)
                config.RxPorts = c.RxPorts;

            if (c.Tx1Freq_kHz != null)
                config.Tx1Freq_kHz = c.Tx1Freq_kHz;

            if (c.Tx2Freq_kHz != null)
                config.Tx2Freq_kHz = c.Tx2Freq_kHz;

            // With linked powers, a new Tx1 power is also copied to Tx2; a Tx2 power in the same
            // call is applied afterwards and wins, so linked with Tx1 40 and Tx2 43 gives 40 and
            // 43.
            if (c.Tx1Power_dBm != null)
            {
                config.Tx1Power_dBm = c.Tx1Power_dBm;
                if (step.TxPowersLinked)
                {
                    config.Tx2Power_dBm = c.Tx1Power_dBm;
                }
            }

            if (c.Tx2Power_dBm != null)
            {
                config.Tx2Power_dBm = c.Tx2Power_dBm;
            }

            // Losses are merged: ports given in c overwrite their entries, other ports keep their
            // old values, and a new dictionary is built so the previous one is left untouched.
            if (c.TestPortCableLosses_dB != null)
            {
                var losses = new Dictionary<FrontPort, double>(config.TestPortCableLosses_dB);
                foreach (var kvp in c.TestPortCableLosses_dB)
                {
                    losses[kvp.Key] = kvp.Value;
                }
                config.TestPortCableLosses_dB = losses;
            }

            if (c.SweepStep_kHz != null)
                config.SweepStep_kHz = c.SweepStep_kHz;

            if (c.Tx1SweepRange_kHz != null)
                config.Tx1SweepRange_kHz = c.Tx1SweepRange_kHz;

            if (c.Tx2SweepRange_kHz != null)
                config.Tx2SweepRange_kHz = c.Tx2SweepRange_kHz;

            if (c.ManualMode != null)
                step.ManualMode = (bool)c.ManualMode;

            if (c.TestDuration_ms != null)
                step.TestDuration_ms = (int)c.TestDuration_ms;

            if (c.SweepCount != null)
                step.SweepCount = (int)c.SweepCount;

            if (c.CreatePlot != null)
                step.CreatePlot = (bool)c.CreatePlot;

            if (c.StopTestOnFail != null)
                step.StopTestOnFail = (bool)c.StopTestOnFail;

            // Validation runs after every change, so IsValid always reflects the latest
            // configuration and an invalid step is logged with the instrument's error message.
            var ret = m_instrument.ValidateConfiguration(step.Mode, step.Configuration);
            step.IsValid = ret.Configured;
            m_instrument.LogToInstrument($"[Runner] Configured step {step.Id}. {step.Configuration}");
            if (!ret.Configured)
                m_instrument.LogToInstrument($"[Runner] Invalid step Configuration. {ret.ConfigurationErrorMessage}");
        }

        /// <summary>
        /// Each read builds a new step and consumes a new Id, so two reads give two distinct steps;
        /// settings come from the instrument's current defaults and the front end's first product.
        /// </summary>
        private Step DefaultStep
        {
            get
            {
                var step = new Step
                {
                    Id = m_nextUniqueId++,
                    Mode = ModeID.Time,
                    Description = "Default Test Step",
                    ShowPrompt = false,
                    PromptMessage = null,
                    PIMThreshold_dBm = -90.0,
                    TxPowersLinked = true,             
                    Configuration = new ModeConfiguration
                    {
                        Use = Use.Production,
                        Products = new List<Product>() { m_instrument.BPIM.FrontEnd.Configuration.Products[0] },
                        TxPorts = m_instrument.State.DefaultTxPorts,
                        RxPorts = m_instrument.State.DefaultRxPorts,
                        Tx1Freq_kHz = m_instrument.State.DefaultTx[TransmitterID.Tx1].Frequency_kHz,
                        Tx2Freq_kHz = m_instrument.State.DefaultTx[TransmitterID.Tx2].Frequency_kHz,
                        Tx1Power_dBm = m_instrument.State.DefaultTx[TransmitterID.Tx1].PowerSetpoint_dBm,
                        Tx2Power_dBm = m_instrument.State.DefaultTx[TransmitterID.Tx2].PowerSetpoint_dBm,
                        TestPortCableLosses_dB = m_instrument.State.DefaultTestPortCableLosses_dB,
                        Samples = m_instrument.State.DefaultSamples,
                        SweepStep_kHz = m_instrument.State.DefaultSweepStep_kHz,
                        Tx1SweepRange_kHz = m_instrument.State.DefaultTx[TransmitterID.Tx1].SweepRange_kHz,
                        Tx2SweepRange_kHz = m_instrument.State.DefaultTx[TransmitterID.Tx2].SweepRange_kHz
                    },

                    ManualMode = false,
                    TestDuration_ms = 10000, // 10 s   
                    SweepCount = 1,
                    CreatePlot = true,
                    StopTestOnFail = false                 
                };

                // The default step is validated against the current instrument like any loaded
                // step, so it may start out invalid.
                var ret = m_instrument.ValidateConfiguration(step.Mode, step.Configuration);
                step.IsValid = ret.Configured;
                return step;
            }
        }

        /// <summary>
        /// Creates an empty test file and registers it in Tests without selecting it; steps are
        /// added when it is selected through Name.
        /// </summary>
        public void NewTest(string name, string duplicate)
        {
            m_instrument.LogToInstrument($"[Runner] Creating New Test - {name}");
            // Refuses to overwrite an existing file of the same name.
            if (File.Exists(Path.Combine(m_testDataPath, name + ".xml")))
            {
                throw new InvalidOperationException($"Cannot create {name}.xml. A file with that name already exists.");
            }

            var test = new Test();            
            test.Write(Path.Combine(m_testDataPath, name + ".xml"));
            Tests.Add(name, test);
        }

        /// <summary>
        /// Checks run in order: null name, deleting the running test, then unknown name; only after
        /// all pass is anything removed.
        /// </summary>
        public void DeleteTest(string name)
        {            
            if (name == null) throw new ArgumentNullException("Unable to delete test. Test name cannot be null");
            if (m_testing && name == Name) throw new InvalidOperationException("Cannot delete a test while busy testing.");
            if (!Tests.ContainsKey(name)) throw new InvalidOperationException($"Cannot delete test \"{name}\". It does not exist.");

            m_instrument.LogToInstrument($"[Runner] Deleting Test - {name}");

            // The entry is removed before the file is deleted; a failure to delete the file is
            // ignored, so the test is gone from memory either way.
            Tests.Remove(name);

            var path = Path.Combine(m_testDataPath, name + ".xml");
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception)
                {
                }
            }

            // Clearing the selection after removal resets Results and raises TestChanged; leaving
            // Name set would make the Test getter throw because the key no longer exists.
            if (name == Name)
            {
                Name = null;
            }
        }

        /// <summary>
        /// Copies five metadata fields onto the selected test and saves it; with no test selected,
        /// Test is null and the first assignment throws.
        /// </summary>
        public void SetTestMetadata(Metadata m)
        {
            m_instrument.LogToInstrument($"[Runner] Setting Test MetaData - {m}");
            Test.Metadata.ModelNumber = m.ModelNumber;
            Test.Metadata.SerialNumber = m.SerialNumber;
            Test.Metadata.Operator = m.Operator;
            Test.Metadata.Description = m.Description;
            Test.Metadata.ContractorLogoPath = m.ContractorLogoPath;
            SaveTest();
        }

        /// <summary>
        /// Writes the selected test over its own file; does nothing when no test is selected.
        /// </summary>
        private void SaveTest()
        {
            if (!string.IsNullOrWhiteSpace(m_name))
            {
                Test.Write(Path.Combine(m_testDataPath, m_name + ".xml"));
            }
        }

        /// <summary>
        /// Inserts a default step, overridden by c, at the given index of the selected test;
        /// List.Insert throws if position exceeds the step count.
        /// </summary>
        public void NewStep(int position, StepConfiguration c)
        {
            if (m_testing)
            {
                throw new InvalidOperationException("Cannot add a test step while a test is running.");
            }

            m_instrument.LogToInstrument($"[Runner] Creating New Test Step - {position}");

            var step = DefaultStep;
            ConfigureStep(step, c);
            Test.Steps.Insert(position, step);
            // The new result is added before ClearTestResults, which reads Results for every step
            // and would throw on a missing entry.
            Results.Add(step.Id, new Result());

            SaveTest();
            OnTestStepEvent(new EventArgs<StepEvent>(StepEvent.NewAddEvent(step, position)));
            ClearTestResults();

            // Announced separately because ClearTestResults only raises events for results that
            // held an outcome, and a fresh Result does not count as one.
            OnResultChanged(new ResultEventArgs(step.Id, Results[step.Id]));
        }

        /// <summary>
        /// Removes the step and its result, saves, and clears all results; a request on a
        /// single-step test is ignored so a test never loses its last step.
        /// </summary>
        public void DeleteStep(int id)
        {
            m_instrument.LogToInstrument($"[Runner] Delete Test step - {id}");

            if (Test.Steps.Count > 1)
            {
                var step = Test.Steps.Find(s => s.Id == id);
                Results.Remove(id);
                Test.Steps.Remove(step);

                SaveTest();
                OnTestStepEvent(new EventArgs<StepEvent>(StepEvent.NewDeleteEvent(step)));
                ClearTestResults();
            }
        }

        /// <summary>
        /// Removal happens before insertion, so position is an index in the list without the step;
        /// moving A to 2 in [A,B,C] gives [B,C,A].
        /// </summary>
        public void MoveStep(int id, int position)
        {
            m_instrument.LogToInstrument($"[Runner] Moving Test step {id} to {position}");
            if (m_testing)
            {
                throw new InvalidOperationException("Cannot move a step while testing.");
            }

            var step = Test.Steps.Find(x => x.Id == id);
            Test.Steps.Remove(step);
            Test.Steps.Insert(position, step);

            SaveTest();
            OnTestStepEvent(new EventArgs<StepEvent>(StepEvent.NewMoveEvent(position, step)));
            ClearTestResults();
        }

        /// <summary>
        /// Starts or stops a run when the value changes; failures from Start or Stop become error
        /// notifications and log entries instead of reaching the caller.
        /// </summary>
        public bool Testing
        {
            get
            {
                return m_testing;
            }

            set
            {
                if (m_testing != value)
                {
                    if (value)
                    {
                        try
                        {
                            Start();
                        }
                        catch (Exception e)
                        {
                            m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Could not start Production Test", e.Message, ""));
                            m_instrument.LogToInstrument($"[Runner] Could not start Production Test. {e.ToString()}");
                        }
                    }
                    else
                    {
                        try
                        {
                            Stop();
                        }
                        catch (Exception e)
                        {
                            m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Error while stopping Production Test", e.Message, ""));
                            m_instrument.LogToInstrument($"[Runner] Could not stop Production Test. {e.ToString()}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resets instrument peaks and returns every step's result to Waiting; only results that
        /// held any outcome are cleared and reported, which avoids redundant ResultChanged events.
        /// </summary>
        private void ClearTestResults()
        {
            m_instrument.ResetPeaks(null);
            foreach (Step step in Test.Steps)
            {
                Result result = Results[step.Id];
                if (result.Pass != null || result.Status != Status.Waiting || result.Progress != 0.0 || result.Lead != null || result.Peak != null)
                {
                    result.Pass = null;
                    result.Status = Status.Waiting;
                    result.Progress = 0.0;
                    result.Lead = null;
                    result.Peak = null;
                    result.RxRanges_kHz.Clear();
                    result.MeasurementPoints.Clear();
                    OnResultChanged(new ResultEventArgs(step.Id, result));
                }
            }
        }

        /// <summary>
        /// Prepares counters and flags for a new run; m_totalPoints is not cleared here because
        /// each PIM step receives a Reset message that recomputes it.
        /// </summary>
        private void ResetState()
        {
            ClearTestResults();
            m_stop = false;
            m_next = false;
            m_pointCount = 0;
            m_sweepCount = 0;
        }

        /// <summary>
        /// Selects the first valid step and hands it to StartMeasurement; the method returns once
        /// the measurement thread is started, and the run continues through OnMeasurement.
        /// </summary>
        private void Start()
        {
            m_instrument.LogToInstrument("[Runner] Starting Test");

            if (!m_testing)
            {
                m_stopwatch.Reset();
                // m_step stays null when no step is valid, and the run is then not started.
                m_step = GetNextValidStepIndex(null);
                if (m_step != null)
                {
                    ResetState();

                    // Delay to allow previous test (if any) to complete
                    Thread.Sleep(100);

                    Step step = Test.Steps[(int)m_step];
                    m_measurementPoints = new List<MeasurementPoint>();
                    // m_testing must be true before StartMeasurement, which does nothing when it
                    // is false.
                    m_testing = true;
                    m_testResult = TestResult.Passed;

                    StartMeasurement(step);

                }
                else
                {
                    m_instrument.LogToInstrument("[Runner] No valid step. Setting m_testing to false.");
                    m_testing = false;
                }

            }
            else
            {
                m_instrument.LogToInstrument("[Runner] Start called while testing in progress.");
            }
        }

        /// <summary>
        /// Aborts a running run: tries to turn the transmitters off and pause measurements,
        /// reporting each failure without stopping the rest, marks the current step Aborted and
        /// failed, and raises TestComplete with Aborted; does nothing when no run is active.
        /// </summary>
        private void Stop()
        {
            m_instrument.LogToInstrument("[Runner] Stop() called");
            if (m_testing)
            {
                try
                {
                    SetTxOff();
                }
                catch (Exception e)
                {
                    m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Test Aborted", "The current test has been aborted", e.Message));
                    m_instrument.LogToInstrument($"Test aborted. Failed to turn off Tx. {e.ToString()}");
                }
                
                // The flag is cleared even if switching off the transmitters failed, so later
                // measurements are ignored by OnMeasurement.
                m_testing = false;
                m_testResult = TestResult.Aborted;
                m_stopwatch.Reset();
                m_pointCount = 0;
                m_totalPoints = 0;
                m_sweepCount = 0;
                try
                {
                    m_instrument.SetPaused(null, true);
                }
                catch (Exception e)
                {
                    m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Test Aborted", "The current test has been aborted", e.Message));
                    m_instrument.LogToInstrument($"Test aborted. Failed to pause measurements. {e.ToString()}");
                }
                if (m_step != null)
                {
                    Step step = Test.Steps[(int)m_step];
                    Result result = Results[step.Id];
                    result.Status = Status.Aborted;
                    result.Pass = false;
                    OnResultChanged(new ResultEventArgs(step.Id, result));
                }
                OnTestComplete(new EventArgs<TestResult>(m_testResult));

            }
        }

        /// <summary>
        /// Asks OnMeasurement to finish the current step at its next measurement; ignored when no
        /// run is active.
        /// </summary>
        public void NextStep()
        {
            if (m_testing)
            {
                m_next = true;
            }
        }

        /// <summary>
        /// Releases a measurement thread waiting on a step prompt; StartMeasurement resets the
        /// event before waiting, so a call made when nothing is waiting does not skip a later
        /// prompt.
        /// </summary>
        public void ContinueStepMeasurement()
        {
            m_continueStepMeasurement.Set();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Both transmitters are always switched together; a step uses the two-tone pair.
        /// </summary>
        private void SetTxOn()
        {
            m_instrument.SetTxOn(null, TransmitterID.Tx1, true);
            m_instrument.SetTxOn(null, TransmitterID.Tx2, true);
        }

        private void SetTxOff()
        {
            m_instrument.SetTxOn(null, TransmitterID.Tx1, false);
            m_instrument.SetTxOn(null, TransmitterID.Tx2, false);
        }

        /// <summary>
        /// Sets up and triggers one step on a new thread so the caller, Start or OnMeasurement,
        /// returns at once; errors on that thread are reported and stop the run.
        /// </summary>
        private void StartMeasurement(Step step)
        {
            m_instrument.LogToInstrument($"[Runner] Starting Measurement - {step}");
            if (m_testing)
            {
                new System.Threading.Thread(() =>
                {
                    try
                    {
                        Result result = Results[step.Id];
                        result.MeasurementPoints.Clear();

                        // The prompt flag is read through m_step, which Start or OnMeasurement set
                        // to this step's index before calling.
                        if (Test.Steps[(int)m_step].ShowPrompt)
                        {
                            result.Status = Status.ShowPrompt;
                            OnResultChanged(new ResultEventArgs(step.Id, result));

                            // Discards any earlier Set, so the thread blocks until
                            // ContinueStepMeasurement is called after the prompt is shown.
                            m_continueStepMeasurement.Reset();
                            m_continueStepMeasurement.WaitOne();

                            // If the run was stopped while the prompt was open, the thread ends
                            // here without touching the instrument.
                            if (!m_testing)
                            {
                                return;
                            }
                        }

                        result.Status = Status.Running;
                        OnResultChanged(new ResultEventArgs(step.Id, result));

                        // Instrument state, mode and peaks are reset before the step's
                        // configuration is applied, so nothing from the previous step carries
                        // over.
                        m_instrument.ResetState(null);
                        m_instrument.SetMode(null, step.Mode);
                        m_instrument.ResetPeaks(null);
                        var ret = m_instrument.Configure(null, step.Configuration);
                        Console.WriteLine("[Runner.OnMeasurement] Starting Test Step {0}", (int)m_step);
                        if (ret.Configured)
                        {
                            m_testing = true;
                            m_instrument.Reset(null);
                            SetTxOn();
                            
                            //check if transmitters are all on within a time limit
                            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                            sw.Restart();
                            // Polls every 50 ms until both transmitters report power OK; after
                            // 5000 ms the run is stopped with a power-control notification.
                            while (m_instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].PowerOK == false || m_instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].PowerOK == false)
                            {
                                if (sw.ElapsedMilliseconds > 5000)
                                {
                                    m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Aborting Test", "Transmitter Power Control Failed", ""));
                                    Stop();
                                    return;
                                }
                                Thread.Sleep(50);
                            }
                            // The step timer starts only once power is settled, so Time-mode X
                            // values and progress count from this moment.
                            m_stopwatch.Restart();
                            // Starts acquisition; further data for this step arrives through
                            // OnMeasurement.
                            m_instrument.Trigger(null);
                        }
                        else
                        {
                            m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Aborting Test", "The current test step is invalid", ret.ConfigurationErrorMessage));
                            Stop();
                        }
                    }
                    catch (Exception e)
                    {
                        m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Aborting Test", "Failed to start measurement", e.Message));
                        m_instrument.LogToInstrument($"[Runner] Failed to start measurement. {e.ToString()}");
                        Stop();
                    }
                }).Start();
            }
            else
            {
                m_instrument.LogToInstrument($"[Runner] StartMeasurement - Mode {step.Mode.ToString()}, while m_testing is false");
            }
        }

        /// <summary>
        /// Each event helper raises its event synchronously on the calling thread and does nothing
        /// when no handler is attached.
        /// </summary>
        private void OnTestChanged(EventArgs<ProductionState> e)
        {
            TestChanged?.Invoke(this, e);
        }

        private void OnTestStepEvent(EventArgs<StepEvent> e)
        {
            TestStepEvent?.Invoke(this, e);
        }

        private void OnResultChanged(ResultEventArgs e)
        {
            ResultChanged?.Invoke(this, e);
        }

        private void OnTestMetadataChanged(EventArgs<Metadata> e)
        {
            TestMetadataChanged?.Invoke(this, e);
        }

        private void OnTestComplete(EventArgs<TestResult> e)
        {
            TestComplete?.Invoke(this, e);
        }

        private void OnTestStepComplete(EventArgs<bool> e)
        {
            TestStepComplete?.Invoke(this, e);
        }

        /// <summary>
        /// Returns the index of the first valid step after the given index, or from the start when
        /// step is null; with validity [false,true,false,true], null gives 1, 1 gives 3 and 3 gives
        /// null.
        /// </summary>
        private int? GetNextValidStepIndex(int? step)
        {
            if (m_name != null)
            {
                for (int i = (step == null ? 0 : (int)step + 1); i < Test.Steps.Count; i++)
                {
                    if (Test.Steps[i].IsValid)
                    {
                        return i;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Messages are dropped when no logger was supplied.
        /// </summary>
        private void Log(string format, params object[] args)
        {
            if (m_logger != null)
            {
                m_logger.Log(format, args);
            }
        }

        /// <summary>
        /// Handles each instrument measurement while a run is active: a Reset message recomputes
        /// the expected points and Rx ranges, and any other message updates points, peak, progress
        /// and, on completion, the verdict and the move to the next step.
        /// </summary>
        public void OnMeasurement(object sender, MeasurementEventArgs e)
        {
            if (m_testing)
            {
                Step step = Test.Steps[(int)m_step];
                Result result = Results[step.Id];

                // Only the first product of the step is tracked in lead and peak data.
                var product = step.Configuration.Products[0];

                if (e.Data.Reset)
                {
                    m_totalPoints = 0;
                    result.RxRanges_kHz.Clear();
                    foreach (var metadata in e.Data.Metadata.Values)
                    {
                        // Expected points per sweep are summed over all metadata entries; ranges
                        // of 100 and 50 points give 150.
                        m_totalPoints += metadata.PointCount;
                        result.RxRanges_kHz.Add(metadata.XRange);
                    }
                }
                else
                {
                    try
                    {
                        MeasurementPoint point;
                        if (e.Data.Lead.TryGetValue(product, out point))
                        {
                            if (point != null)
                            {
                                if (step.Mode == ModeID.Time)
                                {
                                    // In Time mode X is replaced by seconds since the step timer
                                    // started, so 2500 ms becomes 2.5, and all points go under key
                                    // 0.
                                    point.X = m_stopwatch.ElapsedMilliseconds / 1e3;
                                    result.Lead = point;

                                    List<MeasurementPoint> points;
                                    if (!result.MeasurementPoints.TryGetValue(0, out points))
                                    {
                                        result.MeasurementPoints.Add(0, new List<MeasurementPoint>());
                                    }
                                    result.MeasurementPoints[0].Add(point);
                                }
                                else if (step.Mode == ModeID.PIM)
                                {
                                    // In PIM mode points are grouped by the sweep number that came
                                    // with the measurement.
                                    result.Lead = point;

                                    List<MeasurementPoint> points;
                                    if (!result.MeasurementPoints.TryGetValue(e.SweepNumber, out points))
                                    {
                                        result.MeasurementPoints.Add(e.SweepNumber, new List<MeasurementPoint>());
                                    }
                                    result.MeasurementPoints[e.SweepNumber].Add(point);
                                }
                            }
                        }

                        if (e.Data.Peak.TryGetValue(product, out point))
                        {
                            if (point != null)
                            {
                                // The peak only moves to a higher Y, and only when both
                                // transmitters were on in that point, so readings taken with a
                                // transmitter off cannot set the peak.
                                if ((result.Peak == null) || (result.Peak.Y < point.Y))
                                {
                                    if ((point.Tx[TransmitterID.Tx1].On == true) && (point.Tx[TransmitterID.Tx2].On == true))
                                    {
                                        result.Peak = point;
                                    }
                                }
                            }
                        }

                        // Completion rules in order: NextStep wins, a manual step stays Running at
                        // zero progress until NextStep, then the Time or PIM rule applies.
                        if (m_next)
                        {
                            result.Progress = 1.0;
                            result.Status = Status.Complete;
                            m_next = false;
                        }
                        else if (step.ManualMode)
                        {
                            result.Progress = 0.0;
                            result.Status = Status.Running;
                        }
                        else if (step.Mode == ModeID.Time)
                        {
                            // A zero duration completes the step at its first measurement.
                            if (step.TestDuration_ms == 0)
                            {
                                result.Progress = 1.0;
                                result.Status = Status.Complete;
                            }
                            else
                            {
                                // Progress is elapsed time over duration, capped at 1; 4000 ms of
                                // a 10000 ms step gives 0.4.
                                result.Progress = Math.Min(1.0, (double)m_stopwatch.ElapsedMilliseconds / step.TestDuration_ms);
                                result.Status = (result.Progress < 1.0) ? Status.Running : Status.Complete;
                            }
                        }
                        else if (step.Mode == ModeID.PIM)
                        {
                            // PIM data received before any Reset message has nothing to measure
                            // progress against, so it is skipped.
                            if (m_totalPoints == 0)
                            {
                                m_instrument.LogToInstrument("[Runner.OnMeasurement] PIM Sweep measurement with m_totalPoints == 0.");
                                return;
                            }
                            m_pointCount++;
                            if (e.Data.Finished)
                            {
                                m_sweepCount++;
                            }
                            if (m_sweepCount >= step.SweepCount || m_totalPoints == 0)
                            {
                                result.Progress = 1.0;
                                result.Status = Status.Complete;
                            }
                            else
                            {
                                // Fraction of the current sweep plus completed sweeps, over the
                                // sweep count; 50 of 200 points in the first of two sweeps gives
                                // (0.25 + 0) / 2 = 0.125.
                                result.Progress = ((double)m_pointCount / (double)m_totalPoints + m_sweepCount) / step.SweepCount;
                                result.Status = Status.Running;
                            }
                        }
                        
                        if (m_stop)
                        {
                            m_instrument.LogToInstrument("[Runner.OnMeasurement] m_stop = true. Setting m_testing to false.");
                            m_testing = false;
                            m_stop = false;
                            result.Status = Status.Complete;
                        }

                        // Completing a step switches off both transmitters and waits, polling
                        // every 10 ms for up to 500 polls, about 5 s; a timeout goes to the catch
                        // below, which stops the run.
                        if (result.Status == Status.Complete)
                        {
                            m_instrument.LogToInstrument($"Step {m_step} Complete");
                            
                            SetTxOff();
                            int delay = 0;
                            while (m_instrument.BPIM.Transceiver.Tx[TransmitterID.Tx1].On || m_instrument.BPIM.Transceiver.Tx[TransmitterID.Tx2].On)
                            {
                                Thread.Sleep(10);
                                delay++;
                                if (delay > 500)
                                    throw new TimeoutException("Failed to switch off transmitters within 5 seconds");
                            }

                            // Counters and the timer are cleared and measurements paused, so the
                            // next step starts from a clean state.
                            m_pointCount = 0;
                            m_totalPoints = 0;
                            m_sweepCount = 0;
                            m_instrument.SetPaused(null, true);
                            m_stopwatch.Reset();

                            if(result.Peak != null)
                            {
                                // Passes when the peak is at or below the threshold; with -90 dBm,
                                // a peak of -92 passes and -88 fails, and only a step set to
                                // StopTestOnFail ends the run on failure.
                                result.Pass = result.Peak.Y <= step.PIMThreshold_dBm;
                                if(result.Pass == false)
                                {
                                    m_testResult = TestResult.Failed;
                                    if(step.StopTestOnFail)
                                        m_testing = false;
                                }

                                // The configured powers are compared with the powers recorded in
                                // the peak point; a 43 dBm setting measured at 42.2 with 0.5 dB
                                // variance differs by 0.8 and aborts the run even if the PIM
                                // result passed.
                                double txVariance = ((Gardezo.IqaCore.Configuration)m_instrument.BPIM.Transceiver.Configuration).Tx.PowerVariance_dB;

                                //Check that power control has applied all Tx power in spec
                                if ((Math.Abs(step.Configuration.Tx1Power_dBm.Value - result.Peak.Tx[TransmitterID.Tx1].Power_dBm)) > txVariance ||
                                    (Math.Abs(step.Configuration.Tx2Power_dBm.Value - result.Peak.Tx[TransmitterID.Tx2].Power_dBm)) > txVariance)
                                {
                                    result.Pass = false;
                                    result.Status = Status.Aborted;
                                    m_testResult = TestResult.Aborted;
                                    m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Aborting Test", "Power Control failed", ""));
                                    m_testing = false;
                                }
                            }
                            else
                            {
                                // A step that completes without any qualifying peak cannot be
                                // judged, so it is marked failed and the whole run is aborted.
                                result.Pass = false;
                                result.Status = Status.Aborted;
                                m_testResult = TestResult.Aborted;
                                m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Aborting Test", "Test step peak has no value on completion", ""));
                                m_testing = false;
                            }
                            // Pass is set in every branch above, so the cast here has a value.
                            OnTestStepComplete(new EventArgs<bool>((bool)result.Pass));
                        }

                        OnResultChanged(new ResultEventArgs(step.Id, result));
                        // A completed step chains into the next valid step on a new thread, or
                        // ends the run if none remains; an unfinished step whose sweep just
                        // finished is triggered again.
                        if (m_testing)
                        {
                            if (result.Status == Status.Complete)
                            {
                                var next = GetNextValidStepIndex(m_step);
                                if (next != null)
                                {
                                    m_step = next;
                                    StartMeasurement(Test.Steps[(int)next]);
                                }
                                else
                                {
                                    m_testing = false;
                                }
                            }
                            else if (e.Data.Finished)
                            {
                                m_instrument.Trigger(null);
                            }
                        }

                        // Any path that cleared m_testing in this call ends the run here, with the
                        // transmitters off and TestComplete carrying the outcome gathered so far.
                        if (!m_testing)
                        {
                            SetTxOff();
                            OnTestComplete(new EventArgs<TestResult>(m_testResult));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while handling a measurement, including the transmitter-off
                        // timeout, is reported and then passed to Stop.
                        m_instrument.NotificationManager.AddNotification(new Notification(NotificationType.Error, "Test Measurement failed", ex.Message, ""));
                        m_instrument.LogToInstrument($"[Runner] Production Test Measurement failed. {ex.ToString()}");
                        Stop();
                    }
                }
            }
        }

        #endregion
    }
}
