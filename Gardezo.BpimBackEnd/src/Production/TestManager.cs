/*
 * Holds the production tests loaded from the XML files in a "Tests" folder and lets callers edit
 * them in memory: adding, configuring, moving and deleting test steps and the instrument steps
 * inside them. Each manager is built for either one instrument or an instrument group, and that
 * choice decides how step serial numbers are filled in and which instrument validates a
 * configuration. Test steps and steps share one running Id counter, reset and reassigned whenever
 * the files are loaded. Every edit raises a step or test-step event and then marks the test as
 * changed; a delayed background task writes all changed tests back to disk.
 */
using System.Collections.Concurrent;
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.Production;
using Gardezo.BpimCore;
using Gardezo.Platform;
using Gardezo.Platform.Pim;

namespace Gardezo.BpimBackEnd.Production;

public class TestManager
{
    /// <summary>
    /// Tests keyed by file name without the ".xml" extension; the same key is used to build the
    /// file path when saving or deleting.
    /// </summary>
    public ConcurrentDictionary<string, Test> Tests = new();
    
    /// <summary>
    /// Only one of these two is set, by whichever constructor is used, and most methods branch on
    /// which one is non-null.
    /// </summary>
    private readonly InstrumentGroup m_instrumentGroup;
    private readonly Instrument m_instrument;
    private readonly string m_testDataPath;
    /// <summary>
    /// Single counter for both TestStep and Step Ids, so an Id is unique across all loaded tests
    /// and both levels; it starts at 0 on every load.
    /// </summary>
    private int m_nextUniqueId;
    public event EventHandler<EventArgs<TestStepEvent>> TestStepEvent;
    public event EventHandler<EventArgs<StepEvent>> StepEvent;
    public event EventHandler<EventArgs<Metadata>> TestMetadataChanged;
    /// <summary>
    /// Length of the window in which further changes are folded into one pending save.
    /// </summary>
    private const int m_saveDelay_ms = 500;
    /// <summary>
    /// 0 when no save is scheduled, 1 while a delayed save is pending; switched with Interlocked so
    /// only one caller schedules it.
    /// </summary>
    private int m_ignoreChanges = 0;
    /// <summary>
    /// Used as a concurrent set of test names awaiting a save; the byte value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> m_pendingSaves = new();
    
    /// <summary>
    /// Group mode: every step must carry an instrument serial number that the group can resolve.
    /// </summary>
    public TestManager(InstrumentGroup instrumentGroup, string productionDataPath)
    {
        m_instrumentGroup = instrumentGroup;
        m_testDataPath = Path.Combine(productionDataPath, "Tests");
        InitialiseTests();
    }
    /// <summary>
    /// Single-instrument mode: steps without a serial number take this instrument's, and this
    /// instrument validates every step.
    /// </summary>
    public TestManager(Instrument instrument, string productionDataPath)
    {
        m_instrument = instrument;
        m_testDataPath = Path.Combine(productionDataPath, "Tests");
        InitialiseTests();
    }

    /// <summary>
    /// Rebuilds Tests from disk, replacing any Ids read from the files with fresh ones and
    /// revalidating every step against its instrument.
    /// </summary>
    private void InitialiseTests()
    {
        m_nextUniqueId = 0;
        
        try
        {
            // A failure here is logged and loading still goes on; if the folder is missing,
            // GetFiles throws and the outer catch logs it.
            Directory.CreateDirectory(m_testDataPath);
        }
        catch (Exception e)
        {
            LogErrorToServer("Failed to create Production Test folder.", e);
        }
        Tests.Clear();

        try
        {
            string[] paths = Directory.GetFiles(m_testDataPath, "*.xml");
            
            foreach (var path in paths)
            {
                try
                {
                    var test = new Test();
                    test.Read(path);
                    
                    // Give each step a unique Id
                    foreach (var testStep in test.TestSteps)
                    {
                        // The test step takes its Id before its steps, so with the counter at 0 a
                        // test step with two steps gets 0 and its steps 1 and 2.
                        testStep.Id = m_nextUniqueId++;

                        foreach (var step in testStep.Steps)
                        {
                            step.Id = m_nextUniqueId++;
                            step.TestStepId = testStep.Id;
                            
                            // A step without a serial number is filled in only in
                            // single-instrument mode; in a group the whole file is rejected.
                            if (string.IsNullOrEmpty(step.InstrumentSerialNumber))
                            {
                                if (m_instrument != null)
                                {
                                    step.InstrumentSerialNumber = m_instrument.SerialNumber;
                                }
                                else
                                {
                                    throw new FileFormatException("All steps in a group test require an instrument serial number");
                                }
                            }
                            
                            // In single-instrument mode the manager's instrument is used even when
                            // the step names a different serial number.
                            var instrument = m_instrument ?? 
                                             m_instrumentGroup?.GetInstrumentBySerialNumber(step.InstrumentSerialNumber) ??
                                             throw new Exception("[Runner] Invalid Test - " + path + ". Instrument not found - " + step.InstrumentSerialNumber);
                            // An invalid configuration does not reject the file; the step is kept
                            // and only flagged through IsValid.
                            var isValid = instrument.ValidateConfiguration(step.Mode, step.Configuration);
                            step.InstrumentId = instrument.Id;
                            step.IsValid = isValid.Configured;
                        }
                    }

                    
                    LogInfoToInstrument("[Runner] Adding Test - " + path);
                    // TryAdd leaves an existing entry in place, so a duplicate name keeps the
                    // first file read.
                    Tests.TryAdd(Path.GetFileNameWithoutExtension(path), test);
                }
                catch (Exception e)
                {
                    // Any failure in a file drops the whole test; Ids already handed out to its
                    // earlier steps stay used.
                    LogErrorToInstrument("[Runner] Invalid Test - " + path + ".", e);
                    LogErrorToServer("Error reading Production test - " + path + ".", e);
                    
                    // Renaming to ".bak" takes the file out of the "*.xml" pattern so it is not
                    // read again on the next load; a failed rename is ignored.
                    try { File.Move(path, path + ".bak"); } catch { /* ignored */ }
                }
            }
        }
        catch (Exception e)
        {
            LogErrorToServer("Error reading Production Tests.", e);
        }
    }
    
    /// <summary>
    /// Creates the file at once, then adds one default test step, which in turn schedules a save
    /// with that step.
    /// </summary>
    public void AddNewTest(string name)
    {
        LogInfoToInstrument("[Runner] Creating New Test - " + name);
        
        // GetTestPath throws ArgumentException for names that would place the file outside the
        // tests folder.
        var testPath = GetTestPath(name);
        if (File.Exists(testPath))
        {
            throw new InvalidOperationException("Cannot create " + name + ".xml. A file with that name already exists.");
        }
        
        var test = new Test();
        test.Write(testPath);
        
        if (Tests.TryAdd(name, test))
        {
            // Position 0 with an empty configuration gives the new test a single default test step
            // holding one default step.
            AddNewTestStep(name, 0, new StepConfiguration());
        }
    }
    
    /// <summary>
    /// The name must be non-empty and loaded; a file on disk that is not in Tests cannot be deleted
    /// here.
    /// </summary>
    public void DeleteTest(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentNullException(nameof(name), "Unable to delete test. Test name cannot be null");
        }
        if (!Tests.ContainsKey(name))
        {
            throw new InvalidOperationException("Cannot delete test \"" + name + "\". It does not exist.");
        }
        
        LogInfoToInstrument("[Runner] Deleting Test - " + name);
        
        // Removing the entry first means a save still pending for this name is skipped by the
        // ContainsKey check in OnTestPropertyChanged.
        Tests.TryRemove(name, out _);
        var testPath = GetTestPath(name);
        if (File.Exists(testPath))
        {
            // A failed file deletion is only logged; the test is already gone from memory.
            try { File.Delete(testPath); } catch (Exception e) { LogErrorToInstrument("[Runner] Error Deleting Test - " + name + ".", e); }
        }
    }
    
    /// <summary>
    /// Inserts a new default test step and applies stepConfig to both the test step and its single
    /// step, then raises one Add event.
    /// </summary>
    public TestStep AddNewTestStep(string testName, int position, StepConfiguration stepConfig)
    {
        if (!Tests.TryGetValue(testName, out var test)) 
            throw new KeyNotFoundException("[Runner] Invalid Test - " + testName);

        // Limit the position
        if (position < 0)
        {
            position = 0;
        } 
        else if (position > test.TestSteps.Count)
        {
            // Insertion may go one past the end: with 3 test steps a requested position of 9
            // becomes 3, appending the step.
            position = test.TestSteps.Count;
        }

        LogInfoToInstrument($"[Runner] Creating New Test Step - {testName} - {position}");
        
        // The default test step uses the single instrument or the first instrument of the group.
        var testStep = GetDefaultTestStep();
        
        test.TestSteps.Insert(position, testStep);
        
        // triggerEvent is false so listeners receive only the Add event below, not an extra Update
        // for the same test step.
        ConfigureTestStep(testName, testStep.Id, stepConfig, false);
        // A serial number in stepConfig can switch the new step to another instrument, resetting
        // its configuration to that instrument's defaults before the other fields apply.
        ConfigureStep(testStep.Steps[0], stepConfig);
        
        OnTestStepEvent(new EventArgs<TestStepEvent>(Gardezo.BpimCommon.Production.TestStepEvent.NewAddEvent(testStep, position)));
        OnTestPropertyChanged(testName);
        return testStep;
    }
    
    /// <summary>
    /// Adds a step for another instrument to an existing test step; each instrument may appear at
    /// most once per test step.
    /// </summary>
    public Step AddNewStep(string testName, int testStepId, int position, StepConfiguration stepConfig)
    {
        if (!Tests.TryGetValue(testName, out var test))
            throw new KeyNotFoundException("[Runner] Invalid Test - " + testName);

        var testStep = test.TestSteps.FirstOrDefault(ts => ts.Id == testStepId)
            ?? throw new KeyNotFoundException($"[Runner] Invalid Test Step - {testStepId}");

        LogInfoToInstrument($"[Runner] Creating New step in Test Step - {testStepId}");
        
        // Limit the position
        if (position < 0)
        {
            position = 0;
        } 
        else if (position > testStep.Steps.Count)
        {
            // As with test steps, the position may equal Count, which appends the new step.
            position = testStep.Steps.Count;
        }
        
        // Find next available instrument if none given
        var instrument = stepConfig?.InstrumentSerialNumber;
        // With no serial number given, a group picks the first instrument not yet used in this
        // test step; single-instrument mode always picks its own instrument.
        if (stepConfig == null || string.IsNullOrEmpty(stepConfig.InstrumentSerialNumber))
        {
            var usedInstruments = testStep.Steps.Select(s => s.InstrumentSerialNumber).ToList();
            // In single-instrument mode the chosen serial is already in the test step whenever it
            // holds a step, so the duplicate check below throws.
            instrument = (m_instrument ?? m_instrumentGroup?.Instruments.FirstOrDefault(i => !usedInstruments.Contains(i.Value.SerialNumber)).Value)?.SerialNumber 
                         ?? throw new InvalidOperationException("No instruments found.");
        }
        
        // GetDefaultStep takes a new Id from the shared counter before the duplicate check, so a
        // rejected add still advances it.
        var step = GetDefaultStep(testStepId, instrument);
        step.TestStepId = testStepId;
        
        ConfigureStep(step, stepConfig);
        
        // Check that this new step has a different instrumentId to any existing steps
        if (testStep.Steps.Where(s => s.InstrumentSerialNumber == step.InstrumentSerialNumber).Any())
        {
            throw new InvalidOperationException("[Runner] Cannot add more than one step for the same instrument in a test step.");
        }
        
        testStep.Steps.Insert(position, step);
        OnStepEvent(new EventArgs<StepEvent>(Gardezo.BpimCommon.Production.StepEvent.NewAddEvent(step, position)));
        OnTestPropertyChanged(testName);
        return step;
    }
    
    /// <summary>
    /// Picks the single instrument, or otherwise the first entry of the group's Instruments, and
    /// builds a default step for it.
    /// </summary>
    public Step GetDefaultStep(int testStepId)
    {
        var instrument = m_instrument?.SerialNumber ?? 
                         m_instrumentGroup?.Instruments.FirstOrDefault().Value.SerialNumber ??
                         throw new InvalidOperationException("No instruments found.");
        return GetDefaultStep(testStepId, instrument);
    }

    /// <summary>
    /// Builds an unsaved step with fixed defaults and the instrument's default mode configuration,
    /// and validates it.
    /// </summary>
    public Step GetDefaultStep(int testStepId, string instrumentSerialNumber)
    {
        // The single instrument is used only when its serial matches; any other serial is looked
        // up in the group, and without a group this throws.
        var instrument = m_instrument?.SerialNumber == instrumentSerialNumber 
                         ? m_instrument 
                         : m_instrumentGroup?.GetInstrumentBySerialNumber(instrumentSerialNumber) ?? 
                           throw new InvalidOperationException("Instrument not found - " + instrumentSerialNumber);
        
        // Fixed defaults: Time mode, a -90 dBm PIM threshold, a 10000 ms duration, one sweep,
        // linked Tx powers and a plot.
        var step = new Step
        {
            Id = m_nextUniqueId++,
    
            TestStepId = testStepId,
            InstrumentSerialNumber = instrumentSerialNumber,
            InstrumentId = instrument.Id,
            Mode = ModeId.Time,
            Description = "Default Step",
            PimThreshold_dBm = -90,
            TxPowersLinked = true,
            TestDuration_ms = 10000,
            SweepCount = 1,
            CreatePlot = true,
            StopTestOnFail = false,
            
            Configuration = GetDefaultModeConfiguration(instrument)
        };

        // IsValid records the instrument's verdict; an invalid default step is still returned.
        var modeConfigurationResult = instrument.ValidateConfiguration(step.Mode, step.Configuration); 
        step.IsValid = modeConfigurationResult.Configured;
        
        return step;
    }

    /// <summary>
    /// Copies the instrument's current default state into a new production configuration, using the
    /// first product in the front end's product list.
    /// </summary>
    private static ModeConfiguration GetDefaultModeConfiguration(Instrument instrument)
    {
        return new ModeConfiguration
        {
            Use = Use.Production,
            Products = [instrument.Bpim.FrontEnd.Configuration.Products[0]],

            TxPorts = instrument.State.DefaultTxPorts,
            RxPorts = instrument.State.DefaultRxPorts,
            
            Tx1Freq_kHz = instrument.State.DefaultTx[TransmitterID.Tx1].Frequency_kHz,
            Tx2Freq_kHz = instrument.State.DefaultTx[TransmitterID.Tx2].Frequency_kHz,
            
            Tx1Power_dBm = instrument.State.DefaultTx[TransmitterID.Tx1].PowerSetpoint_dBm,
            Tx2Power_dBm = instrument.State.DefaultTx[TransmitterID.Tx2].PowerSetpoint_dBm,
            
            TestPortCableLosses_dB = instrument.State.DefaultTestPortCableLosses_dB,
            
            Samples = instrument.State.DefaultSamples,
            
            TxSweepStep_kHz = instrument.State.DefaultTxSweepStep_kHz,
            Tx1SweepRange_kHz = instrument.State.DefaultTx[TransmitterID.Tx1].SweepRange_kHz,
            Tx2SweepRange_kHz = instrument.State.DefaultTx[TransmitterID.Tx2].SweepRange_kHz
        };
    }
    
    /// <summary>
    /// Same instrument choice as GetDefaultStep(int): the single instrument, or the first in the
    /// group.
    /// </summary>
    public TestStep GetDefaultTestStep()
    {
        var instrument = m_instrument?.SerialNumber ?? 
                         m_instrumentGroup?.Instruments.FirstOrDefault().Value.SerialNumber ??
                         throw new InvalidOperationException("No instruments found.");
        return GetDefaultTestStep(instrument);
    }
    
    public TestStep GetDefaultTestStep(string instrumentSerialNumber)
    {
        if (string.IsNullOrEmpty(instrumentSerialNumber))
        {
            throw new ArgumentNullException(nameof(instrumentSerialNumber), "Instrument Serial Number cannot be null or empty.");
        }
        
        // The test step Id is taken before its step's Id: with the counter at 7 the test step gets
        // 7, its step 8, and the counter ends at 9.
        var testStepId = m_nextUniqueId++;
        
        var testStep = new TestStep
        {
            Id = testStepId,
            ManualMode = false,
            ShowPrompt = false,
            PromptMessage = null,
            Steps =
            [
                GetDefaultStep(testStepId, instrumentSerialNumber)
            ]
        };
        return testStep;
    }
    
    /// <summary>
    /// Partial update: only the ShowPrompt, PromptMessage and ManualMode values that are non-null
    /// in stepConfig are applied; a null stepConfig changes nothing but still schedules a save.
    /// </summary>
    public TestStep ConfigureTestStep(string testName, int testStepId, StepConfiguration stepConfig, bool triggerEvent = true)
    {
        if (stepConfig == null) 
            stepConfig = new StepConfiguration();
        
        if (!Tests.TryGetValue(testName, out var test)) 
            throw new KeyNotFoundException("[Runner] Invalid Test - " + testName);

        var testStep = test.TestSteps.FirstOrDefault(ts => ts.Id == testStepId)
            ?? throw new KeyNotFoundException($"[Runner] Invalid Test Step - {testStepId}");
        
        if (stepConfig is { ShowPrompt: not null }) testStep.ShowPrompt = stepConfig.ShowPrompt.Value;
        if (stepConfig is { PromptMessage: not null }) testStep.PromptMessage = stepConfig.PromptMessage;
        if (stepConfig.ManualMode != null) testStep.ManualMode = stepConfig.ManualMode.Value;

        // AddNewTestStep passes false so that only its own Add event is raised.
        if (triggerEvent)
        {
            OnTestStepEvent(new EventArgs<TestStepEvent>(Gardezo.BpimCommon.Production.TestStepEvent.NewUpdateEvent(testStep)));
        }

        OnTestPropertyChanged(testName);
        return testStep;
    }
    
    /// <summary>
    /// Finds the step by Id in whichever test step holds it, applies stepConfig and optionally
    /// raises an Update event.
    /// </summary>
    public Step ConfigureStep(string testName, int stepId, StepConfiguration stepConfig, bool triggerEvent = true)
    {
        if (!Tests.TryGetValue(testName, out var test)) 
            throw new KeyNotFoundException("[Runner] Invalid Test - " + testName);
        
        // The outer lookup throws when no test step holds the Id, so Find always returns a step
        // here.
        var step = (test.TestSteps.FirstOrDefault(
                ts => ts.Steps.Exists(x => x.Id == stepId))
                ?? throw new KeyNotFoundException($"[Runner] Invalid Test Step - {stepId}"))
                .Steps.Find(s => s.Id == stepId);
        
        ConfigureStep(step, stepConfig);

        if (triggerEvent)
        {
            OnStepEvent(new EventArgs<StepEvent>(Gardezo.BpimCommon.Production.StepEvent.NewUpdateEvent(step)));
        }

        OnTestPropertyChanged(testName);
        return step;
    }
    
    /// <summary>
    /// Applies each non-null field of stepConfig to the step, then revalidates against the step's
    /// instrument and stores the result in IsValid.
    /// </summary>
    private void ConfigureStep(Step step, StepConfiguration stepConfig)
    {
        if (stepConfig == null) 
            stepConfig = new StepConfiguration();
        
        LogInfoToInstrument($"[Runner] Configure step: {step.Id} - {stepConfig}");
        
        // Resolves the instrument for the current serial number; it is replaced below if
        // stepConfig names another one.
        var instrument = m_instrument ?? 
                         m_instrumentGroup?.GetInstrumentBySerialNumber(step.InstrumentSerialNumber) ??
                         throw new InvalidOperationException("Instrument not found - " + step.InstrumentSerialNumber);
            
    
        var config = step.Configuration;
        
        //If we are changing the instrument, get the new instrument, Reset Configuration based on the Bpim Product Default
        if (!string.IsNullOrEmpty(stepConfig.InstrumentSerialNumber) && stepConfig.InstrumentSerialNumber != step.InstrumentSerialNumber)
        {
            step.InstrumentSerialNumber = stepConfig.InstrumentSerialNumber;
            // This lookup goes only through the group, so a change of serial in single-instrument
            // mode throws.
            var instrumentPotentiallyNew = m_instrumentGroup?.GetInstrumentBySerialNumber(stepConfig.InstrumentSerialNumber)
                ?? throw new InvalidOperationException("Instrument not found - " + stepConfig.InstrumentSerialNumber);
            instrument = instrumentPotentiallyNew;
            config = GetDefaultModeConfiguration(instrument);
            step.InstrumentId = instrument.Id;
        }
        
        if (stepConfig.Mode != null) 
            step.Mode = stepConfig.Mode.Value;
        if (stepConfig.Description != null)
            step.Description = stepConfig.Description;
        if (stepConfig.PIMThreshold_dBm != null)
            step.PimThreshold_dBm = (double)stepConfig.PIMThreshold_dBm;
        // TxPowersLinked is set before the powers below, so a stepConfig that links the powers and
        // sets Tx1Power in one call already gets linked behaviour.
        if (stepConfig.TxPowersLinked != null) 
            step.TxPowersLinked = stepConfig.TxPowersLinked.Value;
        if (stepConfig.TestDuration_ms != null)
            step.TestDuration_ms = stepConfig.TestDuration_ms.Value;
        if (stepConfig.SweepCount != null)
            step.SweepCount = stepConfig.SweepCount.Value;
        if (stepConfig.CreatePlot != null)
            step.CreatePlot = stepConfig.CreatePlot.Value;
        if (stepConfig.StopTestOnFail != null)
            step.StopTestOnFail = stepConfig.StopTestOnFail.Value;
        
        // A given product replaces the whole product list, leaving exactly one entry.
        if (stepConfig.Product != null)
        {
            config.Products.Clear();
            config.Products.Add(stepConfig.Product);
        }
        
        if (stepConfig.TxPorts != null)
            config.TxPorts = stepConfig.TxPorts;

        if (stepConfig.RxPorts != null)
            config.RxPorts = stepConfig.RxPorts;
        
        if (stepConfig.Tx1Freq_kHz != null)
            config.Tx1Freq_kHz = (double)stepConfig.Tx1Freq_kHz;
        if (stepConfig.Tx2Freq_kHz != null)
            config.Tx2Freq_kHz = (double)stepConfig.Tx2Freq_kHz;
        
        if (stepConfig.Tx1Power_dBm != null)
        {
            config.Tx1Power_dBm = (double)stepConfig.Tx1Power_dBm;
            // With linked powers, Tx1Power_dBm is also written to Tx2: Tx1Power 43 gives 43 dBm on
            // both transmitters.
            if (step.TxPowersLinked)
            {
                config.Tx2Power_dBm = (double)stepConfig.Tx1Power_dBm;
            }
        }
        
        // A Tx2 power is applied only while the powers are unlinked; when linked it is ignored and
        // Tx2 follows Tx1.
        if (stepConfig is { Tx2Power_dBm: not null } && !step.TxPowersLinked)
            config.Tx2Power_dBm = (double)stepConfig.Tx2Power_dBm;
        
        // Losses are merged into a new dictionary: existing {A: 0.5, B: 0.7} with input {B: 1.0}
        // becomes {A: 0.5, B: 1.0}; ports absent from the input keep their values.
        if (stepConfig.TestPortCableLosses_dB != null)
        {
            var dictionary = new Dictionary<FrontPort, double>(config.TestPortCableLosses_dB);
            foreach (var (frontPort, loss) in stepConfig.TestPortCableLosses_dB)
            {
                dictionary[frontPort] = loss;
            }
            config.TestPortCableLosses_dB = dictionary;
        }
        
        if (stepConfig.TxSweepStep_kHz != null)
            config.TxSweepStep_kHz = (double)stepConfig.TxSweepStep_kHz;
        if (stepConfig.Tx1SweepRange_kHz != null)
            config.Tx1SweepRange_kHz = stepConfig.Tx1SweepRange_kHz;
        if (stepConfig.Tx2SweepRange_kHz != null)
            config.Tx2SweepRange_kHz = stepConfig.Tx2SweepRange_kHz;
        
        // Needed when the instrument changed, because config then points to a new default
        // configuration rather than the step's own.
        step.Configuration = config;

        // An invalid configuration is kept; the step is flagged through IsValid and a warning is
        // logged with the instrument's message.
        var modeConfiguration = instrument.ValidateConfiguration(step.Mode, step.Configuration);
        step.IsValid = modeConfiguration.Configured;
        
        LogInfoToInstrument($"[Runner] Configured step {step.Id}. {step.Configuration}");
        if (!modeConfiguration.Configured)
        {
            LogWarningToInstrument("[Runner] Invalid step Configuration. " + modeConfiguration.ConfigurationErrorMessage);
        }
    }

    /// <summary>
    /// Moves a test step within its test; unlike adding, the position is clamped to the last
    /// existing index.
    /// </summary>
    public TestStep MoveTestStep(string testName, int testStepId, int position)
    {
        if (!Tests.TryGetValue(testName, out var test))
            throw new KeyNotFoundException("[Runner] Invalid Test - " + testName);

        // Limit the position
        if (position < 0)
        {
            position = 0;
        } 
        else if (position >= test.TestSteps.Count)
        {
            // With 3 test steps a requested position of 5 becomes 2, the last index once the step
            // is removed and reinserted.
            position = test.TestSteps.Count - 1;
        }
        
        var testStep = test.TestSteps.FirstOrDefault(ts => ts.Id == testStepId)
            ?? throw new KeyNotFoundException($"[Runner] Invalid Test Step - {testStepId}");

        LogInfoToInstrument($"[Runner] Moving Test Step - {testStepId} to position {position}");
        
        // Removing before inserting makes the position an index into the final list, not the list
        // before the move.
        test.TestSteps.Remove(testStep);
        test.TestSteps.Insert(position, testStep);
        
        OnTestStepEvent(new EventArgs<TestStepEvent>(Gardezo.BpimCommon.Production.TestStepEvent.NewMoveEvent(position, testStep)));
        OnTestPropertyChanged(testName);
        return testStep;
    }
    
    /// <summary>
    /// Moves a step within its own test step; a step cannot move to another test step here.
    /// </summary>
    public Step MoveStep(string testName, int stepId, int position)
    {
        if (!Tests.TryGetValue(testName, out var test))
            throw new KeyNotFoundException("[Runner] Invalid Test - " + testName);
        
        var testStep = test.TestSteps.FirstOrDefault(ts => ts.Steps.Exists(x => x.Id == stepId))
            ?? throw new KeyNotFoundException($"[Runner] Invalid Test Step - {stepId}");
        
        var step = testStep.Steps.Find(s => s.Id == stepId);
        
        // Limit the position
        if (position < 0)
        {
            position = 0;
        } 
        else if (position >= testStep.Steps.Count)
        {
            // Clamped to the last index, as in MoveTestStep: with 2 steps, position 4 becomes 1.
            position = testStep.Steps.Count - 1;
        }

        LogInfoToInstrument($"[Runner] Moving Step - {stepId} to position {position}");
        
        testStep.Steps.Remove(step);
        testStep.Steps.Insert(position, step);
        
        OnStepEvent(new EventArgs<StepEvent>(Gardezo.BpimCommon.Production.StepEvent.NewMoveEvent(position, step)));
        OnTestPropertyChanged(testName);
        return step;
    }
    
    /// <summary>
    /// A test must keep at least one test step, so this refuses when only one remains, even before
    /// checking that the Id exists.
    /// </summary>
    public void DeleteTestStep(string testName, int testStepId)
    {
        if (!Tests.TryGetValue(testName, out var test))
            throw new KeyNotFoundException("[Runner] Invalid Test - " + testName);
        // The count is checked before the Id, so with one test step an unknown Id reports this
        // error instead of KeyNotFound.
        if (test.TestSteps.Count <= 1)
            throw new InvalidOperationException($"[Runner] Cannot delete the last Test Step - {testStepId}");
        
        
        var testStep = test.TestSteps.FirstOrDefault(ts => ts.Id == testStepId)
            ?? throw new KeyNotFoundException($"[Runner] Invalid Test Step - {testStepId}");
        
        LogInfoToInstrument($"[Runner] Deleting Test Step - {testStepId}");
        test.TestSteps.Remove(testStep);
        OnTestStepEvent(new EventArgs<TestStepEvent>(Gardezo.BpimCommon.Production.TestStepEvent.NewDeleteEvent(testStepId)));
        OnTestPropertyChanged(testName);
    }
    
    /// <summary>
    /// Removes a step, and its test step too when that becomes empty; refuses only when the test
    /// holds one test step with one step.
    /// </summary>
    public Step DeleteStep(string testName, int stepId)
    {
        if (!Tests.TryGetValue(testName, out var test))
            throw new KeyNotFoundException("[Runner] Invalid Test - " + testName);
        
        var testStep = test.TestSteps.FirstOrDefault(ts => ts.Steps.Exists(x => x.Id == stepId))
                       ?? throw new KeyNotFoundException($"[Runner] Invalid Test Step - {stepId}");
        
        var step = testStep.Steps.Find(s => s.Id == stepId);
        
        if (test.TestSteps.Count <= 1 && testStep.Steps.Count <= 1)
            throw new InvalidOperationException($"[Runner] Cannot delete the last Step - {stepId}");
        
        // The delete event is raised before the step is removed from its list.
        OnStepEvent(new EventArgs<StepEvent>(Gardezo.BpimCommon.Production.StepEvent.NewDeleteEvent(step)));
        
        LogInfoToInstrument($"[Runner] Deleting Step - {stepId}");
        testStep.Steps.Remove(step);
        
        // An emptied test step is removed without raising a TestStepEvent; listeners receive only
        // the step delete event.
        if (testStep.Steps.Count == 0)
        {
            test.TestSteps.Remove(testStep);
        }
        
        OnTestPropertyChanged(testName);
        return step;
    }

    /// <summary>
    /// Copies exactly five metadata fields into the stored test's metadata; other fields of m are
    /// not used.
    /// </summary>
    public void SetTestMetadata(string testName, Metadata m)
    {
        if (!Tests.TryGetValue(testName, out var test))
            throw new KeyNotFoundException("[Runner] Invalid Test - " + testName);

        test.Metadata.ModelNumber = m.ModelNumber;
        test.Metadata.SerialNumber = m.SerialNumber;
        test.Metadata.Operator = m.Operator;
        test.Metadata.Description = m.Description;
        test.Metadata.ContractorLogoPath = m.ContractorLogoPath;
        
        OnTestPropertyChanged(testName);
    }
    
    public void SetTestPimUnits(string testName, string pimUnits)
    {
        if (!Tests.TryGetValue(testName, out var test))
            throw new KeyNotFoundException("[Runner] Invalid Test - " + testName);

        test.PimUnits = pimUnits;
        
        OnTestPropertyChanged(testName);
    }
    
    /// <summary>
    /// Writes one loaded test to its file; a write failure is logged and not passed on to the
    /// caller.
    /// </summary>
    private void SaveTest(string testName)
    {
        if (!Tests.TryGetValue(testName, out var test))
            throw new KeyNotFoundException("[Runner] Invalid Test - " + testName);
        
        // The empty name is already excluded by the dictionary lookup above unless such a key was
        // loaded; a whitespace-only name is never written.
        if (!String.IsNullOrWhiteSpace(testName))
        {
            try
            {                  
                test.Write(GetTestPath(testName));
            }
            catch (Exception e)
            {
                LogErrorToInstrument("[Runner] Error saving test - " + testName + ".", e);
            }
        }
    }

    /// <summary>
    /// Resolves name to an absolute .xml path and requires the file to sit directly in the tests
    /// folder: "a/b" resolves under Tests/a and "../x" under its parent, and both are rejected.
    /// </summary>
    private string GetTestPath(string name)
    {
        var basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(m_testDataPath));
        var fullPath = Path.GetFullPath(Path.Combine(basePath, name + ".xml"));
        var directory = Path.GetDirectoryName(fullPath);
        // The comparison is ordinal, so the directory must match the base path character for
        // character, case included.
        if (directory == null || !string.Equals(Path.TrimEndingDirectorySeparator(directory), basePath, StringComparison.Ordinal))
        {
            throw new ArgumentException("Invalid test name - " + name, nameof(name));
        }
        return fullPath;
    }

    private void OnTestMetadataChanged(EventArgs<Metadata> e)
    {
        TestMetadataChanged?.Invoke(this, e);
    }
    
    private void OnTestStepEvent(EventArgs<TestStepEvent> e)
    {
        TestStepEvent?.Invoke(this, e);
    }
    
    private void OnStepEvent(EventArgs<StepEvent> e)
    {
        StepEvent?.Invoke(this, e);
    }

    /// <summary>
    /// Records the changed test and schedules at most one delayed save; every edit method ends by
    /// calling this.
    /// </summary>
    private void OnTestPropertyChanged(string testName)
    {
        //Save the test Updated by default
        
        // Check if this is the first call (atomic operation)

        m_pendingSaves[testName] = 0;
        if (Interlocked.CompareExchange(ref m_ignoreChanges, 1, 0) == 0)
        {
            // Saves are coalesced: only the first change within the delay schedules a save, and
            // the flag is cleared just before writing, so one write covers every change made
            // meanwhile. Every test changed inside the window is recorded and written by that save.
            Task.Delay(m_saveDelay_ms).ContinueWith(cancellationToken => {
                // The flag is cleared before the names are read, so a change made while saving
                // schedules a new delayed save instead of being lost.
                m_ignoreChanges = 0;
                foreach (var name in m_pendingSaves.Keys)
                {
                    // TryRemove lets only one pass save a given name, and the ContainsKey check
                    // skips tests deleted since the change.
                    if (m_pendingSaves.TryRemove(name, out _) && Tests.ContainsKey(name))
                        SaveTest(name);
                }
            });
        }
    }
    
    /// <summary>
    /// Each log helper sends to whichever of the instrument or the group was given to the
    /// constructor; only one is set, so a message goes to that one's logger.
    /// </summary>
    private void LogInfoToServer(string message)
    {
        m_instrument?.ServerLogger?.LogInfo(message);
        m_instrumentGroup?.ServerLogger?.LogInfo(message);
    }
    
    private void LogErrorToServer(string message, Exception ex)
    {
        m_instrument?.ServerLogger?.LogError(message, ex);
        m_instrumentGroup?.ServerLogger?.LogError(message, ex);
    }
    
    /// <summary>
    /// Instrument-log counterpart of the server helpers, used for the "[Runner]" trace of each
    /// edit.
    /// </summary>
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
}
