/*
 * Starts a named stub executable from the test output folder under mono with the given arguments
 * and keeps every line it writes to standard output in a locked list. Tests can write lines to its
 * standard input, copy the lines seen so far, or poll until a line containing given parts appears.
 * Dispose kills the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ProviderDispatcher.Tests
{
    /// <summary>
    /// Runs one of the stand-in programs (stubs/) under Mono and collects what it prints.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public StandIn(string name, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".exe");
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            process = Process.Start(info);
            // Output events arrive on another thread, hence the lock; the null Data that marks the
            // end of output is skipped.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // The 1.5-second pause gives the program time to open its port before a test connects.
            Thread.Sleep(1500);
        }

        public void Send(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>The lines printed so far.</summary>
        public List<string> Lines
        {
            // Returns a copy so callers can enumerate without holding the lock while new lines
            // arrive.
            get { lock (lines) return new List<string>(lines); }
        }

        /// <summary>Waits for a printed line that contains every part; null when none came.</summary>
        public string WaitFor(int timeoutMs, params string[] parts)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            do
            {
                foreach (string line in Lines)
                {
                    // Every pass checks all lines seen so far, so a line printed before the call
                    // also matches.
                    if (Array.TrueForAll(parts, part => line.Contains(part)))
                        return line;
                }
                // Polls every 100 ms; the do-while makes at least one pass even with a timeout of
                // 0.
                Thread.Sleep(100);
            } while (DateTime.Now < end);
            return null;
        }

        public void Dispose()
        {
            // Kill throws when the process has already exited; that is ignored so Dispose still
            // returns.
            try { process.Kill(); } catch (Exception) { }
        }
    }
}
