using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DalmeNo
{
  public enum LogLevel : int
  {
    Warning = 0,
    Info = 1,
    Debug = 2,
    Verbose = 3
  }

  public class Log
  {
    protected static Int32 LineNo = 0;
    protected static readonly Int32 HISTORY_COUNT = 5;
    protected static readonly String LOG_NAME = "cacheLogs";
    protected static readonly String LOG_EXT = ".txt";

    protected static StreamWriter logStream = null;
    // Keeping a reference to the filestream to be able to force an IO flush.
    protected static FileStream fileStream = null;
    protected static LogLevel LoggingLevel = LogLevel.Debug;

    // Location for the log file, if it exists.
    protected static String LogPath = "";

    // Lock object used to serialize accesses to the log file and streams (recreations, etc).
    protected static Object lockObj = new System.Object();

    /// <summary>
    /// Any failure leaves logging off (logStream null) but still stores the level.
    /// </summary>
    public static void InitializeLogger(String folderPath, LogLevel level)
    {
      try
      {
        // Flush and close any existing file in case we were called to reroute the logging.
        if (logStream != null)
        {
          // Possible hazard with messages being written outside the stream (StreamWriter object) boundaries.
          lock (lockObj)
          {
            logStream.Close();
          }
        }

        // Verify that the folder path ends with a backslash (actually only for base directory source).
        if (!folderPath.EndsWith("\\"))
        {
          folderPath += "\\";
        }

        LogPath = folderPath + LOG_NAME + LOG_EXT;

        // Move the log of a previous run into the history files.
        CreateFileHistory(folderPath);

        // The previous log has been copied into history first, so truncating it loses nothing.
        fileStream = new FileStream(LogPath, File.Exists(LogPath) ? FileMode.Truncate : FileMode.Create, FileAccess.Write);
        logStream = new StreamWriter(fileStream, Encoding.ASCII, 1024);
      }
      catch
      {
        if (logStream != null)
        {
          lock (lockObj)
          {
            logStream.Close();
          }
          logStream = null;
        }
      }

      // Store level on global.
      LoggingLevel = level;
    }

    /// <summary>
    /// Create the file history for the log files.  By default, it will keep up to HISTORY_COUNT log 
    /// history files (like cacheLogs1.txt ... cacheLogs5.txt).
    /// </summary>
    private static void CreateFileHistory(String folderPath)
    {
      String logFile = folderPath + LOG_NAME + LOG_EXT;

      if (File.Exists(logFile))
      {
        String histFile = "";

        // Move each on to the next one.
        for (Int32 index = HISTORY_COUNT - 1; index > 0; index--)
        {
          histFile = GetHistoryFile(folderPath, index);
          String rolloverName = GetHistoryFile(folderPath, index + 1);
          if (File.Exists(histFile))
          {
            File.Copy(histFile, rolloverName, true);
          }
        }

        // Copy the current one onto the first one.
        if (!String.IsNullOrEmpty(histFile))
        {
          File.Copy(logFile, histFile, true);
        }
      }
    }

    /// <summary>
    /// Get the properly formatted name of a specific history count.  One is the most recent and
    /// higher numbers are less recent.
    /// </summary>
    private static String GetHistoryFile(String folderPath, Int32 count)
    {
      return folderPath + LOG_NAME + count.ToString() + LOG_EXT;
    }

    public static void UninitializeLogger()
    {
      if (logStream == null)
        return;

      // Possible hazard with messages being written outside the stream (StreamWriter object) boundaries.
      lock (lockObj)
      {
        logStream.Close();
        fileStream.Close();
      }

      logStream = null;
      fileStream = null;
    }

    /// <summary>
    /// Write a formatted line to the log output stream.  When the log file has become too big,
    /// the current stream is closed, the file is moved into the history and a new stream is created.
    /// </summary>
    private static void DumpText(LogLevel level, String ownerId, String text)
    {
      // Rotate the log files if the files has become too big.
      try
      {
        // Try rolling the logs every 100 entries.
        if ((LineNo++ % 100) == 0)
        {
          try
          {
            FileInfo fileInfo = new FileInfo(LogPath);
            // Rolls over past 30 MB (31457280 bytes).
            if (fileInfo.Length > 31457280)
            {
              lock (lockObj)
              {
                logStream.Close();
                if (fileStream != null)
                  fileStream.Close();

                fileStream = null;
                CreateFileHistory(Path.GetDirectoryName(LogPath) + "\\");
                fileStream = new FileStream(LogPath, FileMode.Truncate, FileAccess.Write);
                logStream = new StreamWriter(fileStream, Encoding.ASCII, 1024);
              }
            }
          }
          // Ignore... We'll try next time - If keep running wich is noy, next time also goes good...:)
          catch (Exception) { }
        }

        // Possible hazard with messages being written outside the stream (StreamWriter object) boundaries.
        lock (lockObj)
        {
          DateTime date = DateTime.Now;
          // Milliseconds are zero-padded to three digits, so 5 ms prints as ".005".
          logStream.WriteLine("{0:dd/MM/yyyy} {0:HH:mm:ss}.{4:000}\t{1,-6}\t{2,-12}\t{3}", date, level.ToString(), ownerId, text, date.Millisecond);
          logStream.Flush();
        }
      }
      catch { }
      // Ignore (this is just debug).
    }

    public static void Warning(String ownerId, String text)
    {
      if (logStream == null)
        return;

      DumpText(LogLevel.Warning, ownerId, text);
    }

    public static void WarningFormat(String ownerId, String strTemplate, params object[] objects)
    {
      if (logStream == null)
        return;

      String formated = String.Format(strTemplate, objects);
      DumpText(LogLevel.Warning, ownerId, formated);
    }

    public static void Info(String ownerId, String text)
    {
      if (logStream == null)
        return;

      if (LoggingLevel >= LogLevel.Info)
      {
        DumpText(LogLevel.Info, ownerId, text);
      }
    }

    public static void InfoFormat(String ownerId, String strTemplate, params object[] objects)
    {
      if (logStream == null)
        return;

      if (LoggingLevel >= LogLevel.Info)
      {
        String formated = String.Format(strTemplate, objects);
        DumpText(LogLevel.Info, ownerId, formated);
      }
    }

    public static void Debug(String ownerId, String text)
    {
      if (logStream == null)
        return;

      if (LoggingLevel >= LogLevel.Debug)
      {
        DumpText(LogLevel.Debug, ownerId, text);
      }
    }

    public static void DebugFormat(String ownerId, String strTemplate, params object[] objects)
    {
      if (logStream == null)
        return;

      if (LoggingLevel >= LogLevel.Debug)
      {
        String formated = String.Format(strTemplate, objects);
        DumpText(LogLevel.Debug, ownerId, formated);
      }
    }
  }
}
