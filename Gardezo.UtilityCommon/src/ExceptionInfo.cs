/*
 * Copies an exception's source, type name, message, target method name and stack trace into
 * strings, builds a linked chain of these objects for its inner exceptions, and renders the chain
 * as a labelled text report. Each read has its own try/catch, so one failing property gives an
 * empty string rather than stopping the others. ToString prints the deepest inner exception first
 * and the outermost last.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Gardezo.UtilityCommon
{
    // Handy class for formatting exception information as text.
    public class ExceptionInfo
    {
        /// <summary>
        /// ex must not be null, because its InnerException is read before anything else; the
        /// recursion builds one object per exception in the chain.
        /// </summary>
        public ExceptionInfo(Exception ex)
        {
            Ex = ex;
            if (ex.InnerException != null)
            {
                InnerExceptionInfo = new ExceptionInfo(ex.InnerException);
            }
            else
            {
                InnerExceptionInfo = null;
            }

            try
            {
                Source = ex.Source;
            }
            catch (Exception)
            {
                Source = "";
            }
            try
            {
                if (null != ex.GetType())
                {
                    Type = ex.GetType().FullName;
                }
                else
                {
                    Type = "Unknown";
                }
            }
            catch (Exception)
            {
                Type = "";
            }
            try
            {
                Message = ex.Message;
            }
            catch (Exception)
            {
                Message = "";
            }
            try
            {
                // TargetSite is null for an exception that was created but never thrown, and that
                // case stores Unknown.
                if (null != ex.TargetSite)
                {
                    TargetSite = ex.TargetSite.Name;
                }
                else
                {
                    TargetSite = "Unknown";
                }
            }
            catch (Exception)
            {
                TargetSite = "";
            }
            try
            {
                // For an exception that was never thrown, StackTrace is null, so this line throws
                // and the catch stores an empty string.
                StackTrace = ex.StackTrace.ToString();
            }
            catch (Exception)
            {
                StackTrace = "";
            }
        }

        public Exception Ex;
        public ExceptionInfo InnerExceptionInfo;
        public string Source;
        public string Type;
        public string Message;
        public string TargetSite;
        public string StackTrace;
        /// <summary>
        /// The constructor does not assign this; ToString adds its section only after a caller sets
        /// it to a non-null value.
        /// </summary>
        public string BlockingStackTrace;

        /// <summary>
        /// For an exception A wrapping B, the output is a newline, Inner Exception:, B's full
        /// report, Outer Exception:, then A's own fields, and the same nesting repeats at each
        /// level.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if (InnerExceptionInfo != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append("Inner Exception:");
                sb.Append(Environment.NewLine);
                sb.Append(InnerExceptionInfo.ToString());
                sb.Append(Environment.NewLine);
                sb.Append("Outer Exception:");
                sb.Append(Environment.NewLine);
            }

            // The labels are padded to equal width so the values line up in one column.
            sb.Append("Exception Source:      ");
            sb.Append(Source);
            sb.Append(Environment.NewLine);
            sb.Append("Exception Type:        ");
            sb.Append(Type);
            sb.Append(Environment.NewLine);
            sb.Append("Exception Message:     ");
            sb.Append(Message);
            sb.Append(Environment.NewLine);
            sb.Append("Exception Target Site: ");
            sb.Append(TargetSite);
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("---- Stack Trace ----");
            sb.Append(Environment.NewLine);
            sb.Append(StackTrace);
            if (BlockingStackTrace != null)
            {
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
                sb.Append("---- Blocking Stack Trace ----");
                sb.Append(Environment.NewLine);
                sb.Append(BlockingStackTrace);
            }

            return sb.ToString();
        }
    }
}
