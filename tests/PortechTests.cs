using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ProviderDispatcher.Tests
{
    /// <summary>
    /// The Portech gateway stand-in on the telnet port the relay uses, and the relay's one SETPARA
    /// that selects it (the relay sets its modem up only once per process).
    /// </summary>
    public sealed class PortechGatewayFixture : IDisposable
    {
        /// <summary>
        /// Shared by every test in the class; its Lines keep everything the gateway saw since it
        /// started.
        /// </summary>
        public readonly StandIn Gateway;
        /// <summary>
        /// Kept so that the first test can assert the reply to the SETPARA, which is sent only
        /// once.
        /// </summary>
        public readonly string SetParaReply;

        public PortechGatewayFixture()
        {
            // Listens on port 23 with the user and password that the SETPARA below also carries.
            Gateway = new StandIn("PortechGateway", "23", "-user", "admin", "-password", "pw");
            // Removes today's gateway log before the relay logs in, so the password check reads
            // only this run's lines.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", DateTime.Now.ToString("yyyy-MM-dd") + "_Portech.log"));
            SetParaReply = ServiceFixture.Exchange(9990, "str827;127.0.0.1;9995;pw;admin\n");
            // Login must finish before any test asks for an SMS.
            Gateway.WaitFor(20000, "TX: user level = admin");
        }

        public void Dispose()
        {
            Gateway.Dispose();
        }
    }

    [Collection("service")]
    public class PortechTests : IClassFixture<PortechGatewayFixture>
    {
        private readonly ServiceFixture service;
        private readonly PortechGatewayFixture portech;

        public PortechTests(ServiceFixture service, PortechGatewayFixture portech)
        {
            this.service = service;
            this.portech = portech;
        }

        /// <summary>
        /// The file name is built from today's date; FileShare.ReadWrite lets it open while the
        /// service still has it open for writing.
        /// </summary>
        private static string ReadLog(string folder, string name)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder, DateTime.Now.ToString("yyyy-MM-dd") + "_" + name + ".log");
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream, Encoding.Default).ReadToEnd();
        }

        [Fact]
        public void SmsFromTheCommandPortGoesOutThroughTheGatewayAndIsReported()
        {
            Assert.Equal("str944", portech.SetParaReply);
            // 94711 is the call sub id that the page server later receives in SetCallResult.
            Assert.Equal("str944", ServiceFixture.Exchange(9990, "str820;94711;+4930123456;Fire alarm hall 3\n"));

            // Waits up to 30 seconds for the gateway to report the SMS sent with this text.
            Assert.NotNull(portech.Gateway.WaitFor(30000, "SMS to +4930123456 sent", ": Fire alarm hall 3"));
            var received = portech.Gateway.Lines.Where(l => l.Contains("] RX: ")).ToList();
            // The line before CMGS must switch to text mode with AT+CMGF=1, and the line after it
            // must be the message text ended by Ctrl+Z; cmgs > 0 also keeps cmgs - 1 in range.
            int cmgs = received.FindIndex(l => l.EndsWith("RX: at+cmgs=\"+4930123456\""));
            Assert.True(cmgs > 0 && received[cmgs - 1].EndsWith("RX: AT+CMGF=1"), string.Join("\n", received));
            Assert.EndsWith("RX: Fire alarm hall 3<Ctrl+Z>", received[cmgs + 1]);
            Assert.NotNull(service.PageServer.WaitFor(20000, "SetCallResult", "<CallSubId>94711</CallSubId>"));
            // The password typed at login must not appear as a transmitted line in the gateway
            // log.
            Assert.DoesNotContain("TX: pw\r\n", ReadLog("Log", "Portech"));
        }

        [Fact]
        public void NumberHoldingAQuoteIsRefusedBeforeCmgsButStillReported()
        {
            // The command is still accepted, with the same reply, even though the number holds a
            // double quote.
            Assert.Equal("str944", ServiceFixture.Exchange(9990, "str820;94712;+49\"30;bad number\n"));

            Assert.NotNull(service.PageServer.WaitFor(30000, "SetCallResult", "<CallSubId>94712</CallSubId>"));
            // Neither the number nor the text ever reached the gateway.
            Assert.DoesNotContain(portech.Gateway.Lines, l => l.Contains("+49\"30") || l.Contains("bad number"));
            Assert.Contains("Invalid recipient number", ReadLog("Log", "Portech"));
        }

        [Fact]
        public void InboxMessagesAreListedHandedToTheRelayAndDeleted()
        {
            // Counted before the injection, so the later check needs exactly two new entries,
            // whatever earlier runs today logged.
            int handedOn = Regex.Matches(ReadLog("str6645", "str6607"), "str15440").Count;
            portech.Gateway.Send("sms +4917012345 Acknowledged by Smith");
            portech.Gateway.Send("sms +4917099999 On my way");

            // Polls every half second, for at most 80 seconds, until two deletions have been
            // recorded.
            DateTime end = DateTime.Now.AddSeconds(80);
            while (portech.Gateway.Lines.Count(l => l.Contains(" deleted")) < 2 && DateTime.Now < end)
                System.Threading.Thread.Sleep(500);

            var lines = portech.Gateway.Lines;
            Assert.Equal(2, lines.Count(l => l.Contains(" deleted")));
            Assert.DoesNotContain(lines, l => l.Contains(" is empty"));
            string listed = string.Join("\n", lines.Where(l => l.Contains("TX: +CMGL: ")));
            Assert.Contains("\"+4917012345\"", listed);
            Assert.Contains("\"+4917099999\"", listed);

            // Parsed directly, with no logger; the header's first field gives the index (3), and
            // the third field gives the number without quotes.
            var sms = new Portech.SMS((Helper.FileDebug)null);
            Assert.True(sms.ParseCMGL("+CMGL: 3,\"REC UNREAD\",\"+4917012345\",,\"24/05/01,10:00:00+08\"", "Acknowledged by Smith"));
            Assert.Equal(3, sms.Index);
            Assert.Equal("+4917012345", sms.Number);

            // Each one reaches SmsPageRelay.ForwardToPageControl, which stops at its hidden host word.
            Assert.Equal(handedOn + 2, Regex.Matches(ReadLog("str6645", "str6607"), "str15440").Count);
            Assert.Contains("'str15716'", ReadLog("Log", "Portech"));
        }
    }
}
