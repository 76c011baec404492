/*
 * Records, for each lock object, which other locks were acquired while it was held, and checks
 * each new acquisition against that history. Enter and the TryEnter overloads take the real
 * Monitor first and then call UpdateOnLock; Exit lowers the per-thread reentrancy count and only
 * then releases the Monitor. When a thread holding lock A takes lock B, the edge A→B is stored
 * with the current stack trace. If B is already known, directly or through a chain, to come before
 * A, the stack traces along that chain and the current one are written to text files. All three
 * tables are static, shared by every thread, and guarded by s_SyncObj.
 */
namespace Gardezo.Platform;

using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;

/// <summary>
/// Deadlock detection 
/// </summary>
/// <remarks> 
/// Implementation of the same methods as Monitor class in order to detect 
/// deadlocks based on watching the orders of Monitors enter/exit.
/// </remarks> 
internal class DeadlockDetectionMonitor
{
    /// <summary>
    /// For each lock, a table mapping every lock later taken while it was held to the stack trace
    /// captured when that ordering was first seen.
    /// </summary>
    private static Hashtable s_hashLocksStack = new Hashtable(256, new RefComparer());
    /// <summary>
    /// Ordering graph: for each lock, the list of locks acquired while it was held, in first-seen
    /// order; CheckAlreadyLockedBy walks it depth first.
    /// </summary>
    private static Hashtable s_hashLocksToOrder = new Hashtable(256, new RefComparer());
    /// <summary>
    /// For each thread, the locks it currently holds mapped to reentrancy counts.
    /// </summary>
    private static Hashtable s_hashThreadsToLocks = new Hashtable(256, new RefComparer());
    private static object s_SyncObj = new object();

    public static void Enter(object obj)
    {
        // The real lock is taken before anything is recorded, so the history contains only
        // acquisitions that succeeded.
        Monitor.Enter(obj);
        UpdateOnLock(obj);
    }

    public static void Exit(object obj)
    {
        lock (s_SyncObj)
        {
            Hashtable hashLocksCounter = (Hashtable)s_hashThreadsToLocks[Thread.CurrentThread];
            if (hashLocksCounter.Contains(obj))
            {
                hashLocksCounter[obj] = ((int)hashLocksCounter[obj]) - 1;
                // Removing the entry at zero makes the thread's next acquisition of obj count as a
                // new one, so it is checked against the ordering graph again.
                if (((int)hashLocksCounter[obj]) == 0)
                {
                    hashLocksCounter.Remove(obj);
                }
            }
        }
        Monitor.Exit(obj);
    }

    public static bool TryEnter(object obj)
    {
        bool bRes = Monitor.TryEnter(obj);
        if (bRes)
            UpdateOnLock(obj);
        return bRes;
    }

    public static bool TryEnter(object obj, int millisecondsTimeout)
    {
        bool bRes = Monitor.TryEnter(obj, millisecondsTimeout);
        if (bRes)
            UpdateOnLock(obj);
        return bRes;
    }

    public static bool TryEnter(object obj, TimeSpan timeout)
    {
        bool bRes = Monitor.TryEnter(obj, timeout);
        if (bRes)
            UpdateOnLock(obj);
        return bRes;
    }

    /// <summary>
    /// Depth-first search that returns true if checkedo appears among the locks ever taken while
    /// obj was held, or transitively after any of them. On a hit, each recursion frame writes the
    /// stored trace of the edge it followed to a file named from its level, so the reversed chain
    /// is saved from the innermost edge outward.
    /// </summary>
    private static bool CheckAlreadyLockedBy(int level, object checkedo, object obj)
    {
        ArrayList aList = (ArrayList)s_hashLocksToOrder[obj];
        if (aList != null)
        {
            if (aList.Contains(checkedo))
            {
                SaveStackTraceToFile(level + "_", (StackTrace)((Hashtable)s_hashLocksStack[obj])[checkedo]);
                return true;
            }
            for (int i = 0; i < aList.Count; ++i)
            {
                if (CheckAlreadyLockedBy(level + 1, checkedo, aList[i]))
                {
                    SaveStackTraceToFile(level + "_", (StackTrace)((Hashtable)s_hashLocksStack[obj])[aList[i]]);
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Writes each frame's method, file and line, indenting two more spaces per frame. The file is
    /// created in the current directory as prefix + DateTime.Now.Ticks + ".txt", and
    /// FileMode.Create overwrites an existing file of that name.
    /// </summary>
    private static void SaveStackTraceToFile(string fileName, StackTrace st)
    {
        FileStream fs = new FileStream(fileName + DateTime.Now.Ticks + ".txt", FileMode.Create,
            FileAccess.Write, FileShare.Read, 4096, false);
        StreamWriter writer = new StreamWriter(fs);
        string strIntendSpace = "";
        for (int i = 0; i < st.FrameCount; ++i)
        {
            StackFrame sf = st.GetFrame(i);
            writer.WriteLine();
            writer.WriteLine(strIntendSpace + " Method: {0}", sf.GetMethod());
            writer.WriteLine(strIntendSpace + " File: {0}", sf.GetFileName());
            writer.WriteLine(strIntendSpace + " Line Number: {0}", sf.GetFileLineNumber());
            strIntendSpace += "  ";
        }
        writer.Close();
        fs.Close();
    }

    /// <summary>
    /// Runs after the Monitor is held. A re-entry only raises the count. A first acquisition of obj
    /// is checked against every other lock the thread holds: if obj is already known to precede one
    /// of them, the current stack is saved and checking stops; otherwise the edge o→obj is recorded
    /// once, with its first stack trace.
    /// </summary>
    private static void UpdateOnLock(object obj)
    {
        lock (s_SyncObj)
        {
            if (!s_hashThreadsToLocks.Contains(Thread.CurrentThread))
            {
                s_hashThreadsToLocks.Add(Thread.CurrentThread, new Hashtable());
            }
            Hashtable hashLocksCounter = (Hashtable)s_hashThreadsToLocks[Thread.CurrentThread];
            if (!hashLocksCounter.Contains(obj))
            {
                hashLocksCounter.Add(obj, 1);
                if (!s_hashLocksToOrder.Contains(obj))
                {
                    // Entries are created on a lock's first acquisition and are never removed, so
                    // every lock a thread holds already has both.
                    s_hashLocksToOrder.Add(obj, new ArrayList());
                    s_hashLocksStack.Add(obj, new Hashtable());
                }
                int levels = 0;
                foreach (object o in hashLocksCounter.Keys)
                {
                    ++levels;
                    if (o != obj)
                    {
                        int level = 0;
                        // level is always 0 here, so the current trace goes to a file prefixed 0_,
                        // while the chain's traces use 1_ and deeper.
                        if (CheckAlreadyLockedBy(level + 1, o, obj))
                        {
                            SaveStackTraceToFile(level + "_", new StackTrace(true));
                            break;
                        }
                        if (!((Hashtable)s_hashLocksStack[o]).Contains(obj))
                        {
                            ((ArrayList)s_hashLocksToOrder[o]).Add(obj);
                            ((Hashtable)s_hashLocksStack[o]).Add(obj, new StackTrace(true));
                        }
                    }
                }
            }
            else
            {
                hashLocksCounter[obj] = ((int)hashLocksCounter[obj]) + 1;
            }
        }
    }

    /// <summary>
    /// Compares keys by reference identity, so two distinct lock objects stay separate even if
    /// their type overrides Equals.
    /// </summary>
    private class RefComparer : IEqualityComparer
    {
        bool IEqualityComparer.Equals(object obj1, object obj2)
        {
            return obj1 == obj2;
        }

        int IEqualityComparer.GetHashCode(object obj)
        {
            return obj.GetHashCode();
        }
    }
}
