/*
 * Queues outgoing SMS jobs and sends them to an SMPP server on a 30 ms timer. Add pushes a job
 * onto a locked stack. Each timer tick pops at most one job, newest first, then uses that job's
 * server and credentials to connect and open the session if needed. It then splits the text into
 * parts and submits each part. Outcomes go back per job GUID through
 * Global.SendCallResultToPageServer. The tick handler sets IsConnected and IsInitializised, and
 * the disconnect callback clears them. Incoming messages and status reports are only logged.
 */
using System;
using System.Text;
using System.Timers;
using System.Collections.Generic;
using smscc.SMPP;
using smscc;
using smsce;
using Alarm;
using smsce.SMS;

namespace ProviderDispatcher
{
    class SMPPProv
    {
        /// <summary>
        /// Pending jobs, guarded by locking the stack itself. Being a stack, a burst of jobs is
        /// sent newest first.
        /// </summary>
        Stack<SMPPXML> m_Stack;
        /// <summary>
        /// Polling timer. The tick handler stops it on entry and restarts it in its finally block,
        /// so a new countdown begins only after the current job is handled.
        /// </summary>
        System.Timers.Timer m_Timer;

        //smsce.dll proceeds mutipart messages and encodings.
        SMSCencoder smppEncoder;

        /// <summary>
        /// Start value for the sequence numbers that the protocol trace handler assigns to outgoing
        /// requests.
        /// </summary>
        uint MySequenceNumber = 1000;
        /// <summary>
        /// Set from Connect's result inside the tick handler and cleared by the disconnect
        /// callback.
        /// </summary>
        public bool IsConnected;
        /// <summary>
        /// Set once the session is opened. It is reset whenever the client reports it is not
        /// connected, so each new TCP connection is initialized again.
        /// </summary>
        bool IsInitializised;

        smscc.SMPP.SMSCclientSMPP smppClient;

        /// <summary>
        /// Serializes the connect, initialize and send sequence of a tick.
        /// </summary>
        object sendLock;

        public SMPPProv()
        {
            sendLock = new object();
            m_Stack = new Stack<SMPPXML>(5);
            m_Timer = new Timer(30);
            smppClient = new SMSCclientSMPP();
            smppEncoder = new SMSCencoder();

            // Session settings passed to the client library, in that library's units.
            smppClient.ImmediateResponse = false;
            smppClient.KeepAliveInterval = 10;
            smppClient.ResponseTimeOut = 15;
            smppClient.ThrottleRate = 10;

            // Register callback functions that are called on SMSC events.
            smppClient.OnSmppMessageReceived += new smscc.SMPP.smppMessageReceivedEvent(SMSCRelaySMPP_OnSmppMessageReceived);
            // Incoming status reports and messages are only logged, and a TCP drop clears the
            // connection flags.
            smppClient.OnSmppStatusReportReceived += new smscc.SMPP.smppStatusReportReceivedEvent(SMSCRelaySMPP_OnSmppStatusReportReceived);
            smppClient.OnTcpDisconnected += new smscc.tcpDisconnectedEvent(SMSCRelaySMPP_OnTcpDisconnected);
            m_Timer.Elapsed += m_Timer_Elapsed;
            // Polling begins at construction, before any job has been added.
            m_Timer.Start();
            
            
        }

        /// <summary>
        /// Handles one job per tick. It connects if needed, initializes once per connection, and
        /// then sends. If either setup step fails, the job is dropped rather than requeued.
        /// </summary>
        void m_Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Stopped first so that a slow connect or submit is not overlapped by another
                // tick.
                m_Timer.Stop();
                SMPPXML xml = null;
                lock (m_Stack)
                {
                    // With an empty stack nothing happens and the finally block just restarts the
                    // timer.
                    if (m_Stack.Count > 0)
                    {
                        xml = m_Stack.Pop();
                    }
                }

                if (xml != null)
                {
                    lock (sendLock)
                    {
                        
                        // This is false only when the client is connected, IsConnected is true and
                        // the session is not yet initialized; every other state is logged.
                        if ((!smppClient.Connected) || (!IsConnected) || (IsInitializised))
                        {
                            Global.WriteLog("SMPP: To: " + xml.Destination + " SMPP ConState: " + smppClient.Connected + " SMPPIsInit: " + IsInitializised + " ID: " + xml.GUID.ToString("N").ToUpper());
                        }
                        #region Connecting and Initialization
                        // An existing connection is reused whatever server the job names. A new
                        // one uses this job's Server and Port, and the session flag is cleared so
                        // the new connection is initialized.
                        if (!smppClient.Connected)
                        {
                            IsInitializised = false;
                            IsConnected = Connect(xml);
                        }


                        // The session is opened only once per connection, with the SystemID,
                        // password and TON/NPI of the job that triggered it.
                        if ((IsConnected) && (!IsInitializised))
                            IsInitializised = Initialization(xml);
                        #endregion
                        #region Sending
                        if ((IsConnected) && IsInitializised)
                        {
                            SendSMS(xml);
                        }
                        else
                        {
                            // This reports Connecterror with code 11. Connect or Initialization
                            // may already have reported their own error for this same job.
                            Global.WriteLog(("SMPP: To: " + xml.Destination + " Not Send => Discarded " + " ID: " + xml.GUID.ToString("N").ToUpper()));
                            Global.SendCallResultToPageServer(xml.PageServerPort, xml.GUID.ToString("N").ToUpper(),"Connecterror",11);
                        }
                        #endregion


                    }
                   
                    
                }


            }
            catch (InvalidOperationException)
            {
               
            }
            finally
            {
                // Restarts polling whether the job was sent, discarded or threw.
                m_Timer.Start();
            }
        }



        /// <summary>
        /// Can be called from any thread. It restarts the timer if it is currently stopped.
        /// </summary>
        public void Add(SMPPXML xml)
        {

            lock (m_Stack)
            {
                m_Stack.Push(xml);
            }
            if (!m_Timer.Enabled)
            {
                m_Timer.Start();
            }
        }

        #region SMPP Prozess
        /// <summary>
        /// Returns true only when tcpConnect returns the OK code. Any other code is logged and
        /// reported as "Connecterror &lt;code&gt;" with result 11.
        /// </summary>
        private bool Connect(SMPPXML xml)
        {
            #region Connecting
            int retcode = this.smppClient.tcpConnect(xml.Server, xml.Port, "");
            if (retcode != (int)ErrorCodeEnum.SMPP_ERROR_OK)
            {
                Global.WriteLog("Connection Failed. Error: " + retcode);
            }
            else
            {
                Global.WriteLog("Connection Ok");
                return true;
            }
            #endregion
            Global.SendCallResultToPageServer(xml.PageServerPort, xml.GUID.ToString("N").ToUpper(),"Connecterror "+retcode,11);
            return false;
        }

        private void Disconnect()
        {
            this.smppClient.tcpDisconnect();
        }
        /// <summary>
        /// TON and NPI are parsed with Byte.Parse, so a non-numeric value or one over 255 throws
        /// instead of returning false. A non-OK code is reported as "Initerror &lt;code&gt;" with
        /// result 18.
        /// </summary>
        private bool Initialization(SMPPXML xml)
        {

            #region Initialize
            int retcode = this.smppClient.smppInitializeSession(xml.SystemID, xml.Password, Byte.Parse(xml.TON), Byte.Parse(xml.NPI), xml.SystemType);
            if (retcode != (int)ErrorCodeEnum.SMPP_ERROR_OK)
            {
                Global.WriteLog("Initialization failed. Error: " + retcode);
            }
            else
            {
                Global.WriteLog("Initialization Ok");
                return true;
            }
            #endregion
            Global.SendCallResultToPageServer(xml.PageServerPort, xml.GUID.ToString("N").ToUpper(), "Initerror " + retcode, 18);
            return false;
        }
        /// <summary>
        /// Despite its name, success becomes true as soon as any part returns a non-OK code. The
        /// method returns !success, so true means every part was accepted.
        /// </summary>
        private bool SendSMS(SMPPXML xml)
        {
            try
            {
                int ret;
                bool success = false;
                string MessageID = "";
                EncodingEnum encoding;
                // Maps xml.Encoding as 1 to 8-bit and 2 to Unicode; any other value, such as 0 or
                // 5, gives 7-bit.
                switch (xml.Encoding)
                {
                    case 1:
                        encoding = EncodingEnum.DataCoding_8Bit;
                        break;
                    case 2:
                        encoding = EncodingEnum.DataCoding_Unicode;
                        break;
                    default:
                        encoding = EncodingEnum.DataCoding_7Bit;
                        break;
                }
                int Options = 0;



                // Splits the text into parts using the SAR UDH method. Each part brings its own
                // content, UDH and extended parameters to submit.
                MultipartMessage multipartMessage = this.smppEncoder.EncodeMultipartMessage(SplitMethodEnum.UDH_SAR, xml.Message, xml.UserDataHeader, encoding);


                // If the encoder returns no parts, the loop never runs, success stays false and
                // the job is reported as sent with an empty MessageID.
                ret = -1;





                System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();

                string sms = "SMPP: To: " + xml.Destination+ " Parts: " + multipartMessage.Parts.Length+ " ID: " + xml.GUID.ToString("N").ToUpper();
                Global.WriteLog(sms);

                Global.WriteToTronChannel(sms,Global.TronUser.TRON_TraceUser16);
                // Parts are submitted in order, and the loop continues after a failed part.
                // MessageID is overwritten each time, so the final log shows the last part's ID.
                foreach (MessagePart mp in multipartMessage.Parts)
                {
                    // DestTON, DestNPI, SourceTON and SourceNPI are parsed as bytes for every
                    // part. Both time arguments are the current time.
                    ret = this.smppClient.smppSubmitMessageEx(xml.Destination, Byte.Parse(xml.DestTON), Byte.Parse(xml.DestNPI), xml.Source, Byte.Parse(xml.SourceTON), Byte.Parse(xml.SourceNPI), mp.Content, encoding, mp.UDH, Options, DateTime.Now, DateTime.Now, "", 0, mp.ExtendedParameters, out MessageID);

                    switch (ret)
                    {
                        case (int)ErrorCodeEnum.SMPP_ERROR_OK:
                            break;
                        // A full queue or throttling marks the job as failed but is only logged;
                        // no result is sent to the page server.
                        case (int)ErrorCodeEnum.SMPP_ERROR_QUEUE_FULL_AFTER_WAIT:
                            success = true;
                            //Queue fits perfectly the ThrottleRate
                            Global.WriteLog("SMPP: Message Queue Full after waiting MessageID: " + MessageID + " To: " + xml.Destination + " ID: " + xml.GUID.ToString("N").ToUpper());
                            break;
                        case (int)ErrorCodeEnum.SMPP_ERROR_THROTTLING:
                            success = true;
                            Global.WriteLog("SMPP: Throttling error (ESME has exceeded allowed message limits) after waiting MessageID: " + MessageID + " To: " + xml.Destination + " ID: " + xml.GUID.ToString("N").ToUpper());
                            break;
                        // Any other code reports "error <code>" with result 18 for each failing
                        // part, so one job can produce several reports.
                        default:
                            success = true;
                            Global.WriteLog("SMPP: Message submit failed. Error: " + ret);
                            Global.SendCallResultToPageServer(xml.PageServerPort, xml.GUID.ToString("N").ToUpper(), "error " + ret, 18);
                            break;
                    }
                }
                // Only a job whose parts all returned OK gets the result 0 with empty text.
                if (!success)
                {
                    Global.WriteLog("SMPP: Message submited MessageID: " + MessageID + " To: " + xml.Destination + " ID: " + xml.GUID.ToString("N").ToUpper());
                    Global.SendCallResultToPageServer(xml.PageServerPort, xml.GUID.ToString("N").ToUpper(), "", 0);
                }
               return !success;

            }
            catch (Exception ex)
            {

                Global.WriteLog("SMPP: Message failed with error: "+ex.Message + " To: " + xml.Destination + " ID: " + xml.GUID.ToString("N").ToUpper());
                Global.WriteLog("Exception for: " + xml.GUID.ToString("N").ToUpper()+" "+ex.ToString());
                Global.SendCallResultToPageServer(xml.PageServerPort, xml.GUID.ToString("N").ToUpper(), "error " + ex.Message, 18);
                // After reporting, the exception is rethrown to the tick handler.
                throw;
            }



           

        }
        /// <summary>
        /// Submits a single part with the same arguments as SendSMS. It returns false on OK and
        /// true on any other code.
        /// </summary>
        private bool SendMsgPart(SMPPXML xml, EncodingEnum Encoding, int Options, MessagePart mp, out int ret, out string MessageID)
        {
            ret = this.smppClient.smppSubmitMessageEx(xml.Destination, Byte.Parse(xml.DestTON), Byte.Parse(xml.DestNPI), xml.Source, Byte.Parse(xml.SourceTON), Byte.Parse(xml.SourceNPI), mp.Content, Encoding, mp.UDH, Options, DateTime.Now, DateTime.Now, "", 0, mp.ExtendedParameters, out MessageID);
            if (ret == (int)ErrorCodeEnum.SMPP_ERROR_OK)
            {
                return false;
            }

            return true;
        }
        private void SMSCclientSMPP_OnSmppTraceProtocol(object Sender, smppTraceProtocolCallbackArgs e)
        {
            // In SMPP, response command IDs have the high bit set, so only requests below
            // 0x80000000 receive a sequence number from the local counter.
            if (e.CommandID < 0x80000000u)
            {
                e.SequenceNumber = this.MySequenceNumber++;
                Global.WriteLog("CID: " + e.CommandID+" From: " + e.FromAddress+" To: "+e.ToAddress+" Seq:"+e.SequenceNumber);
            }
        }
        #endregion


        #region SMPP HelperFKTS

        /// <summary>
        /// Writes a delivery report to the log. Message ID and destination are included only when
        /// they are non-empty.
        /// </summary>
        private void SMSCRelaySMPP_OnSmppStatusReportReceived(object sender, smscc.SMPP.smppStatusReportReceivedEventArgs e)
        {
            StringBuilder sb = new StringBuilder(512);

            sb.AppendLine("StatusReport");

            if (!string.IsNullOrEmpty(e.MessageID))
                sb.AppendFormat("MessageID: {0}\n", e.MessageID);

            if (!string.IsNullOrEmpty(e.Destination))
                sb.AppendFormat("Destination: {0}\n", e.Destination);


            sb.AppendFormat("MessageState: {0}\n", e.MessageState);
            sb.AppendFormat("NetworkErrorCode: {0}\n", e.NetworkErrorCode);


            Global.WriteLog(sb.ToString());

        }
        private void SMSCRelaySMPP_OnSmppMessageReceived(object sender, smscc.SMPP.smppMessageReceivedEventArgs e)
        {
            // The encoder decides how the incoming content is decoded. A null result, or one of
            // another type, logs nothing.
            EncodedMessage m = this.smppEncoder.AddMessageToDecode(e.Content, e.UserDataHeader, e.Encoding, e.ExtendedParameters);

            if (m != null)
            {
                if (m is NoDecodingNeededMessage)
                {
                    LogMessageReceived(e.Destination, e.Originator, e.Content, e.Encoding, e.UserDataHeader);
                }
                else if (m is MultipartMessage)
                {
                    // For a multipart result, the content and UDH come from the MultipartMessage
                    // rather than from the single event.
                    LogMessageReceived(e.Destination, e.Originator, ((smsce.SMS.MultipartMessage)m).Content, e.Encoding, ((smsce.SMS.MultipartMessage)m).UDH);
                }
            }
        }

        private void LogMessageReceived(string Destination, string Originator, string SMText, smscc.EncodingEnum Encoding, string UserDataHeader)
        {
            StringBuilder sb = new StringBuilder(512);

            sb.AppendFormat("Destination: {0}\n", Destination);
            sb.AppendFormat("Originator: {0}\n", Originator);
            sb.AppendFormat("SMText: {0}\n", SMText);
            sb.AppendFormat("Encoding: {0}\n", Encoding.ToString());

            // The UDH line is left out when the header is null or empty.
            if (UserDataHeader != null && UserDataHeader != "")
                sb.AppendFormat("UDH: {0}\n", UserDataHeader);

            Global.WriteLog(sb.ToString());
        }
        private void SMSCRelaySMPP_OnTcpDisconnected(object sender, tcpDisconnectedEventArgs e)
        {
            Global.WriteLog("Disconnected. Reason: " + e.Reason.ToString());
            // Until a later tick reconnects and reinitializes, any job that finds the flags false
            // after connecting is discarded with Connecterror.
            IsConnected = IsInitializised = false;
            
        }
        #endregion

    }
}
