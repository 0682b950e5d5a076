/*
 * Tests the running service through the shared ServiceFixture: a plain TCP connect to port 20010,
 * command exchanges with the SMS command port, the settings file, and a fax request followed to
 * the page server and into the service log. Static helpers (number correction, line access) and
 * MsgSource comparison and expiry are checked directly. Tests that change shared state put it back
 * before they end: the SMS command port in Global.Cfg is restored, and a stopped page server is
 * replaced with a new StandIn that later tests then use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using Alarm;
using Xunit;

namespace ProviderDispatcher.Tests
{
    /// <summary>
    /// Joining the "service" collection gives this class the single ServiceFixture instance and
    /// keeps it from running in parallel with the other classes of that collection.
    /// </summary>
    [Collection("service")]
    public class ServiceTests
    {
        private readonly ServiceFixture service;

        /// <summary>
        /// xUnit passes the same fixture to every test instance, so the service and page server are
        /// started once for all tests.
        /// </summary>
        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void ServiceListensAndRelayAnswersSetPara()
        {
            // The connection closes without sending anything, so this only proves that something
            // accepts on port 20010.
            using (TcpClient client = new TcpClient("127.0.0.1", 20010))
                Assert.True(client.Connected);

            // Four semicolon-separated fields ending in a newline go to the port the configuration
            // names, and the first reply must be exactly "str944".
            Assert.Equal("str944", ServiceFixture.Exchange(Global.Cfg.SMSCommandPort, "str827;127.0.0.1;9991;secret\n"));
        }

        [Fact]
        public void SettingsFileIsReadAndLeftClosed()
        {
            // 4567 is the port the fixture's page server listens on, so the settings file and the
            // fixture must agree.
            Assert.Equal(4567, new Helper.Config().ImportFromFile().PageControlPort);
            // FileShare.None makes this open throw while any other handle to the file is still
            // open, so an import that left the file open fails here.
            using (File.Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProviderDispatcher.xml"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
            }
        }

        [Fact]
        public void RelayConstructorReturnsAndItsCommandPortQueuesSmsOldestFirst()
        {
            // Global.Cfg is shared with the running service and the other tests, so the old port
            // is kept and restored in the finally block.
            int port = Global.Cfg.SMSCommandPort;
            Global.Cfg.SMSCommandPort = 9989;
            try
            {
                // Construction runs on another task and must finish within 10 seconds, so a
                // constructor that blocks on its listener fails the test instead of hanging it.
                Task<SmsPageRelay> relay = Task.Run(() => new SmsPageRelay(500, true, false));
                Assert.True(relay.Wait(10000));
                Thread.Sleep(500); // the listener thread starts listening
                // No SETPARA, so no send loop takes them out of the queue.
                Assert.Equal("str944", ServiceFixture.Exchange(9989, "str820;1;+4911;first\n"));
                Assert.Equal("str944", ServiceFixture.Exchange(9989, "str820;2;+4922;second\n"));
                // Reads the private SendSMSMsgQueue by reflection, so renaming that field breaks
                // this test; the order +4911 then +4922 proves first-in, first-out.
                var queue = (IEnumerable<Evrito.SMS.SMSMessage>)typeof(SmsPageRelay)
                    .GetField("SendSMSMsgQueue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(relay.Result);
                Assert.Equal(new[] { "+4911", "+4922" }, queue.Select(m => m.Number));
            }
            finally
            {
                Global.Cfg.SMSCommandPort = port;
            }
        }

        [Fact]
        public void ResultsReachThePageServerAgainAfterItWasAway()
        {
            // Killing the page server process makes the following sends to port 4567 fail.
            service.PageServer.Dispose();
            for (int i = 0; i < 3; i++)
            {
                // Record.Exception keeps a failed send from ending the test; three failures 300 ms
                // apart precede the restart.
                Record.Exception(() => Global.SendCallResultToPageServer(4567, "AWAY" + i, "", 0));
                Thread.Sleep(300);
            }
            // The new process is stored in the fixture so that its Dispose and later tests use it.
            service.PageServer = new StandIn("PageServer", "4567");
            Global.SendCallResultToPageServer(4567, "BACK", "", 0);
            Assert.NotNull(service.PageServer.WaitFor(10000, "<CallSubId>BACK</CallSubId>"));
        }

        [Fact]
        public void FaxRequestIsReportedWithItsOwnNumberCorrected()
        {
            Guid guid = Guid.NewGuid();
            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><VoiceManFAX><!--str7267--><GUID>" + guid + "</GUID>"
                + "<Server>127.0.0.1</Server><From>alarm</From><To>(030) 123-45</To><LineAccess>0</LineAccess><LAMinLength>5</LAMinLength>"
                + "<FaxFile>fax.tif</FaxFile><Body>fire</Body><PageServerPort>4567</PageServerPort></VoiceManFAX>";

            ServiceFixture.Exchange(20010, request, false);

            // CallSubId carries the GUID as 32 upper-case hex digits without dashes.
            string id = guid.ToString("N").ToUpper();
            Assert.NotNull(service.PageServer.WaitFor(20000, "SetCallResult", "<CallSubId>" + id + "</CallSubId>"));
            // "(030) 123-45" loses its brackets, space and dash to give "03012345"; that has 8
            // characters, at least LAMinLength 5, so line access "0" is prefixed, giving
            // "003012345".
            Assert.Contains("Fax " + id + " to 003012345", ServiceFixture.Log());
        }

        [Fact]
        public void LineAccessIsPrefixedOnlyToLongNationalNumbers()
        {
            // "12345" has exactly 5 characters and gets the "0"; "1234" is one short; "+4930123"
            // starts with a plus and is left alone; an empty LineAccess adds nothing.
            VoiceManFAX fax = new VoiceManFAX { LineAccess = "0", LAMinLength = 5, To = "12345" };
            Assert.Equal("012345", Global.CheckLineAccess(fax));
            fax.To = "1234";
            Assert.Equal("1234", Global.CheckLineAccess(fax));
            fax.To = "+4930123";
            Assert.Equal("+4930123", Global.CheckLineAccess(fax));
            fax.LineAccess = "";
            fax.To = "12345";
            Assert.Equal("12345", Global.CheckLineAccess(fax));
        }

        [Fact]
        public void NumberCorrectionStripsSeparatorsAndWritesPlusAsZeroZero()
        {
            // The plus becomes "00", and the spaces, brackets and dash are dropped: "+49 (30)
            // 123-45" gives "00493012345".
            Assert.Equal("00493012345", Global.CorrectNumber("+49 (30) 123-45"));
            Assert.Equal("030123", Global.CorrectNumber(@"030/1\23"));
        }

        [Fact]
        public void SourceIsInSyncOnlyWhileEveryConfiguredFieldMatches()
        {
            MsgSource a = new MsgSource(null) { DataID = "1", Name = "n", Script = "1", Active = true, Prio = 2, Intervall = 5 };
            // b differs only in ThreadID and still counts as in sync, so ThreadID is not compared,
            // while Script, Intervall and Active each are.
            MsgSource b = new MsgSource(null) { DataID = "1", Name = "n", Script = "1", Active = true, Prio = 2, Intervall = 5, ThreadID = 9 };
            Assert.True(a.IsInSync(b));
            b.Script = "2";
            Assert.False(a.IsInSync(b));
            b.Script = "1";
            b.Intervall = 6;
            Assert.False(a.IsInSync(b));
            b.Intervall = 5;
            b.Active = false;
            Assert.False(a.IsInSync(b));
        }

        [Fact]
        public void SourceCountsAsDeletedOnceItsLastReadIsOlderThanThreeIntervals()
        {
            // With an interval of 5 the limit is 15 seconds: a read 10 seconds ago is kept, one 20
            // seconds ago counts as deleted, and a read time in the future is kept.
            MsgSource source = new MsgSource(null) { Name = "n", LastConfigRead = DateTime.Now.AddSeconds(-10) };
            Assert.False(source.IsDeleted(5));
            source.LastConfigRead = DateTime.Now.AddSeconds(-20);
            Assert.True(source.IsDeleted(5));
            source.LastConfigRead = DateTime.Now.AddSeconds(30);
            Assert.False(source.IsDeleted(5));
        }
    }
}
