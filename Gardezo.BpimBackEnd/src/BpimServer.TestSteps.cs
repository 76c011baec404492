/*
 * Routes test-step commands from a client connection to the instrument or instrument group that
 * the connection is bound to. Each method looks the connection id up first in
 * m_instrumentConnections, then in m_instrumentGroupConnections, and passes its arguments on
 * unchanged. If neither map holds the id, the method writes a debug log entry and returns
 * normally, so the caller gets no error. Most calls run inside a lock on the target object, and
 * asynchronous targets are waited on inside that lock, so each operation completes before another
 * locked call on the same object can start. NextTestStep and ContinueStepMeasurement forward
 * without taking the lock.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Gardezo.Platform;
using Gardezo.BpimCommon;
using Gardezo.BpimCommon.Production;
using static Gardezo.BpimCommon.SystemConfiguration;
using Nito.Disposables;

namespace Gardezo.BpimBackEnd;

using Wellebex.Bpim;


public partial class BpimServer : Server
{
    #region Instrument connections controller 

    /// <summary>
    /// The units string is passed through unchecked; any validation or conversion happens in the
    /// target.
    /// </summary>
    public override void SetTestPimUnits(string connectionId, string pimUnits)
    {
        // The instrument map is checked first, so an id present in both maps reaches only the
        // instrument and never the group.
        if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
        {
            // Locking the target object makes this call wait for, and then exclude, every other
            // locked forward to the same instrument from any connection.
            lock (instrument)
            {
                instrument.SetTestPimUnits(connectionId, pimUnits);
            }
        }
        else if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
        {
            lock (instrumentGroup)
            {
                instrumentGroup.SetTestPimUnits(connectionId, pimUnits);
            }
        }
        else
        {
            // The null-conditional call means an unknown connection leaves no trace at all when no
            // logger is set.
            m_logger?.LogDebug("SetTestPimUnits Error. Client " + connectionId +
                               " is not associated with an instrument");
        }
    }

    public override void SetTestMetadata(string connectionId, Metadata m)
    {
        if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
        {
            lock (instrument)
            {
                // Every call that comes in through this entry point passes false as the third
                // argument; the target decides what that flag controls.
                instrument.SetTestMetadata(connectionId, m, false);
            }
        }
        else if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
        {
            lock (instrumentGroup)
            {
                instrumentGroup.SetTestMetadata(connectionId, m, false);
            }
        }
        else
        {
            m_logger?.LogDebug("SetTestMetaData Error. Client " + connectionId +
                               " is not associated with an instrument");
        }
    }

    /// <summary>
    /// The position and configuration go to the target as given; this method neither checks the
    /// range of position nor clamps it.
    /// </summary>
    public override void NewTestStep(string connectionId, int position, StepConfiguration c)
    {
        if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
        {
            lock (instrument)
            {
                var task = instrument.NewTestStep(connectionId: connectionId, position: position, configuration: c);
                // C# does not allow await inside a lock body, so the task is waited on
                // synchronously. This keeps the lock held until the step is fully created.
                // GetAwaiter().GetResult() rethrows the task's own exception instead of an
                // AggregateException, and the lock is released as the exception leaves the block.
                task.GetAwaiter().GetResult();
            }
        }
        else if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
        {
            lock (instrumentGroup)
            {
                var task = instrumentGroup.NewTestStep(connectionId: connectionId, position: position, configuration: c);
                task.GetAwaiter().GetResult();
            }
        }
        else
        {
            m_logger?.LogDebug("NewStep Error. Client " + connectionId +
                               " is not associated with an instrument");
        }
    }
    
    /// <summary>
    /// This differs from NewTestStep only in passing testStepId, which identifies the existing test
    /// step that receives the new step.
    /// </summary>
    public override void NewStep(string connectionId, int testStepId, int position, StepConfiguration c)
    {
        if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
        {
            lock (instrument)
            {
                var task = instrument.NewStep(connectionId: connectionId, testStepId: testStepId, position: position, configuration: c);
                task.GetAwaiter().GetResult();
            }
        }
        else if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
        {
            lock (instrumentGroup)
            {
                var task = instrumentGroup.NewStep(connectionId: connectionId, testStepId: testStepId, position: position, configuration: c);
                task.GetAwaiter().GetResult();
            }
        }
        else
        {
            // The log text matches the one in NewTestStep, so a search for "NewStep Error" finds
            // failures from both methods.
            m_logger?.LogDebug("NewStep Error. Client " + connectionId +
                               " is not associated with an instrument");
        }
    }

    /// <summary>
    /// A test step is removed by id, and the caller is blocked until the target's task completes.
    /// </summary>
    public override void DeleteTestStep(string connectionId, int id)
    {
        if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
        {
            lock (instrument)
            {
                var task = instrument.DeleteTestStep(connectionId: connectionId, id: id);
                task.GetAwaiter().GetResult();
            }
        }
        else if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
        {
            lock (instrumentGroup)
            {
                var task = instrumentGroup.DeleteTestStep(connectionId: connectionId, id: id);
                task.GetAwaiter().GetResult();
            }
        }
        else
        {
            // The prefix matches the one in DeleteStep, so the message alone does not tell which
            // of the two deletes was requested.
            m_logger?.LogDebug("DeleteStep Error. Client " + connectionId +
                               " is not associated with an instrument");
        }
    }

    /// <summary>
    /// This works like DeleteTestStep but calls the target's DeleteStep, which removes a step
    /// rather than a whole test step.
    /// </summary>
    public override void DeleteStep(string connectionId, int id)
    {
        if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
        {
            lock (instrument)
            {
                var task = instrument.DeleteStep(connectionId: connectionId, id: id);
                task.GetAwaiter().GetResult();
            }
        }
        else if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
        {
            lock (instrumentGroup)
            {
                var task = instrumentGroup.DeleteStep(connectionId: connectionId, id: id);
                task.GetAwaiter().GetResult();
            }
        }
        else
        {
            m_logger?.LogDebug("DeleteStep Error. Client " + connectionId +
                               " is not associated with an instrument");
        }
    }

    public override void MoveTestStep(string connectionId, int id, int position)
    {
        if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
        {
            lock (instrument)
            {
                // Positional arguments are used here, so id must stay before position to match the
                // target's parameter order.
                var task = instrument.MoveTestStep(connectionId, id, position);
                task.GetAwaiter().GetResult();
            }
        }
        else if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
        {
            lock (instrumentGroup)
            {
                var task = instrumentGroup.MoveTestStep(connectionId, id, position);
                task.GetAwaiter().GetResult();
            }
        }
        else
        {
            m_logger?.LogDebug("MoveStep Error. Client " + connectionId +
                               " is not associated with an instrument");
        }
        
    }
    
    /// <summary>
    /// Unlike the create, delete and move calls, the target call is not waited on, so the lock
    /// covers only the time that call takes to return.
    /// </summary>
    public override void ConfigureTestStep(string connectionId, int id, StepConfiguration c)
    {
        if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
        {
            lock (instrument)
            {
                instrument.ConfigureTestStep(connectionId, id, c);
            }
        }
        else if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
        {
            lock (instrumentGroup)
            {
                instrumentGroup.ConfigureTestStep(connectionId, id, c);
            }
        }
        else
        {
            m_logger?.LogDebug("ConfigureStep Error. Client " + connectionId +
                               " is not associated with an instrument");
        }
        
    }

    /// <summary>
    /// This mirrors ConfigureTestStep but calls the target's ConfigureStep, and it does not wait on
    /// the target either.
    /// </summary>
    public override void ConfigureStep(string connectionId, int id, StepConfiguration c)
    {
        if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
        {
            lock (instrument)
            {
                instrument.ConfigureStep(connectionId, id, c);
            }
        }
        else if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
        {
            lock (instrumentGroup)
            {
                instrumentGroup.ConfigureStep(connectionId, id, c);
            }
        }
        else
        {
            m_logger?.LogDebug("ConfigureStep Error. Client " + connectionId +
                               " is not associated with an instrument");
        }
        
    }

    public override void SetTesting(string connectionId, bool enabled, bool autoConfigureForNextTest)
    {
        if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
        {
            // This entry is logged only for a single instrument and is written before the lock is
            // taken, so it appears even while the call is still waiting for the lock.
            m_logger?.LogDebug($"[BpimServer] SetTesting {enabled}");
            lock (instrument)
            {
                // The enabled and autoConfigureForNextTest values are passed by name. The target's
                // task is awaited under the lock, so starting or stopping testing blocks other
                // locked calls on this instrument until it completes.
                var task = instrument.SetTesting(connectionId: connectionId, enabled: enabled, autoConfigureForNextTest: autoConfigureForNextTest);
                task.GetAwaiter().GetResult();
            }
        }
        else if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
        {
            lock (instrumentGroup)
            {
                var task = instrumentGroup.SetTesting(connectionId: connectionId, enabled: enabled, autoConfigureForNextTest: autoConfigureForNextTest);
                task.GetAwaiter().GetResult();
            }
        }
        else
        {
            m_logger?.LogDebug("SetTesting Error. Client " + connectionId +
                                   " is not associated with an instrument");
        }
    }

    /// <summary>
    /// No lock is taken here. This call is not serialized with the locked forwards above, so it can
    /// reach the target while, for example, SetTesting is still holding the lock.
    /// </summary>
    public override void NextTestStep(string connectionId)
    {
        if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
        {
            instrument.NextTestStep(connectionId);
            return;
        }
        // Early returns replace the else-if chain used above, but the lookup order is the same:
        // instrument first, then group.
        if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
        {
            instrumentGroup.NextTestStep(connectionId);
            return;
        }
        m_logger?.LogDebug("NextTestStep Error. Client " + connectionId +
                               " is not associated with an instrument");
    }

    /// <summary>
    /// Like NextTestStep, this is forwarded without a lock, so it can reach a target that is still
    /// busy with a locked operation.
    /// </summary>
    public override void ContinueStepMeasurement(string connectionId)
    {
        if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
        {
            instrument.ContinueStepMeasurement(connectionId);
            return;
        }
        if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
        {
            instrumentGroup.ContinueStepMeasurement(connectionId);
            return;
        }
        m_logger?.LogDebug("ContinueStepMeasurement Error. Client " + connectionId +
                               " is not associated with an instrument");
    }

    /// <summary>
    /// All report options (units, language, file naming and zip output) are passed through
    /// unchanged. The report call runs under the lock, so it cannot overlap a locked step edit on
    /// the same target.
    /// </summary>
    public override void PrintTestReport(string connectionId, string pimUnits, string language, bool detailedFilename, bool generateZipFile)
    {
        if (m_instrumentConnections.TryGetValue(connectionId, out var instrument))
        {
            lock (instrument)
            {
                instrument.PrintTestReport(connectionId, pimUnits, language, detailedFilename, generateZipFile);
            }
            // Returning here keeps the group map from being checked once an instrument has handled
            // the request.
            return;
        }
        if (m_instrumentGroupConnections.TryGetValue(connectionId, out var instrumentGroup))
        {
            lock (instrumentGroup)
            {
                instrumentGroup.PrintTestReport(connectionId, pimUnits, language, detailedFilename, generateZipFile);
            }
            return;
        }
        m_logger?.LogDebug("PrintTestReport Error. Client " + connectionId +
                               " is not associated with an instrument");
    }
    #endregion
}
