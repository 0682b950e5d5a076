/*
 * Holds process-wide helpers as static state: a file log set by InitLog, trace output to a local
 * named pipe, a persistent TCP client to a local page server, phone-number cleanup, XML response
 * building, an external version check and the loaded Config. Trace output depends on
 * CheckTronState finding the pipe and setting tronIsOn. WriteToTronChannel then filters by a bit
 * mask that GetTronMask fetches over the same pipe. A timeout on any trace write turns tracing off
 * until CheckTronState runs again. Logging calls other than LogException need InitLog to have run
 * first, because they use log directly.
 */
using Helper;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Text;
using System.Windows.Forms;

namespace Alarm
{
    static class Global
    {
        /// <summary>
        /// Set only by InitLog; LogInfo, WriteLog, WriteException and GetResponseXML use it without
        /// a null check.
        /// </summary>
        private static FileDebug log;
        /// <summary>
        /// Gates every trace write; CheckTronState sets it and a write timeout clears it.
        /// </summary>
        private static bool tronIsOn = false;
        public static Timer currentFaxTimer;

        /// <summary>
        /// Each member is a single bit in the upper 16 bits of the mask from GetTronMask, and a
        /// channel is traced only when its bit is set there.
        /// </summary>
        public enum TronUser : uint
        {
            TRON_TraceUser1 = 0x00010000,
            TRON_TraceUser2 = 0x00020000,
            TRON_TraceUser3 = 0x00040000,
            TRON_TraceUser4 = 0x00080000,
            TRON_TraceUser5 = 0x00100000,
            TRON_TraceUser6 = 0x00200000,
            TRON_TraceUser7 = 0x00400000,
            TRON_TraceUser8 = 0x00800000,
            TRON_TraceUser9 = 0x01000000,
            TRON_TraceUser10 = 0x02000000,
            TRON_TraceUser11 = 0x04000000,
            TRON_TraceUser12 = 0x08000000,
            TRON_TraceUser13 = 0x10000000,
            TRON_TraceUser14 = 0x20000000,
            TRON_TraceUser15 = 0x40000000,
            TRON_TraceUser16 = 0x80000000,
        }

        public static void InitLog(FileDebug filedebug)
        {
            log = filedebug;
        }

        public static void LogInfo(String s)
        {
            log.WriteLine(s);
        }

        /// <summary>
        /// Removes spacing and punctuation and turns every plus into 00; e.g. "+49 (30) 123-45"
        /// loses its spaces, parentheses and dash to become "+493012345", then "00493012345".
        /// </summary>
        public static string CorrectNumber(string number)
        {
            number = number.Replace(" ", "");
            number = number.Replace("/", "");
            number = number.Replace(@"\", "");
            number = number.Replace("-", "");
            number = number.Replace("(", "");
            number = number.Replace(")", "");
            number = number.Replace("+", "00");
            return number;
        }

        /// <summary>
        /// Kept open between calls to SendCallResultToPageServer and guarded by lockTcpSend.
        /// </summary>
        static TcpClient tcpClientPS = null;
        /// <summary>
        /// 0xFFFFFFFF means the mask has not been fetched yet; a failed fetch stores 0, which
        /// filters out every channel, and WriteToTronChannel does not fetch it again.
        /// </summary>
        static uint tronFlagMask = 0xFFFFFFFF;

        /// <summary>
        /// Probes the pipe with a 25 ms connect. A timeout throws and is swallowed, leaving
        /// tronIsOn unchanged, so a first probe with no listener keeps tracing off. A successful
        /// probe also refreshes the mask.
        /// </summary>
        public static void CheckTronState()
        {
            try
            {
                // Test für TRON -> Wenn kein TRON da ist
                using (var tronPipe = new NamedPipeClientStream(".", "melnotix.TRON4", PipeDirection.Out))
                {
                    tronPipe.Connect(25);
                    if (tronPipe.IsConnected && tronPipe.CanWrite)
                    {
                        tronIsOn = true;
                        tronPipe.Close();
                    }
                    else
                    {
                        tronIsOn = false;
                    }
                }
                // Nach der Maske Fragen
                if (tronIsOn)
                {
                    tronFlagMask = GetTronMask();
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Serializes page-server sends, since every caller shares the one tcpClientPS.
        /// </summary>
        static object lockTcpSend = new object();
        public static void WriteToTron(String text)
        {
            if (!tronIsOn)
                return;
            try
            {
                // Each message ends in a newline and goes over a fresh connection; ASCII encoding
                // turns non-ASCII characters into '?'.
                text += "\n";
                using (var tronPipe = new NamedPipeClientStream(".", "melnotix.TRON4", PipeDirection.Out))
                {
                    tronPipe.Connect(25);
                    if (tronPipe.IsConnected && tronPipe.CanWrite)
                    {
                        var buf = System.Text.Encoding.ASCII.GetBytes(text);
                        tronPipe.Write(buf, 0, buf.Length);
                        tronPipe.Close();
                    }
                }
            }
            catch (TimeoutException)
            {
                // No listener answered within 25 ms, so all later writes are skipped until
                // CheckTronState finds the pipe again.
                tronIsOn = false;
            }
            catch (Exception)
            {
            }
        }
        public static void WriteToTronChannel(String text, TronUser channel)
        {
            if (!tronIsOn)
                return;
            try
            {
                uint currentmask = 0;
                // Fetches the mask on the first channel write if CheckTronState has not already
                // done so.
                if (tronFlagMask == 0xFFFFFFFF)
                    currentmask = tronFlagMask = GetTronMask();
                else
                    currentmask = tronFlagMask;

                // Dieser Channel ist für TRON nicht interessant
                if ((currentmask & (uint)channel) == 0x00)
                    return;

                // Reached only when the channel bit is set; e.g. mask 0x00050000 passes
                // TRON_TraceUser1 (0x00010000) and TRON_TraceUser3 (0x00040000) but not
                // TRON_TraceUser2.
                text += "\n";
                using (var tronPipe = new NamedPipeClientStream(".", "melnotix.TRON4", PipeDirection.Out))
                {
                    tronPipe.Connect(25);
                    if (tronPipe.IsConnected && tronPipe.CanWrite)
                    {
                        var buf = System.Text.Encoding.ASCII.GetBytes(text);
                        tronPipe.Write(buf, 0, buf.Length);
                        tronPipe.Close();
                    }
                }
            }
            catch (TimeoutException)
            {
                tronIsOn = false;
            }
            catch (Exception)
            {
            }
        }

        public static void WriteLog(String text)
        {
            log.WriteLine(text);
        }

        public static void WriteException(string fkt, Exception ex)
        {
            log.WriteException(fkt, ex);
        }

        /// <summary>
        /// Wraps code and text in a ProviderDispatcher.RES and returns it serialized as XML text;
        /// any failure is logged and rethrown to the caller.
        /// </summary>
        internal static string GetResponseXML(int code, string text)
        {
            try
            {
                log.WriteLine("Send Response: " + code.ToString() + " - " + text);
                ProviderDispatcher.RES response = new ProviderDispatcher.RES(code, text);
                System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(response.GetType());
                StringWriter textWriter = new StringWriter();

                xmlSerializer.Serialize(textWriter, response);
                return textWriter.ToString();

            }
            catch (Exception ex)
            {
                log.WriteException("GetResponseXML", ex);
                throw;
            }
        }

        /// <summary>
        /// Unlike the other log helpers, does nothing when InitLog has not run.
        /// </summary>
        internal static void LogException(Exception ex, string msg)
        {
            if (log != null)
            {
                log.WriteException(msg, ex);
            }
        }

        /// <summary>
        /// Sends the single command byte 2 over a duplex connection, waits 10 ms and reads up to 8
        /// bytes; the first 4 become the mask in the machine's byte order. Fewer than 4 bytes, no
        /// connection or any exception yield 0.
        /// </summary>
        private static uint GetTronMask()
        {
            try
            {
                uint tronflag = 0;
                using (var tronPipe = new NamedPipeClientStream(".", "melnotix.TRON4", PipeDirection.InOut))
                {
                    tronPipe.Connect(25);
                    if (tronPipe.IsConnected && tronPipe.CanWrite)
                    {
                        var buf = new byte[8];
                        var command = new byte[] { 2 };
                        //Comando senden
                        tronPipe.Write(command, 0, 1);
                        System.Threading.Thread.Sleep(10);
                        // Antwort holen
                        if (tronPipe.Read(buf, 0, 8) >= 4)
                        {
                            tronflag = BitConverter.ToUInt32(buf, 0);
                        }
                    }
                }
                return tronflag;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Builds a SetCallResult command and sends it in code page 1252 to the page server on
        /// localhost. For example, callID "7", resultcode 0 and resultinfo "OK" give &lt;PageCmd
        /// Name="SetCallResult"&gt;&lt;CallSubId&gt;7&lt;/CallSubId&gt;&lt;Result&gt;0&lt;/Result&gt;&lt;ResultInfo&gt;OK&lt;/ResultInfo&gt;&lt;/PageCmd&gt;
        /// plus a newline. An empty callID or info leaves out its element.
        /// </summary>
        public static void SendCallResultToPageServer(int port, string callID, string resultinfo, int resultcode)
        {
            // Trimmed and escaped so characters such as < and & keep the XML well formed; callID
            // is appended as given.
            resultinfo = System.Security.SecurityElement.Escape(resultinfo.Trim());
            StringBuilder str = new StringBuilder(300);
            str.Append("<PageCmd Name=\"SetCallResult\">");
            
            if (!String.IsNullOrEmpty(callID))
                str.Append("<CallSubId>" + callID + "</CallSubId>");
            str.Append("<Result>" + resultcode.ToString() + "</Result>");
            if (!String.IsNullOrEmpty(resultinfo))
                str.Append("<ResultInfo>" + resultinfo + "</ResultInfo>");
            str.Append("</PageCmd>\n");
            lock (lockTcpSend)
            {
                // The first call connects here, and a refused connection throws to the caller,
                // since this lies outside the try below.
                if (tcpClientPS == null)
                    tcpClientPS = new TcpClient("127.0.0.1", port);
                if (tcpClientPS.Client != null && !tcpClientPS.Connected)
                    tcpClientPS.Connect("127.0.0.1", port);
                try
                {
                    try
                    {
                        tcpClientPS.Client.Send(System.Text.Encoding.GetEncoding(1252).GetBytes(str.ToString()));
                    }
                    catch (Exception ex)
                    {
                        // A failed send gets one retry on a new client when the old one reports it
                        // is disconnected; otherwise the message is dropped after tracing the
                        // exception.
                        Tron.WriteToTron(ex.ToString());
                        if (tcpClientPS.Client != null && !tcpClientPS.Connected)
                        {
                            tcpClientPS.Close();
                            // Cleared first, so a refused connect leaves no closed client behind
                            // and the next call connects anew.
                            tcpClientPS = null;
                            tcpClientPS = new TcpClient("127.0.0.1", port);
                            if (tcpClientPS.Connected)
                                tcpClientPS.Client.Send(System.Text.Encoding.GetEncoding(1252).GetBytes(str.ToString()));
                            else
                                WriteLog("No Connection to PageServer");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tron.WriteToTron("ex");
                    WriteException("SendCallResult", ex);
                }
            }
        }

        /// <summary>
        /// Adds the line-access prefix only to numbers without a leading plus that are long enough.
        /// E.g. LineAccess "0" and LAMinLength 5 turn To "12345678" into "012345678", while "123"
        /// and "+12345" pass through unchanged.
        /// </summary>
        internal static string CheckLineAccess(ProviderDispatcher.VoiceManFAX sendfax)
        {
            if (String.IsNullOrEmpty(sendfax.LineAccess))
                return sendfax.To;

            if (sendfax.To.StartsWith("+"))
                return sendfax.To;

            string res = sendfax.To;
            if (sendfax.To.Length >= sendfax.LAMinLength)
                res = sendfax.LineAccess + sendfax.To;
            return res;
        }

        /// <summary>
        /// Runs versionscheck.exe from the application folder with a Base64 UTF-8 argument of the
        /// form ProviderDispatcher|version||date and waits up to 120000 ms, two minutes. Returns
        /// true when the tool is absent or exits with 0, and false for any other exit code or when
        /// it is still running after the wait.
        /// </summary>
        public static bool Versionscheck()
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string instring = string.Format("{0}|{1}||{2}", "ProviderDispatcher", ver, DateTime.Now.Date.ToShortDateString());
            var inarg = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(instring));
            WriteLog("Start Versiosnscheck: " + instring);
            string command = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "versionscheck.exe");
            if (System.IO.File.Exists(command))
            {
                Process proc = Process.Start(new ProcessStartInfo(command, inarg)
                {

                    CreateNoWindow = true,
                    ErrorDialog = false,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardError = false
                });
                proc.WaitForExit(120000);
                var h = proc.Handle;
                if (proc.HasExited)
                {
                    WriteLog("Versionscheck: " + proc.ExitCode.ToString());
                    var ok = (proc.ExitCode == 0);
                    proc.Close();
                    return ok;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return true;
            }
        }

        public static Config Cfg;

        /// <summary>
        /// Replaces Cfg with the result of ImportFromFile on a fresh Config, so it must run before
        /// Cfg is read.
        /// </summary>
        internal static void InitCfg()
        {
            Cfg = new Config();
            Cfg = Cfg.ImportFromFile();
        }
    }
}
