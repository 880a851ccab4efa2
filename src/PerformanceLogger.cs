using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using log4net;
using System.ComponentModel.Composition;

namespace Bratevik.Logging
{
    /// <summary>
    /// Wraps log4net logging stuff in something a little simpler for typical usage. And also provides
    /// support for logging performance information. This can be used within a property or method
    /// to track the time spent executing code.
    /// Use via MEF - [Import(typeof(IPerformanceLogger))];
    /// </summary>
    [Export(typeof(IPerformanceLogger))]
    public class PerformanceLogger : IPerformanceLogger
    {
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private readonly ILog _logger;

        /// <summary>
        /// Empty constructor.
        /// </summary>
        public PerformanceLogger()
        {

        }

        /// <summary>
        /// Constructor to set the type that is in scope for the logger.
        /// </summary>
        /// <param name="callerType"></param>
        /// <param name="currentUser"></param>
        /// <param name="currentSession"></param>
        public PerformanceLogger(string callerType, string currentUser = null, string currentSession = null)
        {
            // Null or whitespace session and user become empty strings, so the formatted messages
            // can start with blanks that TrimStart later removes.
            CallerType = callerType;
            // A non-empty value is stored with its label and trailing dash, e.g. "abc" becomes
            // "SessionID: abc -", and it is written verbatim ahead of every message.
            CurrentSession = String.IsNullOrWhiteSpace(currentSession) ? "" : "SessionID: " + currentSession + " -";
            CurrentUser = String.IsNullOrWhiteSpace(currentUser) ? "" : "User: " + currentUser + " -";
        }

        /// <summary>
        /// Use this constructor in a web app
        /// </summary>
        /// <param name="currentUser"></param>
        /// <param name="currentSession"></param>
        public PerformanceLogger(string currentUser, string currentSession) : this("", currentUser, currentSession)
        {
        }

        /// <summary>
        /// Constructor where a third-party logger will be used (in unit tests, for example).
        /// </summary>
        /// <param name="callerType"></param>
        /// <param name="logger"></param>
        public PerformanceLogger(string callerType, ILog logger) : this(callerType, null, null)
        {
            // When set, this logger replaces Logger.UnderlyingLogger for every call, which lets
            // tests capture output.
            _logger = logger;
        }

        #region IPerformanceLogger members
        /// <summary>
        /// Set the caller type. Can be anything really, but would typically be the name of the class where your module is logging its message.
        /// Overriden by the callerType in Logd* calls.
        /// </summary>
        public string CallerType
        {
            get; set;
        }

        /// <summary>
        /// When using with web apps, be sure to call this constructor from within a HTTPContext object.
        /// </summary>
        public string CurrentSession
        {
            get; set;
        }

        /// <summary>
        /// When using with web apps, be sure to call this constructor from within a HTTPContext object.
        /// </summary>
        public string CurrentUser
        {
            get; set;
        }

        /// <summary>
        /// The Elapsed (or resolution) property in Stopwatch gives the resolution in 100 nanosecond units.
        /// Elapsed provides the time elapsed depending on the resolution of the timer in 100 nanosecond units.
        /// And, ElapsedMilliseconds provides the time elapsed in milliseconds irrespective of the resolution of the timer.
        /// </summary>
        public TimeSpan Elapsed
        {
            get
            {
                return _stopwatch.Elapsed;
            }
        }

        /// <summary>
        /// The Elapsed (or resolution) property in Stopwatch gives the resolution in 100 nanosecond units.
        /// Elapsed provides the time elapsed depending on the resolution of the timer in 100 nanosecond units.
        /// And, ElapsedMilliseconds provides the time elapsed in milliseconds irrespective of the resolution of the timer.
        /// </summary>
        public long ElapsedMilliseconds
        {
            get
            {
                return _stopwatch.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// Restarts the timer in case a timed interval needs to be reset within a routine.
        /// </summary>
        public void RestartTimer()
        {
            // Restart zeroes the count and keeps the stopwatch running even if it was stopped, so
            // later intervals count from this call.
            _stopwatch.Restart();
        }

        /// <summary>
        /// Logs a simple debug message. Uses the CallerType set in the constructor or, if none set,
        /// pass it in as an arg here.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="methodName"></param>
        ///  <param name="className"></param>
        public void LogDebug(string message, string className = null, [CallerMemberName]string methodName = "")
        {
            // An explicit className overrides CallerType for this call only; the methodName is
            // filled in by the compiler with the caller's member name.
            LogMessage(LogLevelEnum.Debug, (className ?? CallerType), message, methodName);
        }

        /// <summary>
        /// Logs a simple info message.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="methodName"></param>
        /// <param name="className"></param>
        public void LogInfo(string message, string className = null, [CallerMemberName]string methodName = "")
        {
            LogMessage(LogLevelEnum.Info, (className ?? CallerType), message, methodName);
        }

        /// <summary>
        /// Logs a simple warning message.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="methodName"></param>
        /// <param name="className"></param>
        public void LogWarn(string message, string className = null, [CallerMemberName]string methodName = "")
        {
            LogMessage(LogLevelEnum.Warn, (className ?? CallerType), message, methodName);
        }

        /// <summary>
        /// Logs a simple error message.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ex"></param>
        /// <param name="methodName"></param>
        /// <param name="className"></param>
        public void LogError(string message, Exception ex, string className = null, [CallerMemberName]string methodName = "")
        {
            LogMessage(LogLevelEnum.Error, (className ?? CallerType), message, methodName, ex);
        }

        /// <summary>
        /// Logs a simple fatal message.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ex"></param>
        /// <param name="methodName"></param>
        /// <param name="className"></param>
        public void LogFatal(string message, Exception ex, string className = null, [CallerMemberName]string methodName = "")
        {
            LogMessage(LogLevelEnum.Fatal, (className ?? CallerType), message, methodName, ex);
        }

        /// <summary>
        /// Logs a message indicating that a timing function has started. Call once.
        /// </summary>
        /// <param name="className"></param>
        /// <param name="methodName"></param>
        public void TimingStart(string className = null, [CallerMemberName]string methodName = "")
        {
            LogMessage(LogLevelEnum.Debug, (className ?? CallerType), "Starting", methodName);
            // The start message is logged before the stopwatch starts, so the time spent logging
            // it is not counted.
            _stopwatch.Start();
        }

        /// <summary>
        /// Logs a message indicating that a timing function has an interval report. Call 0-inf times.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="methodName"></param>
        /// <param name="className"></param>
        public void TimingInterval(string message, string className = null, [CallerMemberName]string methodName = "")
        {
            LogTimingMessage(message, (className ?? CallerType), methodName);
        }

        /// <summary>
        /// Logs a message indicating that a timing function is complete. Call once.
        /// </summary>
        /// <param name="className"></param>
        /// <param name="methodName"></param>
        public void TimingComplete(string className = null, [CallerMemberName]string methodName = "")
        {
            LogTimingMessage("Finished", (className ?? CallerType), methodName);
            // Reset stops the stopwatch and zeroes it, so a later TimingStart begins from 0 rather
            // than adding to the old total.
            _stopwatch.Reset();
        }
        #endregion

        /// <summary>
        /// An injected logger always wins; otherwise the shared underlying logger is looked up on
        /// each call.
        /// </summary>
        private ILog CurrentLogger
        {
            get
            {
                // Instances built with the parameterless constructor, or with the user and session
                // constructor, leave _logger null and always use the shared logger.
                return _logger ?? Logger.UnderlyingLogger;
            }
        }

        private void LogTimingMessage(string message, string callerType, string methodName)
        {
            var finalCaller = callerType + "." + methodName;
            // Timing lines always go out at Debug level whatever the message, and the elapsed
            // value is cumulative since start, formatted with separators, e.g. 12345 gives
            // "12,345ms".
            CurrentLogger.Debug(String.Format("{0} {1} {2} - {3} - {4:N0}ms", CurrentSession, CurrentUser, finalCaller, message, _stopwatch.ElapsedMilliseconds).TrimStart());
        }

        private void LogMessage(LogLevelEnum level, string callerType, string message, string methodName, Exception ex = null)
        {
            // A null callerType still yields ".Method", since string concatenation treats null as
            // empty.
            var finalCaller = callerType + "." + methodName;
            var msg = String.Format("{0} {1} {2} - {3}", CurrentSession, CurrentUser, finalCaller, message).TrimStart();
            // Without an exception the message goes out at its own level; Pulse and All match no
            // case and are dropped silently.
            if (ex == null)
            {
                switch (level)
                {
                    case LogLevelEnum.Debug:
                        CurrentLogger.Debug(msg);
                        break;
                    case LogLevelEnum.Info:
                        CurrentLogger.Info(msg);
                        break;
                    case LogLevelEnum.Warn:
                        CurrentLogger.Warn(msg);
                        break;
                    case LogLevelEnum.Error:
                        CurrentLogger.Error(msg);
                        break;
                    case LogLevelEnum.Fatal:
                        CurrentLogger.Fatal(msg);
                        break;
                }
            }
            else
            {
                // With an exception only Fatal keeps its level; Debug, Info and Warn calls that
                // carry one are written as Error.
                if (level == LogLevelEnum.Fatal)
                {
                    CurrentLogger.Fatal(msg, ex);
                }
                else
                {
                    CurrentLogger.Error(msg, ex);
                }
            }
        }
    }
}
