/*
 * Tests PerformanceLogger against a private log4net repository holding one MemoryAppender, without
 * touching the static Logger. xUnit builds a new instance per test, so each test gets a fresh
 * Guid-named repository and sees only its own events. The tests cover the timing messages and
 * their level, explicit class and method names, and exceptions passed through to the events.
 */
using System;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Xunit;

namespace Bratevik.Logging.Tests
{
    public class PerformanceLoggerTests
    {
        private readonly MemoryAppender _memory = new MemoryAppender();
        private readonly PerformanceLogger _perf;

        public PerformanceLoggerTests()
        {
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
            // BasicConfigurator attaches the memory appender to this repository's root.
            BasicConfigurator.Configure(repository, _memory);
            // "Orders" is the class name used in message prefixes, and "perf" is only the log4net
            // logger name.
            _perf = new PerformanceLogger("Orders", LogManager.GetLogger(repository.Name, "perf"));
        }

        [Fact]
        public void Timing_LogsStartIntervalAndFinishWithElapsedMilliseconds()
        {
            // Start, interval and complete must all log at Debug, with the elapsed milliseconds
            // formatted with group separators, such as 1,234ms.
            _perf.TimingStart();
            _perf.TimingInterval("step");
            _perf.TimingComplete();

            var events = _memory.GetEvents();
            Assert.All(events, e => Assert.Equal(Level.Debug, e.Level));
            Assert.Equal("Orders.Timing_LogsStartIntervalAndFinishWithElapsedMilliseconds - Starting", events[0].RenderedMessage);
            Assert.Matches(@"^Orders\.Timing_LogsStartIntervalAndFinishWithElapsedMilliseconds - step - \d{1,3}(,\d{3})*ms$", events[1].RenderedMessage);
            Assert.Matches(@" - Finished - \d{1,3}(,\d{3})*ms$", events[2].RenderedMessage);
            // Completing the timer sets the elapsed count back to 0.
            Assert.Equal(0, _perf.ElapsedMilliseconds);
        }

        [Fact]
        public void Log_KeepsLevels_ClassNameOverridesCallerType_AndExceptionsTravel()
        {
            var ex = new InvalidOperationException("boom");
            // Explicit class and method names replace the "Orders" prefix and the calling method
            // name.
            _perf.LogDebug("d", "Billing", "Run");
            _perf.LogWarn("w");
            _perf.LogError("e", ex);
            _perf.LogFatal("f", ex);

            var events = _memory.GetEvents();
            Assert.Equal(new[] { Level.Debug, Level.Warn, Level.Error, Level.Fatal }, events.Select(e => e.Level));
            Assert.Equal("Billing.Run - d", events[0].RenderedMessage);
            Assert.Equal("Orders.Log_KeepsLevels_ClassNameOverridesCallerType_AndExceptionsTravel - w", events[1].RenderedMessage);
            // Assert.Same requires the very exception instance on the event, not a copy or a
            // wrapper.
            Assert.Same(ex, events[2].ExceptionObject);
            Assert.Same(ex, events[3].ExceptionObject);
        }
    }
}
