using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using CfgManagerLib;
using MailBee;
using MailTools;
using Xunit;

namespace ProviderDispatcher.Tests
{
    [Collection("service")]
    public class MailTests
    {
        private const string SmtpPort = "27820", Pop3Port = "27821";

        /// <summary>
        /// The body is empty; the fixture argument only makes sure the service is running.
        /// </summary>
        public MailTests(ServiceFixture service)
        {
        }

        /// <summary>
        /// Builds one MailXML request for Dispatch with a new GUID each time; fktName picks the
        /// function, and extra is placed just before the closing tag.
        /// </summary>
        private static string Request(string fktName, string user, string port, string extra = "")
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><MailXML><!--str8060--><GUID>" + Guid.NewGuid() + "</GUID><FKTName>" + fktName
                + "</FKTName><Server>127.0.0.1</Server><Port>" + port + "</Port><User>" + user + "</User><Pass>pw</Pass><Timeout>20000</Timeout>"
                + "<SSLMode>0</SSLMode><Auth>str652</Auth>" + extra + "</MailXML>";
        }

        /// <summary>
        /// A GUID in the name gives each test its own folder; callers delete it recursively in
        /// finally.
        /// </summary>
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "mailtests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Without an attachment the mail is a plain one-part text; with one, it is multipart/mixed
        /// with a text part and a small base64 part named after the attachment, all with CRLF line
        /// ends.
        /// </summary>
        private static void WriteMail(string file, string subject, string attachment = null)
        {
            string text = "From: center@example.com\r\nTo: ops@example.com\r\nSubject: " + subject + "\r\nMIME-Version: 1.0\r\n";
            if (attachment == null)
                text += "\r\nAlarm text\r\n";
            else
                text += "Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n--b1\r\nContent-Type: text/plain\r\n\r\nSee report\r\n--b1\r\n"
                    + "Content-Type: application/pdf; name=" + attachment + "\r\nContent-Disposition: attachment; filename=" + attachment
                    + "\r\nContent-Transfer-Encoding: base64\r\n\r\nJVBERi0xLjQKJUVPRgo=\r\n--b1--\r\n";
            File.WriteAllText(file, text);
        }

        [Fact]
        public void MailboxPollCountsOnlyMailThatArrivedAfterTheFirstPoll()
        {
            string folder = NewFolder();
            // A new user name each run, so the first poll below is the first one ever made for
            // this mailbox.
            string user = "box" + Guid.NewGuid().ToString("N");
            try
            {
                using (new StandIn("MailServer", folder, SmtpPort, Pop3Port))
                {
                    // Written before the first poll, so it counts as already present and is never
                    // reported as new.
                    WriteMail(Path.Combine(folder, "0-old.eml"), "Old");
                    // The first poll only records what is already there.
                    Assert.Contains("<ResultCode>0</ResultCode>", MessageDispatcher.Dispatch(Request("str7342", user, Pop3Port)));

                    WriteMail(Path.Combine(folder, "1-alarm.eml"), "Alarm 4711", "report.pdf");
                    WriteMail(Path.Combine(folder, "2-shift.eml"), "Shift change");
                    // This poll downloads and counts both, then stops at Mail's message store, which the
                    // constructor never made (its hidden folder separator); its result is not checked.
                    MessageDispatcher.Dispatch(Request("str7342", user, Pop3Port));
                    // The count is 2: the two mails written after the first poll, without the old
                    // one.
                    Assert.Contains("str14911=\"2\"", MessageDispatcher.Dispatch(Request("str7321", user, Pop3Port)));

                    // Nothing new: the poll succeeds and the mails are not counted again.
                    Assert.Contains("<ResultCode>0</ResultCode>", MessageDispatcher.Dispatch(Request("str7342", user, Pop3Port)));
                    // The count stays at 2 after a poll that found nothing new.
                    Assert.Contains("str14911=\"2\"", MessageDispatcher.Dispatch(Request("str7321", user, Pop3Port)));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SendMailDeliversTheMailWithItsExistingAttachmentsOverData()
        {
            string folder = NewFolder();
            string pdf = Path.Combine(folder, "report.pdf");
            try
            {
                using (StandIn server = new StandIn("MailServer", Path.Combine(folder, "box"), SmtpPort, Pop3Port))
                {
                    // The file's bytes are checked, base64-encoded, in the saved mail.
                    File.WriteAllText(pdf, "%PDF-1.4\n%EOF\n");
                    // AttachmentFiles is separated by semicolons and names one existing file and
                    // one missing file; the assertions expect only the existing one to be
                    // attached.
                    MailXML mb = new MailXML
                    {
                        GUID = Guid.NewGuid(), Server = "127.0.0.1", Port = int.Parse(SmtpPort), User = "alarm", Pass = "pw", Timeout = 20000,
                        To = "ops@example.com", From = "alarm@example.com", Subject = "Alarm 4711", Body = "Line 3 is down.",
                        SSLMode = 0, Auth = "str668", AttachmentFiles = pdf + ";" + Path.Combine(folder, "missing.pdf"), PageServerPort = "4567"
                    };
                    // The arguments MailWorker.SendQueuedMail passes; its token is the GUID in a hidden format, so a
                    // plain one here. After the send, the page server report stops at a hidden Guid format.
                    Record.Exception(() => new Mail().SendMail("TOKEN", mb.Server, mb.Port, mb.User, mb.Pass, mb.Timeout, mb.To, mb.From,
                        mb.Subject, mb.Body, mb.SSLMode, mb.Auth, mb.AttachmentFiles, 0, true, mb, 10));

                    // Waits up to 20 seconds for the save; the later checks pass 0, expecting
                    // their lines to be logged by then.
                    Assert.NotNull(server.WaitFor(20000, "SMTP saved", "from <alarm@example.com> to <ops@example.com>"));
                    Assert.NotNull(server.WaitFor(0, "SMTP AUTH LOGIN"));
                    Assert.NotNull(server.WaitFor(0, "SMTP DATA"));
                    // The message went out with DATA; the BDAT chunking command never appears.
                    Assert.Null(server.WaitFor(0, "BDAT"));
                    string saved = File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "box"), "*.eml").Single());
                    Assert.Contains("Subject: Alarm 4711", saved);
                    Assert.Contains("Line 3 is down.", saved);
                    Assert.Contains("Content-Type: text/plain", saved);
                    // Splitting on the header and skipping the first piece leaves one piece per
                    // attachment; exactly one means missing.pdf was left out.
                    Assert.Single(saved.Split(new[] { "Content-Disposition: attachment" }, StringSplitOptions.None).Skip(1));
                    Assert.Contains("filename=report.pdf", saved);
                    Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(pdf)), saved);

                    // A page server port that is no number: the report fails once, and SendMail returns its error code.
                    mb.PageServerPort = "none";
                    // No attachments this time; the expected code is the one ArrayLookup holds at
                    // 121.
                    Assert.Equal(ArrayLookup.GetInt(121), new Mail().SendMail("TOKEN", mb.Server, mb.Port, mb.User, mb.Pass, mb.Timeout, mb.To, mb.From,
                        mb.Subject, mb.Body, mb.SSLMode, mb.Auth, "", 0, true, mb, 10));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AuthModeResolvesToItsMethodAndUnknownModesToRegular()
        {
            // The private static resolver is looked up by name; the mode asserted third returns
            // its second argument unchanged.
            MethodInfo resolve = typeof(Mail).GetMethod("ResolveAuthMethod", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string, AuthenticationMethods> r = mode =>
                (AuthenticationMethods)resolve.Invoke(null, new object[] { mode, AuthenticationMethods.SaslCramMD5 | AuthenticationMethods.Apop });
            // Null and unknown modes fall back to Regular.
            Assert.Equal(AuthenticationMethods.Regular, r(null));
            Assert.Equal(AuthenticationMethods.None, r("str701"));
            Assert.Equal(AuthenticationMethods.SaslCramMD5 | AuthenticationMethods.Apop, r("str692"));
            Assert.Equal(AuthenticationMethods.Regular, r("str652"));
            Assert.Equal(AuthenticationMethods.Apop, r("str646"));
            Assert.Equal(AuthenticationMethods.SaslLogin, r("str668"));
            Assert.Equal(AuthenticationMethods.SaslNtlm, r("str661"));
            Assert.Equal(AuthenticationMethods.SaslCramMD5, r("str656"));
            Assert.Equal(AuthenticationMethods.SaslPlain, r("str616"));
            Assert.Equal(AuthenticationMethods.Regular, r("other"));
        }

        [Fact]
        public void PollWhoseForwardRulesCannotBeReadReturnsMinusOne()
        {
            // Saved so that finally can restore it for the other tests.
            string dataFile = ConfigurationViewClass.DataFile;
            string file = Path.Combine(Path.GetTempPath(), "NoRules_" + Guid.NewGuid().ToString("N") + ".xml");
            // A data file whose only Item is empty, so no forward rules can be read from it.
            File.WriteAllText(file, "<ConfigData><Item /></ConfigData>");
            ConfigurationViewClass.DataFile = file;
            try
            {
                Assert.Equal(-1, new Mail().GetPOP3Msg(20000, "127.0.0.1", int.Parse(Pop3Port), "box", "pw", 0, 0, "str652", true));
            }
            finally
            {
                ConfigurationViewClass.DataFile = dataFile;
                File.Delete(file);
            }
        }

        [Fact]
        public void AttachmentForwardRulesAreReadFromTheShippedSample()
        {
            // LoadAttForwardRules is a private instance method without arguments; it reads the
            // rules from DataFile at its default setting.
            IList rules = (IList)typeof(Mail).GetMethod("LoadAttForwardRules", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Mail(), null);
            // Assert.Single checks there is exactly one rule and returns it.
            AttForwardRule rule = (AttForwardRule)Assert.Single(rules);
            Assert.Equal("Alarm", rule.subfilter);
            Assert.Equal("alarm", rule.subpath);
            Assert.Equal("/tmp/MailForward", rule.share);
            Assert.Equal(".pdf;.tif", rule.extensions);
        }
    }
}
