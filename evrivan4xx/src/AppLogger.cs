using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

internal static class AppLogger
{
  public static DirectoryInfo LogDirectory
  {
    get
    {
      return Directory.CreateDirectory(Path.Combine(AppConfig.Current.TempDirectory, "Logs"));
    }
  }

  private static string ProcessName
  {
    get
    {
      return Path.GetFileName(Process.GetCurrentProcess().ProcessName);
    }
  }

  private static string GetLogFileName(DateTime now)
  {
    return Path.Combine(LogDirectory.FullName, $"{ProcessName}_{now.Year}_{now.Month}_{now.Day}.log");
  }

  public static event EventHandler<ItemListEventArgs> LogWritten;

  private static readonly object _SyncRoot;
  private static readonly List<ListItem> _Entries;

  static AppLogger()
  {
    _SyncRoot = new object();
    _Entries = new List<ListItem>();
    // Runs once on first use of the class, so cleanup happens only at startup and not daily
    // afterwards.
    DeleteOldLogFiles();
    StartLogEntryWrittenWatcher();
    LogLogStart();
  }

  private static void DeleteOldLogFiles()
  {
    if (!AppConfig.Current.RotateLogs.Value)
      return;

    try
    {
      // Clamped to at least one day so a zero or negative setting cannot delete today's file.
      var maxAgeDays = Math.Max(1, AppConfig.Current.LogMaxAgeDays.Value);
      LogDirectory.GetFiles()
          .Where(oldFile =>
          {
            var age = DateTime.Now - oldFile.LastWriteTime;
            // Duration makes future timestamps from clock changes count by their distance too.
            return age.Duration().TotalDays > maxAgeDays;
          })
          .ForEach(oldFile => oldFile.Delete());
    }
    catch (Exception ex)
    {
      EventLogger.Log(ex);
    }
  }

  private static void StartLogEntryWrittenWatcher()
  {
    try
    {
      // A background thread, so it never holds the process open; entries still buffered at exit
      // are lost.
      new Thread(WriteAccumulatedLogEntrysThread)
      {
        IsBackground = true
      }.Start();
    }
    catch (Exception ex)
    {
      EventLogger.Log(ex);
    }
  }

  private static void LogLogStart()
  {
    try
    {
      LogInfo("Log started - " + ClientConstants.AgentVersion);
    }
    catch (Exception ex)
    {
      EventLogger.Log(ex);
    }
  }

  private static void WriteAccumulatedLogEntrysThread()
  {
    while (true)
    {
      Thread.Sleep(1000);
      try
      {
        // Handlers run and the file is written while the buffer lock is held, so loggers block
        // until both finish.
        lock (_Entries)
        {
          // Inside a lock, continue still releases the lock before the next sleep.
          if (0 >= _Entries.Count)
            continue;
          var eventHandler = LogWritten;
          if (eventHandler != null)
          {
            eventHandler(null, new ItemListEventArgs(_Entries.ToArray()));
          }
          SaveLogEntry();
          // Cleared even when logging to file is disabled, so the buffer cannot grow without
          // bound.
          _Entries.Clear();
        }
      }
      catch (Exception ex)
      {
        FileLogWriter.Instance.ReportException(ex);
      }
    }
  }

  static void SaveLogEntry()
  {
    try
    {
      if (!AppConfig.Current.LogEnabled.Value)
      {
        return;
      }
      lock (_SyncRoot)
      {
        var logFileName = GetLogFileName(DateTime.Now);
        // One append per second; the file name uses the current date, so a batch spanning midnight
        // goes to the new day's file.
        File.AppendAllText(logFileName, string.Join(null, _Entries.Select(entry => $"{entry}{Environment.NewLine}")));
      }
    }
    catch
    {
    }
  }

  private static void Enqueue(ListItem entry)
  {
    EnqueueRange(new[] { entry });
  }

  public static void EnqueueRange(ListItem[] entries)
  {
    lock (_Entries)
    {
      // LogOnlyErrors is a level: 1 drops Debug, 2 keeps Warning and Error, any other value keeps
      // everything.
      const int logWithoutDebugMessages = 1;
      const int logOnlyWarningsAndErrors = 2;

      if (AppConfig.Current.LogOnlyErrors == logWithoutDebugMessages)
      {
        _Entries.AddRange(entries.Where(entry => entry.Level != LogLevel.Debug));
      }
      else if (AppConfig.Current.LogOnlyErrors == logOnlyWarningsAndErrors)
      {
        _Entries.AddRange(entries.Where(entry => entry.Level == LogLevel.Warning || entry.Level == LogLevel.Error));
      }
      else
      {
        _Entries.AddRange(entries);
      }
    }
  }

  public static ListItem[] RecentEntries
  {
    get
    {
      var logFileName = GetLogFileName(DateTime.Now);
      // Reads only the last 16384 bytes, so the first line may be cut and a UTF-8 character may be
      // split.
      var lastCharCount = 16384;
      var buffer = new byte[lastCharCount];
      var read = 0;

      lock (_SyncRoot)
      {
        // OpenOrCreate means the getter creates an empty file for today if none exists yet.
        using (FileStream sr = File.Open(logFileName, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
        {
          if (sr.Length > buffer.Length)
          {
            sr.Seek(-1 * buffer.Length, SeekOrigin.End);
          }
          read = sr.Read(buffer, 0, buffer.Length);
        }
      }

      var lines = new System.Text.UTF8Encoding().GetString(buffer, 0, read).SplitLines();

      if (lines == null || 1 > lines.Length)
      {
        return new ListItem[0];
      }

      //Continuation lines must be concatenated.
      var lineList = new List<string>();
      var newLine = lines.First();
      lines
          .Skip(1)
          .ForEach(line =>
          {
            // A line starting with a space begins a new entry; other lines are joined to the
            // previous one with CRLF.
            if (line.StartsWith(" "))
            {
              lineList.Add(newLine);
              newLine = line;
            }
            else
            {
              newLine += "\r\n" + line;
            }
          });

      lineList.Add(newLine);

      return lineList
          .Where(line => line != null)
          .Select(line => ListItem.Parse(line.Replace("<NL>", "\r\n")))
          .Where(logEntry => logEntry.IsEmpty == false)
          .ToArray();
    }
  }

  #region Log functions

  public static void LogDebug(string message)
  {
    Enqueue(new ListItem(LogLevel.Debug, message));
  }

  public static void LogError(string message)
  {
    try
    {
      // Errors also go to the event log; a failure there must not stop buffering the entry.
      EventLogger.WriteEntry(message);
    }
    catch
    {
    }
    Enqueue(new ListItem(LogLevel.Error, message));
  }

  public static void LogInfo(string message)
  {
    Enqueue(new ListItem(LogLevel.Information, message));
  }

  public static void LogWarning(string message)
  {
    Enqueue(new ListItem(LogLevel.Warning, message));
  }

  public static void LogVerbose(string message)
  {
  }

  #endregion
}
