namespace Sage.STO.RentaTia
{
    using System;
    using System.IO;
    using System.Diagnostics;
    using System.Xml;
    using Sage.STO.RentaTia.Internal;
    using Microsoft.Win32;

    ///<summary>
    /// Entry class of the application.
    /// This class provides access to the application entry point as well as a helper method that creates event log sources.
    ///</summary>
    class RentaTia
    {
        #region Fields
        private static TextWriter logFile;
        #endregion

        #region Interface Constructors
        /// <summary>
        /// Application entry point
        /// </summary>
        /// <param name="args">Command line arguments (unused)</param>
        static void Main(string[] args)
        {
            // StreamWriter overwrites the log on each run.
            logFile = new StreamWriter(Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.User) + @"\SageEventLogCreation.log");
            logFile.WriteLine("Process started: {0}", DateTime.Now.ToString());
            try
            {
                //If the Sage 300 Event Log does not exist...
                if (!EventLog.Exists(Strings.LogName))
                {
                    //Create it.
                    CreateEventSource(Strings.DefaultSource, string.Format(Strings.CreatingLog, Strings.LogName));
                    //All Event Logs need to have these settings, otherwise the Event Viewer will generate alerts on the screen when the Event Log is full and a new event needs to be logged.
                    //Instead, the Event Viewer will overwrite the oldest event it has and will not require any input from the user because Sage 300 and other applications use Event Logs
                    //programmatically.
                    EventLog log = new EventLog(Strings.LogName);
                    // OverwriteAsNeeded ignores the retention argument; the current value is
                    // passed only because the method requires one.
                    log.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, log.MinimumRetentionDays);
                    logFile.WriteLine(Strings.SettingOverflowPolicy, Strings.LogName);
                }

                //If the Sage 300 Exceptions Event Log source does not exist...
                if (!EventLog.SourceExists(Strings.DefaultSourceException))
                {
                    //Create it.
                    CreateEventSource(Strings.DefaultSourceException, string.Format(Strings.CreatingSource, Strings.DefaultSourceException));
                }
                
                //Query the server for the Sage 300 installation path.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Strings.TimberlineSubKey))
                {
                    // With no install key or no file, the file sources are skipped silently and
                    // success is still logged.
                    if (key != null)
                    {
                        //Build the complete Event Log Sources Configuration File path and make sure it exists...
                        string path = key.GetValue(Strings.SharedDirectory, string.Empty).ToString() + Strings.EventLogSources;
                        // A missing SharedDirectory value yields a path that starts with the
                        // backslash, making it relative to the drive root.
                        if (File.Exists(path))
                        {
                            string sourceName = string.Empty;
                            //Use an XmlReader object to read each XML element one by one because the files may (and do) contain duplicate elements.
                            XmlReaderSettings settings = new XmlReaderSettings();
                            // Fragment conformance lets the file hold several top-level
                            // EventLogSource elements without a single root element.
                            settings.ConformanceLevel = ConformanceLevel.Fragment;
                            settings.IgnoreWhitespace = true;
                            settings.IgnoreComments = true;
                            using (XmlReader xmlFile = XmlReader.Create(path, settings))
                            {
                                // The reader starts before the first node, so the first Read here
                                // moves it onto content; the loop ends only when Read runs past the
                                // last node, and any malformed XML throws XmlException, which the
                                // SystemException handler catches.
                                while (!xmlFile.EOF)
                                {
                                    if (xmlFile.NodeType == XmlNodeType.Element && xmlFile.Name == "EventLogSource")
                                    {
                                        //Collect the name of the Log Source (1/log)...
                                        sourceName = xmlFile.GetAttribute("Name");
                                        // Sources already registered, including names repeated in the
                                        // file, are skipped, since CreateEventSource throws when a
                                        // source exists.
                                        if (!EventLog.SourceExists(sourceName))
                                        {
                                            CreateEventSource(sourceName, string.Format(Strings.CreatingSource, sourceName));
                                        }
                                    }
                                    xmlFile.Read();
                                }
                            }
                        }
                    }
                }
                logFile.WriteLine(Strings.CreationSuccess, Strings.LogName);
            }
            catch (SystemException e)
            {
                // Only SystemException is caught; any other exception type skips the end line and
                // the log is never flushed.
                logFile.WriteLine(Strings.CreationFailure, e.Message);
            }
            logFile.WriteLine("Process ended: {0}", DateTime.Now.ToString());
            // Flush and Close must run last, or the buffered progress lines are lost.
            logFile.Flush();
            logFile.Close();
        }
        #endregion

        #region Private Methods
        private static void CreateEventSource(string sourceName, string logMessage)
        {
            // Every source is registered against the custom log, so a source listed in the file
            // always writes into that log, never Application.
            EventLog.CreateEventSource(sourceName, Strings.LogName);
            logFile.WriteLine(logMessage);
        }
        #endregion
    }
}
