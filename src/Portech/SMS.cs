using System;
using System.Text;
using Helper;

namespace Portech
{
    /// <summary>
    /// One SMS of the Portech gateway: a message to send (with the caller's extended id) or one
    /// listed from the gateway's inbox in text mode.
    /// </summary>
    class SMS : EventArgs
    {
        private FileDebug m_Log;
        private long m_SentMs = -1;

        public int Index { get; private set; }
        public string Number { get; private set; }
        public string Message { get; private set; }
        public string ExtendedID { get; private set; }
        public byte[] MessageByte { get; private set; }
        public int MessageByteLength { get { return MessageByte == null ? 0 : MessageByte.Length; } }

        public SMS(string message, string number, string extendedID)
        {
            Message = message;
            Number = number;
            ExtendedID = extendedID;
            MessageByte = Encoding.ASCII.GetBytes(message ?? "");
        }

        public SMS(FileDebug log)
        {
            m_Log = log;
        }

        /// <summary>
        /// Reads a text mode listing header such as +CMGL: 3,"REC UNREAD","+4930123",,"24/05/01,10:00:00+08"
        /// with the message text that followed it.
        /// </summary>
        public bool ParseCMGL(string header, string body)
        {
            try
            {
                string[] fields = header.Substring(header.IndexOf(':') + 1).Split(',');
                Index = int.Parse(fields[0].Trim());
                Number = fields[2].Trim().Trim('"');
                Message = body;
                MessageByte = Encoding.ASCII.GetBytes(body ?? "");
                return true;
            }
            catch (Exception ex)
            {
                if (m_Log != null)
                    m_Log.WriteException("ParseCMGL", ex);
                return false;
            }
        }

        public string ToJSON()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { Number = Number, Message = Message });
        }

        public void Sent(long ms)
        {
            m_SentMs = ms;
        }
    }
}
