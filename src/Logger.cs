using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Diagnostics;
using System.Configuration;
using System.Reflection;
using System.IO;
using log4net;
using System.Web.Hosting;
using System.Xml.Linq;
using log4net.Core;

namespace Bratevik.Logging
{
    public static class Logger
    {

        private static ILog _oLog = null;
        private static Level _oLog4NetListenerPulseLogLevel = null;

        private static bool _bInitialised = false;
        private static object _InitLock = new object();
        private static bool _bSuppressAllErrors = false;
        private static string _sDefaultLog4NetConfigFile = "";

        private static bool _bIsDebugEnabled = false;
        private static bool _bIsInfoEnabled = false;
        private static bool _bIsWarnEnabled = false;
        private static bool _bIsErrorEnabled = false;
        private static bool _bIsFatalEnabled = false;

        /// <summary>
        /// Exposes the underlying log4net log for bespoke use
        /// </summary>
        public static ILog UnderlyingLogger
        {
            get { return _oLog; }
            private set { _oLog = value; }
        }

        public static log4net.Util.ThreadContextStacks ThreadContextStack
        {
            get { return log4net.ThreadContext.Stacks; }
        }

        public static bool SuppressAllErrors
        {
            get { return _bSuppressAllErrors; }
            set { _bSuppressAllErrors = value; }
        }
        
        /// <summary>
        /// Exposes the underlying log4net ThreadContext Properties for bespoke use
        /// </summary>
        public static log4net.Util.ThreadContextProperties ThreadContextProperties
        {
            get { return log4net.ThreadContext.Properties; }
        }

        /// <summary>
        /// The Logfile path. You must update this with a valid system path before you initialise the log
        /// </summary>
        public static string LogFolder
        {
            get
            {
                if ((log4net.GlobalContext.Properties["LogFolder"] == null))
                {
                    return "";
                }
                else
                {
                    return log4net.GlobalContext.Properties["LogFolder"].ToString();
                }
            }
            set
            {
                // These properties write into log4net GlobalContext, which the config can
                // reference. They are locked once the logger exists, because the appenders have
                // already read them.
                if ((_oLog != null))
                {
                    throw new Exception("LogFolder must be set before init()");
                }
                log4net.GlobalContext.Properties["LogFolder"] = value;
            }
        }

        public static bool IsInitialised
        {
            get { return _bInitialised; }
        }

        /// <summary>
        /// The name of the log file. You must update this with a valid filename before you initialise the log
        /// </summary>
        public static string LogName
        {
            get
            {
                if ((log4net.GlobalContext.Properties["LogName"] == null))
                {
                    return "";
                }
                else
                {
                    return log4net.GlobalContext.Properties["LogName"].ToString();
                }
            }
            set
            {
                if ((_oLog != null))
                {
                    throw new Exception("LogName must be set before init()");
                }
                log4net.GlobalContext.Properties["LogName"] = value;
            }
        }

        public static string LogFilePath
        {
            // This throws if either property was never set, unlike the LogFolder and LogName
            // getters, which return "".
            get { return log4net.GlobalContext.Properties["LogFolder"].ToString() + log4net.GlobalContext.Properties["LogName"].ToString(); }
        }

        public static void PushThreadName(string sThreadName)
        {
            // The stack is per thread. Each push needs a matching PopThreadName on the same
            // thread.
            ThreadContextStack["ThreadName"].Push(sThreadName);
        }

        public static void PopThreadName()
        {
            ThreadContextStack["ThreadName"].Pop();
        }

        /// <summary>
        /// Log a message or exception at the specified log level. The log must already be initialised before this method is called.
        /// </summary>
        /// <param name="iLevel">The log level as defined in <see cref="LogLevelEnum"/></param>
        /// <param name="oMessageOrException"></param>
        public static void Log(LogLevelEnum iLevel, object oMessageOrException)
        {
            // An uninitialised logger silently drops the message. Enabled checks use the flags
            // cached at Init.
            if (!_bInitialised)
            {
                return;
            }


            switch (iLevel)
            {
                case LogLevelEnum.Debug:
                    if (_bIsDebugEnabled)
                    {
                        _oLog.Debug(oMessageOrException);
                    }
                    break;
                case LogLevelEnum.Info:
                    if (_bIsInfoEnabled)
                    {
                        _oLog.Info(oMessageOrException);
                    }
                    break;
                case LogLevelEnum.Warn:
                    if (_bIsWarnEnabled)
                    {
                        _oLog.Warn(oMessageOrException);
                    }
                    break;
                case LogLevelEnum.Error:
                    if (_bIsErrorEnabled)
                    {
                        _oLog.Error(oMessageOrException);
                    }
                    break;
                case LogLevelEnum.Fatal:
                    if (_bIsFatalEnabled)
                    {
                        _oLog.Fatal(oMessageOrException);
                    }
                    break;
            }
        }

        /// <summary>
        /// Log a message or exception at the specified log level. Logger will attempt to initilaise the log if it's not already initialised. If already initialised, subsequent passed sDefaultLog4NetConfigFile value is ignored    
        /// </summary>
        /// <param name="iLevel">The log level as defined in <see cref="LogLevelEnum"/></param>
        /// <param name="oMessageOrException"></param>
        /// <param name="sDefaultLog4NetConfigFile">The fq path to the default Log4Net Config File. If you pass this in, the system will initialise using this configuration file.</param>
        public static void Log(LogLevelEnum iLevel, object oMessageOrException, string sDefaultLog4NetConfigFile)
        {
            // Once initialised, the passed config path is ignored.
            if (!_bInitialised)
            {
                Init(sDefaultLog4NetConfigFile);
            }
            Log(iLevel, oMessageOrException);
        }

        /// <summary>
        /// Write a debug message to the log file
        /// </summary>
        /// <remarks>
        /// If the Logger is not already initialised, the log will remain unititialised and this call will be ignored
        /// </remarks>
        /// <param name="oMessage"></param>
        public static void Debug(object oMessage)
        {
            if (_bIsDebugEnabled && _bInitialised)
            {
                _oLog.Debug(oMessage);
            }
        }

        /// <summary>
        /// Write a debug message to the log file
        /// </summary>
        /// <remarks>
        /// If the Logger is not already initialised, the log will remain unititialised and this call will be ignored
        /// </remarks>
        /// <param name="oMessage"></param>
        public static void Debug(object oMessage, Exception oException)
        {
            if (_bIsDebugEnabled && _bInitialised)
            {
                _oLog.Debug(oMessage, oException);
            }
        }

        /// <summary>
        /// Write a debug message to the log file, initialising the log if it's not already done so
        /// </summary>
        /// <param name="oMessage"></param>
        /// <param name="sDefaultLog4NetConfigFile">a valid full path to the default log4net config file</param>
        public static void Debug(object oMessage, string sDefaultLog4NetConfigFile)
        {
            // If Init fails with errors suppressed, _bIsDebugEnabled is still false (or holds its
            // old cached value), so the call writes nothing.
            if (!_bInitialised)
            {
                Init(sDefaultLog4NetConfigFile);
            }
            if (_bIsDebugEnabled)
            {
                _oLog.Debug(oMessage);
            }
        }

        /// <summary>
        /// Write a info message to the log file
        /// </summary>
        /// <remarks>
        /// If the Logger is not already initialised, the log will remain unititialised and this call will be ignored
        /// </remarks>
        /// <param name="oMessage"></param>
        public static void Info(object oMessage)
        {
            if (_bIsInfoEnabled && _bInitialised)
            {
                _oLog.Info(oMessage);
            }
        }

        /// <summary>
        /// Write a info message to the log file
        /// </summary>
        /// <remarks>
        /// If the Logger is not already initialised, the log will remain unititialised and this call will be ignored
        /// </remarks>
        /// <param name="oMessage"></param>
        public static void Info(object oMessage, Exception oException)
        {
            if (_bIsInfoEnabled && _bInitialised)
            {
                _oLog.Info(oMessage, oException);
            }
        }

        /// <summary>
        /// Write an info message to the log file, initialising the log if it's not already done so
        /// </summary>
        /// <param name="oMessage"></param>
        /// <param name="sDefaultLog4NetConfigFile">a valid full path to the default log4net config file</param>
        public static void Info(object oMessage, string sDefaultLog4NetConfigFile)
        {
            if (!_bInitialised)
            {
                Init(sDefaultLog4NetConfigFile);
            }
            if (_bIsInfoEnabled)
            {
                _oLog.Info(oMessage);
            }
        }

        /// <summary>
        /// Write a warning message to the log file
        /// </summary>
        /// <remarks>
        /// If the Logger is not already initialised, the log will remain unititialised and this call will be ignored
        /// </remarks>
        /// <param name="oMessage"></param>
        public static void Warn(object oMessage)
        {
            if (_bIsWarnEnabled && _bInitialised)
            {
                _oLog.Warn(oMessage);
            }
        }

        /// <summary>
        /// Write a warning message to the log file
        /// </summary>
        /// <remarks>
        /// If the Logger is not already initialised, the log will remain unititialised and this call will be ignored
        /// </remarks>
        /// <param name="oMessage"></param>
        public static void Warn(object oMessage, Exception oException)
        {
            if (_bIsWarnEnabled && _bInitialised)
            {
                _oLog.Warn(oMessage, oException);
            }
        }

        /// <summary>
        /// Write an warn message to the log file, initialising the log if it's not already done so
        /// </summary>
        /// <param name="oMessage"></param>
        /// <param name="sDefaultLog4NetConfigFile">a valid full path to the default log4net config file</param>
        public static void Warn(object oMessage, string sDefaultLog4NetConfigFile)
        {
            if (!_bInitialised)
            {
                Init(sDefaultLog4NetConfigFile);
            }
            if (_bIsWarnEnabled)
            {
                _oLog.Warn(oMessage);
            }
        }

        /// <summary>
        /// Write a Error message to the log file
        /// </summary>
        /// <remarks>
        /// If the Logger is not already initialised, the log will remain unititialised and this call will be ignored
        /// </remarks>
        /// <param name="oMessage"></param>
        public static void Error(object oMessage)
        {
            if (_bIsErrorEnabled && _bInitialised)
            {
                _oLog.Error(oMessage);
            }
        }

        /// <summary>
        /// Write a Error message to the log file
        /// </summary>
        /// <remarks>
        /// If the Logger is not already initialised, the log will remain unititialised and this call will be ignored
        /// </remarks>
        /// <param name="oMessage"></param>
        public static void Error(object oMessage, Exception oException)
        {
            if (_bIsErrorEnabled && _bInitialised)
            {
                _oLog.Error(oMessage, oException);
            }
        }


        /// <summary>
        /// Write an Error message to the log file, initialising the log if it's not already done so
        /// </summary>
        /// <param name="oMessage"></param>
        /// <param name="sDefaultLog4NetConfigFile">a valid full path to the default log4net config file</param>
        public static void Error(object oMessage, string sDefaultLog4NetConfigFile)
        {
            if (!_bInitialised)
            {
                Init(sDefaultLog4NetConfigFile);
            }
            if (_bIsErrorEnabled)
            {
                _oLog.Error(oMessage);
            }
        }

        /// <summary>
        /// Write a Fatal message to the log file
        /// </summary>
        /// <remarks>
        /// If the Logger is not already initialised, the log will remain unititialised and this call will be ignored
        /// </remarks>
        /// <param name="oMessage"></param>
        public static void Fatal(object oMessage)
        {
            if (_bIsFatalEnabled && _bInitialised)
            {
                _oLog.Fatal(oMessage);
            }
        }

        /// <summary>
        /// Write a Fatal message to the log file
        /// </summary>
        /// <remarks>
        /// If the Logger is not already initialised, the log will remain unititialised and this call will be ignored
        /// </remarks>
        /// <param name="oMessage"></param>
        public static void Fatal(object oMessage, Exception oException)
        {
            if (_bIsFatalEnabled && _bInitialised)
            {
                _oLog.Fatal(oMessage, oException);
            }
        }


        /// <summary>
        /// Write a fatal message to the log file, initialising the log if it's not already done so
        /// </summary>
        /// <param name="oMessage"></param>
        /// <param name="sDefaultLog4NetConfigFile">a valid full path to the default log4net config file</param>
        public static void Fatal(object oMessage, string sDefaultLog4NetConfigFile)
        {
            if (!_bInitialised)
            {
                Init(sDefaultLog4NetConfigFile);
            }
            if (_bIsFatalEnabled)
            {
                _oLog.Fatal(oMessage);
            }
        }


        /// <summary>
        /// Send a diagnostic pulse using the internal pulse log level. Useful for diagnosting log activity in buffered appenders.
        /// </summary>
        /// <param name="oObjectToLog">The object to log. You must provide a renderer for this object type using the RenderWith tag in your log4net configuration.</param>
        public static void SendPulse(object oObjectToLog)
        {
            if (!_bInitialised)
            {
                return;
            }

            // The level is null when the config loaded at Init defined no Log4NetListenerPulse
            // level. It is looked up again on each call until it is found.
            if (_oLog4NetListenerPulseLogLevel == null)
            {
                _oLog4NetListenerPulseLogLevel = _oLog.Logger.Repository.LevelMap["Log4NetListenerPulse"];
            }

            // Passing typeof(Logger) as the caller boundary makes log4net report the caller of
            // SendPulse as the location, not this method.
            _oLog.Logger.Log(typeof(Logger), _oLog4NetListenerPulseLogLevel, oObjectToLog, null);
        }

        private static string DefaultConfigFileLocation
        {
            get
            {
                // Reading the value throws when no path has been given, so Init's own null check
                // after the assignment is never reached with an empty value.
                if (string.IsNullOrEmpty(_sDefaultLog4NetConfigFile))
                {
                    throw new Exception("DefaultLog4NetConfigFile location not found. You must pass this into the init() call.");
                }
                return _sDefaultLog4NetConfigFile;
            }
            set
            {
                _sDefaultLog4NetConfigFile = value;
            }
        }

        /// <summary>
        /// Actually initialise the log for logging with the default configuration file as set in <see cref="Bratevik.Logging.Logger.LogFilePath"/>
        /// </summary>
        /// <param name="sDefaultLog4NetConfigFile">The fq path to the default Log4Net Config File</param>
        public static bool Init(string sDefaultLog4NetConfigFile)
        {
            return Init(sDefaultLog4NetConfigFile, "");
        }

        /// <summary>
        /// Actually initialise the log for logging with the default configuration file as set in <see cref="Bratevik.Logging.Logger.LogFilePath"/>
        /// </summary>
        /// <param name="sDefaultLog4NetConfigFile">The fq path to the default Log4Net Config File</param>
        /// <param name="sDebugPathForMergedXMLConfig">if passed, this will save a copy of the merged XMLDocument used by the Log4Net configurator to configure the log. For debugging only.</param>
        public static bool Init(string sDefaultLog4NetConfigFile, string sDebugPathForMergedXMLConfig)
        {
            if (_bInitialised)
            {
                return true;
            }

            // This is double-checked locking. The first test skips the lock once initialised, and
            // the second stops two threads that both passed the first test from initialising
            // twice.
            lock (_InitLock)
            {
                if (_bInitialised)
                {
                    return true;
                }

                bool bThreadNamePushed = false;
                try
                {
                    string sAssemblyTitle = "";
                    string sAssemblyName = "";
                    try
                    {
                        Assembly oAsm = null;
                        // GetEntryAssembly is null when hosted under ASP.NET. In that case the
                        // name is taken from the site name plus the virtual path with slashes
                        // stripped. For example, site "Shop" and path "/api/" give "Shop_api". The
                        // root path "/" adds no suffix.
                        oAsm = Assembly.GetEntryAssembly();
                        if (oAsm == null)
                        {
                            sAssemblyName = HostingEnvironment.SiteName;
                            if(HostingEnvironment.ApplicationVirtualPath != null)
                            {
                                string s = HostingEnvironment.ApplicationVirtualPath.Replace("/", "");
                                if(s.Length > 0)
                                {
                                    sAssemblyName = sAssemblyName + "_" + s;
                                }
                            }
                            sAssemblyTitle = "Web App";
                        }
                        // This fallback is reached for non-web processes, or when the hosted site
                        // name is empty. An entry assembly without an AssemblyTitleAttribute takes
                        // its name as the title.
                        if (string.IsNullOrEmpty(sAssemblyName))
                        {
                            //is it a service:
                            if (oAsm != null)
                            {
                                sAssemblyName = oAsm.GetName().Name;
                                AssemblyTitleAttribute oTitleAttribute = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(oAsm,
                                   typeof(AssemblyTitleAttribute));
                                sAssemblyTitle = oTitleAttribute == null ? sAssemblyName : oTitleAttribute.Title;
                            }
                            else
                            {
                                //is it a console?
                                sAssemblyName = Process.GetCurrentProcess().ProcessName;
                                sAssemblyTitle = sAssemblyName;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Unable to determine AssemblyName: " + ex.Message);
                    }

                    if (string.IsNullOrEmpty(sAssemblyName))
                    {
                        sAssemblyName = "Unknown Assembly Name";
                    }

                    // LogFolder and LogName can only be set while _oLog is null, so these defaults
                    // must be assigned before UnderlyingLogger is set below. Otherwise their
                    // setters throw.
                    if (LogFolder.Length == 0)
                    {
                        //Set a default logging folder to the current path:
                        LogFolder = CurrentDirectory() + "Logs\\";
                    }
                    if (LogName.Length == 0)
                    {
                        // The default file is "<name>.log". LogFilePath simply concatenates folder
                        // and name, which is why the folder always ends with a backslash.
                        LogName = sAssemblyName + ".log";
                    }

                    //set the log up so we can write to it:
                    UnderlyingLogger = LogManager.GetLogger(sAssemblyName);
                    // The pulse level is looked up before configuration, so it may be null here.
                    // SendPulse looks it up again when it is null.
                    _oLog4NetListenerPulseLogLevel = _oLog.Logger.Repository.LevelMap["Log4NetListenerPulse"];

                    DefaultConfigFileLocation = sDefaultLog4NetConfigFile;

                    log4net.GlobalContext.Properties["EntryAssemblyName"] = sAssemblyName;
                    log4net.GlobalContext.Properties["EntryAssemblyTitle"] = sAssemblyTitle;

                    // This push is popped on the success path below, or in the catch if Init throws.
                    PushThreadName("Bratevik.Logging.Logger.Init");
                    bThreadNamePushed = true;

                    //Ensure nothing is written out if there are configuration exceptions:
                    log4net.Util.SystemInfo.NullText = string.Empty;
                    log4net.Util.SystemInfo.NotAvailableText = string.Empty;

                    //Initialise the log:
                    if (string.IsNullOrEmpty(DefaultConfigFileLocation))
                    {
                        throw new Exception("DefaultLog4NetConfigFile value not set.");
                    }
                    XmlDocument oDefaultXmlConfigFile = new XmlDocument();
                    oDefaultXmlConfigFile.Load(DefaultConfigFileLocation);

                    //merge if there's a config file:
                    bool bLoadAppConfig = false;
                    // GetSection("log4net") returns the app config's log4net element when a
                    // handler for it is registered, and null otherwise. Null means the default
                    // config is used as is.
                    XmlDocument oFinalConfig = MergeXmlConfigs(oDefaultXmlConfigFile, (XmlElement)System.Configuration.ConfigurationManager.GetSection("log4net"), sDebugPathForMergedXMLConfig, out bLoadAppConfig);

                    //Actually configure log4net		
                    log4net.Config.XmlConfigurator.Configure((XmlElement)oFinalConfig.DocumentElement.SelectSingleNode("//log4net"));
                    if (bLoadAppConfig)
                    {
                        // This applies the app config's log4net section over the defaults already
                        // configured. It runs only when the client section is not marked for
                        // overlay.
                        log4net.Config.XmlConfigurator.Configure();
                    }

                    //cache the log checks:
                    _bIsDebugEnabled = _oLog.IsDebugEnabled;
                    _bIsInfoEnabled = _oLog.IsInfoEnabled;
                    _bIsWarnEnabled = _oLog.IsWarnEnabled;
                    _bIsErrorEnabled = _oLog.IsErrorEnabled;
                    _bIsFatalEnabled = _oLog.IsFatalEnabled;

                    if (_bIsInfoEnabled)
                    {
                        _oLog.Info("Init Complete");
                    }

                    PopThreadName();

                    // This is set last, so a failure anywhere above leaves the logger
                    // uninitialised. Note that _oLog and the folder and name properties stay set
                    // after a failure, so LogFolder and LogName can no longer be changed.
                    _bInitialised = true;
                }
                catch (Exception ex)
                {
                    if (bThreadNamePushed)
                    {
                        PopThreadName();
                    }
                    _bInitialised = false;
                    // When errors are suppressed, a failed Init returns false instead of throwing.
                    if (!_bSuppressAllErrors)
                    {
                        // "throw ex" resets the exception's stack trace to this line.
                        throw ex;
                    }
                }
            }

            return _bInitialised;

        }

        /// <summary>
        /// Find the appender with the passed name and return it
        /// </summary>
        /// <param name="sAppenderName">the log4net appender name</param>
        /// <returns></returns>
        private static log4net.Appender.IAppender FindAppender(string sAppenderName)
        {
            // This searches the default repository, which may differ from the one _oLog belongs
            // to.
            foreach (log4net.Appender.IAppender oAppender in LogManager.GetRepository().GetAppenders())
            {
                if (oAppender.Name == sAppenderName)
                {
                    return oAppender;
                }
            }
            return null;
        }



        /// <summary>
        /// Replaces the inner XML of the <paramref name="oFinalConfig"/> node specified at <paramref name="sXPath"/> with the inner content in <paramref name="oXmlOverridingConfig"/>
        /// </summary>
        /// <param name="sXPath">the Xpath of the node being replaced</param>
        /// <param name="oFinalConfig">the destination XmlDocument to be modified - will receive the new value</param>
        /// <param name="oXmlOverridingConfig">the client's Xml configuration, containing the new value</param>
        private static void ReplaceNode(string sXPath, XmlDocument oFinalConfig, XmlElement oXmlOverridingConfig)
        {
            XmlNode oNodeToModify = null;
            XmlNode oOverridingNode = null;

            //get the value from the config:
            oOverridingNode = oXmlOverridingConfig.SelectSingleNode(sXPath);
            // If the XPath matches nothing in either document, the destination is left unchanged.
            if (oOverridingNode != null)
            {
                oNodeToModify = oFinalConfig.SelectSingleNode(sXPath);
                if (oNodeToModify != null)
                {
                    oNodeToModify.InnerXml = oOverridingNode.InnerXml;
                }
            }
        }


        /// <summary>
        /// Merges the <paramref name="oXmlOverridingConfig"/> XmlElement (log4net element of the client config file) and the <paramref name="oXmlDefaultConfig"/> XmlDocument which must point to a valid XML Log4Net config file
        /// </summary>
        /// <param name="oXmlDefaultConfig">An XmlDocument containing a valid Log4Net configuration file such as DefaultLog4NetConfig.xml</param>
        /// <param name="oXmlOverridingConfig">The log4net section of the client's config file, retrieved from System.Configuration.ConfigurationManager.GetSection("log4net")</param>
        /// <param name="sDebugPathForMergedXMLConfig">if not blank, specifies a path where the merged XMLDocument should be written to disk. Only used for debugging.</param>
        /// <returns></returns>
        private static XmlDocument MergeXmlConfigs(XmlDocument oXmlDefaultConfig, XmlElement oXmlOverridingConfig, string sDebugPathForMergedXMLConfig, out bool bLoadAppConfig)
        {
            // The default document is cloned, so the caller's loaded default config is never
            // changed. Every early return hands back this untouched copy.
            XmlDocument oFinalConfig = (XmlDocument)(oXmlDefaultConfig.Clone());
            bLoadAppConfig = false;

            // With no client log4net section, the default config is used alone and the app config
            // is not reloaded.
            if ((oXmlOverridingConfig == null) || (System.Configuration.ConfigurationManager.GetSection("log4net") == null))
            {
                return oFinalConfig;
            }

            XDocument oDefaultXmlConfigFile = XDocument.Parse(oFinalConfig.OuterXml);
            XDocument oClientsXmlConfigFile = XDocument.Parse(oXmlOverridingConfig.OuterXml);

            XElement xmlLog4NetConfig = oDefaultXmlConfigFile.Descendants("log4net").SingleOrDefault();
            if (xmlLog4NetConfig == null)
            {
                return oFinalConfig;
            }

            XElement xmlClientLog4NetConfig = oClientsXmlConfigFile.Element("log4net");
            if (xmlClientLog4NetConfig == null)
            {
                return oFinalConfig;
            }

            string sMergeType = (string)xmlClientLog4NetConfig.Attribute("update") ?? "";

            // Any update value other than "bratevikoverlay" (case-insensitive, and an empty value
            // counts) sets bLoadAppConfig. The caller then applies the app config on top of the
            // defaults in a second Configure call, and no overlay merge is done here.
            if (sMergeType.ToLower() != "bratevikoverlay")
            {
                //traditional update - just return the mergable version and log4net will process it:
                bLoadAppConfig = true;
                return oFinalConfig;
            }


            //we're overlaying the custom config in Configuration.Settings on to the blank Merge.config file, merging Appenders and Loggers selectively
            //it's two stage process:
            //copy all of the values from the Bratevik default log4net schema values in the original log4net appenders in to the overriding log4net appenders where they exist
            XElement xmlConfigRoot = oDefaultXmlConfigFile.Descendants("root").Single();
            XElement xmlClientConfigRoot = null;

            try
            {
                // Single throws when the client section has zero or several root elements. This
                // wraps that failure in a clearer message.
                xmlClientConfigRoot = oClientsXmlConfigFile.Descendants("root").Single();
            }
            catch (Exception)
            {
                throw new Exception("Unable to locate/load the \"<root>\" element from the local configuration");
            }

            // Pairs each appender in the default config with the client appender of the same name
            // attribute. An appender without a name attribute on either side makes the join throw.
            var OverridingAppenders = from originalLog4NetAppenders in oDefaultXmlConfigFile.Descendants("appender")
                                      join overridingLog4NetAppenders in oClientsXmlConfigFile.Descendants("appender")
                                      on originalLog4NetAppenders.Attribute("name").Value equals overridingLog4NetAppenders.Attribute("name").Value
                                      select new
                                      {
                                          DefaultAppender = originalLog4NetAppenders,
                                          OverridingAppender = overridingLog4NetAppenders,
                                      };

            foreach (var oAppender in OverridingAppenders)
            {
                // Matches elements by their own name plus their parent's name. A pair is kept only
                // when both carry a value attribute and the values differ. The parent must also be
                // the appender itself, or share the same type attribute, or share the same
                // bratevikOverlayKey attribute. Everything else in the default appender stays as
                // it is.
                var XMLElementComparer = from defaultXmlElements in oAppender.DefaultAppender.Descendants()
                                         join overridingElements in oAppender.OverridingAppender.Descendants()
                                         on new { Name = defaultXmlElements.Name.ToString(), Parent = defaultXmlElements.Parent.Name.ToString() } equals new { Name = overridingElements.Name.ToString(), Parent = overridingElements.Parent.Name.ToString() }
                                         where overridingElements.Attribute("value") != null
                                             && defaultXmlElements.Attribute("value") != null
                                             && defaultXmlElements.Attribute("value").Value != overridingElements.Attribute("value").Value
                                             && ((overridingElements.Parent.Name.ToString() == "appender")
                                                 || ((defaultXmlElements.Parent.Attribute("type") != null && overridingElements.Parent.Attribute("type") != null
                                                     && defaultXmlElements.Parent.Attribute("type").Value == overridingElements.Parent.Attribute("type").Value))
                                                 || ((defaultXmlElements.Parent.Attribute("bratevikOverlayKey") != null && overridingElements.Parent.Attribute("bratevikOverlayKey") != null
                                                     && defaultXmlElements.Parent.Attribute("bratevikOverlayKey").Value == overridingElements.Parent.Attribute("bratevikOverlayKey").Value)))
                                         select new
                                         {
                                             DefaultAppenderElement = defaultXmlElements,
                                             OverridingAppenderElement = overridingElements,
                                         };

                foreach (var oVal in XMLElementComparer)
                {
                    // This writes the client value into the default element, so the default
                    // element's position and any sibling elements are kept.
                    oVal.DefaultAppenderElement.SetAttributeValue("value", oVal.OverridingAppenderElement.Attribute("value").Value);
                }

                //and now add any that are configured only in the custom settings:
                var OverridingAppenderElementsNotInDefaultConfig = oAppender.OverridingAppender.Descendants().Select(oOverridingElement => oOverridingElement.Name.ToString()).Except(oAppender.DefaultAppender.Descendants().Select(oDefaultElement => oDefaultElement.Name.ToString()));

                var OverridingAppenderElements = from overridingAppenderElements in oAppender.OverridingAppender.Descendants()
                                                 join overridingAppenderElementsNotInDefaultConfig in OverridingAppenderElementsNotInDefaultConfig
                                                 on overridingAppenderElements.Name.ToString() equals overridingAppenderElementsNotInDefaultConfig
                                                 // an element inside a new element is added with it, not again on its own:
                                                 where !overridingAppenderElements.Ancestors().Any(oAncestor => OverridingAppenderElementsNotInDefaultConfig.Contains(oAncestor.Name.ToString()))
                                                 select new
                                                 {
                                                     NewElement = overridingAppenderElements
                                                 };
                foreach (var oNewElement in OverridingAppenderElements.Reverse())
                {
                    // AddFirst puts new elements ahead of the existing children, so they end up
                    // before the default children in the merged appender. Adding them last to
                    // first keeps the client's order, which matters for filters.
                    oAppender.DefaultAppender.AddFirst(oNewElement.NewElement);
                }
            }

            //the next thing we do is add any appenders that are defined only in the client config
            var AppendersNotInOriginalConfig = oClientsXmlConfigFile.Descendants("appender").Select(oAppender => oAppender.Attribute("name").Value).Except(oDefaultXmlConfigFile.Descendants("appender").Select(oDefaultAppender => oDefaultAppender.Attribute("name").Value));

            var NewAppenders = from newAppenders in oClientsXmlConfigFile.Descendants("appender")
                               join overridingAppendersNotInDefaultConfig in AppendersNotInOriginalConfig
                               on newAppenders.Attribute("name").Value equals overridingAppendersNotInDefaultConfig
                               select new
                               {
                                   NewAppender = newAppenders
                               };

            foreach (var oNewAppender in NewAppenders)
            {
                xmlLog4NetConfig.Add(oNewAppender.NewAppender);
            }

            //the last thing we do is merge loggers
            var oClientsLoggers = oClientsXmlConfigFile.Descendants("logger").ToList();
            var oClientsRootAppenderRefs = xmlClientConfigRoot.Descendants("appender-ref").ToList();
            // Distinct compares XElement references, not ref values, so two loggers that name the
            // same appender still give two entries.
            var oClientsLoggersAppenderRefs = oClientsLoggers.Descendants("appender-ref").Distinct().ToList();
            // If the client root has appender-refs, the default root's refs are all removed and
            // the client's are used in their place. With no client root refs, the default root
            // refs stand, and they count as "used" in the pruning below.
            if (oClientsRootAppenderRefs.Any())
            {
                //remove the base appender decorations and replace it with the custom appender decorations from the client config:
                xmlConfigRoot.Descendants("appender-ref").Remove();
                foreach (var oRef in oClientsRootAppenderRefs)
                {
                    xmlConfigRoot.Add(oRef);
                }
            }
            else
            {
                //otherwise keep the default root appender decorations:
                oClientsRootAppenderRefs = xmlConfigRoot.Descendants("appender-ref").ToList();
            }

            // This is every appender-ref now in use: the effective root refs plus all client
            // logger refs.
            var oAllAppenderRefs = oClientsRootAppenderRefs.Union(oClientsLoggersAppenderRefs).ToList();

            // These are the names of default-config appenders that no used appender-ref points to.
            // They are removed below. Because client-only appenders were already added to the
            // default document, an unreferenced client-only appender is pruned too. For example,
            // if the default has A and B, and the client root refs only A, then B is dropped.
            var oUnusedAppenderNames = oDefaultXmlConfigFile.Descendants("appender").Select(oAppender => oAppender.Attribute("name").Value).Except(oAllAppenderRefs.Select(oUsedAppender => oUsedAppender.Attribute("ref").Value)).ToList();

            var AppenderElements = xmlLog4NetConfig.Elements("appender");


            //remove any deliberately unused appenders:
            for (int i = AppenderElements.Count() - 1; i >= 0; i--)
            {
                XElement oElement = AppenderElements.ElementAt(i);
                foreach (var sUnusedAppenderName in oUnusedAppenderNames)
                {
                    if (oElement.Attribute("name").Value == sUnusedAppenderName)
                    {
                        oElement.Remove();
                        break;
                    }
                }
            }

            // Client loggers are added after pruning. Their appender-refs were already counted
            // above, so appenders they use survive.
            xmlLog4NetConfig.Add(oClientsLoggers);

            if (!string.IsNullOrEmpty(sDebugPathForMergedXMLConfig))
            {
                oDefaultXmlConfigFile.Save(sDebugPathForMergedXMLConfig);
            }

            // This reloads the XmlDocument clone from the merged XDocument. The clone only served
            // as a template, and the caller configures log4net from this result.
            oFinalConfig.Load(oDefaultXmlConfigFile.CreateReader());

            return oFinalConfig;
        }


        /// <summary>
        /// Get the current log folder, or assign a new folder if not set
        /// </summary>
        /// <returns></returns>
        private static string CurrentDirectory()
        {
            string sLogFolder = string.Empty;
            Assembly oAsm = Assembly.GetEntryAssembly();

            if (oAsm == null)
            {
                // ApplicationPhysicalPath is null outside ASP.NET hosting, so the process current
                // directory is used instead.
                sLogFolder = HostingEnvironment.ApplicationPhysicalPath;
            }
            else
            {
                sLogFolder = System.IO.Path.GetDirectoryName(oAsm.Location);
            }

            if (sLogFolder == null)
            {
                sLogFolder = Environment.CurrentDirectory;
            }

            if (!sLogFolder.EndsWith(@"\"))
            {
                sLogFolder += @"\";
            }

            return sLogFolder;
        }

        /// <summary>
        /// Reset the initialised flag. This is useful if you want to continue to do init evens across a long-lived operating processwith changing config files 
        /// </summary>
        public static void ResetInitialisedFlag()
        {
            // This clears only the flag. _oLog stays set, so LogFolder and LogName still cannot be
            // changed. The next Init reconfigures log4net and re-caches the level flags.
            _bInitialised = false;
        }
    }
}
