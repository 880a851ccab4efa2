/*
 * Declares a logging contract that pairs level-based messages with a stopwatch for timing a
 * routine. Each logging method takes an optional caller type and a method name that the compiler
 * fills in from the calling member.
 */
using System;
using System.Runtime.CompilerServices;

namespace Bratevik.Logging
{
    /// <summary>
    /// Implement the below interface and export via MEF, for example:
    ///  
    /// public partial class Errors : System.Web.UI.Page
    /// {
    ///    [Import(typeof(IPerformanceLogger))] - now you can call logger.LogDebug(etc)
    ///    private IPerformanceLogger _logger;
    /// </summary>
    public interface IPerformanceLogger
    {
        string CallerType { get; set; }
        string CurrentSession { get; set; }
        string CurrentUser { get; set; }
        TimeSpan Elapsed { get; }
        long ElapsedMilliseconds { get; }
        void RestartTimer();
        /// <summary>
        /// In PerformanceLogger, TimingStart starts the stopwatch, TimingInterval reports the
        /// running milliseconds, and TimingComplete reports and resets it, so the calls belong in
        /// that order.
        /// </summary>
        void TimingStart(string callerType = null, [CallerMemberName]string methodName = "");
        void TimingInterval(string message, string callerType = null, [CallerMemberName]string methodName = "");
        void TimingComplete(string callerType = null, [CallerMemberName]string methodName = "");
        void LogDebug(string message, string callerType = null, [CallerMemberName]string methodName = "");
        void LogInfo(string message, string callerType = null, [CallerMemberName]string methodName = "");
        void LogWarn(string message, string callerType = null, [CallerMemberName]string methodName = "");
        /// <summary>
        /// Only Error and Fatal take an exception; the other levels log text alone.
        /// </summary>
        void LogError(string message, Exception ex, string callerType = null, [CallerMemberName]string methodName = "");
        void LogFatal(string message, Exception ex, string callerType = null, [CallerMemberName]string methodName = "");
    }
}
