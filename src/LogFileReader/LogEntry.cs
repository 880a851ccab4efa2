/*
 * Holds one parsed plain-text log line and maps its level text to LogLevelEnum and to a background
 * colour for display.
 */
using System;
using System.Drawing;
namespace Bratevik.Logging.LogFileReader
{
    public class LogEntry
    {
        public LogLevelEnum LogLevel { get; private set; }
        public string ThreadInfo { get; private set; }
        public string Message { get; private set; }
        public string Key { get; private set; }
        /// <summary>
        /// Stored exactly as the caller passes it; the constructor does no time-zone conversion.
        /// </summary>
        public DateTime EntryTimeUTC { get; private set; }

        /// <summary>
        /// Light tints per level, pure red for Fatal, and white for any other value, such as a
        /// level the constructor did not recognise.
        /// </summary>
        public System.Drawing.Color AppropriateColor
        {
            get
            {
                System.Drawing.Color _color = System.Drawing.Color.Empty;
                switch (LogLevel)
                {
                    case LogLevelEnum.Debug:
                        _color = System.Drawing.Color.FromArgb(222, 222, 255);
                        break;
                    case LogLevelEnum.Info:
                        _color = System.Drawing.Color.FromArgb(234, 234, 234);
                        break;
                    case LogLevelEnum.Warn:
                        _color = System.Drawing.Color.FromArgb(255, 224, 192);
                        break;
                    case LogLevelEnum.Error:
                        _color = System.Drawing.Color.FromArgb(255, 192, 192);
                        break;
                    case LogLevelEnum.Fatal:
                        _color = System.Drawing.Color.FromArgb(255, 000, 000);
                        break;
                    default:
                        _color = System.Drawing.Color.FromArgb(255, 255, 255);
                        break;
                }
                return _color;
            }
        }

        public LogEntry(DateTime dtEntryTimeUTC, string sLevel, string sMessage, string sThreadInfo, string sKey)
        {
            EntryTimeUTC = dtEntryTimeUTC;
            // Only exact upper-case names match after trimming, so the padded six-character field
            // "INFO  " becomes Info, while "info" leaves LogLevel at the enum's default value; a
            // null level throws at Trim.
            switch (sLevel.Trim())
            {
                case "DEBUG":
                    LogLevel = LogLevelEnum.Debug;
                    break;
                case "INFO":
                    LogLevel = LogLevelEnum.Info;
                    break;
                case "WARN":
                    LogLevel = LogLevelEnum.Warn;
                    break;
                case "ERROR":
                    LogLevel = LogLevelEnum.Error;
                    break;
                case "FATAL":
                    LogLevel = LogLevelEnum.Fatal;
                    break;
            }
            Message = sMessage;
            ThreadInfo = sThreadInfo;
            Key = sKey;
        }
    }
}
