/*
 * Drives a GSM gateway reached over a telnet-style TCP session, sending queued SMS and collecting
 * received ones with AT commands. After a prompt-driven login, a periodic timer pass captures a
 * module with "module1", sends every queued SMS, otherwise polls signal level and the inbox when
 * they are due, and releases the module with Ctrl+X. SMS enter the queue through SendSMS, either
 * directly or from JSON messages arriving on an MQTT topic; received SMS are raised as an event
 * and, when MQTT is set up, published. All socket traffic is serialized by lockTX between the
 * timer thread and a background thread that drains unrequested data, and a control timer releases
 * the module when a pass runs longer than 40 seconds. The address overload of SetupModem has to
 * run before Start, because it creates the log and the lock objects that every exchange uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Helper;

namespace Portech
{
    class PORTechModem
    {
        #region Instance Variables

        /// <summary>
        /// Static, so all instances share one log; each call to the address overload of SetupModem
        /// replaces it.
        /// </summary>
        static private FileDebug m_Log = null;
        /// <summary>
        /// SetupMQTT sets this before it tries to connect, so CheckInboxAsync attempts to publish
        /// even when that connection failed; any exception there is caught and logged per SMS.
        /// </summary>
        private bool IsMQTTEnabled = false;
        TcpClient m_ptTCP;
        /// <summary>
        /// Ends the WatchPortech loop; InitPTComm clears it before starting the thread and sets it
        /// when connecting throws.
        /// </summary>
        bool m_Terminate = false;
        Thread clientThread = null;
        /// <summary>
        /// m_connected becomes true only through Login and false when Reconnect finds the socket
        /// gone; m_moduleCaptured is true from a successful "module1"/"got!!" exchange until
        /// ReleaseModule sends Ctrl+X; m_busy is set whenever received text reports busy.
        /// </summary>
        bool m_connected = false, m_busy = false, m_moduleCaptured = false;

        /// <summary>
        /// Milliseconds the watcher thread keeps holding lockTX after draining a chunk.
        /// </summary>
        int m_Delay = 100;
        /// <summary>
        /// Milliseconds the watcher thread sleeps between checks for unread socket data.
        /// </summary>
        int m_AvailableDelay = 750;
        /// <summary>
        /// Main timer period in ms; the control timer runs at ten times this, which is 5000 ms for
        /// the default 500.
        /// </summary>
        int m_TimerInterval = 500;
        /// <summary>
        /// Main timer period in ms while disconnected, so reconnect attempts come every 30 s
        /// instead of every half second.
        /// </summary>
        int m_ReconenctTimerInterval = 30000;
        /// <summary>
        /// Default telnet port; the address overload of SetupModem replaces it.
        /// </summary>
        int Port = 23;
        private System.Timers.Timer m_Timer;
        /// <summary>
        /// Filled from SendSMS, which can run on an MQTT handler thread, and drained on the timer
        /// thread. Enqueue and Dequeue lock the queue.
        /// </summary>
        private Queue<SMS> m_Queue = new Queue<SMS>();
        /// <summary>
        /// lockTX serializes every send and receive on the socket across the timer, watcher and
        /// control-timer threads. lockReconnect keeps two Reconnect calls from rebuilding the
        /// TcpClient at once. TX calls Reconnect while holding lockTX, so the lock order is lockTX,
        /// then lockReconnect.
        /// </summary>
        private object lockTX, lockReconnect;
        /// <summary>
        /// MinValue makes the first connected pass find both the signal check and the inbox check
        /// due.
        /// </summary>
        DateTime m_LastCSQ = DateTime.MinValue;
        DateTime m_LastInbox = DateTime.MinValue;
        /// <summary>
        /// m_CSQInterval is compared in minutes and m_InboxInterval in seconds.
        /// </summary>
        double m_CSQInterval = 30;
        double m_InboxInterval = 30;
        /// <summary>
        /// Seconds to wait for the "CMGS" confirmation after the message text has been ended with
        /// Ctrl+Z.
        /// </summary>
        int m_MaxSMSSending = 20;
        /// <summary>
        /// Runs only during a main timer pass; the control timer reads it to spot a pass that
        /// hangs.
        /// </summary>
        Stopwatch m_SWMainTimer = new Stopwatch();
        #endregion

        #region Properties
        /// <summary>
        /// Selects which ASU scale TranslateSignalLevel applies.
        /// </summary>
        public bool IsLTEModem = false;
        public string IP { get; set; }
        public string Username { get; private set; }
        public string Password { get; private set; }
        public string MQTTServer { get; private set; }
        public int MQTTPort { get; private set; }
        public string MQTTUser { get; private set; }
        public string MQTTTopicSMSSend { get; private set; }
        public string MQTTTopicSMSInbox { get; private set; }
        public string MQTTPassword { get; private set; }
        #endregion

        #region Event-Handler and Prototypes
        /// <summary>
        /// Raised synchronously on the timer thread for each parsed inbox SMS, before that SMS is
        /// published and deleted.
        /// </summary>
        public event EventHandler<SMS> EvIncommingSMSEvent;
        /// <summary>
        /// Raised after a confirmed send and also for an SMS whose send was aborted; only the
        /// confirmed one has had Sent called with its duration.
        /// </summary>
        public event EventHandler<SMS> EvSMSSent;
        #endregion

        /// <summary>
        /// Resets IsLTEModem to false, so the settings overload has to be called after this one to
        /// keep an LTE choice. The password is only ever logged masked.
        /// </summary>
        public void SetupModem(string ip, string user, string pass, int port = 23)
        {
            m_Log = new FileDebug("Log", "Portech");
            m_Log.WriteLine("Start");

            lockTX = new object();
            lockReconnect = new object();

            IsLTEModem = false;

            IP = ip;
            Port = port;
            Username = user;
            Password = pass;
            m_Log.WriteLine("SMS-Modem IP: " + IP);
            m_Log.WriteLine("SMS-Modem User: " + Username);
            m_Log.WriteLine("SMS-Modem Pass: " + (string.IsNullOrEmpty(Password) ? "" : "***"));
        }
        /// <summary>
        /// Define Modem Settings
        /// </summary>
        /// <param name="IsLTE">Defines if the PTEL uses the LTE Modem</param>
        /// <param name="SignalCheckIntervalMin">defines the interval using the [AT+CSQ] command to detect the signal level in minutes</param>
        /// <param name="InboxIntervalSec">defines the inbox check interval in seconds</param>
        /// <param name="MaxSMSSendingTimeSec">defines the max time it can take to send an SMS in seconds</param>
        /// <param name="InternalTimerMS">defines the internal timer that controls the interfaces to the PORTech in milliseconds</param>
        public void SetupModem(bool IsLTE, int SignalCheckIntervalMin, int InboxIntervalSec, int MaxSMSSendingTimeSec, int InternalTimerMS = 500)
        {
            // Timer passes read these values each time, so they take effect without a restart. The
            // exception is the control timer period, which Start fixes at ten times
            // InternalTimerMS.
            IsLTEModem = IsLTE;
            m_CSQInterval = SignalCheckIntervalMin;
            m_InboxInterval = InboxIntervalSec;
            m_TimerInterval = InternalTimerMS;
            m_MaxSMSSending = MaxSMSSendingTimeSec;
        }
        /// <summary>
        /// Because this is async void, the caller cannot await it or observe a failure. The client
        /// connects and subscribes to the send topic, and the message and disconnect handlers are
        /// attached only after both steps succeed. When connecting fails, the error is logged and
        /// nothing retries, since the disconnect handler is not attached yet.
        /// </summary>
        public async void SetupMQTT(string mqttserver, string mqttuser, string mqttpass, string TopicSMSSend, string TopicSMSInbox, bool WithTLS = false, 
            int mqttport = 1883, int connectionTimeout = 25)
        {
            IsMQTTEnabled = true;
            this.MQTTServer = mqttserver;
            this.MQTTPort = mqttport;
            this.MQTTPassword = mqttpass;
            this.MQTTUser = mqttuser;
            this.MQTTTopicSMSSend = TopicSMSSend;
            this.MQTTTopicSMSInbox = TopicSMSInbox;

            // The random suffix keeps several instances from presenting the same client id, which
            // a broker would treat as one client.
            var rnd = new Random((int)DateTime.Now.Ticks);
            var factory = new MQTTnet.MqttFactory();
            mqtt = (MQTTnet.Client.MqttClient)factory.CreateMqttClient();
            // Both branches build the same options except for WithTls.
            if (WithTLS)
            {
                mqttOptions = new MQTTnet.Client.Options.MqttClientOptionsBuilder()
                .WithClientId("Portech" + rnd.Next().ToString())
                .WithTcpServer(mqttserver, mqttport).WithTls().WithCredentials(mqttuser, mqttpass)
                .WithCommunicationTimeout(new TimeSpan(0, 0, connectionTimeout))
                .WithCleanSession(true).Build();
            }
            else
            {
                mqttOptions = new MQTTnet.Client.Options.MqttClientOptionsBuilder()
                .WithClientId("Portech" + rnd.Next().ToString())
                .WithTcpServer(mqttserver, mqttport)
                .WithCredentials(mqttuser, mqttpass)
                .WithCommunicationTimeout(new TimeSpan(0, 0, connectionTimeout))
                .WithCleanSession(true)
                .Build();
            }

            try
            {
                await mqtt.ConnectAsync(mqttOptions);
                m_Log.WriteLine("MQTT Connected to " + mqttserver);
                m_Log.WriteLine("MQTT Subscribe: " + TopicSMSSend);
                await mqtt.SubscribeAsync(TopicSMSSend);
                m_Log.WriteLine("MQTT Subscribed");
            }
            catch (Exception ex)
            {
                m_Log.WriteException("SetupMQTT", ex);
                return;
            }

            // Each handler receives the factory so that DisconnectedHandler can build a
            // replacement client.
            mqtt.UseApplicationMessageReceivedHandler(async e => { await ReceivedHandler(factory, (e)); });
            mqtt.UseDisconnectedHandler(async e => { await DisconnectedHandler(factory, (e)); });
        }
        public void Start()
        {
            // Start ignores the result: when the first connection or login fails, m_connected
            // stays false and each timer pass calls Reconnect.
            InitPTComm();
            //Start main timer
            m_Timer = new System.Timers.Timer();
            // Each pass stops this timer and restarts it at its end, so passes never overlap.
            m_Timer.Interval = m_TimerInterval;
            m_Timer.Elapsed += M_Timer_Elapsed;
            m_Timer.Start();

            m_ControlTimer = new System.Timers.Timer();
            // For example, a 500 ms main period gives 5000 ms here.
            m_ControlTimer.Interval = m_TimerInterval * 10;
            m_ControlTimer.Elapsed += M_ControlTimer_Elapsed;
            m_ControlTimer.Start();
        }

        private System.Timers.Timer m_ControlTimer;
        /// <summary>
        /// A pass running for more than 40 s is treated as hung. The module is released and the
        /// stopwatch reset, which also stops it, so the release happens once per hung pass.
        /// ReleaseModule takes lockTX, so the Ctrl+X goes out between the hung pass's socket
        /// exchanges, never in the middle of one.
        /// </summary>
        private void M_ControlTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            double sec = m_SWMainTimer.Elapsed.TotalSeconds;
            if (m_SWMainTimer.IsRunning && sec > 40)
            {
                m_Log.WriteHeader("Restart Main Timer after " + Math.Round(sec).ToString() + "s");
                ReleaseModule();
                m_SWMainTimer.Reset();
            }
        }

        #region MQTT Interface

        MQTTnet.Client.MqttClient mqtt;
        private MQTTnet.Client.Options.IMqttClientOptions mqttOptions;
        /// <summary>
        /// Reconnects only a client that had been connected. Every 10 s it checks IsConnected and,
        /// when the client is down, replaces and reconnects it. It then loops again, so the next
        /// check confirms the connection and ends the loop.
        /// </summary>
        private async Task DisconnectedHandler(MQTTnet.MqttFactory factory, MQTTnet.Client.Disconnecting.MqttClientDisconnectedEventArgs e)
        {
            bool m_IsTerminated = false;
            if (m_IsTerminated)
            {
                return;
            }

            if (e.Exception != null)
            {
                m_Log.WriteLine("MQTT Disconnected Exception: " + e.Exception.ToString());
            }
            else
            {
                m_Log.WriteLine("MQTT Disconnected");
            }
            if (e.ClientWasConnected)
            {
                while (!m_IsTerminated)
                {
                    await Task.Delay(TimeSpan.FromSeconds(10));

                    try
                    {
                        if (!mqtt.IsConnected)
                        {
                            m_Log.WriteLine("MQTT Reconnect to " + MQTTServer);
                            // The old client is replaced by a new instance built from the stored
                            // options, which gets the topic subscription and both handlers again.
                            mqtt.Dispose();
                            mqtt = (MQTTnet.Client.MqttClient)factory.CreateMqttClient();
                            await mqtt.ConnectAsync(mqttOptions);
                            await mqtt.SubscribeAsync(MQTTTopicSMSSend);
                            mqtt.UseApplicationMessageReceivedHandler(async r => { await ReceivedHandler(factory, (r)); });
                            mqtt.UseDisconnectedHandler(async d => { await DisconnectedHandler(factory, (d)); });
                            m_Log.WriteLine("MQTT Reconnected => Restart Filter");
                            continue;
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        // The failed attempt is retried after the next 10 s delay.
                        m_Log.WriteException("DisconnectedHandler", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Expects a JSON object with "Number" and "Message" properties. For example,
        /// {"Number":"+100","Message":"Hi"} queues one SMS. A missing or empty property drops the
        /// message silently, and invalid JSON is logged through the catch. The topic is not
        /// checked, because the client subscribes only to the send topic.
        /// </summary>
        private async Task ReceivedHandler(MQTTnet.MqttFactory factory, MQTTnet.MqttApplicationMessageReceivedEventArgs e)
        {
            try
            {
                string number = null, message = null;
                // Despite its name, this holds the UTF-8 decoded payload; a null payload becomes
                // empty and is ignored.
                string topic = e.ApplicationMessage.Payload != null ? Encoding.UTF8.GetString(e.ApplicationMessage.Payload) : "";

                m_Log.WriteLine("MQTT-RX: " + topic);
                if (!string.IsNullOrEmpty(topic))
                {
                    Newtonsoft.Json.Linq.JObject jo = Newtonsoft.Json.Linq.JObject.Parse(topic);
                    if (jo.ContainsKey("Number"))
                    {
                        number = jo.GetValue("Number").ToString();
                    }
                    if (jo.ContainsKey("Message"))
                    {
                        message = jo.GetValue("Message").ToString();
                    }
                    if (!string.IsNullOrEmpty(number) && !string.IsNullOrEmpty(message))
                    {
                        // This only queues the SMS, with no extended id; the modem send happens on
                        // a later timer pass.
                        SendSMS(number, message);
                    }
                }
            }
            catch (Exception ex)
            {
                m_Log.WriteException("ReceivedHandler", ex);
            }
        }

        /// <summary>
        /// qos is cast straight to the library's level enum, so 0, 1 and 2 map to at-most-once,
        /// at-least-once and exactly-once. retain defaults to true, so the broker keeps the last
        /// payload per topic for new subscribers. The client has to have been created by SetupMQTT
        /// first.
        /// </summary>
        public async Task MQTTPublishAsync(string topic, string payload, bool retainFlag = true, int qos = 1)
        {
            await mqtt.PublishAsync(new MQTTnet.MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(payload)
            .WithQualityOfServiceLevel((MQTTnet.Protocol.MqttQualityOfServiceLevel)qos)
            .WithRetainFlag(retainFlag)
            .Build());
        }

        #endregion

        /// <summary>
        /// Called from MQTT handler threads as well as by callers. It only logs and queues under
        /// the queue lock; the number is checked later by IsQuotableArgument when the SMS is sent.
        /// </summary>
        public void SendSMS(string number, string message, string extendedID = null)
        {
            if (string.IsNullOrEmpty(extendedID))
            {
                m_Log.WriteLine("New SMS to send to: {0} with: {1}", number, message);
            }
            else
            {
                m_Log.WriteLine("New SMS to send to: {0} with: {1} ExtendedID={2}", number, message, extendedID);
            }
            var sms = new SMS(message, number, extendedID);
            lock (m_Queue)
                m_Queue.Enqueue(sms);
        }

        /// <summary>
        /// One pass of the main loop. The timer is stopped at the start and restarted on both the
        /// normal and the exception path. While connected, the pass captures the module only when
        /// there is work and sends the queue first. It runs due signal and inbox checks only in a
        /// pass that sent nothing, and releases the module at the end.
        /// </summary>
        private void M_Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                m_Timer.Stop();
                m_SWMainTimer.Reset();
                m_SWMainTimer.Start();
                if (m_connected)
                {
                    // Restores the normal period after Reconnect raised it to 30 s.
                    m_Timer.Interval = m_TimerInterval;
                    bool sendSMS = false;

                    if (!m_moduleCaptured)
                    {
                        // Example with default intervals: an empty queue, a last CSQ 10 min ago
                        // and a last inbox check 31 s ago capture the module for the inbox check
                        // alone.
                        if (m_Queue.Count > 0 || (DateTime.Now - m_LastCSQ).TotalMinutes >= m_CSQInterval || (DateTime.Now - m_LastInbox).TotalSeconds >= m_InboxInterval)
                        {
                            // Sends "module1" and waits up to 10 s for "got!!"; without that reply
                            // nothing below runs in this pass.
                            if (TX("module" + 1.ToString(), "got!!", 10))
                            {
                                m_moduleCaptured = true;
                            }
                            else
                                m_moduleCaptured = false;
                        }
                    }

                    // Sending takes priority: when the queue had SMS, due signal and inbox checks
                    // wait for a later pass.
                    if (m_moduleCaptured && m_Queue.Count > 0)
                    {
                        SMSSending();
                        sendSMS = true;
                    }
                    if (!sendSMS && m_moduleCaptured)
                    {
                        if ((DateTime.Now - m_LastCSQ).TotalMinutes >= m_CSQInterval || (DateTime.Now - m_LastInbox).TotalSeconds >= m_InboxInterval)
                        {
                            // Each check is tested again on its own, so only the due one runs.
                            if ((DateTime.Now - m_LastCSQ).TotalMinutes >= m_CSQInterval)
                            {
                                // GetSignalLevel advances m_LastCSQ only when the modem answered,
                                // so a missing answer is retried at the next capture.
                                int level = GetSignalLevel();
                                string levelText = TranslateSignalLevel(level);
                                m_Log.WriteHeader("SignalLevel: " + levelText);
                            }
                            if ((DateTime.Now - m_LastInbox).TotalSeconds >= m_InboxInterval)
                            {
                                // Waited for, so the CMGD deletes and the MQTT publishes end
                                // before the module is released.
                                CheckInboxAsync().Wait();
                            }
                        }
                    }
                    // SMSSending may already have released the module; the flag prevents a second
                    // Ctrl+X.
                    if (m_moduleCaptured)
                    {
                        ReleaseModule();
                    }
                }
                else
                    Reconnect();
                // Reached after both the connected work and Reconnect, so the stopwatch only ever
                // covers one pass.
                m_SWMainTimer.Stop();
                m_Timer.Start();
            }
            catch (Exception ex)
            {
                // Any exception from the pass is logged here and followed by a reconnect attempt.
                // That includes one thrown by CheckInboxAsync and surfaced through Wait. The timer
                // is restarted so the loop keeps running.
                m_Log.WriteException("MainTimer", ex);
                Reconnect();
                m_SWMainTimer.Stop();
                m_Timer.Start();
            }
        }
        /// <summary>
        /// True at declaration and not changed in this class, so every handled SMS is deleted from
        /// modem memory.
        /// </summary>
        private bool RemoveSMSAfterReceive = true;

        /// <summary>
        /// Switches the modem to text mode, lists every stored message and splits the reply into
        /// CRLF lines. Each "+CMGL" header line, together with the lines after it up to the next
        /// header or a "0" line, forms one SMS. For ["+CMGL: 1,…","Hi","+CMGL: 2,…","Bye","0"], the
        /// scan parses header 1 with "Hi", jumps to the second header, parses it with "Bye" and
        /// stops at "0". Parsed SMS are raised, published when MQTT is on, and deleted at the end.
        /// </summary>
        private async Task CheckInboxAsync()
        {
            // m_LastInbox is updated only inside this branch, so a failed mode switch is retried
            // on the next pass.
            if (TX("AT+CMGF=1"))
            {
                List<SMS> smsList = new List<SMS>();

                // Sleeps 1 s before reading and polls until 6 s after sending, giving the listing
                // time to arrive. Only the first read that contains "CMGL" is parsed.
                string rx = TXWithRX("AT+CMGL=\"ALL\"", "CMGL", 5, 1);
                if (!string.IsNullOrEmpty(rx))
                {
                    string[] ar = rx.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    for (int i = 0; i < ar.Length; i++)
                    {
                        // A line of exactly "0" ends the whole scan.
                        if (ar[i] == "0")
                        {
                            break;
                        }
                        SMS sms = new SMS(m_Log);
                        if (ar[i].StartsWith("+CMGL"))
                        {
                            int start = i;
                            string body = "";
                            for (int n = i + 1; n < ar.Length; n++)
                            {
                                // The n != i + 1 test keeps a "0" directly after a header as that
                                // SMS's body instead of a terminator. Setting i to n - 1 lets the
                                // outer loop's i++ land on the line that stopped the body.
                                if (ar[n].StartsWith("+CMGL") || (ar[n] == "0" && n != i + 1))
                                {
                                    i = n - 1;
                                    break;
                                }
                                // Body lines are joined without separators, so line breaks inside
                                // a message are lost.
                                body += ar[n];
                            }
                            if (sms.ParseCMGL(ar[start], body))
                            {
                                try
                                {
                                    // The SMS is added before the event and the publish, so it is
                                    // still deleted when its handler or publish throws.
                                    smsList.Add(sms);
                                    Do_IncommingSMSEvent(sms);

                                    if (IsMQTTEnabled)
                                    {
                                        // Published retained at QoS 1, so a subscriber that
                                        // connects later still receives the latest inbox SMS.
                                        await MQTTPublishAsync(MQTTTopicSMSInbox, sms.ToJSON(), true, 1);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    m_Log.WriteException("CheckInbox", ex);
                                }
                            }
                        }
                    }
                    if (smsList.Count > 0 && RemoveSMSAfterReceive)
                    {
                        RemoveSMSFromMemory(smsList);
                    }
                }
                // Also set when the listing came back empty or not at all.
                m_LastInbox = DateTime.Now;
            }
        }
        /// <summary>
        /// Handlers run on the timer thread while the module is captured, so a slow handler pushes
        /// the pass toward the control timer's 40 s limit.
        /// </summary>
        private void Do_IncommingSMSEvent(SMS sms)
        {
            if (EvIncommingSMSEvent != null)
            {
                EvIncommingSMSEvent(this, sms);
            }
        }

        private void Do_SMSSentEvent(SMS sms)
        {
            if (EvSMSSent != null)
            {
                EvSMSSent(this, sms);
            }
        }
        /// <summary>
        /// Sends AT+CMGD with each SMS's index. The empty wait text makes TX return about 450 ms
        /// after sending without looking at the reply, so a deletion is never confirmed.
        /// </summary>
        private void RemoveSMSFromMemory(List<SMS> list)
        {
            if (list.Count > 0)
            {
                foreach (SMS sms in list)
                {
                    m_Log.WriteLine("Remove SMS {0} from Memory", sms.Index);
                    TX("AT+CMGD=" + sms.Index.ToString(), "");
                }
            }
        }


        /// <summary>
        /// Maps an ASU value to a bilingual text followed by " ASU = n". The LTE scale uses the
        /// bands 0–2, 3–9, 10–15, 16–30 and 31 and above. The other scale treats 0 as no connection
        /// and uses 1–2, 3–5, 6–10, 11–15 and 16 and above. For 12, LTE gives "stable only in good
        /// weather" and the other scale gives "Stable connection possible". int.MinValue means no
        /// reply, and other negative values fall to unknown.
        /// </summary>
        private string TranslateSignalLevel(int asu)
        {
            string ret = null;
            if (IsLTEModem)
            {
                if (asu == int.MinValue)
                {
                    ret = "keine Verbindung / no connection";
                }
                else if (asu >= 0 && asu <= 2)
                {
                    ret = "extrem Instabil / extremely unstable";
                }
                else if (asu >= 3 && asu <= 9)
                {
                    ret = "Nicht stabil / Unstable";
                }
                else if (asu >= 10 && asu <= 15)
                {
                    ret = "Stabil nur bei gutem Wetter / stable only in good weather";
                }
                else if (asu >= 16 && asu <= 30)
                {
                    ret = "Stabile Verbindung möglich / Stable connection possible";
                }
                else if (asu >= 31)
                {
                    ret = "Stabile und witterungsbeständige Verbindung / Stable and weather-resistant connection";
                }
                else
                    ret = "unbekannt / unknown";
                return ret + " ASU = " + asu.ToString();
            }

            if (asu == int.MinValue || asu == 0)
            {
                ret = "keine Verbindung / no connection";
            }
            else if (asu >= 1 && asu <= 2)
            {
                ret = "extrem Instabil / extremely unstable";
            }
            else if (asu >= 3 && asu <= 5)
            {
                ret = "Nicht stabil / Unstable";
            }
            else if (asu >= 6 && asu <= 10)
            {
                ret = "Stabil nur bei gutem Wetter / stable only in good weather";
            }
            else if (asu >= 11 && asu <= 15)
            {
                ret = "Stabile Verbindung möglich / Stable connection possible";
            }
            else if (asu >= 16)
            {
                ret = "Stabile und witterungsbeständige Verbindung / Stable and weather-resistant connection";
            }
            else
                ret = "unbekannt / unknown";
            return ret + " ASU = " + asu.ToString();
        }

        /// <summary>
        /// Get the Signal Level
        /// </summary>
        /// <returns>ASU = Signal, int.MinValue = Unknown</returns>
        private int GetSignalLevel()
        {
            // Sends at+csq and waits up to 10 s for a reply containing "CSQ".
            string rx = TXWithRX("at+csq", "CSQ");
            if (!string.IsNullOrEmpty(rx))
            {
                // For "+CSQ: 17,99", the value starts two characters after the colon and ends at
                // the comma, giving "17". Without a comma, four characters are taken.
                int start = rx.IndexOf(":") + 2;
                int end = rx.IndexOf(",");
                string sig = null;
                if (end > 0)
                {
                    sig = rx.Substring(start, end - start);
                }
                else
                {
                    sig = rx.Substring(start, 4);
                }
                int asu = int.MinValue;
                // int.TryParse writes 0 on failure, so an unparsable value returns 0 rather than
                // int.MinValue.
                int.TryParse(sig, out asu);
                m_LastCSQ = DateTime.Now;

                return asu;
            }
            return int.MinValue;
        }
        /// <summary>
        /// Opens the socket, logs in and starts the background watcher. The TcpClient constructor
        /// that takes a host and port connects immediately and throws when the device is
        /// unreachable. The outer catch then sets m_Terminate and hands over to Reconnect. A failed
        /// login also goes to Reconnect, and the watcher is started either way. Returns true only
        /// when the watcher was started.
        /// </summary>
        private bool InitPTComm()
        {
            try
            {
                string output = null;
                if (m_ptTCP == null)
                {
                    m_ptTCP = new TcpClient(IP, Port);
                }
                if (m_ptTCP.Connected)
                {
                    try
                    {
                        if (!Login())
                        {
                            Reconnect();
                        }
                        m_Terminate = false;
                        clientThread = new Thread(new ParameterizedThreadStart(WatchPortech));
                        clientThread.SetApartmentState(ApartmentState.STA);
                        // A background thread does not keep the process alive at exit.
                        clientThread.IsBackground = true;
                        clientThread.Start(output);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        m_Log.WriteException("InitPTComm", ex);
                        return false;
                    }
                }
                else
                {
                    m_Log.WriteLine("Portech not found at " + IP);
                    Reconnect();
                    return false;
                }
            }
            catch (Exception ex)
            {
                m_Log.WriteException("InitPTComm", ex);
                m_Terminate = true;
                Reconnect();
                return false;
            }
        }
        /// <summary>
        /// Rebuilds the connection under lockReconnect. If the socket is still connected, it only
        /// retries Login when not logged in. Otherwise it switches the main timer to the 30 s
        /// period, clears m_connected, replaces the TcpClient and logs in again. When building a
        /// new TcpClient throws because the device is unreachable, the catch logs it and the 30 s
        /// period stays, so the next timer pass retries.
        /// </summary>
        private void Reconnect()
        {
            try
            {
                lock (lockReconnect)
                {
                    if (m_ptTCP != null && m_ptTCP.Connected)
                    {
                        if (!m_connected)
                        {
                            if (Login())
                            {
                                m_Log.WriteLine("Reconnect successfull");
                                m_Timer.Interval = m_TimerInterval;
                            }
                        }
                        return;
                    }
                    if (m_Timer != null)
                    {
                        m_Timer.Interval = m_ReconenctTimerInterval;
                    }
                    // With this cleared, every timer pass comes back to Reconnect until Login
                    // succeeds.
                    m_connected = false;
                    m_Log.WriteLine("TCP Reconnect");
                    if (m_ptTCP == null)
                    {
                        m_ptTCP = new TcpClient(IP, Port);
                    }
                    // The old socket is disconnected and closed before the new client is built, so
                    // the old connection is not left open beside the new one.
                    if (m_ptTCP.Client != null)
                    {
                        m_ptTCP.Client.Disconnect(false);
                        m_ptTCP.Close();
                        m_ptTCP = new TcpClient(IP, Port);
                    }
                    if (m_ptTCP != null && m_ptTCP.Connected)
                    {
                        if (Login())
                        {
                            m_Log.WriteLine("Reconnect successfull");
                            m_Timer.Interval = m_TimerInterval;
                        }
                    }
                    else
                    {
                        m_ptTCP.Connect(IP, Port);
                    }
                }
            }
            catch (Exception ex)
            {
                m_Log.WriteException("Reconnect", ex);
            }
        }
        /// <summary>
        /// Walks the three-step prompt: wait for "username:", send the user name and wait for
        /// "password:", then send the password and wait for "user level = admin", each step for up
        /// to 20 s. Only the full sequence sets m_connected; a failure returns false without
        /// clearing it.
        /// </summary>
        private bool Login()
        {
            bool ret = false;
            // An empty command sends nothing, so this only waits for the prompt the device sends
            // after connecting.
            ret = TX("", "username:", 20);
            if (ret)
            {
                ret = TX(Username, "password:", 20);
            }
            else
            {
                m_Log.WriteLine("No Login prompt");
                return false;
            }
            if (ret)
            {
                ret = TX(Password, "user level = admin", 20);
            }
            //port ready for using
            if (ret)
            {
                m_Log.WriteLine("Login granted from Portech");
                m_connected = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Drains the queue while the module is captured. Each SMS's number is checked, then the
        /// modem is set to text mode and sent at+cmgs with the quoted number. After the "&gt;"
        /// prompt come the message bytes and Ctrl+Z, then a wait of up to m_MaxSMSSending seconds
        /// for "CMGS". The first failure releases the module, raises EvSMSSent for that SMS without
        /// calling Sent, waits 500 ms and returns. The remaining SMS stay queued for a later pass,
        /// which has to capture the module again.
        /// </summary>
        private void SMSSending()
        {
            if (m_connected && m_moduleCaptured)
            {
                Stopwatch sw = new Stopwatch();

                while (m_Queue.Count > 0)
                {
                    SMS sms = null;

                    bool success = false;
                    lock (m_Queue)
                        sms = m_Queue.Dequeue();
                    sw.Restart();
                    if (!IsQuotableArgument(sms.Number))
                    {
                        m_Log.WriteLine("Invalid recipient number");
                        success = false;
                    }
                    else
                    {
                        // With a null wait text, TX reports success about 450 ms after sending,
                        // whatever the modem answers.
                        success = TX("AT+CMGF=1", null, 10);
                    }
                    if (success)
                    {
                        // The modem answers ">" when it is ready for the message text; no prompt
                        // within 10 s aborts this SMS.
                        success = TX("at+cmgs=\"" + sms.Number + "\"", ">", 10);
                        if (success)
                        {
                            TXByte(sms);
                            TXStrgZ();
                            // A null command sends nothing and only waits for the confirmation.
                            success = TX(null, "CMGS", m_MaxSMSSending);
                            if (success)
                            {
                                sw.Stop();
                                // The duration runs from dequeue to confirmation, for example 3200
                                // ms for an SMS confirmed 3.2 s after it left the queue.
                                sms.Sent(sw.ElapsedMilliseconds);
                                Do_SMSSentEvent(sms);
                            }
                            m_Log.WriteLine("Time for SMS: " + sw.ElapsedMilliseconds.ToString() + "ms\r\n####################");
                        }
                    }
                    if (!success)
                    {
                        m_Log.WriteLine("abort SMS");
                        if (sms != null)
                        {
                            ReleaseModule();
                            Do_SMSSentEvent(sms);
                        }
                        Thread.Sleep(500);
                        return;
                    }
                    // After the last SMS, the module is released at once.
                    if (m_Queue.Count == 0)
                    {
                        ReleaseModule();
                    }
                }
            }
        }

        /// <summary>
        /// Rejects null or empty values and any value containing a double quote or a control
        /// character, because the number is placed inside at+cmgs="…". A quote would end the
        /// argument early, and a CR or LF would end the command. For example, "+100" passes and
        /// "+1\r\nAT" fails.
        /// </summary>
        private static bool IsQuotableArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            foreach (char c in value)
            {
                if (c == '"' || char.IsControl(c))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the SMS's prepared bytes as they are, with no CRLF, since Ctrl+Z follows as the
        /// terminator. Returns true when any byte was sent; SMSSending ignores the result and
        /// judges the send by the later "CMGS" wait.
        /// </summary>
        private bool TXByte(SMS sms)
        {
            lock (lockTX)
            {
                if (m_ptTCP.Connected)
                {
                    m_Log.WriteLine("TX: " + sms.Message.Trim(new char[] { '\r', '\n', '\0' }));
                    int n = m_ptTCP.Client.Send(sms.MessageByte, sms.MessageByteLength, SocketFlags.None);
                    if (n > 0)
                        return true;
                }
                else
                {
                    m_Log.WriteLine("Not connected on TX");
                    Reconnect();
                }
            }
            return false;
        }
        /// <summary>
        /// Sends cmd plus CRLF when cmd is not empty, then polls every 150 ms for up to maxdelay
        /// seconds. With a wait text, it returns true as soon as one received chunk contains it and
        /// passes other chunks to CheckOther; text split across two reads is not matched. Without a
        /// wait text, it returns true after the first poll and a 300 ms pause, whether or not data
        /// arrived. When the socket is down, it logs, calls Reconnect and returns false.
        /// </summary>
        private bool TX(string cmd, string waitFor = null, int maxdelay = 10)
        {
            lock (lockTX)
            {
                if (m_ptTCP.Connected)
                {
                    if (!string.IsNullOrEmpty(cmd))
                    {
                        byte[] bytText = Encoding.UTF8.GetBytes(cmd + "\r\n");
                        // The login password is logged masked, as SetupModem does.
                        m_Log.WriteLine("TX: " + (cmd == Password ? "***" : cmd.Trim(new char[] { '\r', '\n', '\0' })));
                        m_ptTCP.Client.Send(bytText);
                    }

                    byte[] rxdata = new byte[1024];
                    // With maxdelay 10, this allows about 66 polls of 150 ms.
                    DateTime end = DateTime.Now.AddSeconds(maxdelay);
                    string rx = "";
                    while (DateTime.Now < end)
                    {
                        Thread.Sleep(150);
                        if (m_ptTCP.Available > 0)
                        {
                            // Reads at most 1024 bytes per poll into the reused buffer.
                            m_ptTCP.Client.Receive(rxdata);
                            rx = Encoding.ASCII.GetString(rxdata);
                            m_Log.WriteLine("RX: " + rx.Trim(new char[] { '\r', '\n', '\0' }));
                            if (string.IsNullOrEmpty(waitFor))
                            {
                                Thread.Sleep(300);
                                return true;
                            }
                            else if (rx.Contains(waitFor))
                            {
                                return true;
                            }
                            else
                            {
                                CheckOther(rx);
                            }
                        }
                        if (string.IsNullOrEmpty(waitFor))
                        {
                            Thread.Sleep(300);
                            return true;
                        }
                    }
                }
                else
                {
                    m_Log.WriteLine("Not connected on TX");
                    Reconnect();
                }

                return false;
            }
        }

        /// <summary>
        /// Does the same exchange as TX but returns the received text, trimmed, instead of a flag.
        /// It returns null on timeout or when the socket is down. minwait seconds are slept before
        /// polling and added to the deadline, so maxdelay 5 with minwait 1 polls until 6 s after
        /// sending. With no wait text, it returns the first chunk after another minwait sleep, or
        /// null when the first poll found nothing. The 4096-byte buffer lets a longer reply fit in
        /// one read.
        /// </summary>
        private string TXWithRX(string cmd, string waitFor = null, int maxdelay = 10, int minwait = 0)
        {
            lock (lockTX)
            {
                if (m_ptTCP.Connected)
                {
                    if (!string.IsNullOrEmpty(cmd))
                    {
                        byte[] bytText = Encoding.UTF8.GetBytes(cmd + "\r\n");
                        m_Log.WriteLine("TX: " + cmd.Trim(new char[] { '\r', '\n', '\0' }));
                        m_ptTCP.Client.Send(bytText);
                    }

                    byte[] rxdata = new byte[4096];
                    DateTime end = DateTime.Now.AddSeconds(maxdelay);
                    DateTime end2 = end.AddSeconds(minwait);
                    string rx = "";
                    if (minwait > 0)
                        Thread.Sleep(minwait * 1000);
                    while (DateTime.Now < end2)
                    {
                        Thread.Sleep(150);
                        if (m_ptTCP.Available > 0)
                        {
                            m_ptTCP.Client.Receive(rxdata);
                            rx = Encoding.ASCII.GetString(rxdata).Trim();
                            m_Log.WriteLine("RX: " + rx.Trim(new char[] { '\r', '\n', '\0' }));
                            if (string.IsNullOrEmpty(waitFor))
                            {
                                Thread.Sleep(minwait * 1000);
                                return rx;
                            }
                            else if (rx.Contains(waitFor))
                            {
                                return rx;
                            }
                            else
                            {
                                CheckOther(rx);
                            }
                        }
                        if (string.IsNullOrEmpty(waitFor))
                        {
                            Thread.Sleep(100);
                            return null;
                        }
                    }
                }
                else
                {
                    m_Log.WriteLine("Not connected on TX");
                    Reconnect();
                }

                return null;
            }
        }
        /// <summary>
        /// Works like the other TXWithRX but also hands out the raw receive buffer. rxBuf is
        /// created before the lock, so it is assigned on every return. With no wait text, the first
        /// chunk is returned at once, trimmed of CR, LF and NUL.
        /// </summary>
        private string TXWithRX(string cmd, string waitFor, out byte[] rxBuf, int maxdelay = 10, int minwait = 0)
        {
            rxBuf = new byte[4096];
            lock (lockTX)
            {
                if (m_ptTCP.Connected)
                {
                    if (!string.IsNullOrEmpty(cmd))
                    {
                        byte[] bytText = Encoding.UTF8.GetBytes(cmd + "\r\n");
                        m_Log.WriteLine("TX: " + cmd.Trim(new char[] { '\r', '\n', '\0' }));
                        m_ptTCP.Client.Send(bytText);
                    }

                    DateTime end = DateTime.Now.AddSeconds(maxdelay);
                    DateTime end2 = end.AddSeconds(minwait);
                    string rx = "";
                    if (minwait > 0)
                        Thread.Sleep(minwait * 1000);
                    while (DateTime.Now < end2)
                    {
                        Thread.Sleep(150);
                        if (m_ptTCP.Available > 0)
                        {
                            m_ptTCP.Client.Receive(rxBuf);
                            rx = Encoding.ASCII.GetString(rxBuf).Trim();
                            m_Log.WriteLine("RX: " + rx.Trim(new char[] { '\r', '\n', '\0' }));
                            if (string.IsNullOrEmpty(waitFor))
                            {
                                return rx.Trim(new char[] { '\r', '\n', '\0' });
                            }
                            else if (rx.Contains(waitFor))
                            {
                                return rx;
                            }
                            else
                            {
                                CheckOther(rx);
                            }
                        }
                        if (string.IsNullOrEmpty(waitFor))
                        {
                            Thread.Sleep(100);
                            return null;
                        }
                    }
                }
                else
                {
                    m_Log.WriteLine("Not connected on TX");
                    Reconnect();
                }

                return null;
            }
        }
        /// <summary>
        /// Reacts only to "busy"; other unmatched chunks are dropped after being logged.
        /// </summary>
        private void CheckOther(string rx)
        {
            if (rx.Contains("busy"))
            {
                m_busy = true;
            }
        }
        /// <summary>
        /// Char 26 ends the message text after at+cmgs. The check is on the login flag, not on the
        /// socket state.
        /// </summary>
        private bool TXStrgZ()
        {
            lock (lockTX)
            {
                m_Log.WriteLine("TX: Ctrl + Z");
                if (m_connected)
                {
                    m_ptTCP.Client.Send(Encoding.UTF8.GetBytes(Convert.ToChar(26).ToString() + "\r\n"));
                }
                else
                    return false;
                return true;
            }
        }
        /// <summary>
        /// Char 24 frees the module that "module1" captured. m_moduleCaptured is cleared only when
        /// the byte is sent; while m_connected is false, nothing is sent and the flag stays as it
        /// was.
        /// </summary>
        private bool ReleaseModule()
        {
            lock (lockTX)
            {
                m_Log.WriteLine("TX: Ctrl + X");
                if (m_connected)
                {
                    m_ptTCP.Client.Send(Encoding.UTF8.GetBytes(Convert.ToChar(24).ToString() + "\r\n"));
                    m_moduleCaptured = false;
                }
                else
                    return false;
                return true;
            }
        }
        /// <summary>
        /// Runs on the background thread started by InitPTComm until m_Terminate is set, then
        /// closes the socket. Every 750 ms it takes lockTX and reads whatever is waiting, so data
        /// no exchange asked for is logged and removed instead of being taken by the next exchange
        /// as its reply. Because it holds lockTX, it never reads in the middle of an exchange.
        /// Exceptions trigger Reconnect when the socket is down and are logged.
        /// </summary>
        public void WatchPortech(Object o)
        {
            while (!m_Terminate)
            {
                try
                {
                    Thread.Sleep(m_AvailableDelay);
                    lock (lockTX)
                    {
                        if (m_ptTCP.Available > 0)
                        {
                            byte[] buffer = new byte[2048];
                            m_ptTCP.Client.Receive(buffer);

                            string response = Encoding.UTF8.GetString(buffer);
                            m_Log.WriteLine("RX: " + response.Replace("\r\n", " ").Trim(new char[] { '\0', '\r', '\n' }));

                            if (response.Contains("was busy !!"))
                            {
                                m_Log.WriteLine("Line is busy");
                                m_busy = true;
                            }
                            Thread.Sleep(m_Delay);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!m_ptTCP.Connected)
                    {
                        Reconnect();
                    }
                    m_Log.WriteLine("WatchYeastar", ex.ToString());
                }
            }
            m_ptTCP.Close();
        }
    }
}
