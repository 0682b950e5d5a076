// Stand-in for the smscc SMPP client library (not available here): an SMPP 3.4 client (ESME) over TCP
// with the members SMPPProv uses: bind_transceiver, submit_sm, enquire_link, deliver_sm and unbind.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace smscc
{
    public class tcpDisconnectedEventArgs : EventArgs
    {
        public tcpDisconnectedEventArgs(string reason)
        {
            Reason = reason;
        }

        public string Reason { get; private set; }
    }

    public delegate void tcpDisconnectedEvent(object sender, tcpDisconnectedEventArgs e);
}

namespace smscc.SMPP
{
    /// <summary>
    /// Results of the client's calls. Zero is success; a positive value is the command status the SMSC
    /// answered with, passed on unchanged (e.g. 0x0E ESME_RINVPASWD for a refused bind); a negative value
    /// is an error on this side.
    /// </summary>
    public enum ErrorCodeEnum
    {
        SMPP_ERROR_OK = 0,
        SMPP_ERROR_QUEUE_FULL_AFTER_WAIT = 0x14,  // ESME_RMSGQFUL, after the client waited out its throttle interval
        SMPP_ERROR_THROTTLING = 0x58,             // ESME_RTHROTTLED
        SMPP_ERROR_TCP_CONNECT = -1,              // the TCP connection could not be made
        SMPP_ERROR_NOT_CONNECTED = -2,            // no TCP connection, or it dropped while waiting
        SMPP_ERROR_TIMEOUT = -3                   // no response within ResponseTimeOut
    }

    public class smppMessageReceivedEventArgs : EventArgs
    {
        public string Originator { get; set; }
        public string Destination { get; set; }
        public string Content { get; set; }
        public EncodingEnum Encoding { get; set; }
        /// <summary>The user data header as hex, including its UDHL octet; empty when there is none.</summary>
        public string UserDataHeader { get; set; }
        public Dictionary<ushort, byte[]> ExtendedParameters { get; set; }
    }

    public class smppStatusReportReceivedEventArgs : EventArgs
    {
        public string MessageID { get; set; }
        /// <summary>The number the receipted message went to (the receipt's source address).</summary>
        public string Destination { get; set; }
        /// <summary>SMPP message_state: 1 ENROUTE, 2 DELIVERED, 3 EXPIRED, 4 DELETED, 5 UNDELIVERABLE, 6 ACCEPTED, 7 UNKNOWN, 8 REJECTED.</summary>
        public int MessageState { get; set; }
        public int NetworkErrorCode { get; set; }
    }

    /// <summary>One PDU as traced: its command, sequence number and addresses.</summary>
    public class smppTraceProtocolCallbackArgs : EventArgs
    {
        public uint CommandID { get; set; }
        public uint SequenceNumber { get; set; }
        public string FromAddress { get; set; }
        public string ToAddress { get; set; }
    }

    public delegate void smppMessageReceivedEvent(object sender, smppMessageReceivedEventArgs e);
    public delegate void smppStatusReportReceivedEvent(object sender, smppStatusReportReceivedEventArgs e);

    public class SMSCclientSMPP
    {
        const uint BindTransceiver = 0x00000009, SubmitSm = 0x00000004, DeliverSm = 0x00000005,
                   Unbind = 0x00000006, EnquireLink = 0x00000015, GenericNack = 0x80000000, Response = 0x80000000;
        const ushort TagReceiptedMessageId = 0x001E, TagNetworkErrorCode = 0x0423, TagMessagePayload = 0x0424, TagMessageState = 0x0427;
        static readonly string[] States = { "", "ENROUTE", "DELIVRD", "EXPIRED", "DELETED", "UNDELIV", "ACCEPTD", "UNKNOWN", "REJECTD" };

        readonly object sync = new object();
        readonly object writeLock = new object();
        readonly HashSet<uint> waiting = new HashSet<uint>();
        readonly Dictionary<uint, Pdu> answers = new Dictionary<uint, Pdu>();
        TcpClient tcp;
        Timer keepAlive;
        volatile bool bound;
        uint sequence;
        DateTime lastReceived, lastSubmit;

        /// <summary>false: submit waits for submit_sm_resp and gives its message id; true: returns once sent.</summary>
        public bool ImmediateResponse { get; set; }
        /// <summary>Seconds between enquire_link requests while bound.</summary>
        public int KeepAliveInterval { get; set; } = 30;
        /// <summary>Seconds to wait for a connection or a response.</summary>
        public int ResponseTimeOut { get; set; } = 30;
        /// <summary>Most submit_sm per second (0: no limit).</summary>
        public int ThrottleRate { get; set; }

        public bool Connected
        {
            get { return tcp != null; }
        }

        public event smppMessageReceivedEvent OnSmppMessageReceived;
        public event smppStatusReportReceivedEvent OnSmppStatusReportReceived;
        public event tcpDisconnectedEvent OnTcpDisconnected;

        /// <summary>Opens the TCP connection; localAddress (optional) is the local IP to connect from.</summary>
        public int tcpConnect(string host, int port, string localAddress)
        {
            tcpDisconnect();
            TcpClient client = string.IsNullOrEmpty(localAddress)
                ? new TcpClient()
                : new TcpClient(new IPEndPoint(IPAddress.Parse(localAddress), 0));
            try
            {
                IAsyncResult ar = client.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(ResponseTimeOut * 1000))
                {
                    client.Close();
                    return (int)ErrorCodeEnum.SMPP_ERROR_TIMEOUT;
                }
                client.EndConnect(ar);
            }
            catch (Exception)
            {
                client.Close();
                return (int)ErrorCodeEnum.SMPP_ERROR_TCP_CONNECT;
            }
            int period = Math.Max(1, KeepAliveInterval) * 1000;
            lock (sync)
            {
                tcp = client;
                lastReceived = DateTime.UtcNow;
                keepAlive = new Timer(_ => KeepAlive(client), null, period, period);
            }
            new Thread(() => ReadLoop(client)) { IsBackground = true, Name = "SMPP reader" }.Start();
            return (int)ErrorCodeEnum.SMPP_ERROR_OK;
        }

        /// <summary>Unbinds when bound and closes the connection.</summary>
        public int tcpDisconnect()
        {
            TcpClient client = tcp;
            if (client == null)
                return (int)ErrorCodeEnum.SMPP_ERROR_OK;
            int error = (int)ErrorCodeEnum.SMPP_ERROR_OK;
            if (bound)
                Exchange(Unbind, new byte[0], true, out error);
            Close(client, null);
            return error;
        }

        /// <summary>Binds as transceiver; gives the SMSC's command status (0 when bound).</summary>
        public int smppInitializeSession(string systemId, string password, int ton, int npi, string systemType)
        {
            PduWriter w = new PduWriter();
            w.CString(systemId);
            w.CString(password);
            w.CString(systemType);
            w.Byte(0x34);  // interface_version 3.4
            w.Byte(ton);
            w.Byte(npi);
            w.CString("");  // address_range
            int error;
            Exchange(BindTransceiver, w.ToArray(), true, out error);
            bound = error == (int)ErrorCodeEnum.SMPP_ERROR_OK;
            return error;
        }

        /// <summary>
        /// Sends one submit_sm. content is encoded per encoding (its data_coding); udh (hex, with UDHL) goes in
        /// front of it and sets the UDHI flag 0x40 in esm_class. options is the registered_delivery octet
        /// (1: ask for a delivery receipt). Schedule and validity times are sent only when in the future.
        /// extendedParameters are sent as optional parameters. Gives the SMSC's command status (0 when
        /// accepted) and the message id from submit_sm_resp.
        /// </summary>
        public int smppSubmitMessageEx(string destination, int destTon, int destNpi, string source, int sourceTon, int sourceNpi,
            string content, EncodingEnum encoding, string udh, int options, DateTime scheduleTime, DateTime validityPeriod,
            string serviceType, int priority, Dictionary<ushort, byte[]> extendedParameters, out string messageId)
        {
            messageId = "";
            byte[] header = SmsText.FromHex(udh);
            byte[] text = SmsText.Encode(content ?? "", encoding);

            PduWriter w = new PduWriter();
            w.CString(serviceType);
            w.Byte(sourceTon);
            w.Byte(sourceNpi);
            w.CString(source);
            w.Byte(destTon);
            w.Byte(destNpi);
            w.CString(destination);
            w.Byte(header.Length > 0 ? 0x40 : 0x00);  // esm_class: default mode, UDHI when a UDH is present
            w.Byte(0);                                 // protocol_id
            w.Byte(priority);
            w.CString(SmppTime(scheduleTime));
            w.CString(SmppTime(validityPeriod));
            w.Byte(options);                           // registered_delivery
            w.Byte(0);                                 // replace_if_present_flag
            w.Byte((int)encoding);                     // data_coding
            w.Byte(0);                                 // sm_default_msg_id
            w.Byte(header.Length + text.Length);       // sm_length
            w.Bytes(header);
            w.Bytes(text);
            if (extendedParameters != null)
                foreach (KeyValuePair<ushort, byte[]> tlv in extendedParameters)
                {
                    w.Short(tlv.Key);
                    w.Short(tlv.Value.Length);
                    w.Bytes(tlv.Value);
                }

            if (ThrottleRate > 0)
            {
                lock (writeLock)
                {
                    TimeSpan wait = lastSubmit.AddMilliseconds(1000.0 / ThrottleRate) - DateTime.UtcNow;
                    if (wait > TimeSpan.Zero)
                        Thread.Sleep(wait);
                    lastSubmit = DateTime.UtcNow;
                }
            }

            int error;
            Pdu resp = Exchange(SubmitSm, w.ToArray(), !ImmediateResponse, out error);
            if (resp != null && error == (int)ErrorCodeEnum.SMPP_ERROR_OK && resp.Body.Length > 0)
                messageId = new PduReader(resp.Body).CString();
            return error;
        }

        // Sends a request; when wait is set, waits for the response with the same sequence number.
        Pdu Exchange(uint commandId, byte[] body, bool wait, out int error)
        {
            TcpClient client = tcp;
            if (client == null)
            {
                error = (int)ErrorCodeEnum.SMPP_ERROR_NOT_CONNECTED;
                return null;
            }
            uint seq;
            lock (sync)
            {
                sequence = sequence >= 0x7FFFFFFF ? 1 : sequence + 1;
                seq = sequence;
                if (wait)
                    waiting.Add(seq);
            }
            if (!Send(client, commandId, 0, seq, body))
            {
                error = (int)ErrorCodeEnum.SMPP_ERROR_NOT_CONNECTED;
                return null;
            }
            error = (int)ErrorCodeEnum.SMPP_ERROR_OK;
            if (!wait)
                return null;

            DateTime until = DateTime.UtcNow.AddSeconds(ResponseTimeOut);
            lock (sync)
            {
                try
                {
                    Pdu resp;
                    while (!answers.TryGetValue(seq, out resp))
                    {
                        TimeSpan left = until - DateTime.UtcNow;
                        if (tcp != client)
                            error = (int)ErrorCodeEnum.SMPP_ERROR_NOT_CONNECTED;
                        else if (left <= TimeSpan.Zero)
                            error = (int)ErrorCodeEnum.SMPP_ERROR_TIMEOUT;
                        if (error != (int)ErrorCodeEnum.SMPP_ERROR_OK)
                            return null;
                        Monitor.Wait(sync, left);
                    }
                    error = (int)resp.Status;
                    return resp;
                }
                finally
                {
                    waiting.Remove(seq);
                    answers.Remove(seq);
                }
            }
        }

        bool Send(TcpClient client, uint commandId, uint status, uint seq, byte[] body)
        {
            byte[] pdu = PduBytes.Frame(commandId, status, seq, body);
            try
            {
                lock (writeLock)
                    client.GetStream().Write(pdu, 0, pdu.Length);
                return true;
            }
            catch (Exception ex)
            {
                Close(client, "Send failed: " + ex.Message);
                return false;
            }
        }

        void ReadLoop(TcpClient client)
        {
            string reason = "Connection closed by the SMSC";
            try
            {
                Stream stream = client.GetStream();
                byte[] head = new byte[16];
                while (PduBytes.ReadFull(stream, head, 16))
                {
                    Pdu pdu = new Pdu
                    {
                        CommandId = PduBytes.GetUInt(head, 4),
                        Status = PduBytes.GetUInt(head, 8),
                        Sequence = PduBytes.GetUInt(head, 12),
                        Body = new byte[Math.Max(0, (int)PduBytes.GetUInt(head, 0) - 16)]
                    };
                    if (!PduBytes.ReadFull(stream, pdu.Body, pdu.Body.Length))
                        break;
                    lock (sync)
                        lastReceived = DateTime.UtcNow;
                    if (!Handle(client, pdu))
                    {
                        reason = "Unbound by the SMSC";
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                reason = ex.Message;
            }
            Close(client, reason);
        }

        // Handles one incoming PDU; false when the SMSC unbinds.
        bool Handle(TcpClient client, Pdu pdu)
        {
            if ((pdu.CommandId & Response) != 0)
            {
                lock (sync)
                {
                    if (waiting.Contains(pdu.Sequence))
                        answers[pdu.Sequence] = pdu;
                    Monitor.PulseAll(sync);
                }
                return true;
            }
            switch (pdu.CommandId)
            {
                case EnquireLink:
                    Send(client, EnquireLink | Response, 0, pdu.Sequence, new byte[0]);
                    return true;
                case Unbind:
                    Send(client, Unbind | Response, 0, pdu.Sequence, new byte[0]);
                    return false;
                case DeliverSm:
                    Send(client, DeliverSm | Response, 0, pdu.Sequence, new byte[] { 0 });
                    Deliver(pdu.Body);
                    return true;
                default:
                    Send(client, GenericNack, 0x03, pdu.Sequence, new byte[0]);  // ESME_RINVCMDID
                    return true;
            }
        }

        void Deliver(byte[] body)
        {
            PduReader r = new PduReader(body);
            r.CString();  // service_type
            r.Byte();
            r.Byte();
            string source = r.CString();
            r.Byte();
            r.Byte();
            string destination = r.CString();
            int esmClass = r.Byte();
            r.Byte();      // protocol_id
            r.Byte();      // priority_flag
            r.CString();   // schedule_delivery_time
            r.CString();   // validity_period
            r.Byte();      // registered_delivery
            r.Byte();      // replace_if_present_flag
            byte dataCoding = (byte)r.Byte();
            r.Byte();      // sm_default_msg_id
            byte[] sm = r.Bytes(r.Byte());
            Dictionary<ushort, byte[]> tlvs = r.Tlvs();
            byte[] payload;
            if (sm.Length == 0 && tlvs.TryGetValue(TagMessagePayload, out payload))
                sm = payload;

            int udhLength = (esmClass & 0x40) != 0 && sm.Length > 0 ? Math.Min(sm.Length, sm[0] + 1) : 0;
            EncodingEnum encoding = SmsText.FromDataCoding(dataCoding);
            string text = SmsText.Decode(sm, udhLength, sm.Length - udhLength, encoding);

            if ((esmClass & 0x3C) == 0x04)
            {
                // Delivery receipt: the TLVs when present, else the receipt text "id:... stat:... err:...".
                smppStatusReportReceivedEventArgs report = new smppStatusReportReceivedEventArgs { Destination = source };
                byte[] v;
                report.MessageID = tlvs.TryGetValue(TagReceiptedMessageId, out v)
                    ? Encoding.ASCII.GetString(v).TrimEnd('\0')
                    : ReceiptField(text, "id:");
                report.MessageState = tlvs.TryGetValue(TagMessageState, out v) && v.Length == 1
                    ? v[0]
                    : Math.Max(0, Array.IndexOf(States, ReceiptField(text, "stat:")));
                int err;
                if (tlvs.TryGetValue(TagNetworkErrorCode, out v) && v.Length == 3)
                    report.NetworkErrorCode = v[1] << 8 | v[2];
                else if (int.TryParse(ReceiptField(text, "err:"), out err))
                    report.NetworkErrorCode = err;
                OnSmppStatusReportReceived?.Invoke(this, report);
                return;
            }
            OnSmppMessageReceived?.Invoke(this, new smppMessageReceivedEventArgs
            {
                Originator = source,
                Destination = destination,
                Content = text,
                Encoding = encoding,
                UserDataHeader = SmsText.ToHex(sm, 0, udhLength),
                ExtendedParameters = tlvs
            });
        }

        static string ReceiptField(string text, string name)
        {
            int i = text.IndexOf(name, StringComparison.OrdinalIgnoreCase);
            if (i < 0)
                return "";
            i += name.Length;
            int end = text.IndexOf(' ', i);
            return end < 0 ? text.Substring(i) : text.Substring(i, end - i);
        }

        void KeepAlive(TcpClient client)
        {
            if (tcp != client || !bound)
                return;
            DateTime last;
            lock (sync)
                last = lastReceived;
            if (DateTime.UtcNow - last > TimeSpan.FromSeconds(KeepAliveInterval + ResponseTimeOut))
            {
                Close(client, "No answer to enquire_link");
                return;
            }
            int error;
            Exchange(EnquireLink, new byte[0], false, out error);
        }

        // Closes the connection once; reason null means closed by the caller (no event).
        void Close(TcpClient client, string reason)
        {
            lock (sync)
            {
                if (tcp != client)
                    return;
                tcp = null;
                bound = false;
                keepAlive?.Dispose();
                keepAlive = null;
                Monitor.PulseAll(sync);
            }
            client.Close();
            if (reason != null)
                OnTcpDisconnected?.Invoke(this, new tcpDisconnectedEventArgs(reason));
        }

        // SMPP absolute time "YYMMDDhhmmss" + tenths + quarter hours from UTC + sign; empty unless in the future.
        static string SmppTime(DateTime time)
        {
            if (time <= DateTime.Now)
                return "";
            TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(time);
            int quarters = (int)Math.Abs(offset.TotalMinutes) / 15;
            return time.ToString("yyMMddHHmmss") + (time.Millisecond / 100) + quarters.ToString("00") + (offset < TimeSpan.Zero ? "-" : "+");
        }

        class Pdu
        {
            public uint CommandId, Status, Sequence;
            public byte[] Body;
        }

        class PduWriter
        {
            readonly MemoryStream ms = new MemoryStream();

            public void Byte(int b) { ms.WriteByte((byte)b); }
            public void Short(int s) { Byte(s >> 8); Byte(s); }
            public void Bytes(byte[] b) { ms.Write(b, 0, b.Length); }
            public void CString(string s) { Bytes(Encoding.ASCII.GetBytes(s ?? "")); Byte(0); }
            public byte[] ToArray() { return ms.ToArray(); }
        }

    }
}
