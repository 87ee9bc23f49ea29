/*
 * Each test starts a fresh RentaTia.exe under Mono, one or more times, and points Mono's
 * file-based registry at a temporary folder, so each test starts with an empty store. Run returns
 * the progress log after each start, Install fills the registry and shared folder the program
 * reads, and Dispose removes both temporary folders. The assertions check both the log lines and
 * the key folders and values.xml files that Mono writes for the registry.
 */
namespace Sage.STO.RentaTia.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Xunit;

    ///<summary>
    /// Starts RentaTia.exe under Mono as a user does, with a registry store of the test's own, then reads that store and the progress log.
    /// The tests share the progress log, so they stay in this one class, which xunit never runs in parallel.
    ///</summary>
    public class RentaTiaTests : IDisposable
    {
        #region Fields
        private const string ProgressLog = "/SageEventLogCreation.log";
        private const string Success = "All \"RentaTia\" event logs were created successfully.";
        /// <summary>
        /// A fresh random folder per test instance gives each test its own registry, with no keys
        /// from earlier tests.
        /// </summary>
        private readonly string registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string shared = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// The store keeps key folders in lower case, so this path and the source folders below are
        /// lower case.
        /// </summary>
        private string LogKey => Path.Combine(registry, "LocalMachine/system/currentcontrolset/services/eventlog/rentatia");
        #endregion

        #region Tests
        [Fact]
        public void FirstRunCreatesTheLogWithOverwriteAsNeededAndBothSources()
        {
            string[] lines = Run();
            Assert.StartsWith("Process started: ", lines[0]);
            Assert.Contains("Creating event log: 'RentaTia'", lines);
            Assert.Contains("Setting OverflowAction.OverwriteAsNeeded on Event Log \"RentaTia\" succeeded.", lines);
            Assert.Contains("Creating event log source: 'RentaTia Exceptions'", lines);
            Assert.Equal("0", XDocument.Load(Path.Combine(LogKey, "values.xml")).Root.Elements("value").Single(v => (string)v.Attribute("name") == "Retention").Value);
            Assert.True(Directory.Exists(Path.Combine(LogKey, "rentatia")));
            Assert.True(Directory.Exists(Path.Combine(LogKey, "rentatia exceptions")));
            AssertEndsInSuccess(lines);
        }

        [Fact]
        public void SecondRunCreatesNothingAgainAndOverwritesTheProgressLog()
        {
            Run();
            string[] lines = Run();
            // Three lines are the start line, the success line and the end line, so nothing was
            // created again and nothing from the first run was appended.
            Assert.Equal(3, lines.Length);
            AssertEndsInSuccess(lines);
        }

        [Fact]
        public void ConfigFileSourcesAreRegisteredOnceInTheCustomLog()
        {
            Run();
            // Alpha is listed twice, and RentaTia Exceptions already exists from the first run, so
            // only one creation line each is expected for Alpha and Beta.
            Install("<!-- sources -->\n<EventLogSource Name=\"Alpha\"/>\n<EventLogSource Name=\"Alpha\"/>\n<EventLogSource Name=\"Beta\"/>\n<EventLogSource Name=\"RentaTia Exceptions\"/>\n");
            string[] lines = Run();
            Assert.Single(lines, "Creating event log source: 'Alpha'");
            Assert.Single(lines, "Creating event log source: 'Beta'");
            Assert.DoesNotContain("Creating event log source: 'RentaTia Exceptions'", lines);
            Assert.True(Directory.Exists(Path.Combine(LogKey, "alpha")));
            Assert.True(Directory.Exists(Path.Combine(LogKey, "beta")));
            AssertEndsInSuccess(lines);
        }

        [Fact]
        public void InstallKeyWithoutConfigFileStillSucceeds()
        {
            // Only the install key and the Logs folder exist, so the program finds no config file
            // to read.
            Install(null);
            AssertEndsInSuccess(Run());
        }

        [Fact]
        public void MalformedConfigFileLogsTheParserMessageThenTheEndLine()
        {
            // The element is never closed, so parsing fails; the parser's message should name the
            // element.
            Install("<EventLogSource Name=\"Alpha\">");
            string[] lines = Run();
            Assert.StartsWith("One or more custom event logs could not be created: ", lines[lines.Length - 2]);
            Assert.Contains("EventLogSource", lines[lines.Length - 2]);
            Assert.StartsWith("Process ended: ", lines[lines.Length - 1]);
        }
        #endregion

        #region Helpers
        public void Dispose()
        {
            // The shared folder exists only after Install, so folders never made are skipped.
            foreach (string folder in new[] { registry, shared }.Where(Directory.Exists))
            {
                Directory.Delete(folder, true);
            }
        }

        private string[] Run()
        {
            // The path is quoted so a base directory with spaces stays one argument;
            // UseShellExecute must be false for the environment variables to be passed.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RentaTia.exe") + "\"") { UseShellExecute = false };
            // Lets the program's Windows-style paths resolve on a case-sensitive file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                // The program exits with 0 even when a custom log fails, as in the malformed
                // config test.
                Assert.Equal(0, process.ExitCode);
            }
            return File.ReadAllLines(ProgressLog);
        }

        /// <summary>
        /// Gives the install key its SharedDirectory value by hand, as the README says, and writes the config file when there is one.
        /// </summary>
        private void Install(string config)
        {
            Directory.CreateDirectory(Path.Combine(registry, "LocalMachine/software/rentatia"));
            // The value file copies the store's own values.xml layout so Mono reads
            // SharedDirectory as a string.
            File.WriteAllText(Path.Combine(registry, "LocalMachine/software/rentatia/values.xml"), "<values><value name=\"SharedDirectory\" type=\"string\">" + shared + "</value></values>");
            Directory.CreateDirectory(Path.Combine(shared, "Logs"));
            if (config != null)
            {
                File.WriteAllText(Path.Combine(shared, "Logs/EventLogSources.config"), config);
            }
        }

        private static void AssertEndsInSuccess(string[] lines)
        {
            Assert.Equal(Success, lines[lines.Length - 2]);
            Assert.StartsWith("Process ended: ", lines[lines.Length - 1]);
        }
        #endregion
    }
}
