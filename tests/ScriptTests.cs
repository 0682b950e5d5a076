/*
 * Runs alert scripts without the service and judges them only by this class's own log file. The
 * constructor points Global's log at that file and loads configuration before each test. Each test
 * starts ScriptProvider or ScriptThread objects, polls the log until the expected lines appear,
 * and stops them in finally. Outcomes turns the log into each source's sequence of script results,
 * with a mark where an alert followed, and the second test compares that sequence with an expected
 * pattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Alarm;
using CfgManagerLib;
using Helper;
using Xunit;

namespace ProviderDispatcher.Tests
{
    /// <summary>
    /// Alert scripts: ScriptProvider over a data file, and the alert rules of ScriptThread as its log
    /// shows them. Runs without the service, with its own log.
    /// </summary>
    public class ScriptTests
    {
        /// <summary>
        /// Every thread and the provider write here; ScriptThread receives this field by ref.
        /// </summary>
        private FileDebug log = new FileDebug("Log", "ScriptTests");

        public ScriptTests()
        {
            Global.InitLog(log);
            Global.InitCfg();
        }

        /// <summary>
        /// Reads the whole log and strips the trailing CR of each line, so EndsWith checks work on
        /// CRLF files.
        /// </summary>
        private static string[] LogLines()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", DateTime.Now.ToString("yyyy-MM-dd") + "_ScriptTests.log");
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream, Encoding.Default).ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        }

        /// <summary>
        /// Re-reads the log every 200 ms until done holds, or returns false after timeoutMs so the
        /// assertion's message is shown.
        /// </summary>
        private static bool WaitForLog(int timeoutMs, Func<string[], bool> done)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!done(LogLines()))
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>
        /// A null name gives an empty Sources item, leaving the provider with no sources.
        /// </summary>
        private static string SourcesFile(string name, string script)
        {
            string source = name == null ? "" : "<Item Name=\"" + name + "\" ItemNumber=\"1\" ClassType=\"1\">"
                + "<Property Name=\"str6983\">" + script + "</Property><Property Name=\"str6976\">'t'</Property>"
                + "<Property Name=\"str6945\"/><Property Name=\"str6969\">str6372</Property><Property Name=\"str6387\">str6372</Property>"
                + "<Property Name=\"str6346\"/><Property Name=\"str6354\"/><Property Name=\"str6335\">1</Property>"
                + "<Property Name=\"str6322\">0,5</Property><Property Name=\"str6211\">1</Property></Item>";
            return "<ConfigData><Item Id=\"\\\"><Item Name=\"ScriptProvider\"><Item Name=\"Sources\">" + source
                + "</Item></Item></Item></ConfigData>";
        }

        [Fact]
        public void ScriptProviderRunsAppliesChangeAndStopsRemovedSource()
        {
            // A random suffix keeps log lines from earlier runs today from satisfying the waits.
            string name = "Provided" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string file = Path.Combine(Path.GetTempPath(), name + ".xml");
            string dataFile = ConfigurationViewClass.DataFile;
            File.WriteAllText(file, SourcesFile(name, "'first'"));
            // Swapped before the provider is created, so that it reads this file.
            ConfigurationViewClass.DataFile = file;
            ScriptProvider provider = new ScriptProvider();
            try
            {
                Assert.True(WaitForLog(15000, lines => lines.Any(l => l.EndsWith("str6021" + name))
                    && lines.Any(l => l.EndsWith("str4901" + name + "str3992first"))), "the source's thread runs its script");

                // Rewritten while the provider runs; the wait below expects the new script's
                // result.
                File.WriteAllText(file, SourcesFile(name, "'second'"));
                Assert.True(WaitForLog(15000, lines => lines.Any(l => l.EndsWith("str4901" + name + "str3992second"))),
                    "the changed script runs without a restart");

                File.WriteAllText(file, SourcesFile(null, null));
                Assert.True(WaitForLog(30000, lines => lines.Any(l => l.EndsWith("str5969" + name))
                    && lines.Any(l => l.EndsWith("str5561" + name))), "the removed source's thread ends");
            }
            finally
            {
                // The provider is stopped before DataFile is restored, and the temporary file is
                // deleted only afterwards.
                provider.Stop();
                ConfigurationViewClass.DataFile = dataFile;
                File.Delete(file);
            }
        }

        /// <summary>
        /// The results a source's thread logs, each followed by "!" where an alert was triggered
        /// (the script runs once more when it is created, so its first value is never logged).
        /// </summary>
        private static List<string> Outcomes(string[] lines, string name)
        {
            List<string> outcomes = new List<string>();
            string result = "str4901" + name + "str3992";
            foreach (string line in lines)
            {
                // An ordinal search; the text after the marker is the script's result.
                int at = line.IndexOf(result, StringComparison.Ordinal);
                if (at >= 0)
                    outcomes.Add(line.Substring(at + result.Length));
                else if (line.EndsWith("str3435" + name) && outcomes.Count > 0)
                    outcomes[outcomes.Count - 1] += "!";
            }
            return outcomes;
        }

        [Fact]
        public void AlertsFollowOnChangeAndTheExpectedValue()
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            // After the unlogged creation run, the outcomes are the list from its second value on,
            // with the last value repeated. In the expected strings, WithoutOK alerts on each step
            // from 0 to 1 but not while 1 stays, and WithOK also alerts on the step back from 1 to
            // 0.
            var cases = new[]
            {
                new { Name = "OnChange" + id, Values = "9, 5, 5, 6, 6, 5", OnChange = true, SendOK = false, Expected = "5 5 6! 6 5! 5 5" },
                new { Name = "WithoutOK" + id, Values = "9, 0, 1, 1, 0, 1", OnChange = false, SendOK = false, Expected = "0 1! 1 0 1! 1 1" },
                new { Name = "WithOK" + id, Values = "9, 0, 1, 1, 0, 0", OnChange = false, SendOK = true, Expected = "0 1! 1 0! 0 0 0" },
            };
            List<ScriptThread> threads = new List<ScriptThread>();
            try
            {
                foreach (var c in cases)
                {
                    // In the script, i is undefined on the first run and becomes 0, then grows by
                    // one each run; Math.min caps the index at 5.
                    MsgSource source = new MsgSource(null)
                    {
                        DataID = c.Name, Name = c.Name, Target = "1", Text = "'t'", Intervall = 0.2, OnChange = c.OnChange, SendOK = c.SendOK,
                        // After its list the script keeps giving the last value.
                        Script = "var i = (typeof i === 'number') ? i + 1 : 0; [" + c.Values + "][Math.min(i, 5)]",
                    };
                    threads.Add(new ScriptThread(ref log, source, 0));
                }
                // Seven results per source are needed for the comparison below.
                Assert.True(WaitForLog(20000, lines => cases.All(c => Outcomes(lines, c.Name).Count >= 7)), "every source ran its script");
            }
            finally
            {
                // Runs even when the wait fails, so no script thread outlives the test.
                threads.ForEach(t => t.Stop());
            }
            // Waits for every thread to log its end after Stop.
            Assert.True(WaitForLog(10000, lines => cases.All(c => lines.Any(l => l.EndsWith("str5561" + c.Name)))), "the threads end");

            // The log is read once after all threads have ended; the case name on both sides of
            // the comparison shows which case differs.
            string[] all = LogLines();
            foreach (var c in cases)
                Assert.Equal(c.Name + ": " + c.Expected, c.Name + ": " + string.Join(" ", Outcomes(all, c.Name).Take(7)));
        }
    }
}
