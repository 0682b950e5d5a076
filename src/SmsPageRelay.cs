/*
 * Relays SMS traffic between a TCP command channel, a UDP modem link and a page-control TCP
 * endpoint. The constructor loads defaults and starts a background listener, and each accepted
 * client gets its own thread that splits received text into commands. A setup command stores the
 * modem address, port and password and starts the send and receive loops, or creates TCPsender
 * instead. Send commands put SMSMessage objects on a locked queue that the send loop drains one
 * per pass. The receive loop parses incoming UDP text, acknowledges it to the modem and, with page
 * control on, forwards it over TCP; both loops run while bSkip is false.
 */
using System;
using Alarm;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Helper;
using Evrito.SMS;

internal class SmsPageRelay
{
    /// <summary>
    /// TCP port the command listener binds; Init overwrites the constructor's lookup value with
    /// Global.Cfg.SMSCommandPort before the listener thread starts.
    /// </summary>
    private int sControlPort;
    private int SMSSendPort;
    /// <summary>
    /// Milliseconds SendModemCommand waits for each modem reply before giving up.
    /// </summary>
    private int SMSSendTimeout;
    /// <summary>
    /// Used as the modem's address: the send loop connects its UDP socket to it, and
    /// ParseIncomingMessage sends replies and acknowledgements to it.
    /// </summary>
    private string sListenIP;
    private string sSMSModemPassword;
    private int SMSSendDelay;
    /// <summary>
    /// Loop flag checked by both the send and receive loops; when it is true they exit and close
    /// their UDP clients.
    /// </summary>
    private bool bSkip;
    /// <summary>
    /// Filled by ProcessCommand and drained one message per pass by RunSendLoop, both under
    /// SendSMSMsgQueueLock.
    /// </summary>
    private Queue<SMSMessage> SendSMSMsgQueue;
    private Queue<string> SendCmdMsgQueue;
    private Queue<string> getSMSStatusQueue;
    private object SendCmdMsgQueueLock;
    private object SendSMSMsgQueueLock;
    private object getSMSStatusQueueLock;
    private object LastExtIDLock;
    /// <summary>
    /// Counter behind NextExtendedId; it starts at 1 and is guarded by LastExtIDLock.
    /// </summary>
    private ushort LastExtID;
    private TcpListener m_listener;
    private FileDebug debug;
    private const string m_TcpChkSum = "SK_Pagecontrol";
    private bool m_TestMode;
    private Thread sendipt;
    private Thread recvipt;
    private bool m_PageControl;
    /// <summary>
    /// The constructor sets this to true, which makes RunSendLoop initialise GoIPSend and makes
    /// SendSms send through GoIPSend rather than SendViaModem.
    /// </summary>
    private bool m_UseGoIP;
    /// <summary>
    /// Set by a five-field setup command; from then on, sends go straight to TCPsender and skip the
    /// queue.
    /// </summary>
    private bool m_UsePageSender;
    /// <summary>
    /// Created at most once, by the first setup command processed while m_UsePageSender is true.
    /// </summary>
    private Portech.PORTechModem TCPsender;

    /// <summary>
    /// sendDelay replaces the looked-up SMSSendDelay in Init, which also overrides the timeout,
    /// port and password with configuration values and starts the command listener.
    /// </summary>
    public SmsPageRelay(int sendDelay, bool pageControl, bool testMode)
    {
        this.sControlPort = ArrayLookup.GetInt(32);
        this.SMSSendPort = ArrayLookup.GetInt(85);
        this.SMSSendTimeout = ArrayLookup.GetInt(13);
        this.sSMSModemPassword = StringTable.bai(7695);
        this.SMSSendDelay = ArrayLookup.GetInt(25);
        this.SendSMSMsgQueue = new Queue<SMSMessage>(ArrayLookup.GetInt(7));
        this.SendCmdMsgQueue = new Queue<string>(ArrayLookup.GetInt(7));
        this.getSMSStatusQueue = new Queue<string>(ArrayLookup.GetInt(7));
        this.SendCmdMsgQueueLock = new object();
        this.SendSMSMsgQueueLock = new object();
        this.getSMSStatusQueueLock = new object();
        this.LastExtIDLock = new object();
        this.LastExtID = 1;
        this.m_UseGoIP = true;
        this.m_PageControl = pageControl;
        this.m_TestMode = testMode;
        this.Init(sendDelay);
    }

    private void Init(int sendDelay)
    {
        this.debug = new FileDebug(StringTable.bai(6645), StringTable.bai(6607));
        this.SMSSendDelay = sendDelay;
        int timeout = Global.Cfg.SMSSendTimeout;
        // A configured timeout of zero, or one equal to the value at lookup 9, counts as unset, so
        // the lookup default is used instead.
        if (timeout != 0 && timeout != ArrayLookup.GetInt(9))
        {
            this.SMSSendTimeout = timeout;
        }
        else
        {
            this.SMSSendTimeout = ArrayLookup.GetInt(13);
        }
        if (!this.m_PageControl)
        {
            // Clearing the address makes the first setup command register as a change, although
            // SetPara restarts the send thread without page control anyway.
            this.sListenIP = "";
            this.debug.WriteLine(StringTable.bai(6617));
        }
        else
        {
            this.debug.WriteLine(StringTable.bai(5848));
        }
        if (this.m_TestMode)
        {
            this.debug.WriteLine(StringTable.bai(5755));
        }
        this.debug.WriteLine(string.Concat(StringTable.bai(5705), this.sListenIP, StringTable.bai(5712), this.SMSSendPort.ToString()));
        this.debug.WriteLine(StringTable.bai(5678) + Global.Cfg.SMSCommandPort.ToString());
        this.sControlPort = Global.Cfg.SMSCommandPort;
        this.sSMSModemPassword = Global.Cfg.SMSPassword;
        // A background thread, so the listener does not keep the process alive.
        Thread listenThread = new Thread(new ParameterizedThreadStart(this.ListenForCommands));
        listenThread.IsBackground = true;
        listenThread.Start(null);
    }

    /// <summary>
    /// Stores new modem parameters, then restarts the send loop so it rebinds its UDP socket. It
    /// returns early only when address and port are unchanged and page control is on. Example: a
    /// repeated setup with the same address and port under page control returns at once. A new
    /// port, or any call without page control, aborts the running send thread and starts a fresh
    /// one.
    /// </summary>
    private void SetPara(string modemIP, int port, string password)
    {
        bool changed = false;
        if (this.SMSSendPort != port || this.sListenIP != modemIP)
        {
            changed = true;
        }
        this.sListenIP = modemIP;
        this.SMSSendPort = port;
        this.sSMSModemPassword = password;
        if (!changed && this.m_PageControl)
        {
            return;
        }
        // Join with a timeout and the pause give the old loop time to end. If it is still alive
        // afterwards, the check below skips starting a second send thread.
        if (this.sendipt != null && this.sendipt.IsAlive)
        {
            this.sendipt.Abort();
            this.sendipt.Join(ArrayLookup.GetInt(82));
            Thread.Sleep(ArrayLookup.GetInt(86));
        }
        if (this.sendipt == null || !this.sendipt.IsAlive)
        {
            this.StartSendThread();
            this.debug.WriteLine(StringTable.bai(5988));
        }
        // The receive loop binds a fixed local port that does not depend on these parameters, so
        // it is started once and never restarted here.
        if (this.recvipt == null || !this.recvipt.IsAlive)
        {
            this.StartReceiveThread();
            this.debug.WriteLine(StringTable.bai(5956));
        }
    }

    private void StartSendThread()
    {
        try
        {
            this.sendipt = new Thread(new ParameterizedThreadStart(this.RunSendLoop));
            this.sendipt.SetApartmentState(ApartmentState.STA);
            this.sendipt.IsBackground = true;
            this.sendipt.Start(null);
        }
        catch (Exception ex)
        {
            // The exception is logged and rethrown, so SetPara's caller sees the failure and gets
            // no reply line.
            this.debug.WriteException(StringTable.bai(5126), ex);
            throw;
        }
    }

    private void StartReceiveThread()
    {
        try
        {
            this.recvipt = new Thread(new ParameterizedThreadStart(this.RunReceiveLoop));
            this.recvipt.SetApartmentState(ApartmentState.STA);
            this.recvipt.IsBackground = true;
            this.recvipt.Start(null);
        }
        catch (Exception ex)
        {
            this.debug.WriteException(StringTable.bai(5505), ex);
            throw;
        }
    }

    /// <summary>
    /// The address, port, password and timeout are read once at start, so new values take effect
    /// only after SetPara restarts this thread. Each pass reads at most one pending datagram, sends
    /// at most one queued SMS and at most one queued raw command, then sleeps SMSSendDelay.
    /// Exceptions are logged and the loop continues.
    /// </summary>
    public void RunSendLoop(object obj)
    {
        string status = null;
        FileDebug log = new FileDebug(StringTable.bai(5479), StringTable.bai(5376));
        if (this.m_TestMode)
        {
            log.WriteLine(StringTable.bai(4816));
        }
        IPEndPoint remote = new IPEndPoint(IPAddress.Any, this.SMSSendPort);
        // This constructor connects the socket, so later client.Send calls without an endpoint go
        // to the modem.
        UdpClient client = new UdpClient(this.sListenIP, this.SMSSendPort);
        if (this.m_UseGoIP)
        {
            GoIPSend.Init(this.sListenIP, StringTable.bai(4221), this.sSMSModemPassword, this.SMSSendTimeout, 1, ref log);
        }
        while (!this.bSkip)
        {
            try
            {
                if (client.Available > 0)
                {
                    status = Encoding.ASCII.GetString(client.Receive(ref remote));
                    this.getSMSStatusQueue.Enqueue(status);
                }
                // The lock stays held for the whole send, which can wait up to SMSSendTimeout for
                // each modem step. ProcessCommand's enqueue blocks until the send finishes.
                lock (this.SendSMSMsgQueueLock)
                {
                    if (this.SendSMSMsgQueue.Count > 0)
                    {
                        SMSMessage msg = this.SendSMSMsgQueue.Dequeue();
                        log.WriteHeader(string.Concat(StringTable.bai(4168), msg.Mode.ToString(), StringTable.bai(4185), msg.Number));
                        // Only these two modes are sent; a dequeued message with any other mode is
                        // logged and dropped.
                        if (msg.Mode == SMSMessage.SMSMode.Redone_Smart)
                        {
                            if (this.m_UsePageSender)
                            {
                                this.TCPsender.SendSMS(msg.Number, msg.Message, null);
                            }
                            else
                            {
                                this.SendQuietSms(msg, ref client, ref log);
                            }
                        }
                        else if (msg.Mode == SMSMessage.SMSMode.Informel_PageServer)
                        {
                            if (this.m_UsePageSender)
                            {
                                this.TCPsender.SendSMS(msg.Number, msg.Message, null);
                            }
                            else
                            {
                                this.SendSms(msg, ref client, ref log);
                            }
                        }
                    }
                }
                lock (this.SendCmdMsgQueueLock)
                {
                    if (this.SendCmdMsgQueue.Count > 0)
                    {
                        string command = this.SendCmdMsgQueue.Dequeue();
                        client.Client.Send(Encoding.ASCII.GetBytes(command));
                        log.WriteLine(StringTable.bai(4179) + command);
                    }
                }
                Thread.Sleep(this.SMSSendDelay);
            }
            catch (Exception ex)
            {
                this.debug.WriteException(StringTable.bai(4143), ex);
            }
        }
        client.Close();
    }

    /// <summary>
    /// Blocks on Receive from a fixed local port and ignores empty datagrams. A parse failure
    /// throws out of ParseIncomingMessage and is logged, and the loop keeps receiving.
    /// </summary>
    public void RunReceiveLoop(object obj)
    {
        FileDebug log = new FileDebug(StringTable.bai(3746), StringTable.bai(3772));
        IPEndPoint remote = new IPEndPoint(IPAddress.Any, ArrayLookup.GetInt(87));
        UdpClient client = new UdpClient(ArrayLookup.GetInt(87));
        while (!this.bSkip)
        {
            try
            {
                byte[] data = client.Receive(ref remote);
                if (data.Length != 0)
                {
                    string message = Encoding.ASCII.GetString(data);
                    log.WriteLine(StringTable.bai(3948) + message);
                    this.ParseIncomingMessage(message, ref log);
                }
            }
            catch (Exception ex)
            {
                this.debug.WriteException(StringTable.bai(3938), ex);
            }
        }
        client.Close();
    }

    public void ParseIncomingMessage(string message, ref FileDebug log)
    {
        // Both endpoints point at the modem address: one at the fixed receive port for replies,
        // one at SMSSendPort for acknowledgements.
        IPEndPoint replyEndPoint = new IPEndPoint(IPAddress.Parse(this.sListenIP), ArrayLookup.GetInt(87));
        IPEndPoint ackEndPoint = new IPEndPoint(IPAddress.Parse(this.sListenIP), ArrayLookup.GetInt(85));
        if (string.IsNullOrEmpty(message))
        {
            return;
        }
        // Fields are separated by the same single character ProcessCommand splits on.
        string[] parts = message.Split(new char[] { (char)ArrayLookup.GetInt(88) });
        if (parts.Length != 0 && parts[0].IndexOf(StringTable.bai(3557)) > -1)
        {
            // The first four characters of the field are dropped, and the rest is echoed back in a
            // formatted reply with a zero second argument.
            string value = parts[0].Substring(4);
            string reply = string.Format(StringTable.bai(3580), value, 0);
            byte[] replyBytes = Encoding.ASCII.GetBytes(reply);
            using (UdpClient client = new UdpClient())
            {
                client.Client.SendTo(replyBytes, replyEndPoint);
            }
            log.WriteLine(StringTable.bai(3527) + reply);
        }
        if (!message.StartsWith(StringTable.bai(3545)))
        {
            return;
        }
        // With the marker offset k, the number is the text from start+k up to the next terminator.
        // The id runs from a fixed offset to the first terminator, and the text starts four
        // characters after a later marker. A missing marker makes IndexOf return -1, and Substring
        // then throws into the receive loop's handler.
        int start = message.IndexOf(StringTable.bai(3512));
        int end = message.IndexOf(StringTable.bai(1687), start);
        string number = message.Substring(start + ArrayLookup.GetInt(34), end - (start + ArrayLookup.GetInt(34)));
        string id = message.Substring(ArrayLookup.GetInt(4), message.IndexOf(StringTable.bai(1687)) - ArrayLookup.GetInt(4));
        start = message.IndexOf(StringTable.bai(683), end);
        string text = message.Substring(start + 4);
        // Convert.ToInt64 throws if the id field is not numeric, so the message is neither
        // acknowledged nor forwarded.
        SMSMessage msg = new SMSMessage(text, number, (ulong)Convert.ToInt64(id), SMSMessage.SMSMode.Incomming_Message);
        log.WriteLine(string.Concat(new string[] { StringTable.bai(3504), number, StringTable.bai(3476), id, StringTable.bai(1771), text }));
        string ack = string.Format(StringTable.bai(1643), id);
        byte[] ackBytes = Encoding.ASCII.GetBytes(ack);
        using (UdpClient client = new UdpClient())
        {
            client.Client.SendTo(ackBytes, ackEndPoint);
        }
        log.WriteLine(StringTable.bai(3527) + ack);
        if (this.m_PageControl)
        {
            this.ForwardToPageControl(msg);
        }
    }

    /// <summary>
    /// Binds the configured listen address and sControlPort, then accepts clients forever, each on
    /// its own thread. Any exception, including a failed Start, is logged once and ends listening.
    /// </summary>
    private void ListenForCommands(object obj)
    {
        IPAddress address = IPAddress.Parse(Global.Cfg.SMSListenIP);
        this.m_listener = new TcpListener(address, this.sControlPort);
        try
        {
            this.m_listener.Start();
            while (true)
            {
                TcpClient client = this.m_listener.AcceptTcpClient();
                Thread clientThread = new Thread(new ParameterizedThreadStart(this.HandleCommandClient));
                clientThread.SetApartmentState(ApartmentState.STA);
                clientThread.Start(client);
            }
        }
        catch (Exception ex)
        {
            this.debug.WriteException(StringTable.bai(599), ex);
        }
    }

    /// <summary>
    /// Reads chunks of up to the buffer size and treats each chunk as complete commands; nothing is
    /// carried over between reads. A failed read or a zero-byte read ends the loop and closes the
    /// client.
    /// </summary>
    private void HandleCommandClient(object obj)
    {
        TcpClient client = (TcpClient)obj;
        NetworkStream stream = client.GetStream();
        byte[] buffer = new byte[ArrayLookup.GetInt(24)];
        while (true)
        {
            try
            {
                int read;
                try
                {
                    read = stream.Read(buffer, 0, ArrayLookup.GetInt(24));
                }
                catch
                {
                    break;
                }
                if (read == 0)
                {
                    break;
                }
                this.debug.WriteHeader(StringTable.bai(1022));
                Global.CheckTronState();
                string text = Encoding.ASCII.GetString(buffer, 0, read);
                string[] lines;
                // With AllowCRLF the whole chunk is one command; otherwise it is split on the
                // separator string, with empty pieces removed.
                if (Global.Cfg.AllowCRLF)
                {
                    lines = new string[] { text };
                }
                else
                {
                    lines = text.Split(new string[] { StringTable.bai(961) }, StringSplitOptions.RemoveEmptyEntries);
                }
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    this.debug.WriteLine(StringTable.bai(977) + line);
                    byte[] reply;
                    // Each command line gets one reply: one string when ProcessCommand returns
                    // true and another when it returns false. An exception skips the remaining
                    // lines of the chunk, but reading continues.
                    if (this.ProcessCommand(line.Trim()))
                    {
                        reply = Encoding.ASCII.GetBytes(StringTable.bai(944));
                    }
                    else
                    {
                        reply = Encoding.ASCII.GetBytes(StringTable.bai(907));
                    }
                    stream.Write(reply, 0, reply.Length);
                    stream.Flush();
                }
            }
            catch (Exception ex)
            {
                this.debug.WriteException(StringTable.bai(901), ex);
            }
        }
        client.Close();
    }

    /// <summary>
    /// Returns false only for a setup command containing the rejected marker; every other input,
    /// including unknown names, returns true.
    /// </summary>
    private bool ProcessCommand(string command)
    {
        string[] parts = command.Split(new char[] { (char)ArrayLookup.GetInt(88) });
        if (parts.Length == 0)
        {
            return true;
        }
        string name = parts[0];
        // Setup format: name, address, port, password and an optional fifth field used as the
        // user. Fewer than four fields are ignored. A port that fails to parse becomes 0. A repeat
        // with the same non-empty address, port and password changes nothing.
        if (name == StringTable.bai(827))
        {
            if (parts.Length < 4)
            {
                return true;
            }
            if (command.IndexOf(StringTable.bai(816)) > -1)
            {
                return false;
            }
            if (parts.Length == 5)
            {
                this.m_UsePageSender = true;
            }
            int port;
            int.TryParse(parts[2], out port);
            if (!string.IsNullOrEmpty(this.sListenIP) && parts[1] == this.sListenIP && port == this.SMSSendPort && parts[3] == this.sSMSModemPassword)
            {
                return true;
            }
            // Once TCPsender exists, later setup commands return without changing it. The modem
            // port comes from a lookup, not from the command.
            if (this.m_UsePageSender)
            {
                if (this.TCPsender != null)
                {
                    return true;
                }
                this.TCPsender = new Portech.PORTechModem();
                this.TCPsender.EvSMSSent += new EventHandler<Portech.SMS>(this.OnSenderStatus);
                this.TCPsender.EvIncommingSMSEvent += new EventHandler<Portech.SMS>(this.OnSenderMessage);
                this.TCPsender.SetupModem(parts[1], user: parts[4], pass: parts[3], port: ArrayLookup.GetInt(30));
                this.TCPsender.Start();
                return true;
            }
            this.SetPara(parts[1], port, parts[3]);
            return true;
        }
        // Send format: name, sender, number, text. With more than four fields, fields from index 3
        // onward are rejoined with the joiner string, so with six fields the text is p3+j+p4+j+p5.
        // Fewer than four fields throw IndexOutOfRangeException to HandleCommandClient.
        if (name == StringTable.bai(820) || name == StringTable.bai(818))
        {
            string text = "";
            if (parts.Length > 4)
            {
                for (int i = 3; i < parts.Length; i++)
                {
                    if (i < parts.Length - 1)
                    {
                        text = string.Concat(text, parts[i], StringTable.bai(779));
                    }
                    else
                    {
                        text = text + parts[i];
                    }
                }
            }
            else
            {
                text = parts[3];
            }
            // This path sends on the command thread right away and assigns no extended ID.
            if (this.m_UsePageSender)
            {
                this.TCPsender.SendSMS(parts[2], text, parts[1]);
                return true;
            }
            // The queued path takes the next extended ID and derives the mode from the command
            // name; RunSendLoop picks the message up on a later pass.
            ulong extId = this.NextExtendedId();
            SMSMessage.SMSMode mode = SMSMessage.GETSMSMode(parts[0]);
            SMSMessage msg = new SMSMessage(text, parts[2], extId, mode, parts[1]);
            lock (this.SendSMSMsgQueueLock)
            {
                this.SendSMSMsgQueue.Enqueue(msg);
            }
            return true;
        }
        return true;
    }

    private void OnSenderMessage(object sender, Portech.SMS e)
    {
        // Wraps an SMS raised by TCPsender, using its Index as the ID, and forwards it the same
        // way ParseIncomingMessage does.
        SMSMessage msg = new SMSMessage(e.Message, e.Number, (ulong)Convert.ToInt64(e.Index), SMSMessage.SMSMode.Incomming_Message);
        if (this.m_PageControl)
        {
            this.ForwardToPageControl(msg);
        }
    }

    private void OnSenderStatus(object sender, Portech.SMS e)
    {
        // Reports the sender's extended ID to the page server with empty text and a zero code.
        Global.SendCallResultToPageServer(Global.Cfg.PageControlPort, e.ExtendedID, "", 0);
    }

    /// <summary>
    /// Returns false in every case; RunSendLoop ignores the result. In test mode it only logs the
    /// message.
    /// </summary>
    private bool SendQuietSms(SMSMessage msg, ref UdpClient client, ref FileDebug log)
    {
        string guid = Guid.NewGuid().ToString();
        if (this.m_TestMode)
        {
            log.WriteLine(string.Concat(new string[] { StringTable.bai(16045), msg.ID.ToString(), StringTable.bai(16031), msg.Number, StringTable.bai(15973), msg.Message }));
        }
        else
        {
            this.SendViaModem(msg, ref client, guid, ref log);
        }
        return false;
    }

    /// <summary>
    /// Returns false only when a real send fails. In test mode, or after a successful send, it
    /// returns true and, with page control on, reports success to the page server.
    /// </summary>
    private bool SendSms(SMSMessage msg, ref UdpClient client, ref FileDebug log)
    {
        string guid = Guid.NewGuid().ToString();
        if (this.m_TestMode)
        {
            log.WriteLine(string.Concat(new string[] { StringTable.bai(15944), msg.ID.ToString(), StringTable.bai(16366), msg.Number, StringTable.bai(16360), msg.Message }));
        }
        else
        {
            bool sent;
            if (this.m_UseGoIP)
            {
                sent = GoIPSend.SendSMS(msg, 0);
            }
            else
            {
                sent = this.SendViaModem(msg, ref client, guid, ref log);
            }
            if (!sent)
            {
                return false;
            }
        }
        if (this.m_PageControl)
        {
            Global.SendCallResultToPageServer(Global.Cfg.PageControlPort, msg.ExtendedID, "", 0);
        }
        return true;
    }

    /// <summary>
    /// Runs a three-step exchange: message text, password, then number, each waiting for its
    /// expected token. The first two replies are not checked. A fourth step runs only if the number
    /// step returned a non-empty reply, and the result is whether that final reply contains its
    /// token. If the number step returned nothing and no error status went out, a failure result is
    /// reported.
    /// </summary>
    private bool SendViaModem(SMSMessage msg, ref UdpClient client, string guid, ref FileDebug log)
    {
        IPAddress address = null;
        IPAddress.TryParse(this.sListenIP, out address);
        IPEndPoint endPoint = new IPEndPoint(address, this.SMSSendPort);
        bool statusSent = false;
        // The replacement runs before the length is taken, so the length sent counts the replaced
        // text; msg.Message itself is changed.
        msg.Message = msg.Message.Replace(StringTable.bai(16310), StringTable.bai(16307));
        string messageCmd = string.Format(StringTable.bai(16294), msg.ID, msg.Message.Length, msg.Message);
        this.SendModemCommand(messageCmd, client, endPoint, ref log, StringTable.bai(16279), msg, ref statusSent);
        string passwordCmd = string.Format(StringTable.bai(16326), msg.ID, this.sSMSModemPassword);
        this.SendModemCommand(passwordCmd, client, endPoint, ref log, StringTable.bai(16284), msg, ref statusSent);
        string sendCmd = string.Format(StringTable.bai(16341), msg.ID, msg.Number);
        string reply = this.SendModemCommand(sendCmd, client, endPoint, ref log, StringTable.bai(16287), msg, ref statusSent);
        if (!string.IsNullOrEmpty(reply))
        {
            string doneCmd = string.Format(StringTable.bai(16238), msg.ID);
            reply = this.SendModemCommand(doneCmd, client, endPoint, ref log, StringTable.bai(16229), msg, ref statusSent);
            return reply.IndexOf(StringTable.bai(16229)) > -1;
        }
        if (this.m_PageControl && !statusSent)
        {
            Global.SendCallResultToPageServer(Global.Cfg.PageControlPort, msg.ExtendedID, StringTable.bai(16224), ArrayLookup.GetInt(89));
        }
        return false;
    }

    /// <summary>
    /// Sends the command, then polls every interval until SMSSendTimeout passes. It returns the
    /// first reply containing the expected token. A reply starting with the error prefix sets
    /// statusSent, is reported to the page server and yields an empty string. On timeout it returns
    /// the last reply seen, even one without the token, or an empty string. Example: with a 5000 ms
    /// timeout, one unrelated reply followed by silence returns that reply after about 5 s.
    /// </summary>
    private string SendModemCommand(string command, UdpClient client, IPEndPoint endPoint, ref FileDebug log, string expected, SMSMessage msg, ref bool statusSent)
    {
        byte[] data = Encoding.ASCII.GetBytes(command);
        char[] trimChars = new char[] { (char)ArrayLookup.GetInt(20), (char)ArrayLookup.GetInt(7), '\0' };
        log.WriteLine(StringTable.bai(16164) + command.Trim(trimChars));
        client.Send(data, data.Length);
        DateTime start = DateTime.Now;
        DateTime deadline = start.AddMilliseconds(this.SMSSendTimeout);
        string reply = "";
        while (DateTime.Now < deadline)
        {
            // The sleep comes before the first check, so no reply is read sooner than one poll
            // interval.
            Thread.Sleep(ArrayLookup.GetInt(22));
            if (client.Available <= 0)
            {
                continue;
            }
            byte[] received = client.Receive(ref endPoint);
            reply = Encoding.ASCII.GetString(received);
            log.WriteLine(StringTable.bai(16143) + reply.Trim(trimChars));
            if (reply.IndexOf(expected) > -1)
            {
                break;
            }
            if (reply.StartsWith(StringTable.bai(16181)))
            {
                statusSent = true;
                if (this.m_PageControl)
                {
                    Global.SendCallResultToPageServer(Global.Cfg.PageControlPort, msg.ExtendedID, reply, ArrayLookup.GetInt(89));
                }
                return "";
            }
        }
        if (string.IsNullOrEmpty(reply))
        {
            return "";
        }
        return reply;
    }

    /// <summary>
    /// Builds the message from fixed pieces, wrapping the number and text only when they are
    /// non-empty. It connects over TCP to the configured page-control port and sends the same bytes
    /// three times with pauses, encoded with the looked-up code page. The TcpClient constructor
    /// sits outside the try, so a failed connect propagates to the caller.
    /// </summary>
    private void ForwardToPageControl(SMSMessage msg)
    {
        this.debug.WriteLine(string.Format(StringTable.bai(15440), msg.ID));
        StringBuilder sb = new StringBuilder(ArrayLookup.GetInt(23));
        sb.Append(StringTable.bai(15371));
        if (this.m_UsePageSender)
        {
            sb.Append(StringTable.bai(15809));
        }
        else
        {
            sb.Append(StringTable.bai(15784));
        }
        if (!string.IsNullOrEmpty(msg.Number))
        {
            sb.Append(string.Concat(StringTable.bai(15794), msg.Number, StringTable.bai(15753)));
        }
        if (!string.IsNullOrEmpty(msg.Message))
        {
            sb.Append(string.Concat(StringTable.bai(15775), msg.Message, StringTable.bai(15768)));
        }
        sb.Append(StringTable.bai(15760));
        TcpClient client = new TcpClient(StringTable.bai(15716), Global.Cfg.PageControlPort);
        Thread.Sleep(ArrayLookup.GetInt(82));
        this.debug.WriteLine(string.Concat(StringTable.bai(15738), Global.Cfg.PageControlPort.ToString(), StringTable.bai(15729), sb.ToString()));
        try
        {
            client.Client.Send(Encoding.GetEncoding(ArrayLookup.GetInt(79)).GetBytes(sb.ToString()));
            Thread.Sleep(ArrayLookup.GetInt(82));
            client.Client.Send(Encoding.GetEncoding(ArrayLookup.GetInt(79)).GetBytes(sb.ToString()));
            Thread.Sleep(ArrayLookup.GetInt(82));
            client.Client.Send(Encoding.GetEncoding(ArrayLookup.GetInt(79)).GetBytes(sb.ToString()));
        }
        catch (Exception ex)
        {
            this.debug.WriteException(StringTable.bai(15694), ex);
        }
        client.Close();
    }

    /// <summary>
    /// Returns the current value and then increments it, resetting to 1 once the value exceeds the
    /// limit. Example: with limit L, the call that finds L returns L and stores L+1; the next call
    /// resets and returns 1, so IDs run from 1 to L.
    /// </summary>
    private ulong NextExtendedId()
    {
        lock (this.LastExtIDLock)
        {
            if (this.LastExtID > ArrayLookup.GetInt(72))
            {
                this.LastExtID = 1;
            }
            ushort id = this.LastExtID;
            this.LastExtID = (ushort)(id + 1);
            return id;
        }
    }
}
