/*
 * Writes lines to one log file for the whole process, with writes serialized by a single lock.
 * SetLogFile stores the path and format options, and StartLogging then creates the folder, writes
 * the header and arms the footer. Lines logged before that are dropped. Exceptions are logged as
 * their type, message and an indented stack trace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace FMUDataModel
{
    /// <summary>
    /// Application log shared by the libraries. Nothing is written until StartLogging is called;
    /// the file is the folder plus the base name, the optional suffix and "." plus the extension.
    /// </summary>
    public static class Logger
    {
        public enum Severity
        {
            /// <summary>
            /// INFORM_ONCE writes a given message text at most once per process.
            /// </summary>
            INFORM_ONCE,
            Warning,
            Info,
            Error
        }

        private static readonly object _lock = new object();
        private static readonly HashSet<string> _informedOnce = new HashSet<string>();
        private static string _logFilePath;
        private static string _header;
        private static string _footer;
        /// <summary>
        /// These defaults apply when SetLogFile is never called: timestamps on, thread ids off,
        /// append mode and a four-space indent.
        /// </summary>
        private static bool _timeStamp = true;
        private static bool _threadId;
        private static bool _append = true;
        private static string _indent = "    ";
        private static bool _started;

        public static void SetLogFile(string logFolder, string baseName, string nameSuffix, string extension,
            string header, string footer, bool timeStamp, bool threadId, bool append, string indent)
        {
            lock (_lock)
            {
                // This is plain concatenation, so the folder must end with a separator: "logs\" +
                // "run" + null + "." + "txt" gives "logs\run.txt".
                _logFilePath = logFolder + baseName + (nameSuffix ?? "") + "." + extension;
                _header = header;
                _footer = footer;
                _timeStamp = timeStamp;
                _threadId = threadId;
                _append = append;
                _indent = indent ?? "";
            }
        }

        public static void StartLogging()
        {
            lock (_lock)
            {
                // The body runs once, and a second call or a call before SetLogFile does nothing.
                if (_started || _logFilePath == null)
                {
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath));
                if (!_append)
                {
                    // When not appending, earlier content is cleared before the header is written.
                    File.WriteAllText(_logFilePath, "");
                }
                _started = true;
                if (_header != null)
                {
                    File.AppendAllText(_logFilePath, _header + Environment.NewLine);
                }
                if (_footer != null)
                {
                    // The handler is registered only once, because _started blocks later calls.
                    // The footer is read at exit, so a later SetLogFile changes it.
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => Write(_footer);
                }
            }
        }

        public static void Log(string message)
        {
            Log(message, Severity.Info);
        }

        public static void Log(string message, Severity severity)
        {
            if (severity == Severity.INFORM_ONCE)
            {
                lock (_lock)
                {
                    // The message is recorded even before logging starts, so an early INFORM_ONCE
                    // call suppresses that text for the rest of the process.
                    if (!_informedOnce.Add(message))
                    {
                        return;
                    }
                }
            }
            // The prefix is a millisecond timestamp, then "[5] " when thread ids are on, then the
            // severity name and a colon, such as "Info: ".
            string prefix = (_timeStamp ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " : "") +
                (_threadId ? "[" + Thread.CurrentThread.ManagedThreadId + "] " : "") + severity + ": ";
            Write(prefix + message);
        }

        public static void Log(Exception exception)
        {
            if (exception == null)
            {
                return;
            }
            // Each stack-trace line starts on its own line behind the indent.
            Log(exception.GetType().Name + ": " + exception.Message + Environment.NewLine + _indent +
                (exception.StackTrace ?? "").Replace(Environment.NewLine, Environment.NewLine + _indent), Severity.Error);
        }

        private static void Write(string line)
        {
            lock (_lock)
            {
                if (!_started)
                {
                    return;
                }
                try
                {
                    // Only IOException is swallowed, so a locked file loses the line while other
                    // exceptions reach the caller.
                    File.AppendAllText(_logFilePath, line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
