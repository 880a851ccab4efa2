/*
 * Configures SMSAppender in a private repository from inline XML that points at a fresh temp
 * folder. It then logs at several levels and checks the single XML file, if any, that each call
 * adds. The checks cover number-list parsing, that Info and an all-blank list write nothing, and
 * that a failed write goes to the appender's ErrorHandler instead of escaping the log call.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using log4net;
using log4net.Config;
using log4net.Util;
using Xunit;

namespace Bratevik.Logging.Tests
{
    public class SMSAppenderTests
    {
        [Fact]
        public void WarnErrorFatal_EachWriteOneFile_OtherLevelsAndEmptyListsNone()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            var config = new XmlDocument();
            // The Warn list has a space, an empty entry and a repeated 111 to test parsing.
            config.LoadXml(
                "<log4net><appender name=\"SMS\" type=\"Bratevik.Logging.SMSAppender, Bratevik.Logging\">" +
                "<OutgoingSMSFolder value=\"" + folder + "\" />" +
                "<WarnAlertNumbers value=\"111, 222,,111\" /><ErrorAlertNumbers value=\"333\" /><FatalAlertNumbers value=\"444\" />" +
                "<layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%level %message\" /></layout>" +
                "</appender><root><level value=\"ALL\" /><appender-ref ref=\"SMS\" /></root></log4net>");
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
            // XmlConfigurator sets each appender property from the child element of the same name.
            XmlConfigurator.Configure(repository, config.DocumentElement);
            ILog log = LogManager.GetLogger(repository.Name, "sms");

            // Returns the one file that logging added, or null.
            Func<Action, XElement> sms = write =>
            {
                // The folder is listed before and after the write, so only files added by this
                // call count.
                var before = Directory.GetFiles(folder);
                Thread.Sleep(5); // file names have millisecond resolution
                write();
                var added = Directory.GetFiles(folder).Except(before).ToList();
                // A single log call must never produce more than one file.
                Assert.True(added.Count <= 1);
                return added.Count == 0 ? null : XDocument.Load(added[0]).Root;
            };

            XElement warn = sms(() => log.Warn("disk low"));
            // "111, 222,,111" becomes 111 and 222: entries are trimmed, empty ones skipped and
            // repeats dropped, in first-seen order.
            Assert.Equal(new[] { "111", "222" }, warn.Element("numbers").Elements("number").Select(n => n.Value));
            // The message element holds the layout output, here "%level %message".
            Assert.Equal("WARN disk low", warn.Element("message").Value);
            Assert.Equal("333", sms(() => log.Error("down")).Element("numbers").Value);
            Assert.Equal("FATAL gone", sms(() => log.Fatal("gone")).Element("message").Value);
            // Info has no number list, so no file is written.
            Assert.Null(sms(() => log.Info("fine")));

            // This appender is the only one in the repository. Its properties are changed here
            // after configuration and take effect on the next append.
            var appender = (SMSAppender)repository.GetAppenders().Single();
            appender.WarnAlertNumbers = " , ";
            // A list with only blanks and commas yields no numbers and no file.
            Assert.Null(sms(() => log.Warn("nobody")));

            // A file that cannot be written goes to the appender's error handler.
            var errors = new OnlyOnceErrorHandler();
            appender.ErrorHandler = errors;
            // The missing subfolder makes the write fail with DirectoryNotFoundException.
            // log.Error still returns normally, and the handler records the exception.
            appender.OutgoingSMSFolder = Path.Combine(folder, "missing");
            log.Error("unsent");
            Assert.IsType<DirectoryNotFoundException>(errors.Exception);
        }
    }
}
