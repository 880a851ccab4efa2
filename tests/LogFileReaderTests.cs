/*
 * Tests the log-reading side. LogFile parses lines of the form "time LEVEL [thread] [key] -
 * message", returns them newest first and filters them by a minimum level. LogEntry maps each
 * level name to a display colour. Logfiles lists a folder's log files ordered by write time. Each
 * test makes its own temp file or folder, so none of them needs Logger to be initialised.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Bratevik.Logging.LogFileReader;
using Xunit;

namespace Bratevik.Logging.Tests
{
    public class LogFileReaderTests
    {
        [Fact]
        public void Lines_NewestFirst_FilteredByLevel_MalformedLinesDropped()
        {
            string path = Path.GetTempFileName();
            // INFO is padded to five characters as the logger writes it. The third line matches no
            // pattern and must be dropped.
            File.WriteAllText(path,
                "2024-05-06 07:08:09,100 DEBUG [1] [] - first\n" +
                "2024-05-06 07:08:09,200 INFO  [2] [job] - second\n" +
                "not a log line\n" +
                "2024-05-06 07:08:09,300 ERROR [3] [job] - third\n");

            var all = new LogFile(path).Lines(LogLevelEnum.All);
            // Newest first means reverse file order: third, second, first.
            Assert.Equal(new[] { "third", "second", "first" }, all.Select(l => l.Message));
            Assert.Equal("[3]", all[0].ThreadInfo);
            // The file's time is read as UTC, and ",300" becomes 300 milliseconds.
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, 300, DateTimeKind.Utc), all[0].EntryTimeUTC);

            // A Warn threshold drops the DEBUG and INFO lines, leaving only the ERROR line.
            var errors = new LogFile(path).Lines(LogLevelEnum.Warn);
            Assert.Equal(LogLevelEnum.Error, errors.Single().LogLevel);
        }

        [Fact]
        public void Lines_OfAMissingFile_IsOneFatalEntry()
        {
            // A fresh Guid name guarantees the file does not exist. Instead of throwing, the
            // reader returns one Fatal entry.
            var entry = new LogFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log")).Lines(LogLevelEnum.All).Single();
            Assert.Equal(LogLevelEnum.Fatal, entry.LogLevel);
            Assert.StartsWith("Unable to parse logfile entry", entry.Message);
        }

        [Theory]
        [InlineData("DEBUG", 222, 222, 255)]
        [InlineData("INFO", 234, 234, 234)]
        [InlineData("WARN", 255, 224, 192)]
        [InlineData("ERROR", 255, 192, 192)]
        [InlineData("FATAL", 255, 0, 0)]
        [InlineData("Log4NetListenerPulse", 255, 255, 255)]
        public void AppropriateColor_PerLevel(string sLevel, int r, int g, int b)
        {
            // Only the level string matters for the colour, so the other fields are left empty.
            Assert.Equal(Color.FromArgb(r, g, b), new LogEntry(DateTime.UtcNow, sLevel, "", "", "").AppropriateColor);
        }

        [Fact]
        public void GetLogfiles_OrdersByWriteTime_AndPushesEqualTimesASecondApart()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            var time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // Two files share the same write time and a third is ten seconds newer, to force a
            // tie.
            foreach (var file in new[] { Tuple.Create("newest.log", time.AddSeconds(10)), Tuple.Create("a.log", time), Tuple.Create("b.log", time) })
            {
                string path = Path.Combine(folder, file.Item1);
                File.WriteAllText(path, "");
                File.SetLastWriteTimeUtc(path, file.Item2);
            }

            // Only the folder of this path is used; any.log itself is never created.
            var files = Logfiles.GetLogfiles(Path.Combine(folder, "any.log"));
            // Keys stay unique by pushing the second of two equal times one second later. So a.log
            // and b.log at t become t and t+1s, and newest.log stays at t+10s.
            Assert.Equal(new[] { time, time.AddSeconds(1), time.AddSeconds(10) }, files.Keys);
            // Which tied file gets the extra second is not fixed, so the names are sorted before
            // comparing.
            Assert.Equal(new[] { "a.log", "b.log" }, files.Values.Take(2).Select(f => f.FileName).OrderBy(n => n));
            Assert.Equal("newest.log", files.Values[2].FileName);
        }
    }
}
