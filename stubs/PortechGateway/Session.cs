// Stand-in for a Portech GSM gateway: one telnet session. The dialogue:
//   on connect           -> "username: "; a line -> "password: "; a line -> "user level = admin"
//   module1              -> "got!!" (the module is captured)
//   Ctrl+X (byte 24)     -> the module is released, no answer
//   AT commands while the module is not captured -> ERROR; other lines -> "command error"
//   AT+CMGF=1            -> OK (text mode only)
//   AT+CMGS="<number>"   -> "> ", then the text up to Ctrl+Z (byte 26) -> "+CMGS: <ref>", OK
//   AT+CMGL="ALL"        -> per message '+CMGL: <i>,"<stat>","<number>",,"<yy/MM/dd,HH:mm:ss+zz>"'
//                           and its text line, then a line "0"; listed messages become REC READ
//   AT+CMGD=<i>          -> OK, or "+CMS ERROR: 321" for an empty index
//   AT+CSQ               -> "+CSQ: <n>,0", OK
// Lines end with CR LF; commands are taken case-insensitively.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace PortechGateway
{
    internal class Session
    {
        private const int CtrlX = 24, CtrlZ = 26;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly int _id;
        private bool _captured;

        public Session(TcpClient client, int id)
        {
            _client = client;
            _stream = client.GetStream();
            _id = id;
        }

        public void Run()
        {
            Print("connected from " + _client.Client.RemoteEndPoint);
            try
            {
                if (LogIn())
                {
                    string line;
                    while ((line = ReadLine()) != null)
                    {
                        Print("RX: " + line);
                        Execute(line.Trim());
                    }
                }
            }
            catch (IOException)
            {
            }
            Print("disconnected");
            _client.Close();
        }

        private bool LogIn()
        {
            while (true)
            {
                Send("username: ");
                string user = ReadLine();
                if (user == null)
                {
                    return false;
                }
                Print("RX: " + user);
                Send("password: ");
                string password = ReadLine();
                if (password == null)
                {
                    return false;
                }
                Print("RX: " + new string('*', password.Length));
                if ((Program.User == null || Program.User == user) && (Program.Password == null || Program.Password == password))
                {
                    Send("user level = admin\r\n");
                    return true;
                }
                Send("login incorrect\r\n");
            }
        }

        private void Execute(string line)
        {
            string command = line.ToUpperInvariant();
            if (command == "MODULE1")
            {
                _captured = true;
                Send("got!!\r\n");
            }
            else if (!command.StartsWith("AT"))
            {
                Send("command error\r\n");
            }
            else if (!_captured)
            {
                Send("ERROR\r\n");
            }
            else if (command == "AT+CMGF=1")
            {
                Send("OK\r\n");
            }
            else if (command.StartsWith("AT+CMGS=\"") && command.EndsWith("\"") && command.Length > 10)
            {
                SendSms(line.Substring(9, line.Length - 10));
            }
            else if (command == "AT+CMGL=\"ALL\"")
            {
                ListInbox();
            }
            else if (command.StartsWith("AT+CMGD=") && int.TryParse(command.Substring(8), out int index))
            {
                bool deleted;
                lock (Program.Lock)
                {
                    deleted = Program.Inbox.Remove(index);
                }
                Print(deleted ? "inbox " + index + " deleted" : "inbox " + index + " is empty");
                Send(deleted ? "OK\r\n" : "+CMS ERROR: 321\r\n");
            }
            else if (command == "AT+CSQ")
            {
                // The second +CSQ field, the bit error rate, is fixed at 0 in this stub, unlike a
                // real module, which reports a measured value.
                Send("+CSQ: " + Program.SignalLevel + ",0\r\n\r\nOK\r\n");
            }
            else
            {
                Send("ERROR\r\n");
            }
        }

        private void SendSms(string number)
        {
            Send("> ");
            var text = new MemoryStream();
            int b;
            while ((b = _stream.ReadByte()) != CtrlZ)
            {
                if (b == '\n' && text.Length == 0)
                {
                    // The LF that ended the AT+CMGS line.
                    continue;
                }
                if (b == -1)
                {
                    throw new IOException("closed while reading the message text");
                }
                text.WriteByte((byte)b);
            }
            string message = Encoding.UTF8.GetString(text.ToArray());
            Print("RX: " + message + "<Ctrl+Z>");
            int reference = Program.NextReference();
            Print("SMS to " + number + " sent, reference " + reference + ": " + message);
            Send("\r\n+CMGS: " + reference + "\r\n\r\nOK\r\n");
        }

        private void ListInbox()
        {
            var listing = new StringBuilder();
            lock (Program.Lock)
            {
                foreach (var entry in Program.Inbox)
                {
                    InboxSms sms = entry.Value;
                    listing.Append("+CMGL: " + entry.Key + ",\"" + sms.Status + "\",\"" + sms.Number + "\",,\"" + Timestamp(sms.Received) + "\"\r\n");
                    listing.Append(sms.Text + "\r\n");
                    sms.Status = "REC READ";
                }
            }
            listing.Append("0\r\n");
            Send(listing.ToString());
        }

        private static string Timestamp(DateTime time)
        {
            int quarters = (int)(TimeZoneInfo.Local.GetUtcOffset(time).TotalMinutes / 15);
            return time.ToString("yy/MM/dd,HH:mm:ss") + (quarters < 0 ? "-" : "+") + Math.Abs(quarters).ToString("00");
        }

        /// <summary>
        /// Reads up to CR or LF, skipping empty lines; Ctrl+X on the way releases the module.
        /// Returns null when the peer closes.
        /// </summary>
        private string ReadLine()
        {
            var line = new MemoryStream();
            while (true)
            {
                int b = _stream.ReadByte();
                if (b == -1)
                {
                    return null;
                }
                if (b == CtrlX)
                {
                    _captured = false;
                    Print("RX: <Ctrl+X>, module released");
                }
                else if (b == '\r' || b == '\n')
                {
                    if (line.Length > 0)
                    {
                        return Encoding.UTF8.GetString(line.ToArray());
                    }
                }
                else
                {
                    line.WriteByte((byte)b);
                }
            }
        }

        private void Send(string text)
        {
            Print("TX: " + text.Replace("\r\n", "\\r\\n"));
            byte[] data = Encoding.UTF8.GetBytes(text);
            _stream.Write(data, 0, data.Length);
        }

        private void Print(string text)
        {
            Console.WriteLine("[" + _id + "] " + text);
        }
    }
}
