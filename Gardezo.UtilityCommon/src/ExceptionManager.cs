/*
 * Catches unhandled exceptions from Windows Forms threads and the app domain, logs each to a text
 * file with an optional screenshot, raises the Exception event, and can show a dialog and restart
 * the program. Both handlers lead to HandleException, which builds one text form of the exception
 * and one time-based base name used for the log, the screenshot and the dialog's paths. The public
 * LogException overloads use the same writing path for explicit logging.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Gardezo.Platform;
using Gardezo.UtilityCommon;

namespace Gardezo.UtilityCommon;

public class ExceptionManager
{
  public event ExceptionEventHandler? Exception;
  public ExceptionManager(string appTitle, string logDirectory, bool useDefaultDialog, bool autoRestart) : this(appTitle, logDirectory, useDefaultDialog, autoRestart, true)
  {
    // empty
  }
  public ExceptionManager(string appTitle, string logDirectory, bool useDefaultDialog, bool autoRestart, bool handleExceptions)
  {
    m_appTitle = appTitle;
    m_logDirectory = logDirectory;
    m_useDefaultDialog = useDefaultDialog;
    m_autoRestart = autoRestart;
    if (handleExceptions)
    {
      Application.ThreadException += OnThreadException;
      AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
      // CatchException sends UI-thread exceptions to ThreadException rather than the app-domain
      // handler; Windows Forms throws if this is set after a window exists.
      Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
    }
  }

  public string AppTitle
  {
    get { return m_appTitle; }
    set { m_appTitle = value; }
  }
  public string LogDirectory
  {
    get { return m_logDirectory; }
    set { m_logDirectory = value; }
  }
  public bool UseDefaultDialog
  {
    get { return m_useDefaultDialog; }
    set { m_useDefaultDialog = value; }
  }
  public bool AutoRestart
  {
    get { return m_autoRestart; }
    set { m_autoRestart = value; }
  }

  public bool LogException(Exception e)
  {
    return LogException(e, true);
  }
  /// <summary>
  /// The base name comes from DateTimeFilename.Now and is joined to LogDirectory here, so the last
  /// overload gets a full path without extension.
  /// </summary>
  public bool LogException(Exception e, bool includeScreenCapture)
  {
    ExceptionInfo info = new ExceptionInfo(e);
    string log = info.ToString();
    string filename = DateTimeFilename.Now;
    return LogException(log, Path.Combine(m_logDirectory, filename), includeScreenCapture);
  }
  public bool LogException(string s, string filename)
  {
    return LogException(s, Path.Combine(m_logDirectory, filename), true);
  }
  /// <summary>
  /// ".txt" and ".png" are appended to filename. Returns false if either write fails, and a failed
  /// text write still attempts the screenshot.
  /// </summary>
  public bool LogException(string s, string filename, bool includeScreenCapture)
  {
    if (string.IsNullOrEmpty(filename))
    {
      return false;
    }
    bool success = true;
    try
    {
      Directory.CreateDirectory(m_logDirectory);
      using (FileStream fs = new FileStream(filename + ".txt", FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
      {
        using (StreamWriter sw = new StreamWriter(fs))
        {
          sw.WriteLine(s);
        }
      }
    }
    catch (Exception)
    {
      success = false;
    }
    if (includeScreenCapture)
    {
      try
      {
        ScreenCapture.Capture(filename + ".png", ImageFormat.Png);
      }
      catch (Exception)
      {
        success = false;
      }
    }
    return success;
  }

  private void OnThreadException(object sender, ThreadExceptionEventArgs e)
  {
    HandleException(e.Exception, false);
  }
  private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
  {
    HandleException((Exception)e.ExceptionObject, e.IsTerminating);
  }
  private void HandleException(Exception ex, bool isTerminating)
  {
    ExceptionInfo info = new ExceptionInfo(ex);
    string log = info.ToString();

    string filename = DateTimeFilename.Now;

    // Only the bare name is passed; the two-argument overload joins it with LogDirectory, matching
    // the paths given to the dialog below.
    LogException(log, filename);

    Exception?.Invoke(info, !isTerminating, log);

    if (m_useDefaultDialog)
    {
      ExceptionDialog.Show(m_appTitle, ex.Message, Path.Combine(m_logDirectory, filename + ".txt"), Path.Combine(m_logDirectory, filename + ".png"), isTerminating);
    }

    if (m_autoRestart)
    {
      try
      {
        // A new copy is started, with any start failure ignored, and then the current process is
        // killed anyway.
        Process.Start(Application.ExecutablePath);
      }
      catch (Exception)
      {
      }
      Process current = Process.GetCurrentProcess();
      current.Kill();
    }
  }

  private string m_appTitle;
  private string m_logDirectory;
  private bool m_useDefaultDialog;
  private bool m_autoRestart;
}
