/*
 * Numbers log levels from All at 0 through Fatal at 5, with Pulse at 6.
 */
namespace Bratevik.Logging
{
    /// <summary>
    /// Common enumerations.
    /// </summary>
    public enum LogLevelEnum
    {
        All = 0,
        Debug = 1,
        Info = 2,
        Warn = 3,
        Error = 4,
        Fatal = 5,
        Pulse = 6
    }
}
