/*
 * Reads a text log file and turns matching lines into LogEntry objects, newest first.
 * LoadLogEntries reads the whole file, walks its lines from last to first and parses a
 * fixed-position timestamp and level, a bracketed thread and the message. Lines loads on first
 * use, caches the result in _oLines and filters it by minimum level.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace Bratevik.Logging.LogFileReader
{
    public class LogFile
    {

        private string _sLogFilePath = "";
        private string _sKey = "";
        private List<LogEntry> _oLines = new List<LogEntry>();

        public LogFile(string sLogFilePath)
            : this(sLogFilePath, "")
        {
        }


        public LogFile(string sLogFilePath, string sKey)
        {
            _sLogFilePath = sLogFilePath;
            _sKey = sKey;
        }

        /// <summary>
        /// An empty cache triggers a read, so a file yielding no entries is read again on every
        /// call. For All the cached list itself is returned, not a copy; otherwise a new list keeps
        /// entries whose level compares at or above iMinLevel.
        /// </summary>
        public List<LogEntry> Lines(LogLevelEnum iMinLevel)
        {
            if (_oLines.Count == 0)
            {
                LoadLogEntries(_sKey);
            }
            if (iMinLevel == LogLevelEnum.All)
            {
                return _oLines;
            }
            else
            {
                List<LogEntry> _oFilteredList = new List<LogEntry>();
                foreach (LogEntry _logEntry in _oLines)
                {
                    if (_logEntry.LogLevel >= iMinLevel)
                    {
                        _oFilteredList.Add(_logEntry);
                    }
                }
                return _oFilteredList;
            }

        }

        public void LoadLogEntries(string sKey)
        {
            string _sLine = "";
            try
            {
                string _sText = "";
                // A non-empty key is wrapped in brackets, so "db" becomes "[db]", and only lines
                // containing that bracketed text are kept.
                if (sKey.Length > 0)
                {
                    if (!sKey.StartsWith("["))
                    {
                        sKey = "[" + sKey;
                    }
                    if (!sKey.EndsWith("]"))
                    {
                        sKey = sKey + "]";
                    }
                }

                // FileShare.ReadWrite lets the file be opened while another process still writes
                // to it.
                using (var fs = new FileStream(_sLogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (var sr = new StreamReader(fs))
                    {
                        _sText = sr.ReadToEnd();
                    }
                }
                string[] _lines;
                _lines = _sText.Split('\n');
                _oLines.Clear();

                LogEntry _oLogEntry = null;
                string _sThread = "";
                string _sMessage = "";

                // Walking backwards stores the file's last line first; splitting on '\n' can leave
                // a trailing '\r', which the message Trim removes.
                for (int _ii = _lines.Length - 1; _ii >= 0; _ii--)
                {
                    _sLine = _lines[_ii];
                    if (_sLine.Length > 0)
                    {
                        if (sKey.Length == 0 || _sLine.Contains(sKey))
                        {
                            try
                            {
                                // The thread runs from the first '[' through the next ']', and the
                                // message is everything after the first "] -".
                                _sThread = _sLine.Substring(_sLine.IndexOf("["));
                                _sThread = _sThread.Substring(0, _sThread.IndexOf("]") + 1);
                                _sMessage = _sLine.Substring(_sLine.IndexOf("] -") + "] -".Length).Trim();
                                // Fixed positions expect "yyyy-MM-dd HH:mm:ss,fff LEVEL": year at
                                // 0, month 5, day 8, hour 11, minute 14, second 17, milliseconds
                                // 20-22 and a six-character level from 24; a line that does not
                                // fit throws and is skipped.
                                _oLogEntry = new LogEntry(
                                    new DateTime(
                                        Convert.ToInt32(_sLine.Substring(0, 4)),
                                        Convert.ToInt32(_sLine.Substring(5, 2)),
                                        Convert.ToInt32(_sLine.Substring(8, 2)),
                                        Convert.ToInt32(_sLine.Substring(11, 2)),
                                        Convert.ToInt32(_sLine.Substring(14, 2)),
                                        Convert.ToInt32(_sLine.Substring(17, 2)),
                                        Convert.ToInt32(_sLine.Substring(20, 3)),
                                        DateTimeKind.Utc),
                                    _sLine.Substring(24, 6), // Level
                                    _sMessage, // Message
                                    _sThread, // ThreadInfo
                                    sKey
                                );
                                _oLines.Add(_oLogEntry);
                            }
                            catch (Exception)
                            {
                                // ignore parsing errors
                            }
                        }
                    }
                }
            }
            catch (Exception oException)
            {
                // Catch all to prevent log viewer from crashing
                _oLines.Add(new LogEntry(DateTime.UtcNow, "FATAL", "Unable to parse logfile entry: " + _sLine + " " + oException.Message, "N/A", "Error"));
            }
        }
    }
}
