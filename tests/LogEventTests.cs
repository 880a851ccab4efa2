/*
 * Checks that LogEvent parses XML produced by log4net's own XmlLayoutSchemaLog4j rather than
 * hand-written XML. Log4jXml renders one event with a fixed UTC time, one property and a message
 * that needs escaping. The tests feed LogEvent one event, two concatenated events, or a
 * non-numeric thread name.
 */
using System;
using System.IO;
using log4net;
using log4net.Core;
using log4net.Layout;
using log4net.Util;
using Xunit;

namespace Bratevik.Logging.Tests
{
    public class LogEventTests
    {
        /// <summary>
        /// The stamp is UTC and has milliseconds. LogEvent is expected to return it as local time,
        /// so the assertion compares against Stamp.ToLocalTime().
        /// </summary>
        private static readonly DateTime Stamp = new DateTime(2024, 5, 6, 7, 8, 9, 250, DateTimeKind.Utc);

        private static string Log4jXml(string sThread)
        {
            // The message contains < and &, so the layout must escape them and the parser must
            // unescape them to match.
            var data = new LoggingEventData
            {
                LoggerName = "Orders",
                Domain = "Shop",
                Level = Level.Warn,
                Message = "stock <low> & falling",
                ThreadName = sThread,
                TimeStampUtc = Stamp,
                Properties = new PropertiesDictionary(),
            };
            data.Properties["user"] = "alice";
            var layout = new XmlLayoutSchemaLog4j();
            // log4net layouts must be activated before Format is called.
            layout.ActivateOptions();
            var writer = new StringWriter();
            layout.Format(writer, new LoggingEvent(null, LogManager.GetRepository(), data));
            return writer.ToString();
        }

        [Fact]
        public void Parses_AnEventThatXmlLayoutSchemaLog4jWrote()
        {
            var evt = new LogEvent(Log4jXml("7"));
            Assert.Equal("Orders", evt.Logger);
            Assert.Equal("WARN", evt.Level);
            Assert.Equal("7", evt.Thread);
            Assert.Equal("stock <low> & falling", evt.Message);
            Assert.Equal(Stamp.ToLocalTime(), evt.TimeStamp);
            Assert.Equal("alice", evt.Properties["user"]);
        }

        [Fact]
        public void TwoEvents_LeaveTheDefaults_AndANonNumericThreadStaysNull()
        {
            // Two concatenated events make text with two root elements. LogEvent is expected to
            // leave every field at its default instead of throwing.
            var two = new LogEvent(Log4jXml("1") + Log4jXml("2"));
            Assert.Null(two.Logger);
            Assert.Empty(two.Properties);

            // "worker" is not a number, so Thread stays null while the other fields still parse.
            var named = new LogEvent(Log4jXml("worker"));
            Assert.Equal("Orders", named.Logger);
            Assert.Null(named.Thread);
        }
    }
}
