/*
 * A log4net appender that turns Warn, Error and Fatal events into SMS request files. Each event is
 * rendered by the configured layout, and its level picks a comma-separated number list. An XML
 * document holding the unique numbers, the message, a reference and an empty timestamp is then
 * saved into OutgoingSMSFolder with a .tmp extension. Events at other levels are dropped, and a
 * level whose list is empty writes no file. Failures go to the appender's ErrorHandler instead of
 * the caller.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using log4net.Core;
using log4net.Appender;

namespace Bratevik.Logging
{
    public class SMSAppender : AppenderSkeleton
    {
        /// <summary>
        /// Folder that receives the files; a trailing backslash is added when missing, so the path
        /// is joined Windows-style.
        /// </summary>
        public string OutgoingSMSFolder { get; set; }

        /// <summary>
        /// Comma deliminted list of MSISDNS
        /// </summary>
        public string FatalAlertNumbers { get; set; }
        /// <summary>
        /// Same comma-separated format as FatalAlertNumbers, used for Error and Warn events; spaces
        /// are stripped before splitting.
        /// </summary>
        public string ErrorAlertNumbers { get; set; }
        public string WarnAlertNumbers { get; set; }

        private bool IgnoreEvent(LoggingEvent oLoggingEvent)
        {
            // Compares exact level values, so any other level, including log4net levels above
            // Fatal, is ignored.
            return ((oLoggingEvent.Level.Value != Level.Warn.Value) && (oLoggingEvent.Level.Value != Level.Error.Value) && (oLoggingEvent.Level.Value != Level.Fatal.Value));
        }
   
        protected override void Append(LoggingEvent oLoggingEvent)
        {
            //Ignore any events that are not within our allowable levels
            if (this.IgnoreEvent(oLoggingEvent)) { return; }

            //Render the event and send it as an SMS using the rendered object...
            string sMessage = base.RenderLoggingEvent(oLoggingEvent);
            this.SendSMS(sMessage, oLoggingEvent.Level.Name);
        }

        /// <summary>
        /// SendSMS reports its own failures, so this catch handles failures in filtering or
        /// rendering, and such a failure ends the rest of the batch.
        /// </summary>
        protected override void Append(LoggingEvent[] oLoggingEvents)
        {
            try
            {
                foreach (LoggingEvent oLoggingEvent in oLoggingEvents)
                {
                    if (!this.IgnoreEvent(oLoggingEvent))
                    {
                        string sMessage = base.RenderLoggingEvent(oLoggingEvent);
                        this.SendSMS(sMessage, oLoggingEvent.Level.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                this.ErrorHandler.Error("An error occurred while connecting to the logging service.", ex);
            }
        }

        /// <summary>
        /// We are going to drop files into the folder 
        /// </summary>
        /// <param name="sMessage"></param>
        /// <param name="sLevel"></param>
        private void SendSMS(string sMessage, string sLevel)
        {
            try
            {
                string sOutFolder = OutgoingSMSFolder;

                if (!sOutFolder.EndsWith("\\"))
                {
                    sOutFolder += "\\";
                }

                string sNumbers = "";
                // The level name picks the number list; a list that is not set counts as empty.
                switch (sLevel.ToUpper())
                {
                    case "WARN":
                        sNumbers = WarnAlertNumbers;
                        break;
                    case "ERROR":
                        sNumbers = ErrorAlertNumbers;
                        break;
                    case "FATAL":
                        sNumbers = FatalAlertNumbers;
                        break;
                }
                // Example: " 123, 456,,123" becomes "123,456,,123", which splits into 123, 456, an
                // empty entry that is skipped, and a repeated 123 that is dropped, leaving two
                // numbers.
                sNumbers = (sNumbers ?? "").Replace(" ", "");
                if (sNumbers.Length > 0)
                {
                    List<string> oNumbers = new List<string>();
                    foreach (string s in sNumbers.Split(','))
                    {
                        if (s.Length > 0)
                        {
                            if (!oNumbers.Contains(s)) { oNumbers.Add(s); }
                        }
                    }

                    // bWarning is passed as true, so every file carries the reference WRN whatever
                    // the level. The process id and timestamp in the file name are joined with no
                    // separator, so two events from one process in the same millisecond share a
                    // name and the later save overwrites the earlier.
                    XmlDocument oSMSDocument = CreateSMSXML(sMessage, true, oNumbers);
                    // The file name is the process id followed by the date and time and a .tmp
                    // extension.
                    oSMSDocument.Save(
                        String.Concat(
                            sOutFolder,
                            System.Diagnostics.Process.GetCurrentProcess().Id,
                            System.DateTime.Now.ToString("yyMMddHHmmssfff"), ".tmp"
                            )
                        );
                }
            }
            catch (Exception ex)
            {
                // Errors here go to the error handler and are not rethrown, so a failed SMS file
                // does not stop the logging call.
                this.ErrorHandler.Error("An error occurred while writing the SMS file.", ex);
            }
        }

        /// <summary>
        /// Returns null when the text is empty or there are no numbers; bWarning only switches
        /// sms_ref from OK to WRN.
        /// </summary>
        private XmlDocument CreateSMSXML(string sSMSText, bool bWarning, List<string> oNumbers)
        {
            string sSMSRef = "OK";
            XmlDocument oSMSXML = null;
            if (sSMSText.Length > 0)
            {
                if (bWarning)
                {
                    sSMSRef = "WRN";
                }

                if (oNumbers.Count > 0)
                {
                    oSMSXML = new XmlDocument();

                    //Create the container...
                    XmlNode oSMS = oSMSXML.CreateElement("sms");

                    // The declaration is appended before the sms root so it becomes the document's
                    // first node, as XML requires.
                    oSMSXML.AppendChild(oSMSXML.CreateXmlDeclaration("1.0", "utf-8", string.Empty));
                    oSMSXML.AppendChild(oSMS);

                    //Create the numbers, each should be unique...
                    XmlNode oNumbersXML = oSMSXML.CreateElement("numbers");
                    foreach (string sNumber in oNumbers)
                    {
                        bool bExists = false;
                        // Checks each number against the nodes already added, so the element holds
                        // each number once even if the list passed in repeats one.
                        foreach (XmlNode oExisting in oNumbersXML.ChildNodes)
                        {
                            if (oExisting.InnerText == sNumber) { bExists = true; }
                        }
                        if (!bExists)
                        {
                            XmlNode oNumberXML = oSMSXML.CreateElement("number");
                            oNumberXML.InnerText = sNumber;
                            oNumbersXML.AppendChild(oNumberXML);
                        }
                    }
                    oSMS.AppendChild(oNumbersXML);

                    //Message go in next...
                    XmlNode oMessage = oSMSXML.CreateElement("message");
                    oMessage.InnerText = sSMSText;
                    oSMS.AppendChild(oMessage);

                    //Then reference
                    XmlNode oSMSRef = oSMSXML.CreateElement("sms_ref");
                    oSMSRef.InnerText = sSMSRef;
                    oSMS.AppendChild(oSMSRef);

                    //and finally timestamp...
                    XmlNode oTimestamp = oSMSXML.CreateElement("timestamp");
                    // The timestamp element gets no text, so it is empty in the saved file.
                    oSMS.AppendChild(oTimestamp);
                }
            }
            return oSMSXML;
        }
    }
}
