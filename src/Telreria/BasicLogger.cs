/*
 * Writes timestamped lines to a per-name log file under a log folder, echoing each line to the
 * console, and keeps the folder in check by renaming the live file once it grows too large or too
 * old, gzipping renamed files after a while and deleting old archives. The constructor fixes the
 * file paths and runs RotateLogs once. Log then filters by level and, on every 101st call,
 * re-checks size and age under a static lock. The level, rotation counter and lock are static, so
 * every instance shares them. CompressOlderLogs and DeleteOlderLogs run only when a caller invokes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;

namespace Telreria
{
    public class BasicLogger
    {
        public static LogLevels DefaultLogLevel = LogLevels.Info;
        public static int DaysToKeepLogsCompressed = 180;
        public static int DaysToKeepLogsUncompressed = 7 ;
        public static int MaxLogFileSize = 1000000 * 100;   // 100MB
        /// <summary>
        /// RotationCheckCount starts at RotationCheckMax, so the very first Log call with tryRotate
        /// performs a size and age check; after that one check happens per 101 calls.
        /// </summary>
        private static int RotationCheckMax = 100;
        private static int RotationCheckCount = RotationCheckMax;

        /// <summary>
        /// Folder of the executing assembly; a null directory makes the static initialiser throw,
        /// so the type cannot be used at all.
        /// </summary>
        public static readonly string ProgramRoot = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) 
            ?? throw new Exception("Could not find Program Root Folder.");

        public static string LogRootDefault = Path.Combine(ProgramRoot!, "Logs");
        private string LogRoot;
        private readonly string LogFilePrefix;
        private readonly string LogFilePathPrefix;
        private readonly string LogFilePath;
        /// <summary>
        /// Static, so each constructor call overwrites the level for every existing logger.
        /// </summary>
        public static LogLevels CurrentLogLevel = LogLevels.Info;
        public enum LogLevels
        {
            Unspecified,
            Verbose, 
            Trace, 
            Debug, 
            Info,
            Warning, 
            Error, 
            Fatal
        }
        /// <summary>
        /// One lock for all instances; it guards the rotation counter and the file access done
        /// through Log and GetLogContents.
        /// </summary>
        static object log_lock = new object();

        /// <summary>
        /// Case-insensitive, e.g. "WARNING" gives Warning; any unrecognised text gives Unspecified,
        /// which Log later treats as Info.
        /// </summary>
        public static LogLevels LogLevelFromString(string value)
        {
            switch (value.ToLower())
            {
                case ("verbose"): return LogLevels.Verbose;
                case ("trace"): return LogLevels.Trace;
                case ("debug"): return LogLevels.Debug;
                case ("info"):  return LogLevels.Info;
                case ("warning"): return LogLevels.Warning;
                case ("error"): return LogLevels.Error;
                case ("fatal"): return LogLevels.Fatal;
                default: return LogLevels.Unspecified;
            }
        }
        private bool LogToConsole = true;
        public BasicLogger(string logName = "TelreriaApplication",
                           LogLevels logLevel = LogLevels.Info,
                           string logRoot = "",
                           bool logToConsole = true)
        {
            CurrentLogLevel = logLevel;
            LogFilePrefix = logName;
            LogToConsole = logToConsole;

            // A blank or whitespace-only logRoot selects the Logs folder next to the assembly.
            LogRoot = String.IsNullOrWhiteSpace(logRoot) ? LogRootDefault : logRoot;

            LogFilePathPrefix = Path.Combine(LogRoot, LogFilePrefix);
            // e.g. logName "TelreriaApplication" gives <LogRoot>/TelreriaApplication.log; renamed
            // copies reuse LogFilePathPrefix with a time mark inserted.
            LogFilePath = LogFilePathPrefix + ".log";
            RotateLogs();
        }

        public void DeleteLogFile()
        {
            if (File.Exists(LogFilePath))
                File.Delete(LogFilePath);
        }

        private void CheckCreateLoggingDirectory()
        {
            if (!Directory.Exists(LogRoot))
            {
                Directory.CreateDirectory(LogRoot);
            }
        }

        /// <summary>
        /// Writes the file's contents as gzip to newPath, or to path itself when newPath is blank,
        /// with ".gz" appended, then by default removes the original; e.g. "app.X.log" becomes
        /// "app.X.log.gz".
        /// </summary>
        private void GZipFile(string path, string newPath = "", bool deleteOriginal = true)
        {
            if (String.IsNullOrWhiteSpace(newPath))
                newPath = path;

            using var sIn = File.OpenRead(path);
            using var sOut = File.OpenWrite(newPath + ".gz");
            using var cs = new GZipStream(sOut, CompressionMode.Compress);

            sIn.CopyTo(cs);
            // Closing the GZipStream first writes out its remaining compressed data before the
            // output file closes, and the input is closed before the delete below, since the using
            // declarations would otherwise keep it open until the method ends.
            cs.Close();
            sOut.Close();
            sIn.Close();

            if (deleteOriginal)
                File.Delete(path);
        }

        private DateTime GetFileCreation(string path)
        {
            return File.GetCreationTime(path);
        }
        private string GetDateMark()
        {
            return DateTime.Now.ToString("yyyyMMdd-HHmmss");
        }

        private bool IsLogTooBig()
        {
            // Strict greater-than: a file of exactly MaxLogFileSize bytes is not rotated.
            return new FileInfo(LogFilePath).Length > MaxLogFileSize;
        }
        private bool IsLogOld()
        {
            // Age uses the file's creation time, not its last write, so with the default of 7 days
            // a file created more than 7 days ago counts as old however recently it was written.
            return GetFileCreation(LogFilePath) < DateTime.Now.AddDays(-DaysToKeepLogsUncompressed);
        }
        /// <summary>
        /// Between true results the counter runs from 0 up to 101: after a reset, calls raise it to
        /// 1..100 and return false, and the next one exceeds RotationCheckMax. It is called only
        /// from Log inside log_lock, which keeps the static counter consistent across threads.
        /// </summary>
        private bool IsLogCheckDue()
        {
            RotationCheckCount++;
            if (RotationCheckCount > RotationCheckMax)
            {
                RotationCheckCount = 0;
                return true;
            }

            return false;
        }
        private void MarkNewLog()
        {
            // WriteAllText overwrites, so this runs only when the live file is absent: the folder
            // is empty, or the file has just been moved away.
            File.WriteAllText(LogFilePath,
                "new log file started " + GetDateMark() + Environment.NewLine);
        }
        public void RotateLogs()
        {
            // An empty folder means there is no live log yet, so a header line is written and the
            // size and age checks are skipped.
            CheckCreateLoggingDirectory();

            if (Directory.EnumerateFiles(LogRoot).Count() == 0)
            {
                MarkNewLog();
                return;
            }

            // If the folder holds other files but the live log is missing, nothing is created
            // here; the first Log append creates the file without a header.
            if (File.Exists(LogFilePath))
            {

                if (IsLogTooBig() || IsLogOld())
                {
                    var dateMark = GetDateMark();
                    // e.g. <LogRoot>/TelreriaApplication.yyyyMMdd-HHmmss.log, the name shape
                    // CompressOlderLogs searches for.
                    var oldPath = LogFilePathPrefix + "." + dateMark + ".log";
                    File.Move(LogFilePath, oldPath);
                    File.Delete(LogFilePath);
                    // The new file's creation time is then set to now because IsLogOld reads
                    // creation time; if the old time stayed, the fresh file would count as old and
                    // be rotated again at the next check.
                    MarkNewLog();
                    // there is a weird case of the creation time remains on the older file.
                    File.SetCreationTime(LogFilePath, DateTime.Now);
                }
            }
        }

        /// <summary>
        /// Picks names of the form prefix.&lt;anything&gt;.log, which is how RotateLogs names
        /// renamed files, and gzips those whose last write is older than
        /// DaysToKeepLogsUncompressed. Progress messages go through Log, which takes the lock
        /// itself and may run a rotation check.
        /// </summary>
        public void CompressOlderLogs()
        {
            var logs = Directory.EnumerateFiles(LogRoot, Path.GetFileName(LogFilePathPrefix) + ".*.log");

            var oldestDate = DateTime.Now.AddDays(-DaysToKeepLogsUncompressed);
            foreach (var log in logs)
            {
                if (File.GetLastWriteTime(log) < oldestDate)
                {
                    Log("Compressing " + log);

                    GZipFile(log);
                    Log("Compressed " + log);
                }
            }
        }
        /// <summary>
        /// Removes archives made by CompressOlderLogs; a .gz file's last write is its compression
        /// time, so the 180 default days count from compression, not from when the log was written.
        /// </summary>
        public void DeleteOlderLogs()
        {
            var logs = Directory.EnumerateFiles(LogRoot, Path.GetFileName(LogFilePathPrefix) + ".*.log.gz");
            var oldestDate = DateTime.Now.AddDays(-DaysToKeepLogsCompressed);
            foreach (var log in logs)
            {
                if (File.GetLastWriteTime(log) < oldestDate)
                {
                    Log("Deleting " + log);
                    File.Delete(log);
                    Log("Deleted " + log);
                }
            }
        }

        /// <summary>
        /// Only a missing file yields the placeholder text; other I/O errors reach the caller.
        /// </summary>
        public string GetLogContents()
        {
            lock (log_lock)
            {
                try
                {
                    return File.ReadAllText(LogFilePath);
                }
                catch (FileNotFoundException) { return "Log file is empty."; }
            }
        }
        /// <summary>
        /// Unspecified, for either the current level or the message, counts as Info. Lower levels
        /// return before the lock: with Warning set, Log("x") is Info and is dropped, while
        /// Log("x", LogLevels.Error) is written.
        /// </summary>
        public void Log(string message, LogLevels logLevel = LogLevels.Unspecified, bool tryRotate = true)
        {
            if (CurrentLogLevel == LogLevels.Unspecified)
                CurrentLogLevel = LogLevels.Info;

            if (logLevel == LogLevels.Unspecified)
                logLevel = LogLevels.Info;

            if (logLevel < CurrentLogLevel)
            {
                return;
            }
            // Any failure in rotation, console output or writing is caught and dropped, so Log
            // never throws and a failed write is simply lost.
            try
            {
                lock (log_lock)
                {
                    // With tryRotate false the counter is not touched, so such calls neither check
                    // nor move toward the next check.
                    if (tryRotate && IsLogCheckDue() && File.Exists(LogFilePath))
                    {
                        if (IsLogTooBig() || IsLogOld())
                        {
                            RotateLogs();
                        }
                    }
                    // Recreates the folder if it was removed after construction, since
                    // AppendAllText creates files but not directories.
                    CheckCreateLoggingDirectory();
                    if (LogToConsole)
                        Console.WriteLine($"{logLevel} : {message}");
                    // File lines carry a timestamp but no level; the console line above carries
                    // the level but no timestamp.
                    File.AppendAllText(LogFilePath, $"{DateTime.Now} - {message}{Environment.NewLine}");
                }

            }
            catch (Exception) {
            }
        }


    }
}
