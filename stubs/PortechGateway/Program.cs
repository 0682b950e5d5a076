// Stand-in for a Portech GSM gateway (a host reached over telnet): it serves the login, module
// capture and AT command dialogue that Portech.PORTechModem speaks, keeps an SMS inbox and prints
// everything it receives.
//
// Start: PortechGateway [port] [-user NAME] [-password PW] [-csq N] [-sms NUMBER TEXT]...
//   port       TCP port on 127.0.0.1 (default 23, the telnet port PORTechModem connects to)
//   -user/-password  the login it accepts (default: any)
//   -csq N     the signal value at+csq reports (default 20)
//   -sms       puts an SMS into the inbox at start (repeatable)
// Standard input: "sms NUMBER TEXT" puts an SMS into the inbox, "csq N" sets the signal value.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PortechGateway
{
    internal class InboxSms
    {
        public string Status = "REC UNREAD";
        public string Number;
        public string Text;
        public DateTime Received;
    }

    internal static class Program
    {
        public static readonly object Lock = new object();
        public static readonly SortedDictionary<int, InboxSms> Inbox = new SortedDictionary<int, InboxSms>();
        public static int SignalLevel = 20;
        public static string User, Password;
        private static int _sessions;
        private static int _lastReference;

        private static int Main(string[] args)
        {
            int port = 23;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-user":
                        User = args[++i];
                        break;
                    case "-password":
                        Password = args[++i];
                        break;
                    case "-csq":
                        SignalLevel = int.Parse(args[++i]);
                        break;
                    case "-sms":
                        AddToInbox(args[i + 1], args[i + 2]);
                        i += 2;
                        break;
                    default:
                        if (!int.TryParse(args[i], out port))
                        {
                            Console.Error.WriteLine("usage: PortechGateway [port] [-user NAME] [-password PW] [-csq N] [-sms NUMBER TEXT]...");
                            return 2;
                        }
                        break;
                }
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Portech gateway stand-in listening on 127.0.0.1:" + port);
            new Thread(ReadConsole) { IsBackground = true }.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                var session = new Session(client, Interlocked.Increment(ref _sessions));
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }

        public static int AddToInbox(string number, string text)
        {
            lock (Lock)
            {
                int index = 1;
                while (Inbox.ContainsKey(index))
                {
                    index++;
                }
                Inbox[index] = new InboxSms { Number = number, Text = text, Received = DateTime.Now };
                Console.WriteLine("Inbox " + index + ": from " + number + ": " + text);
                return index;
            }
        }

        public static int NextReference()
        {
            lock (Lock)
            {
                _lastReference = (_lastReference + 1) % 256;
                return _lastReference;
            }
        }

        private static void ReadConsole()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 3);
                if (parts[0] == "sms" && parts.Length == 3)
                {
                    AddToInbox(parts[1], parts[2]);
                }
                else if (parts[0] == "csq" && parts.Length == 2 && int.TryParse(parts[1], out int level))
                {
                    SignalLevel = level;
                    Console.WriteLine("Signal level now " + level);
                }
                else if (parts[0].Length > 0)
                {
                    Console.WriteLine("commands: sms NUMBER TEXT | csq N");
                }
            }
        }
    }
}
