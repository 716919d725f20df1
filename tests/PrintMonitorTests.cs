/*
 * Runs the agent as a mono child process with its standard output captured line by line, and
 * drives it through the file system. A folder in the spool folder is a printer, and a file in that
 * folder is a job. Agent starts the process, waits on its lines, and on Dispose closes its input
 * and checks that it ends. PrintMonitorTests share one Agent, so each test uses its own printer
 * names and job IDs and searches the lines by content.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Mimerex.Tests
{
    /// <summary>
    /// The agent as its start runs it, on a spooler folder that does not exist yet.
    /// </summary>
    public sealed class Agent : IDisposable
    {
        readonly Process _process;
        readonly List<string> _lines = new List<string>();
        /// <summary>
        /// A fresh folder for each Agent; Dispose deletes it with everything the test and the agent
        /// put in it.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "mimerex-" + Guid.NewGuid().ToString("N"));
        public readonly string SpoolFolder;

        /// <summary>
        /// With the stand-in spooler and service manager of stubs/, once it watches the computer.
        /// </summary>
        public Agent() : this(true)
        {
            // Tests start only after the agent watches the computer, so a printer added next is
            // not missed.
            WaitFor(line => line == "Information: Monitoring computer for new printers");
        }

        internal Agent(bool standIns)
        {
            Directory.CreateDirectory(_root);
            SpoolFolder = Path.Combine(_root, "spool");
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/bin"));
            ProcessStartInfo info = new ProcessStartInfo("mono", "MimerexMonitoringAgent.exe");
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            if (standIns)
            {
                // MONO_PATH makes mono load managed assemblies from stubs/bin first, and
                // LD_LIBRARY_PATH lets it find the native library there. With standIns false, the
                // agent gets the libraries mono ships with.
                info.EnvironmentVariables["MONO_PATH"] = stubs;
                info.EnvironmentVariables["LD_LIBRARY_PATH"] = stubs;
            }
            // Set in both cases. The folder itself is not created, so ServiceController reports
            // the spooler as stopped at start.
            info.EnvironmentVariables["SPOOLER_DIR"] = SpoolFolder;
            _process = Process.Start(info);
            // The handler subscribes before BeginOutputReadLine, so no line is lost. e.Data is
            // null when the output ends, and PulseAll then still wakes WaitFor, so it sees that
            // the process exited.
            _process.OutputDataReceived += (sender, e) =>
            {
                lock (_lines)
                {
                    if (e.Data != null)
                        _lines.Add(e.Data);
                    Monitor.PulseAll(_lines);
                }
            };
            _process.BeginOutputReadLine();
        }

        /// <summary>
        /// The index of the first line from the given one on that matches, waiting for it.
        /// </summary>
        public int WaitFor(Predicate<string> match, int from = 0)
        {
            // Returns at once if a matching line is already stored, even after the agent exited.
            // Otherwise it fails after 30 seconds or once the process has ended, listing every
            // line so far.
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            lock (_lines)
            {
                while (true)
                {
                    int index = _lines.FindIndex(from, match);
                    if (index >= 0)
                        return index;
                    TimeSpan left = end - DateTime.UtcNow;
                    Assert.True(left > TimeSpan.Zero && !_process.HasExited, "no such line in:\n" + string.Join("\n", _lines));
                    // Releases the lock while waiting, so the output handler can add lines. It
                    // wakes on each new line or at the deadline.
                    Monitor.Wait(_lines, left);
                }
            }
        }

        public List<string> Lines
        {
            get { lock (_lines) return new List<string>(_lines); }
        }

        public void AddPrinter(string name)
        {
            Directory.CreateDirectory(Path.Combine(SpoolFolder, name));
            WaitFor(line => line.StartsWith("Information: monitoring printer ") && line.Contains(": " + name + " from "));
        }

        /// <summary>
        /// Writes the job file beside the spooler folder and moves it in whole.
        /// </summary>
        public void AddJob(string printer, int id, string text)
        {
            // Both paths lie under _root, so the move renames the file rather than copying it.
            string file = Path.Combine(_root, id.ToString());
            File.WriteAllText(file, text);
            File.Move(file, Path.Combine(SpoolFolder, printer, id.ToString()));
        }

        public void Dispose()
        {
            // Closing standard input makes Program's Console.ReadLine return, after which it
            // cancels the worker. The assert comes after Kill and Delete, so cleanup runs even
            // when the agent hangs.
            _process.StandardInput.Close();
            bool ended = _process.WaitForExit(30000);
            if (!ended)
                _process.Kill();
            Directory.Delete(_root, true);
            Assert.True(ended, "the agent did not end with its standard input");
        }
    }

    public class AgentStartTests
    {
        [Fact]
        public void WithoutSpoolerLogsStartupErrorAndEndsWithInput()
        {
            // Without stubs/bin the agent's start fails. The expected line is the
            // PrintMonExStartup text with the exception's type at the start of its value.
            using (Agent agent = new Agent(false))
                agent.WaitFor(line => line.StartsWith("Error: Print monitor could not start: System.NotImplementedException"));
        }

        [Fact]
        public void StartsSpoolerThatIsNotRunningAndEndsWithInput()
        {
            using (Agent agent = new Agent())
            {
                Assert.Contains("Warning: The print spooler service is not running, trying to start it.", agent.Lines);
                Assert.True(Directory.Exists(agent.SpoolFolder));
            }
        }
    }

    /// <summary>
    /// IClassFixture gives all three tests one Agent, started once and disposed after the last
    /// test.
    /// </summary>
    public class PrintMonitorTests : IClassFixture<Agent>
    {
        readonly Agent _agent;

        public PrintMonitorTests(Agent agent)
        {
            _agent = agent;
        }

        [Fact]
        public void ReportsFinishedJobOfThisUserOnce()
        {
            _agent.AddPrinter("Office");
            // status=128 is 0x80, JOB_STATUS_PRINTED. The report is expected to show 3 pages × 2
            // copies as Pages: 6, and paper 9 as "A4", entry 9 of DEVMODEPaperName.
            _agent.AddJob("Office", 1, "document=report.pdf\ndriver=Laser 5\npages=3\ntotal=3\ncopies=2\ncolor=2\nduplex=2\npaper=9\nstatus=128\n");

            int report = _agent.WaitFor(line => line == "Print job: JobId: 1");
            int end = _agent.WaitFor(line => line.StartsWith("MachineName: "), report);
            // The lines after the JobId line, up to and including the MachineName line: end −
            // report of them, starting at report + 1.
            List<string> job = _agent.Lines.GetRange(report + 1, end - report);
            Assert.Contains("Name: report.pdf", job);
            Assert.Contains("User: " + Environment.UserDomainName + "\\" + Environment.UserName, job);
            Assert.Contains("Printer: Office", job);
            Assert.Contains("PrinterModel: Laser 5", job);
            Assert.Contains("Pages: 6", job);
            Assert.Contains("ColorPrint: COLOR", job);
            Assert.Contains("Duplex: True", job);
            Assert.Contains("PaperType: A4", job);

            // a later notification of the same printer does not carry the printed job again
            _agent.AddJob("Office", 2, "user=somebody\npages=1\ntotal=1\nstatus=128\n");
            _agent.WaitFor(line => line == "Information: job 2 ended", report);
            // Leaves time for late output, so a repeated report of job 1 would appear before the
            // count.
            Thread.Sleep(2000);
            Assert.Single(_agent.Lines, line => line == "Print job: JobId: 1");
        }

        [Fact]
        public void SkipsJobsOfOtherUsersOtherComputersAndWithoutPages()
        {
            _agent.AddPrinter("Shared");
            _agent.AddJob("Shared", 11, "user=somebody\npages=1\ntotal=1\nstatus=128\n");
            _agent.AddJob("Shared", 12, "machine=\\\\OTHERPC\npages=1\ntotal=1\nstatus=128\n");
            _agent.AddJob("Shared", 13, "document=empty.pdf\npages=0\ntotal=0\nstatus=128\n");

            int ended = _agent.WaitFor(line => line == "Information: job 11 ended");
            _agent.WaitFor(line => line == "Information: and we cant log it", ended);
            _agent.WaitFor(line => line == "Information: job 12 is not from this computer - ignoring...");
            _agent.WaitFor(line => line == "Warning: Print job \"empty.pdf\" has no pages and is not logged.");
            List<string> lines = _agent.Lines;
            Assert.DoesNotContain("Print job: JobId: 11", lines);
            Assert.DoesNotContain("Print job: JobId: 12", lines);
            Assert.DoesNotContain("Print job: JobId: 13", lines);
        }

        [Fact]
        public void FollowsRenamedAndRemovedPrinter()
        {
            _agent.AddPrinter("Lobby");
            Directory.Move(Path.Combine(_agent.SpoolFolder, "Lobby"), Path.Combine(_agent.SpoolFolder, "Hall"));
            int renamed = _agent.WaitFor(line => line == "Information: printer rename from Lobby to Hall");
            Directory.Delete(Path.Combine(_agent.SpoolFolder, "Hall"));
            // Searched from the rename line, so the removal must be logged after it.
            _agent.WaitFor(line => line == "Information: printer Hall removed", renamed);
            // the computer's notification of the new printer named it in full
            Assert.DoesNotContain(_agent.Lines, line => line.StartsWith("Error: "));
        }
    }
}
