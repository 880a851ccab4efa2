/*
 * Runs a demo of the logging library end to end. It initialises the static Logger from the XML
 * file beside the executable and writes one message per level plus a pulse, tagging one error with
 * a pushed thread name. It then fills its private IPerformanceLogger field through MEF, times a
 * short sleep and logs a fatal through it. Finally it reads the log back through LogFile, lists
 * the log files and prints every SMS file. Init must come before any logging, and ComposeParts
 * before Run, because the field is null until composition.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Threading;
using Bratevik.Logging.LogFileReader;

namespace Bratevik.Logging.Example
{
    /// <summary>
    /// Logs through Logger and an imported IPerformanceLogger, then reads the log back.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Set by MEF during ComposeParts; Run throws NullReferenceException if it is called before
        /// composition.
        /// </summary>
        [Import(typeof(IPerformanceLogger))]
        private IPerformanceLogger _performanceLogger = null;

        public static void Main()
        {
            // The SMS appender writes into this folder (App.config) but does not create it.
            Directory.CreateDirectory("SMS");
            // The path is built from the base directory, not the working directory, so the file is
            // found wherever the process is started from.
            Logger.Init(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DefaultLog4NetConfig.xml"));

            Logger.Debug("Starting the example");
            Logger.Info("Loaded 3 orders");
            Logger.Warn("Stock is low");
            // Only the Error between Push and Pop carries the "Orders" key, which the filtered
            // read below selects on.
            Logger.PushThreadName("Orders");
            Logger.Error("Order 42 failed", new InvalidOperationException("Out of stock"));
            Logger.PopThreadName();
            Logger.Fatal("Shutting down");
            Logger.SendPulse("Still alive");

            var program = new Program();
            // The catalog is the assembly that declares IPerformanceLogger, so the export must be
            // found there or composition fails.
            new CompositionContainer(new AssemblyCatalog(typeof(IPerformanceLogger).Assembly)).ComposeParts(program);
            program.Run();

            Print("All lines, newest first:", new LogFile(Logger.LogFilePath).Lines(LogLevelEnum.All));
            // The key argument keeps only lines tagged "Orders", and Warn drops Debug and Info.
            Print("Warn and above for Orders:", new LogFile(Logger.LogFilePath, "Orders").Lines(LogLevelEnum.Warn));
            Console.WriteLine("Log files:");
            // The files are keyed by last write time, so this loop prints them oldest first.
            foreach (Logfiles.FileInfo file in Logfiles.GetLogfiles(Logger.LogFilePath).Values)
            {
                Console.WriteLine("  " + file.FileName);
            }
            Console.WriteLine("SMS files:");
            foreach (string sFile in Directory.GetFiles("SMS"))
            {
                Console.WriteLine("  " + Path.GetFileName(sFile) + ": " + File.ReadAllText(sFile));
            }
        }

        private void Run()
        {
            _performanceLogger.TimingStart("Program");
            // The sleep gives the interval a measurable elapsed time.
            Thread.Sleep(20);
            _performanceLogger.TimingInterval("Counted the stock", "Program");
            // TimingComplete logs "Finished" with the elapsed time and sets ElapsedMilliseconds
            // back to 0.
            _performanceLogger.TimingComplete("Program");
            _performanceLogger.LogFatal("Stock count failed", new IOException("Disk full"), "Program");
        }

        /// <summary>
        /// Prints only the level and the message of each entry, in the order Lines returned them.
        /// </summary>
        private static void Print(string sTitle, List<LogEntry> oLines)
        {
            Console.WriteLine(sTitle);
            foreach (LogEntry oLine in oLines)
            {
                Console.WriteLine("  " + oLine.LogLevel + " " + oLine.Message);
            }
        }
    }
}
