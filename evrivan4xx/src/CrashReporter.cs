using System;
using System.Text;


/// <summary>
/// Abstract class for reporting crashes
/// </summary>
internal abstract class CrashReporter
{
    /// <summary>
    /// The method which actually submits the report
    /// </summary>
    /// <param name="str">formed report text</param>
    protected abstract void Submit(string str);

    /// <summary>
    ///  Method logs uncatched exceptions 
    /// </summary>
    public virtual void RegisterHandlers()
    {
        // Logs uncatched exceptions
        AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);
    }

    /// <summary>
    /// The method is responsible for forming report text for given exception and submitting it
    /// </summary>
    /// <param name="exc">rised exception</param>
    public void ReportException(Exception exc)
    {
        // The report contains the agent name, the exception type, message and stack trace, and at
        // most one inner exception.
        StringBuilder sb = new StringBuilder();

        sb.AppendLine(StringTable.Get(29843) + ClientConstants.AgentName + StringTable.Get(29862));
        sb.AppendLine();
        sb.AppendLine(String.Format(StringTable.Get(29828), exc.GetType()));
        sb.AppendLine(StringTable.Get(29879) + exc.Message);
        sb.AppendLine(StringTable.Get(29880) + exc.StackTrace);

        // Only the direct inner exception is added. It is formatted through its ToString, which
        // includes any deeper inner exceptions.
        if (exc.InnerException != null)
            sb.AppendLine(String.Format(StringTable.Get(29889), exc.InnerException));

        Submit(sb.ToString());
    }

    void OnUnhandledException(object o, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception. A non-Exception object makes this cast throw
        // inside the handler.
        ReportException((Exception)e.ExceptionObject);
    }
}
