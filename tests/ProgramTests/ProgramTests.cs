/*
 * Two xUnit facts each launch one of the built programs as a child process and check the lines it
 * prints. Run starts dotnet on the program's dll, which sits beside the test assembly. From the
 * process's reader thread, Run adds every non-null stdout line to the shared _lines collection.
 * NextLine takes those lines one at a time, in the order they arrived. Each test reads only as
 * many lines as it needs and then ends the program, either with Kill or with an interrupt signal.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ProgramTests
{
    // Runs each built program with dotnet and reads what it prints; every wait is bounded.
    public class ProgramTests
    {
        private readonly BlockingCollection<string> _lines = new();

        private Process Run(string program)
        {
            Process process = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, program + ".dll")) { RedirectStandardOutput = true });
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) _lines.Add(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        private string NextLine()
        {
            // Waits up to 30000 ms for the next line and fails the test if none comes.
            Assert.True(_lines.TryTake(out string line, 30000), "no output in time");
            return line;
        }

        [Fact]
        public void SmartThreadPoolTestRunsFiveJobsSideBySide()
        {
            using Process process = Run("SmartThreadPoolTest");
            // It reads exactly 18 lines: eight fixed messages, plus a start line and a done line
            // for each of the five jobs.
            string[] lines = Enumerable.Range(0, 18).Select(i => NextLine()).ToArray();
            process.Kill();

            Assert.Equal(new[] { "Starting thread pool", "Iterating", "creating job 1", "creating job 2", "creating job 3",
                "creating job 4", "creating job 5", "waiting" }, lines.Where(line => !char.IsDigit(line[0])));
            // All five jobs start before the first one, which sleeps 1 s, is done.
            string[] jobs = lines.Where(line => char.IsDigit(line[0])).ToArray();
            // Each half is sorted because parallel jobs print in any order, so output such as "3
            // done" before "1 done" still passes.
            Assert.Equal("1 2 3 4 5 1 done 2 done 3 done 4 done 5 done", string.Join(" ", jobs.Take(5).Order().Concat(jobs.Skip(5).Order())));
        }

        [Fact]
        public void StpMemoryLeakPrintsBufferSizesUntilCtrlC()
        {
            using Process process = Run("StpMemoryLeak");
            for (int sizes = 0; sizes < 5;)
            {
                string line = NextLine();
                if (line.StartsWith("Buff Size: "))
                {
                    // Substring(11) skips the 11-character "Buff Size: " prefix before the number
                    // is parsed.
                    Assert.InRange(int.Parse(line.Substring(11)), 100, 99999);
                    sizes++;
                }
            }

            // Sends SIGINT through the kill command, as Ctrl+C would, so this step needs a
            // Unix-like host.
            Process.Start("kill", "-INT " + process.Id).WaitForExit();

            Assert.True(process.WaitForExit(30000), "not stopped in time");
            // The wait without a timeout also waits for the redirected output handlers to finish,
            // so _lines already holds the final line before Last reads it.
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            Assert.Equal("Thread pool stopped", _lines.Last());
        }
    }
}
