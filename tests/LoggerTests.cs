/*
 * Integration tests for the static Logger. Most tests re-initialise it from the default XML file,
 * log with a unique id, and check the rolling file text or the MemoryAppender that the test
 * App.config adds. The tests cover: dropping messages before Init and below the root level; failed
 * Init with and without error suppression; the merged XML written to a given path; a config
 * without the overlay, run in a child AppDomain; Init from a generated program; the pulse level;
 * thread-name keys read back by LogFile; and PerformanceLogger output. All of them share one
 * process-wide Logger, so they depend on running one at a time.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Hosting;
using System.Xml.Linq;
using Bratevik.Logging.LogFileReader;
using log4net;
using log4net.Appender;
using Microsoft.CSharp;
using Xunit;

namespace Bratevik.Logging.Tests
{
    /// <summary>
    /// Logger is static, so every test that initialises it runs in this one collection. The test
    /// App.config overlays the default file with a MemoryAppender that the root references.
    /// </summary>
    [Collection("Logger")]
    public class LoggerTests
    {
        private static readonly string DefaultConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DefaultLog4NetConfig.xml");

        /// <summary>
        /// Runs once, before the first test in the class uses Logger.
        /// </summary>
        static LoggerTests()
        {
            // The test's app domain has no entry assembly, so Init reads HostingEnvironment. On
            // Mono that first read switches ConfigurationManager over to web configuration, and
            // GetSection("log4net") would no longer see this App.config: read it once, then put
            // the app's configuration back.
            FieldInfo configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            object appConfig = configSystem.GetValue(null);
            _ = HostingEnvironment.SiteName;
            configSystem.SetValue(null, appConfig);
        }

        /// <summary>
        /// Clears the initialised flag so Init configures again, and fails the test if Init reports
        /// failure. The merge test passes a temp path here and then reads the merged XML back from
        /// it.
        /// </summary>
        private static void Reinit(string sConfigFile = null, string sMergedPath = "")
        {
            Logger.ResetInitialisedFlag();
            Assert.True(Logger.Init(sConfigFile ?? DefaultConfig, sMergedPath));
        }

        private static string LogText()
        {
            // The appender may still hold the log file open for writing. A read that allowed only
            // other readers would conflict with it, so ReadWrite sharing is requested.
            using (var fs = new FileStream(Logger.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                return sr.ReadToEnd();
            }
        }

        private static MemoryAppender Memory()
        {
            // Single throws if the App.config overlay did not add exactly one MemoryAppender,
            // which fails the test early.
            return (MemoryAppender)LogManager.GetRepository().GetAppenders().Single(a => a.Name == "MemoryAppender");
        }

        private static string TempPath(string sExtension)
        {
            // The Guid gives a unique path that does not exist yet; nothing is created here.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + sExtension);
        }

        [Fact]
        public void Init_WritesEveryLevelToLogFolderAndLogName()
        {
            Reinit();
            // The folder is expected to end with a Windows separator.
            Assert.EndsWith("Logs\\", Logger.LogFolder);
            Assert.Equal(Process.GetCurrentProcess().ProcessName + ".log", Logger.LogName);

            string id = Guid.NewGuid().ToString();
            Logger.Debug("debug " + id);
            Logger.Info("info " + id);
            Logger.Warn("warn " + id);
            Logger.Error("error " + id, new InvalidOperationException("boom"));
            Logger.Fatal("fatal " + id);
            Logger.Log(LogLevelEnum.Error, "log " + id);

            string text = LogText();
            // No thread name is pushed, so the key brackets are empty. The Guid keeps output from
            // earlier runs or tests from matching.
            Assert.Matches(@"DEBUG \[[^\]]*\] \[\] - debug " + id, text);
            Assert.Matches(@"INFO  \[[^\]]*\] \[\] - info " + id, text);
            Assert.Matches(@"WARN  \[[^\]]*\] \[\] - warn " + id, text);
            // \s+ lets the exception text start on the next line after the message.
            Assert.Matches(@"ERROR \[[^\]]*\] \[\] - error " + id + "\\s+System.InvalidOperationException: boom", text);
            Assert.Matches(@"FATAL \[[^\]]*\] \[\] - fatal " + id, text);
            // Log with LogLevelEnum.Error must produce the same ERROR line as Logger.Error.
            Assert.Matches(@"ERROR \[[^\]]*\] \[\] - log " + id, text);
        }

        [Fact]
        public void Messages_BeforeInitAndBelowRootLevel_AreDropped()
        {
            string infoConfig = TempPath(".xml");
            // This copy of the default file differs only in its root level, which becomes INFO.
            File.WriteAllText(infoConfig, File.ReadAllText(DefaultConfig).Replace("<level value=\"DEBUG\" />", "<level value=\"INFO\" />"));
            string id = Guid.NewGuid().ToString();
            try
            {
                Logger.ResetInitialisedFlag();
                // After the reset, Logger is uninitialised, so this message is dropped and does
                // not trigger initialisation.
                Logger.Info("before init " + id);
                // The overload with a config path initialises first; Debug is below the root level.
                Logger.Debug("below root " + id, infoConfig);
                Assert.True(Logger.IsInitialised);
                Logger.Info("at root " + id);

                string text = LogText();
                Assert.DoesNotContain("before init " + id, text);
                Assert.DoesNotContain("below root " + id, text);
                Assert.Contains("at root " + id, text);
            }
            finally
            {
                // Restores the default DEBUG setup so later tests do not inherit the INFO root.
                Reinit();
            }
        }

        [Fact]
        public void Init_Failure_ReturnsFalseWhenSuppressed_ThrowsOtherwise_AndResetAllowsRetry()
        {
            string missing = TempPath(".xml");
            Logger.ResetInitialisedFlag();
            try
            {
                // With suppression on, a failed Init returns false; with it off, the same failure
                // throws. In both cases IsInitialised stays false.
                Logger.SuppressAllErrors = true;
                Assert.False(Logger.Init(missing));
                Logger.SuppressAllErrors = false;
                Assert.ThrowsAny<Exception>(() => Logger.Init(missing));
                Assert.False(Logger.IsInitialised);
            }
            finally
            {
                // Reset in finally so no later test runs with errors suppressed.
                Logger.SuppressAllErrors = false;
            }
            // No reset is needed first, because the failed calls never set the flag.
            Assert.True(Logger.Init(DefaultConfig));
            Assert.True(Logger.IsInitialised);
        }

        [Fact]
        public void Merge_Overlay_OverridesValues_AddsClientAppenders_ReplacesRootRefs_AndPrunes()
        {
            string merged = TempPath(".xml");
            Reinit(sMergedPath: merged);

            XElement log4net = XDocument.Load(merged).Root;
            // After pruning, the merged document holds exactly the default RollingFileAppender
            // followed by the overlay's MemoryAppender.
            Assert.Equal(new[] { "RollingFileAppender", "MemoryAppender" }, log4net.Elements("appender").Select(a => a.Attribute("name").Value));
            Assert.Equal("1MB", log4net.Descendants("maximumFileSize").Single().Attribute("value").Value);
            XElement rolling = log4net.Element("appender");
            // The two filter elements must come first in the rolling appender, and levelMin must
            // sit inside a filter.
            Assert.Equal(new[] { "filter", "filter" }, rolling.Elements().Take(2).Select(e => e.Name.LocalName));
            Assert.Equal("log4net.Filter.LevelRangeFilter", rolling.Element("filter").Attribute("type").Value);
            Assert.Equal("filter", rolling.Descendants("levelMin").Single().Parent.Name.LocalName);
            // The root's appender-ref list equals the overlay's list, in this order.
            Assert.Equal(new[] { "RollingFileAppender", "MemoryAppender" }, log4net.Element("root").Elements("appender-ref").Select(r => r.Attribute("ref").Value));
            // A top-level level element, the kind log4net uses to declare a custom level, must
            // survive the merge.
            Assert.NotNull(log4net.Element("level"));

            MemoryAppender memory = Memory();
            // Cleared because the shared appender still holds events from earlier tests.
            memory.Clear();
            Logger.Info("to memory");
            Assert.Equal("to memory", memory.GetEvents().Single().RenderedMessage);
        }

        [Fact]
        public void Init_WithoutOverlay_AppliesDefaultFileThenAppSection()
        {
            string config = TempPath(".config");
            // This app config has a log4net section with only a MemoryAppender, and no overlay is
            // involved.
            File.WriteAllText(config,
                "<configuration><configSections><section name=\"log4net\" type=\"log4net.Config.Log4NetConfigurationSectionHandler, log4net\" /></configSections>" +
                "<log4net><appender name=\"MemoryAppender\" type=\"log4net.Appender.MemoryAppender\" />" +
                "<root><appender-ref ref=\"MemoryAppender\" /></root></log4net></configuration>");
            // The child domain uses this file as its configuration but the same base directory, so
            // the assemblies and the default XML still resolve.
            AppDomain domain = AppDomain.CreateDomain("NoOverlay", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // DoCallBack runs InitAndReport inside the child domain. The string result comes
                // back through SetData/GetData.
                domain.DoCallBack(InitAndReport);
                // Expects the pulse level to come from the default file and "Init Complete" to be
                // the last event Init wrote to the section's MemoryAppender.
                Assert.Equal("Log4NetListenerPulse|Init Complete", domain.GetData("result"));
            }
            finally
            {
                // Unloading in finally discards the child domain's own Logger and log4net state.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void Init_InAProgramWithoutATitleAttribute_Succeeds()
        {
            string exe = TempPath(".exe");
            // The generated program references only the logging assembly and declares no title
            // attribute. Init's exit status becomes the process result.
            var options = new CompilerParameters(new[] { typeof(Logger).Assembly.Location }, exe) { GenerateExecutable = true };
            CompilerResults compiled = new CSharpCodeProvider().CompileAssemblyFromSource(options,
                "static class Program { static int Main(string[] args) { return Bratevik.Logging.Logger.Init(args[0]) ? 0 : 1; } }");
            Assert.Empty(compiled.Errors);
            // ExecuteAssembly in a child domain gives that program an entry assembly, which the
            // test domain lacks.
            AppDomain domain = AppDomain.CreateDomain("NoTitle", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                // 0 means Init returned true.
                Assert.Equal(0, domain.ExecuteAssembly(exe, new[] { DefaultConfig }));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Runs in the child domain, so Memory() finds the appender from that domain's own config.
        /// </summary>
        private static void InitAndReport()
        {
            Logger.Init(DefaultConfig);
            // The pulse level comes from the default file, the MemoryAppender from the app section.
            AppDomain.CurrentDomain.SetData("result", LogManager.GetRepository().LevelMap["Log4NetListenerPulse"].Name + "|" + Memory().GetEvents().Last().RenderedMessage);
        }

        [Fact]
        public void SendPulse_WritesAtThePulseLevel()
        {
            Reinit();
            string id = Guid.NewGuid().ToString();
            Logger.SendPulse("pulse " + id);
            // Pulse lines show the custom level name where the standard level would be.
            Assert.Matches(@"Log4NetListenerPulse \[[^\]]*\] \[\] - pulse " + id, LogText());
        }

        [Fact]
        public void PushThreadName_NamesTheLines_ThatLogFileFiltersByKey()
        {
            Reinit();
            string key = Guid.NewGuid().ToString();
            Logger.PushThreadName(key);
            Logger.Info("inside");
            Logger.Warn("inside warn");
            Logger.PopThreadName();
            Logger.Warn("outside " + key);

            // Lines written while the key was pushed come back newest first. The outside warning,
            // which has the key only in its message text, is excluded.
            var lines = new LogFile(Logger.LogFilePath, key).Lines(LogLevelEnum.All);
            Assert.Equal(new[] { "inside warn", "inside" }, lines.Select(l => l.Message));
            // The key is compared with its surrounding brackets.
            Assert.All(lines, l => Assert.Equal("[" + key + "]", l.Key));
        }

        private class MefClient
        {
            [Import(typeof(IPerformanceLogger))]
            public IPerformanceLogger PerformanceLogger = null;
        }

        [Fact]
        public void PerformanceLogger_ImportedWithMef_WritesThroughLogger()
        {
            Reinit();
            var client = new MefClient();
            // The catalog is the Logger assembly, which must export IPerformanceLogger.
            new CompositionContainer(new AssemblyCatalog(typeof(Logger).Assembly)).ComposeParts(client);
            string id = Guid.NewGuid().ToString();
            client.PerformanceLogger.LogInfo("mef " + id, "Orders");
            // The message is prefixed with the class name given in the call and the name of the
            // calling test method.
            Assert.Matches(@"INFO  \[[^\]]*\] \[\] - Orders\.PerformanceLogger_ImportedWithMef_WritesThroughLogger - mef " + id, LogText());
        }

        [Fact]
        public void PerformanceLogger_PrefixesSessionAndUser()
        {
            Reinit();
            MemoryAppender memory = Memory();
            memory.Clear();
            // From the expected output, the second argument is the user and the third the session
            // id, and both go before the class and method prefix.
            new PerformanceLogger("Orders", "alice", "s1").LogWarn("placed");
            Assert.Equal("SessionID: s1 - User: alice - Orders.PerformanceLogger_PrefixesSessionAndUser - placed", memory.GetEvents().Single().RenderedMessage);
        }
    }
}
