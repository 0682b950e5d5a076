/*
 * Runs the provider dispatcher as a Windows service, or in console mode when given a single
 * "-console" or "/debug" argument. SocketDispatch starts a TCP listener thread and two long-lived
 * threads that create the SMS page relay and the script provider. Each accepted connection gets
 * its own thread. That thread reads a request, chooses ANSI or UTF-8 by looking for a utf-8
 * declaration, splits on the XML declaration and passes each document to
 * MessageDispatcher.Dispatch. The last reply is written back in the request's encoding and the
 * stream is closed. Stop sets an abort flag, stops the listener and aborts the worker threads.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Text;

using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Timers;

using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;
using Alarm;
using Evrito.SMS;


namespace ProviderDispatcher
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        static void Main(string[] args)
        {
            // The check uses Contains on a single argument, so variants such as "--console" also
            // choose console mode.
            if (args.Length == 1)
            {
                if (args[0].Contains("-console") || args[0].Contains("/debug"))
                {
                    ConsoleStart();
                    return;
                }
            }
            ServiceBase.Run(new Service1());
        }

        /// <summary>
        /// The message box blocks this thread while the listener and provider threads run.
        /// Dismissing it stops everything and exits the process with code 0.
        /// </summary>
        static void ConsoleStart()
        {
       
            SocketDispatch d = new SocketDispatch();

            Console.WriteLine("Start Socket");
            MessageBox.Show("Debug", "Providerdispatcher");
            d.Stop();
            Environment.Exit(0);
        }
        
    }
    class SocketDispatch
    {
        private System.Threading.Thread m_TCPThread;
        private TcpListener m_Listener;
        private Helper.FileDebug m_Log;
        private bool m_Abort;
        private Thread smsGatewayThread;

        private Thread scriptProviderThread;
        private ScriptProvider sp;


        const bool informelMode=true;
       
        const bool enableSMSGateway = true;
        const bool enableScriptProvider=true;
        const bool cSimulate = false;

        /// <summary>
        /// Replaced in the constructor by the configured listen address. If that value does not
        /// parse as an IP, the listener falls back to loopback; the port stays 20010.
        /// </summary>
        private String cLocalTCPIP = "127.0.0.1";
        private int cLocalTCPPort = 20010;
        /// <summary>
        /// Logging and configuration are set up first because everything after them logs. Startup
        /// exceptions are logged rather than rethrown, so the object can end up only partly
        /// started.
        /// </summary>
        public SocketDispatch()
        {
            m_Log = new Helper.FileDebug("Log", "SocketDispatch");
            Global.InitLog(m_Log);
            Global.InitCfg();
            
            this.cLocalTCPIP = Global.Cfg.ListenServerPort;
            try
            {
                StartClientListenerThread();
                this.InitStaticProviders();
            }
            catch (Exception ex)
            {
                m_Log.WriteException("InitService", ex);
            }

         
        }
             

        /// <summary>
        /// Stopping the listener makes the blocked AcceptTcpClient throw. The listener loop then
        /// logs it, sees m_Abort and returns.
        /// </summary>
        internal void Stop()
        {
            m_Abort = true;
            m_Listener.Stop();
            Global.WriteLog("Service STOP");

            if ((smsGatewayThread != null) && smsGatewayThread.IsAlive)
            {
                smsGatewayThread.Abort();
            }

            Global.WriteLog("scriptProviderThread: " + scriptProviderThread.ManagedThreadId + " State: " + scriptProviderThread.ThreadState);
            // The script provider gets its own Stop before its thread is aborted. This is skipped
            // when the thread is already aborted or stopped.
            if ((scriptProviderThread != null) && ((scriptProviderThread.ThreadState != ThreadState.Aborted) && (scriptProviderThread.ThreadState != ThreadState.Stopped)))
            {
                if (sp != null)
                {
                    Global.WriteLog("ScriptProvider STOP");
                    sp.Stop();
                }
                Global.WriteLog("scriptProviderThread Abort");
                scriptProviderThread.Abort();
            }
        }

        /// <summary>
        /// Connects to the local listener and sends "Stop\n", ignoring any failure.
        /// </summary>
        private void SendDummyPackage()
        {
            try
            {
                TcpClient tc = new TcpClient(this.cLocalTCPIP, this.cLocalTCPPort);
                if (tc != null)
                {
                    if (tc.Connected)
                    {
                        byte[] bout = Encoding.UTF8.GetBytes("Stop\n");
                        tc.Client.Send(bout, SocketFlags.None);
                        tc.Close();

                    }
                }
            }
            catch (Exception)
            {
                
               
            }
           
        }
        /// <summary>
        /// The finalizer aborts the gateway thread if it is still running.
        /// </summary>
        ~SocketDispatch()
        {
            if ((smsGatewayThread != null) && smsGatewayThread.IsAlive)
            {
                smsGatewayThread.Abort();
            }

        }
       
      


        private void InitStaticProviders()
        {
            Global.WriteLog("Start SMSGateway");
            // The gateway thread is started without a parameter, so InitGPIOService receives null.
            this.smsGatewayThread = new Thread(new ParameterizedThreadStart(InitGPIOService));
            this.smsGatewayThread.Start();

            Global.WriteLog("Start ScriptProvider");
            this.scriptProviderThread = new Thread(new ThreadStart(InitScriptProvider));
            this.scriptProviderThread.Start();

        }

        /// <summary>
        /// Creates the script provider on its own thread and then idles. The thread's IsAlive is
        /// true while this loop runs, so the loop ends only through Abort, whose exception is
        /// caught here.
        /// </summary>
        private void InitScriptProvider()
        {
            this.sp = new ScriptProvider();
            try
            {
                while (this.scriptProviderThread.IsAlive)
                {
                    
                    Thread.Sleep(1000);
                }
            }
            catch (ThreadAbortException)
            {
                
               
            }


        }
        /// <summary>
        /// Constructs the page relay on this thread and idles in the same way until Abort ends the
        /// loop.
        /// </summary>
        private void InitGPIOService(Object o)
        {
            new SmsPageRelay(500, true, false);

            try
            {
                while (this.smsGatewayThread.IsAlive)
                {
                   
                    Thread.Sleep(1000);
                }
            }
            catch (ThreadAbortException)
            {
                
                
            }
        }

        /// <summary>
        /// startet den Thread, welcher auf Verbindungen zum TCP Server lauscht
        /// </summary>
        void StartClientListenerThread()
        {
            Global.WriteLog("Starting TCP listener thread");
            m_TCPThread = new System.Threading.Thread(new System.Threading.ThreadStart(ListenForClients));
            m_TCPThread.Start();


        }

        /// <summary>
        /// lauscht auf eingehende TCP Verbindungen
        /// für jede Verbindung wird ein neuer Thread gestartet, der für die weitere Kommunikation mit dem Client zuständig ist
        /// </summary>

        private void ListenForClients()
        {


            // Logged before the address is parsed, so it shows the configured string even when
            // loopback is used.
            Global.WriteLog("TCP Listener started:" + this.cLocalTCPIP + ":" + this.cLocalTCPPort);
            try
            {
                IPAddress listenAddress;
                if (!IPAddress.TryParse(this.cLocalTCPIP, out listenAddress))
                {
                    listenAddress = IPAddress.Loopback;
                }
                m_Listener = new TcpListener(listenAddress, this.cLocalTCPPort);

                m_Listener.Start();

                while (true)
                {
                    try
                    {

                        if (m_Abort)
                        {
                            return;
                        }

                        // Blocks until a client connects. Each client is handled on its own STA
                        // thread, so a slow client does not hold up accepting others.
                        TcpClient clientSocket = m_Listener.AcceptTcpClient();
                        Thread t = new Thread(new ParameterizedThreadStart(HandleClientComm));
                        t.SetApartmentState(ApartmentState.STA);
                        t.Start(clientSocket);

                    }
                    catch (Exception ex)
                    {

                        // Per-accept errors are logged and the loop goes on, which is how the
                        // exception after Stop reaches the m_Abort check.
                        Global.WriteException("ListenForClients", ex);
                    }
                }
            }
            catch (Exception ex)
            {

                Global.WriteException("ListenForclients", ex);
            }

        }

        /// <summary>
        /// Empfängt und antwortet Steuernachrichten e.t.c. des TCP Clients
        /// </summary>
        /// <param name="client">das TCP Socket welches Steuernachrichten empfängt. Wird bei der Instanziierung an den Thread übergeben</param>

        private void HandleClientComm(object client)
        {

            try
            {


                TcpClient tcpClient = (TcpClient)client;
                NetworkStream clientStream = tcpClient.GetStream();
                Byte[] data = Encoding.ASCII.GetBytes("OK\r\n");

                // A 10 MB buffer is allocated for each connection. Whatever bytes a single Read
                // returns are treated as one request.
                int cBufferSize = 10 * 1024 * 1024;

                //0,5MB
                tcpClient.ReceiveBufferSize = 512 * 1024;
                byte[] message = new byte[cBufferSize];
                while (true)
                {


                    //Fehler bei der Verbindung = leeres Byte Array
                    int bytesRead = 0;
                    try
                    {
                        // If the stream cannot read, bytesRead stays 0 and the loop ends below.
                        if (clientStream.CanRead)
                        {
                            bytesRead = clientStream.Read(message, 0, cBufferSize);
                        }
                    }
                    catch
                    {
                        break;
                    }



                    //Fehler bei der Verbindung 10053 = leeres Byte Array
                    if (bytesRead == 0)
                        break;


                    //default encoding
                    string s = Encoding.Default.GetString(message, 0, bytesRead);

                    //utf8 encoding
                    bool isUTF8 = false;
                    string encodingname = "ansi";
                    // Only the exact lowercase declaration text switches decoding. The same bytes
                    // are then decoded again as UTF-8, and the reply is encoded the same way.
                    if (s.IndexOf("encoding=\"utf-8\"") > -1)
                    {
                        s = Encoding.UTF8.GetString(message, 0, bytesRead);
                        isUTF8 = true;
                        encodingname = "utf-8";

                    }
                    s = s.Trim();
                    // Removes NUL characters after trimming, so those inside the text are dropped
                    // too.
                    s = s.Replace("\0", "");

                    Global.WriteLog("RX: " + s);

                    // Splits concatenated documents. For example, two utf-8 documents "<?xml
                    // version="1.0" encoding="utf-8"?><A/>" and the same with "<B/>" become "<A/>"
                    // and "<B/>". The declaration is added back before dispatch.
                    string[] msgLines = s.Split(new string[] { "<?xml version=\"1.0\" encoding=\"" + encodingname + "\"?>" }, StringSplitOptions.RemoveEmptyEntries);


                    //Datenpaket analysieren
                    string response = AnalyzeTCPMessage(msgLines, encodingname);



                    // With no reply the loop reads again on the same connection.
                    if (!String.IsNullOrEmpty(response))
                    {

                        // A ResultCode of -1 closes the stream without replying. The next Read
                        // then throws and the loop breaks.
                        if (response.Contains("<ResultCode>-1</ResultCode>"))
                        {
                            clientStream.Close();
                            continue;
                        }
                        Global.WriteLog("TX: " + response);
                        Byte[] data2;
                        if (isUTF8)
                        {
                            data2 = Encoding.UTF8.GetBytes(response);
                        }
                        else
                        {
                            data2 = Encoding.Default.GetBytes(response);
                        }
                        // After one reply the stream is closed, so each connection that gets a
                        // reply carries one request.
                        clientStream.Write(data2, 0, data2.Length);
                        clientStream.Close();
                        continue;
                    }











                }
                tcpClient.Close();
            }
            catch (Exception ex)
            {
                ((TcpClient)client).Close();
                Global.WriteException("HandleClientComm", ex);
            }

        }
        /// <summary>
        /// Returns Guid.Empty when there is no &lt;GUID&gt; tag, and a new random GUID when the
        /// tag's text does not parse.
        /// </summary>
        Guid AddNetworkGuid(string msg, NetworkStream net)
        {
            int iof = msg.IndexOf("<GUID>");
            int epof = msg.IndexOf("</GUID>");
            if (iof > -1)
            {
                string guid = msg.Substring(iof + 6, epof - (iof + 6));
                try
                {
                    Guid idguid = new Guid(guid);
                    return idguid;
                }
                catch (Exception ex)
                {

                    Global.WriteException("AddNetworkGuid", ex);
                    Global.WriteLog("CreateManualGuid");
                    return Guid.NewGuid();
                }
            }
            return Guid.Empty;

        }

        /// <summary>
        /// analysiert den Inhalt einer Nachrichtenzeichenkette um den Typ der Nachricht ausfindig zu machen
        /// entsprechende Aktion ausführen
        /// </summary>
        /// <param name="msg">die Nachrichtenzeichenkette</param>
        /// <returns>falls als Antwort etwas zurückgesendet werden soll, wird es hier bereit gestellt</returns>
        private String AnalyzeTCPMessage(string[] msgs, string mode)
        {
            string retmsg = null;
            if (msgs.Length > 1)
            {
                Global.WriteLog("Combined Message");

            }



            foreach (string msg in msgs)
            {
                // Each piece gets the declaration and a space back before dispatch. Only the last
                // piece's reply is kept; with two pieces, the second's reply is returned.
                retmsg = MessageDispatcher.Dispatch("<?xml version=\"1.0\" encoding=\"" + mode + "\"?> " + msg);

            }
            return retmsg;
        }


        /// <summary>
        /// Serializes a sample MailXML request with XmlSerializer, but always returns the fixed
        /// "&lt;RSP&gt;&lt;/RSP&gt;".
        /// </summary>
        string SerializeXML()
        {

            MailXML tcp = new MailXML();
            tcp.FKTName = "SendMail";
            tcp.FktType = "INT";
            tcp.GUID = Guid.NewGuid();
            tcp.ProvID = 120;
            tcp.Server = "smtp.mailhost.example";
            tcp.Port = 25;
            tcp.User = "user@mailhost.example";
            tcp.Pass = "******";
            tcp.Timeout = 12000;
            tcp.To = "user@mailhost.example";
            tcp.From = "user@mailhost.example";
            tcp.Subject = "Testmail";
            tcp.Body = "Testsbody ä€";




            XmlSerializer xs = new XmlSerializer(tcp.GetType());
            StringWriter write = new StringWriter();
            xs.Serialize(write, tcp);




            string o = write.ToString();
            return "<RSP></RSP>";
        }




    }
}
