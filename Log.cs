/*
 * Writes tab-separated text lines to one file and tagged binary records to a second file, both
 * held in static fields shared by every caller. InitializeLoggingPath must run first: until it
 * opens the text writer, LogInfo and LogInfoID return without writing, and LogData2 also needs
 * enableLogData set. On each hundredth value of the shared line counter, a size check restarts the
 * text file past 30 MB or empties the data file past 60 MB. The three write methods swallow their
 * own exceptions.
 */
using System.Diagnostics;

using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Collections;
using System.Threading;





public enum LogLevel {Error = 1, Warning = 2, Info = 3, };
public class Log {
  #region log members

  /// <summary>
  /// LogInfo prints this counter and advances it once per line, LogInfoID advances it without
  /// printing it, and LogData2 only reads it.
  /// </summary>
  protected static int lineNo = 0;
  protected static StreamWriter logFile = null;
  protected static FileStream logData2 = null;
  /// <summary>
  /// Serves here only as the lock object around text writes and writer replacement.
  /// </summary>
  protected static Hashtable logFiles = Hashtable.Synchronized(new Hashtable());

  protected static string debugPath = "";
  protected static string infoFileName = "";
  protected static string dataFileName = "";

  #endregion

  public static void InitializeLoggingPath(string path) {
    InitializeLoggingPath(path, "logs.txt", "datalogs2.txt");
  }

  /// <summary>
  /// Paths are joined with a backslash. A null or empty data file name leaves the data stream as it
  /// was, as WPADWrapper does.
  /// </summary>
  public static void InitializeLoggingPath(string folderPath, string _infoFileName, string _dataFileName) {
    infoFileName = _infoFileName;
    dataFileName = _dataFileName;
    debugPath = folderPath;
    if (logFile != null) {
      lock (logFile) {
        logFile.Close();
      }
    }
    // Opening a StreamWriter by path overwrites an existing file, so each initialization starts
    // the text log empty.
    logFile = new StreamWriter(folderPath + "\\" + infoFileName);
    if (!String.IsNullOrEmpty(dataFileName)) {
      try {
        if (logData2 != null) {
          lock(logData2) {
            logData2.Close();
          }
        }
        FileInfo f = new FileInfo(folderPath + "\\" + dataFileName);
        // An existing file is written from its end, so new records follow the old ones.
        logData2 = new FileStream(folderPath + "\\" + dataFileName, f.Exists ? FileMode.Open : FileMode.CreateNew);
        logData2.Seek(0, SeekOrigin.End);
      }
      catch(Exception ex) {
        // The text writer is already open at this point, so the failure is recorded there.
        LogInfo(LogLevel.Error, "ERROR initializing datalog2, {0}, {1}", ex.Message, ex.StackTrace);
      }
    }
  }

  public static void UnInitializeLogging() {
    if (logFile != null) {
      lock (logFile) {
        logFile.Close();
      }
    }
    if (logData2 != null) {
      lock(logData2) {
        logData2.Close();
      }
    }

  }

  /// <summary>
  /// The line carries the caller's id in place of the counter and thread id; level is not used by
  /// either text method.
  /// </summary>
  public static void LogInfoID(LogLevel level, string id, string template, params object[] objects) {
    if (logFile == null) return;

    try {
      // Truncate log file once it exceeds 30M
      if (lineNo++ % 100 == 0) {
        try {
          FileInfo f = new FileInfo(debugPath + "\\" + infoFileName);
          if (f.Length > 30 * 1024 * 1024) {
            lock (logFiles) {
              logFile.Close();
              // Reopening by path overwrites the file, so old lines are dropped rather than kept.
              logFile = new StreamWriter(debugPath + "\\" + infoFileName);
            }
          }
        }
        catch (Exception) {
        }
      }
      var bigmsg = string.Format(template, objects);
      // The lock that LogInfo and the rotation take, since they write and replace logFile.
      lock (logFiles) {
        logFile.WriteLine("{0}\t{1}\t{2}", DateTime.Now.ToString(), id, bigmsg);
        logFile.Flush();
      }
    }
    catch(Exception) {
    }
  }

  public static void LogInfo(LogLevel level, string template, params object[] objects) {
    if (logFile == null) return;

    try {
      // Truncate log file once it exceeds 30M
      FileInfo f = null;
      // The counter is checked here but advanced at the write, so numbering stays consecutive;
      // with lineNo at 200 the size check runs, the line prints as 200, and lineNo becomes 201.
      if (lineNo % 100 == 0) {
        try {
          f = new FileInfo(debugPath + "\\" + infoFileName);
          if (f.Length > 30 * 1024 * 1024) {
            lock (logFiles) {
              logFile.Close();
              logFile = new StreamWriter(debugPath + "\\" + infoFileName);
            }
          }
        }
        catch { }
      }
      var bigmsg = string.Format(template, objects);
      lock (logFiles) {
        logFile.WriteLine("{0}\t{1}\t{2}\t{3}", lineNo++, DateTime.Now.ToString(), Thread.CurrentThread.ManagedThreadId, bigmsg);
        logFile.Flush();
      }
    }
    catch (Exception) {
    }
  }

  public static bool enableLogData = false;
  public static void LogData2(string sessionID, byte[] data, int dataLen, string tag) {
    if (!Log.enableLogData) return;
    if (logData2 == null) return;
    try {
      // The check rate depends on text logging, since only the text methods advance lineNo.
      if (lineNo % 100 == 0) {
        try {
          FileInfo f = new FileInfo(debugPath + "\\" + dataFileName);
          if (f.Length > 60 * 1024 * 1024) {
            lock (logData2)
            {
              logData2.SetLength(0);
            }
          }
        }
        catch { }
      }
      
      // Each record is two CRLFs, "***", the session and tag, then " |", followed by the first
      // dataLen bytes of data and a closing CRLF.
      byte[] msg = ASCIIEncoding.ASCII.GetBytes(string.Format("\r\n\r\n***{0} {1} |", sessionID, tag));
      lock (logData2) {
        logData2.Write(msg, 0, msg.Length);
        logData2.Write(data, 0, dataLen);
        logData2.WriteByte(13);
        logData2.WriteByte(10);
        logData2.Flush();
      }
    }
    catch (Exception) {
    }
  }
}
