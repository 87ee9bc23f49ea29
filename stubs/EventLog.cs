// Stand-in for the Windows Event Log, compiled into the program only when it is not built on Windows
// (Mono's own EventLog cannot set an overflow policy). It keeps logs and sources where Windows keeps
// them, in the registry under HKLM\SYSTEM\CurrentControlSet\Services\EventLog, and writes no entries.
namespace System.Diagnostics
{
    using Microsoft.Win32;

    ///<summary>
    /// Event log whose logs are registry keys under the EventLog key and whose sources are keys under their log.
    ///</summary>
    public class EventLog
    {
        #region Fields
        private const string EventLogKey = @"SYSTEM\CurrentControlSet\Services\EventLog";
        private const int SecondsPerDay = 86400;
        private readonly string logName;
        #endregion

        #region Constructors
        /// <summary>
        /// Opens the named log.
        /// </summary>
        /// <param name="logName">Name of the log</param>
        public EventLog(string logName)
        {
            this.logName = logName;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Days that entries are kept: 0 overwrites as needed, -1 never overwrites, 7 when no policy is set.
        /// </summary>
        public int MinimumRetentionDays
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(EventLogKey + @"\" + logName))
                {
                    int retention = (int)key.GetValue("Retention", 7 * SecondsPerDay);
                    return retention <= 0 ? retention : retention / SecondsPerDay;
                }
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Tells whether the log exists.
        /// </summary>
        /// <param name="logName">Name of the log</param>
        public static bool Exists(string logName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(EventLogKey + @"\" + logName))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Tells whether any log holds the source.
        /// </summary>
        /// <param name="source">Name of the source</param>
        public static bool SourceExists(string source)
        {
            using (RegistryKey logs = Registry.LocalMachine.OpenSubKey(EventLogKey))
            {
                foreach (string log in logs == null ? new string[0] : logs.GetSubKeyNames())
                {
                    if (Exists(log + @"\" + source))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Registers the source in the log, creating the log when it is missing.
        /// </summary>
        /// <param name="source">Name of the source</param>
        /// <param name="logName">Name of the log</param>
        public static void CreateEventSource(string source, string logName)
        {
            if (SourceExists(source))
            {
                throw new ArgumentException(string.Format("Source {0} already exists on the local computer.", source));
            }
            Registry.LocalMachine.CreateSubKey(EventLogKey + @"\" + logName + @"\" + source).Close();
        }

        /// <summary>
        /// Writes the log's Retention value in seconds: 0 for OverwriteAsNeeded, -1 for DoNotOverwrite.
        /// </summary>
        /// <param name="action">Overflow behaviour of the log</param>
        /// <param name="retentionDays">Days that entries are kept, read only for OverwriteOlder</param>
        public void ModifyOverflowPolicy(OverflowAction action, int retentionDays)
        {
            int retention = action == OverflowAction.OverwriteAsNeeded ? 0
                : action == OverflowAction.DoNotOverwrite ? -1 : retentionDays * SecondsPerDay;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(EventLogKey + @"\" + logName, true))
            {
                key.SetValue("Retention", retention, RegistryValueKind.DWord);
            }
        }
        #endregion
    }
}
