/*
 * Parses one log4j-style XML event string into a LogEvent. The string constructor keeps the
 * trimmed text, and ExtractValuesFromXML writes it into a memory stream for DecodeLogEvents, which
 * walks each log4j:event element with a forward-only reader and builds a separate LogEvent for
 * each. Values are copied onto the current instance only when exactly one event was found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using log4net.Core;

namespace Bratevik.Logging
{
    public class LogEvent
    {
        #region Public Properties/Attributes

        public string XML { get; private set; }
        public string Logger { get; set; }
        public string Level { get; set; }
        public string Thread { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Maps each log4j:data name to its value; Hashtable.Add throws on a repeated name, so an
        /// event with duplicate property names fails to decode.
        /// </summary>
        public Hashtable Properties { get; set; }

        #endregion

        #region Constructors

        public LogEvent()
        {
            Properties = new Hashtable();
        }

        public LogEvent(string sXML)
            : this()
        {
            XML = sXML.Trim();
            ExtractValuesFromXML(XML);
        }

        #endregion

        #region Public Methods

        #endregion

        #region Private Properties/Attributes

        /// <summary>
        /// Base for log4j timestamps, which count milliseconds from this instant.
        /// </summary>
        private static readonly DateTime s1970 = new DateTime(1970, 1, 1);

        #region Private Methods

        /// <summary>
        /// The stream must be rewound to position 0 after Flush, or the reader would start at the
        /// end and find nothing; any parse exception is rethrown unchanged.
        /// </summary>
        protected virtual void ExtractValuesFromXML(string sXML)
        {
            try
            {
                MemoryStream _s = new MemoryStream();
                StreamWriter _w = new StreamWriter(_s);
                _w.Write(sXML);
                _w.Flush();
                _s.Position = 0;
                List<LogEvent> _events = DecodeLogEvents(_s);
                _s.Close();
                // Zero or several events leave this instance's fields unset, and a single event's
                // Properties table is shared, not duplicated.
                if (_events.Count == 1)
                {
                    this.Logger = _events[0].Logger;
                    this.Level = _events[0].Level;
                    this.Thread = _events[0].Thread;
                    this.TimeStamp = _events[0].TimeStamp;
                    this.Message = _events[0].Message;
                    this.Properties = _events[0].Properties;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private List<LogEvent> DecodeLogEvents(Stream input)
        {
            NameTable _nt = new NameTable();
            XmlNamespaceManager _nsmgr = new XmlNamespaceManager(_nt);
            _nsmgr.AddNamespace("log4j", @"http://jakarta.apache.org/log4j/");
            // Parsing as an element fragment with the log4j prefix predeclared lets input use
            // log4j: names without an xmlns declaration and hold several top-level events.
            XmlParserContext _context = new XmlParserContext(_nt, _nsmgr, "elem",
                                                             XmlSpace.None, System.Text.Encoding.UTF8);
            XmlTextReader _reader = new XmlTextReader(input, XmlNodeType.Element, _context);
            _reader.XmlResolver = null;
            List<LogEvent> _le = new List<LogEvent>();
            _reader.Read();
            while (!_reader.EOF)
            {
                if (_reader.MoveToContent() == XmlNodeType.Element && _reader.Name == @"log4j:event")
                {
                    LogEvent _evt = new LogEvent();

                    _evt.Logger = _reader.GetAttribute("logger");
                    _evt.Level = _reader.GetAttribute("level");
                    // Thread is kept only when the attribute parses as an integer, so a named
                    // thread leaves it null.
                    int _iTemp;
                    if (int.TryParse(_reader.GetAttribute("thread"), out _iTemp))
                    {
                        _evt.Thread = _reader.GetAttribute("thread");
                    }
                    long _epoch;
                    if (long.TryParse(_reader.GetAttribute("timestamp"), out _epoch))
                    {
                        // Example: timestamp 1500 gives the epoch plus 1.5 seconds, and
                        // ToLocalTime treats that Unspecified value as UTC; a missing or
                        // non-numeric timestamp leaves DateTime.MinValue.
                        _evt.TimeStamp = s1970.AddMilliseconds(_epoch).ToLocalTime();
                    }

                    // Attributes are read first because Read moves off the event element; children
                    // lie deeper, so the loop ends back at the event's end tag.
                    int _tagDepth = _reader.Depth;
                    _reader.Read();
                    while (_reader.Depth > _tagDepth)
                    {
                        if (_reader.MoveToContent() == XmlNodeType.Element)
                        {
                            switch (_reader.Name)
                            {
                                case @"log4j:message":
                                    _evt.Message = _reader.ReadString();
                                    break;
                                case @"log4j:throwable":
                                    // Throwable text is consumed and discarded.
                                    _reader.ReadString();
                                    break;
                                case @"log4j:properties":
                                    // Steps into the first log4j:data child; the loop stops at the
                                    // first node that is not a data element, and the outer Read
                                    // steps past it.
                                    _reader.Read();
                                    while (_reader.MoveToContent() == XmlNodeType.Element && _reader.Name == @"log4j:data")
                                    {
                                        string _key = _reader.GetAttribute("name");
                                        string _value = _reader.GetAttribute("value");
                                        _evt.Properties.Add(_key, _value);
                                        _reader.Read();
                                    }
                                    break;
                            }
                        }
                        _reader.Read();
                    }
                    _le.Add(_evt);
                }
                else
                {
                    _reader.Read();
                }
            }
            return _le;
        }
        #endregion

        #endregion
    }
}
