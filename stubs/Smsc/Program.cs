// Stand-in for the SMSC (an SMPP 3.4 server) that SMPPProv talks to: accepts binds whose system id and
// password match its settings, answers submit_sm with a message id and prints each part, answers
// enquire_link and unbind. Usage: mono Smsc.exe <port> <systemId> <password>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using smscc;

namespace Smsc
{
    static class Program
    {
        const uint GenericNack = 0x80000000, BindReceiver = 0x01, BindTransmitter = 0x02, SubmitSm = 0x04,
                   Unbind = 0x06, BindTransceiver = 0x09, EnquireLink = 0x15, Response = 0x80000000;
        const uint EsmeRinvbndsts = 0x04, EsmeRinvcmdid = 0x03, EsmeRinvpaswd = 0x0E, EsmeRinvsysid = 0x0F;

        static string systemId, password;
        static int messageCounter;
        static readonly object consoleLock = new object();

        static int Main(string[] args)
        {
            int port;
            if (args.Length != 3 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: Smsc <port> <systemId> <password>");
                return 1;
            }
            systemId = args[1];
            password = args[2];
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Print("SMSC listening on 127.0.0.1:" + port + " system_id=" + systemId);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            string peer = client.Client.RemoteEndPoint.ToString();
            Print(peer + " connected");
            bool bound = false;
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte[] head = new byte[16];
                    while (PduBytes.ReadFull(stream, head, 16))
                    {
                        uint commandId = PduBytes.GetUInt(head, 4), seq = PduBytes.GetUInt(head, 12);
                        byte[] body = new byte[Math.Max(0, (int)PduBytes.GetUInt(head, 0) - 16)];
                        if (!PduBytes.ReadFull(stream, body, body.Length))
                            break;
                        PduReader r = new PduReader(body);
                        switch (commandId)
                        {
                            case BindTransceiver:
                            case BindTransmitter:
                            case BindReceiver:
                                string id = r.CString(), pass = r.CString(), type = r.CString();
                                int version = r.Byte(), ton = r.Byte(), npi = r.Byte();
                                // Only system id and password are checked here. A second bind on a
                                // bound session is also accepted again, where SMPP 3.4 answers
                                // ESME_RALYBND.
                                uint status = id != systemId ? EsmeRinvsysid : pass != password ? EsmeRinvpaswd : 0;
                                bound = status == 0;
                                Print(string.Format("{0} BIND 0x{1:X2} system_id={2} system_type={3} version=0x{4:X2} ton={5} npi={6} -> {7}",
                                    peer, commandId, id, type, version, ton, npi,
                                    bound ? "OK" : status == EsmeRinvpaswd ? "refused (ESME_RINVPASWD 0x0E)" : "refused (ESME_RINVSYSID 0x0F)"));
                                // The body "SMSC" is sent even when the bind is refused, unlike
                                // SMPP 3.4, which omits the bind response body on a non-zero
                                // status.
                                Send(stream, commandId | Response, status, seq, CString("SMSC"));
                                break;
                            case SubmitSm:
                                // Any accepted bind, bind_receiver included, may submit here,
                                // unlike SMPP 3.4, where a receiver session may not send
                                // submit_sm.
                                if (!bound)
                                {
                                    Print(peer + " SUBMIT refused: not bound");
                                    // The refused submit_sm_resp still carries a one-byte empty
                                    // message id, where SMPP 3.4 returns no body on a non-zero
                                    // status.
                                    Send(stream, SubmitSm | Response, EsmeRinvbndsts, seq, CString(""));
                                    break;
                                }
                                string messageId = Interlocked.Increment(ref messageCounter).ToString("X8");
                                Print(peer + " SUBMIT " + DescribeSubmit(r) + " -> message_id=" + messageId);
                                Send(stream, SubmitSm | Response, 0, seq, CString(messageId));
                                break;
                            case EnquireLink:
                                Print(peer + " ENQUIRE_LINK");
                                Send(stream, EnquireLink | Response, 0, seq, new byte[0]);
                                break;
                            case Unbind:
                                Print(peer + " UNBIND");
                                Send(stream, Unbind | Response, 0, seq, new byte[0]);
                                return;
                            default:
                                if ((commandId & Response) == 0)
                                    Send(stream, GenericNack, EsmeRinvcmdid, seq, new byte[0]);
                                break;
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                Print(peer + " disconnected");
            }
        }

        static string DescribeSubmit(PduReader r)
        {
            string serviceType = r.CString();
            int srcTon = r.Byte(), srcNpi = r.Byte();
            string source = r.CString();
            int dstTon = r.Byte(), dstNpi = r.Byte();
            string destination = r.CString();
            int esmClass = r.Byte();
            r.Byte();  // protocol_id
            r.Byte();  // priority_flag
            r.CString();
            r.CString();
            int registeredDelivery = r.Byte();
            r.Byte();  // replace_if_present_flag
            int dataCoding = r.Byte();
            r.Byte();  // sm_default_msg_id
            byte[] sm = r.Bytes(r.Byte());
            int udhLength = (esmClass & 0x40) != 0 && sm.Length > 0 ? Math.Min(sm.Length, sm[0] + 1) : 0;
            return string.Format("to={0} ({1}/{2}) from={3} ({4}/{5}) esm_class=0x{6:X2} data_coding=0x{7:X2} registered_delivery={8} udh={9} text[{10}]=\"{11}\"",
                destination, dstTon, dstNpi, source, srcTon, srcNpi, esmClass, dataCoding, registeredDelivery,
                udhLength > 0 ? BitConverter.ToString(sm, 0, udhLength).Replace("-", "") : "-",
                sm.Length - udhLength, Decode(sm, udhLength, dataCoding));
        }

        static string Decode(byte[] sm, int at, int dataCoding)
        {
            return SmsText.Decode(sm, at, sm.Length - at, SmsText.FromDataCoding((byte)dataCoding));
        }

        static void Send(Stream stream, uint commandId, uint status, uint seq, byte[] body)
        {
            byte[] pdu = PduBytes.Frame(commandId, status, seq, body);
            stream.Write(pdu, 0, pdu.Length);
        }

        static byte[] CString(string s)
        {
            return Encoding.ASCII.GetBytes(s + "\0");
        }

        static void Print(string line)
        {
            lock (consoleLock)
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + line);
        }
    }
}
