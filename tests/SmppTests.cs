/*
 * Sends pages over SMPP to a Smsc StandIn process that plays the SMSC on a local port and prints a
 * line for each connection, bind and submit. Requests go in either as XML text through
 * MessageDispatcher.Dispatch or as SMPPXML objects through SMPPProv.Add. Each test waits for the
 * call result at the fixture's page server and matches the printed lines. Each test uses its own
 * SMSC port, so one test's sessions cannot reach another test's SMSC.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ProviderDispatcher.Tests
{
    [Collection("service")]
    public class SmppTests
    {
        private readonly ServiceFixture service;

        public SmppTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// The destination "+49 (170) 123-45" is expected at the SMSC as "004917012345" after
        /// number correction.
        /// </summary>
        private static string Request(Guid guid, string text)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><SMPPXML><!--str7247--><GUID>" + guid + "</GUID>"
                + "<Server>127.0.0.1</Server><Port>27760</Port><SystemID>test</SystemID><Password>secret</Password>"
                + "<SystemType>pager</SystemType><TON>1</TON><NPI>1</NPI><Source>+49 30 111</Source><SourceTON>1</SourceTON>"
                + "<SourceNPI>1</SourceNPI><Destination>+49 (170) 123-45</Destination><DestTON>1</DestTON><DestNPI>1</DestNPI>"
                + "<Encoding>0</Encoding><Message>" + text + "</Message><PageServerPort>4567</PageServerPort></SMPPXML>";
        }

        private static SMPPXML Xml(int port, string password, int encoding, string text)
        {
            return new SMPPXML
            {
                GUID = Guid.NewGuid(), Server = "127.0.0.1", Port = port, SystemID = "test", Password = password, SystemType = "",
                TON = "0", NPI = "0", Source = "111", SourceTON = "0", SourceNPI = "0", Destination = "222", DestTON = "0", DestNPI = "0",
                Encoding = encoding, Message = text, PageServerPort = 4567,
            };
        }

        private string WaitForResult(Guid guid, string info)
        {
            // Matches the result line by the request GUID in upper-case "N" form plus the expected
            // result text.
            return service.PageServer.WaitFor(20000, "SetCallResult", "<CallSubId>" + guid.ToString("N").ToUpper() + "</CallSubId>", info);
        }

        [Fact]
        public void LongPagerMessageGoesOutInPartsAndANextOneOnTheSameSession()
        {
            using (StandIn smsc = new StandIn("Smsc", "27760", "test", "secret"))
            {
                Guid first = Guid.NewGuid(), second = Guid.NewGuid();
                // Builds a message of 200 characters, more than one 160-character GSM message
                // holds.
                string text = string.Concat(Enumerable.Repeat("0123456789", 20));

                // An empty string back from Dispatch means the request was accepted; delivery is
                // checked afterwards.
                Assert.Equal("", MessageDispatcher.Dispatch(Request(first, text)));
                Assert.NotNull(WaitForResult(first, "<Result>0</Result></PageCmd>"));
                string[] parts = smsc.Lines.Where(l => l.Contains(" SUBMIT ")).ToArray();
                // A 6-byte concatenation UDH leaves 153 GSM characters per part, so 200 characters
                // split into 153 and 47.
                Assert.Equal(2, parts.Length);
                // esm_class 0x40 flags a UDH; "050003" starts the concatenation header, followed
                // by the reference byte captured here, 02 parts in total and part number 01 or 02.
                Match one = Regex.Match(parts[0], "to=004917012345 .*esm_class=0x40 .*udh=050003(..)0201 text\\[153\\]=\"" + text.Substring(0, 153) + "\"");
                Match two = Regex.Match(parts[1], "to=004917012345 .*esm_class=0x40 .*udh=050003(..)0202 text\\[47\\]=\"" + text.Substring(153) + "\"");
                Assert.True(one.Success && two.Success, string.Join("\n", parts));
                // Both parts must carry the same reference byte so the handset joins them.
                Assert.Equal(one.Groups[1].Value, two.Groups[1].Value);

                MessageDispatcher.Dispatch(Request(second, "second"));
                Assert.NotNull(WaitForResult(second, "<Result>0</Result></PageCmd>"));
                // The short second message goes out unsplit, with no UDH.
                Assert.NotNull(smsc.WaitFor(5000, " SUBMIT ", "udh=- text[6]=\"second\""));
                // Exactly one connection and one bind across both messages prove that the second
                // one reused the open session.
                Assert.Single(smsc.Lines, l => l.Contains(" BIND "));
                Assert.Single(smsc.Lines, l => l.EndsWith(" connected"));
            }
        }

        [Fact]
        public void RefusedConnectionAndRefusedBindAreReportedAndNothingIsSubmitted()
        {
            // Nothing listens on port 27799, so the result is 11 with "Connecterror -1".
            SMPPXML dead = Xml(27799, "secret", 0, "dead port");
            new SMPPProv().Add(dead);
            Assert.NotNull(WaitForResult(dead.GUID, "<Result>11</Result><ResultInfo>Connecterror -1</ResultInfo>"));

            using (StandIn smsc = new StandIn("Smsc", "27761", "test", "secret"))
            {
                SMPPXML wrong = Xml(27761, "wrong", 0, "wrong password");
                new SMPPProv().Add(wrong);
                // A wrong password makes the bind fail with ESME_RINVPASWD (0x0E, which is 14),
                // reported first as 18 "Initerror 14" and then as 11 "Connecterror".
                Assert.NotNull(WaitForResult(wrong.GUID, "<Result>18</Result><ResultInfo>Initerror 14</ResultInfo>"));
                Assert.NotNull(smsc.WaitFor(5000, " BIND ", "refused (ESME_RINVPASWD 0x0E)"));
                Assert.NotNull(WaitForResult(wrong.GUID, "<Result>11</Result><ResultInfo>Connecterror</ResultInfo>"));
                Assert.DoesNotContain(smsc.Lines, l => l.Contains(" SUBMIT "));
            }
        }

        [Fact]
        public void EncodingOneAndTwoReachTheSmscWithTheirDataCoding()
        {
            using (StandIn smsc = new StandIn("Smsc", "27762", "test", "secret"))
            {
                SMPPProv prov = new SMPPProv();
                prov.Add(Xml(27762, "secret", 1, "Grüße"));
                // Encoding 1 arrives as data_coding 0x04 with a count of 5 for the 5 characters of
                // "Grüße"; encoding 2 arrives as 0x08 with 6 for the three characters of "€ 中",
                // two per character.
                Assert.NotNull(smsc.WaitFor(20000, " SUBMIT ", "data_coding=0x04", "text[5]=\"Grüße\""));
                prov.Add(Xml(27762, "secret", 2, "€ 中"));
                Assert.NotNull(smsc.WaitFor(20000, " SUBMIT ", "data_coding=0x08", "text[6]=\"€ 中\""));
            }
        }
    }
}
