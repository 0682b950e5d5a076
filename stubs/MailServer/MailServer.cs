// Stand-in for the mail servers the mail code talks to (not available here): an SMTP server and a
// POP3 server over one mail folder. What the SMTP server receives is saved there as a .eml file, and
// the POP3 server serves every file in the folder, so a file dropped into it is a new mail. Any user
// and password are accepted. Each command received is printed.
// Usage: mono MailServer.exe <folder> <smtpPort> <pop3Port>   (listens on 127.0.0.1)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MailServer
{
    /// <summary>
    /// Main starts one listener thread per port, then sleeps so the process stays alive. Each
    /// accepted connection gets its own background thread running a new SmtpSession or Pop3Session.
    /// The folder is the only state these sessions share, and the SMTP temporary name plus
    /// File.Move keeps a POP3 login from listing a file that is still being written.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: MailServer <folder> <smtpPort> <pop3Port>");
                return 2;
            }
            string folder = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(folder);
            Listen(int.Parse(args[1]), stream => new SmtpSession(stream, folder).Run());
            Listen(int.Parse(args[2]), stream => new Pop3Session(stream, folder).Run());
            Console.WriteLine("Mail folder " + folder + ", SMTP on 127.0.0.1:" + args[1] + ", POP3 on 127.0.0.1:" + args[2]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static void Listen(int port, Action<NetworkStream> session)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        using (client)
                        {
                            try
                            {
                                session(client.GetStream());
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Session ended: " + ex.Message);
                            }
                        }
                    }) { IsBackground = true }.Start();
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }

    /// <summary>Line and byte I/O on a connection (Latin-1, so bytes pass unchanged).</summary>
    internal class Connection
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private readonly Stream stream;
        private readonly string tag;

        protected Connection(Stream stream, string tag)
        {
            this.stream = stream;
            this.tag = tag;
        }

        protected void Send(string line)
        {
            byte[] bytes = Latin1.GetBytes(line + "\r\n");
            this.stream.Write(bytes, 0, bytes.Length);
        }

        protected void SendRaw(byte[] bytes)
        {
            this.stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>Reads one line without its CRLF; null at end of stream.</summary>
        protected string ReadLine()
        {
            List<byte> bytes = new List<byte>();
            int b;
            while ((b = this.stream.ReadByte()) >= 0 && b != '\n')
            {
                bytes.Add((byte)b);
            }
            if (b < 0 && bytes.Count == 0)
            {
                return null;
            }
            return Latin1.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        /// <summary>Reads a command line and prints it (passwords and AUTH data are masked).</summary>
        protected string ReadCommand()
        {
            string line = this.ReadLine();
            if (line != null)
            {
                string argument;
                string verb = Verb(line, out argument);
                if (verb == "PASS" || verb == "AUTH")
                {
                    line = verb + (verb == "AUTH" ? " " + argument.Split(' ')[0] : string.Empty) + " ***";
                }
                Console.WriteLine(this.tag + " " + line);
            }
            return line;
        }

        protected byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = this.stream.Read(buffer, done, count - done);
                if (read == 0)
                {
                    throw new IOException("Connection closed.");
                }
                done += read;
            }
            return buffer;
        }

        protected static string Verb(string line, out string argument)
        {
            int space = line.IndexOf(' ');
            argument = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            return (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
        }

        protected static byte[] Bytes(string text)
        {
            return Latin1.GetBytes(text);
        }
    }

    /// <summary>SMTP (RFC 5321) with AUTH PLAIN/LOGIN, DATA and BDAT (CHUNKING).</summary>
    internal class SmtpSession : Connection
    {
        private readonly string folder;
        private string helo = "unknown";
        private string sender;
        private readonly List<string> recipients = new List<string>();
        private MemoryStream chunks;

        public SmtpSession(Stream stream, string folder) : base(stream, "SMTP")
        {
            this.folder = folder;
        }

        public void Run()
        {
            this.Send("220 localhost ESMTP MailServer stand-in");
            string line;
            while ((line = this.ReadCommand()) != null)
            {
                string argument;
                switch (Verb(line, out argument))
                {
                    case "HELO":
                        this.helo = argument;
                        this.Reset();
                        this.Send("250 localhost");
                        break;
                    case "EHLO":
                        this.helo = argument;
                        this.Reset();
                        this.Send("250-localhost");
                        this.Send("250-AUTH PLAIN LOGIN");
                        this.Send("250-8BITMIME");
                        this.Send("250 CHUNKING");
                        break;
                    case "AUTH":
                        this.Authenticate(argument);
                        break;
                    case "MAIL":
                        this.Reset();
                        this.sender = Address(argument);
                        this.Send("250 OK");
                        break;
                    case "RCPT":
                        if (this.sender == null)
                        {
                            this.Send("503 MAIL first");
                            break;
                        }
                        this.recipients.Add(Address(argument));
                        this.Send("250 OK");
                        break;
                    case "DATA":
                        if (this.recipients.Count == 0)
                        {
                            this.Send("503 RCPT first");
                            break;
                        }
                        this.Send("354 End data with <CR><LF>.<CR><LF>");
                        this.Save(this.ReadDotted());
                        break;
                    case "BDAT":
                        this.Chunk(argument);
                        break;
                    case "RSET":
                        this.Reset();
                        this.Send("250 OK");
                        break;
                    case "NOOP":
                        this.Send("250 OK");
                        break;
                    case "QUIT":
                        this.Send("221 Bye");
                        return;
                    default:
                        this.Send("502 Command not implemented");
                        break;
                }
            }
        }

        private void Authenticate(string argument)
        {
            string mechanism = Verb(argument, out string initial);
            if (mechanism == "PLAIN")
            {
                if (initial.Length == 0)
                {
                    this.Send("334 ");
                    this.ReadLine();
                }
            }
            else if (mechanism == "LOGIN")
            {
                if (initial.Length == 0)
                {
                    this.Send("334 " + Convert.ToBase64String(Bytes("Username:")));
                    this.ReadLine();
                }
                this.Send("334 " + Convert.ToBase64String(Bytes("Password:")));
                this.ReadLine();
            }
            else
            {
                this.Send("504 Unrecognized authentication type");
                return;
            }
            // Every AUTH PLAIN or LOGIN exchange ends in 235, because the client's credential
            // lines are read and dropped unchecked. A server following RFC 4954 would answer 535
            // to invalid credentials.
            this.Send("235 Authentication successful");
        }

        private void Chunk(string argument)
        {
            string[] parts = argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int size;
            if (parts.Length == 0 || !int.TryParse(parts[0], out size))
            {
                this.Send("501 Syntax: BDAT size [LAST]");
                return;
            }
            byte[] data = this.ReadBytes(size);
            if (this.recipients.Count == 0)
            {
                this.Send("503 RCPT first");
                return;
            }
            if (this.chunks == null)
            {
                this.chunks = new MemoryStream();
            }
            this.chunks.Write(data, 0, data.Length);
            if (parts.Length > 1 && parts[1].Equals("LAST", StringComparison.OrdinalIgnoreCase))
            {
                this.Save(this.chunks.ToArray());
            }
            else
            {
                this.Send("250 " + size + " octets received");
            }
        }

        private byte[] ReadDotted()
        {
            MemoryStream data = new MemoryStream();
            string line;
            while ((line = this.ReadLine()) != null && line != ".")
            {
                byte[] bytes = Bytes((line.StartsWith(".") ? line.Substring(1) : line) + "\r\n");
                data.Write(bytes, 0, bytes.Length);
            }
            return data.ToArray();
        }

        /// <summary>Stores the mail with a Received header; written under a temporary name first so POP3 never sees half a file.</summary>
        private void Save(byte[] message)
        {
            string name = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".eml";
            string temporary = Path.Combine(this.folder, "." + name + ".tmp");
            string received = "Received: from " + this.helo + " by localhost (MailServer stand-in) for <"
                + string.Join(">, <", this.recipients) + ">; " + DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture)
                + DateTime.Now.ToString("zzz").Replace(":", "") + "\r\n";
            using (FileStream file = File.Create(temporary))
            {
                byte[] header = Bytes(received);
                file.Write(header, 0, header.Length);
                file.Write(message, 0, message.Length);
            }
            File.Move(temporary, Path.Combine(this.folder, name));
            Console.WriteLine("SMTP saved " + name + " from <" + this.sender + "> to <" + string.Join(">, <", this.recipients) + ">");
            this.Reset();
            this.Send("250 OK queued as " + name);
        }

        private void Reset()
        {
            this.sender = null;
            this.recipients.Clear();
            this.chunks = null;
        }

        private static string Address(string argument)
        {
            int start = argument.IndexOf('<');
            int end = argument.IndexOf('>', start + 1);
            return start >= 0 && end > start ? argument.Substring(start + 1, end - start - 1) : argument;
        }
    }

    /// <summary>POP3 (RFC 1939) with USER/PASS, UIDL and CAPA; the mailbox is the folder's files when the login succeeds.</summary>
    internal class Pop3Session : Connection
    {
        private readonly string folder;
        private List<string> files;
        private readonly HashSet<int> deleted = new HashSet<int>();

        public Pop3Session(Stream stream, string folder) : base(stream, "POP3")
        {
            this.folder = folder;
        }

        public void Run()
        {
            this.Send("+OK MailServer stand-in ready");
            string line;
            while ((line = this.ReadCommand()) != null)
            {
                string argument;
                string verb = Verb(line, out argument);
                if (verb == "QUIT")
                {
                    this.Commit();
                    this.Send("+OK Bye");
                    return;
                }
                if (this.files == null)
                {
                    this.Authorization(verb, argument);
                }
                else
                {
                    this.Transaction(verb, argument);
                }
            }
        }

        private void Authorization(string verb, string argument)
        {
            switch (verb)
            {
                case "CAPA":
                    this.Send("+OK Capability list follows");
                    this.Send("USER");
                    this.Send("UIDL");
                    this.Send(".");
                    break;
                case "USER":
                    this.Send("+OK");
                    break;
                case "PASS":
                    // PASS logs in whatever the password, even with no USER before it, where RFC
                    // 1939 lets a server refuse both. The mailbox is fixed from the folder at this
                    // moment, so files dropped in later are unseen until the next login.
                    this.files = Directory.GetFiles(this.folder)
                        .Where(f => !Path.GetFileName(f).StartsWith("."))
                        .OrderBy(f => File.GetLastWriteTimeUtc(f)).ThenBy(f => f, StringComparer.Ordinal)
                        .ToList();
                    this.Send("+OK " + this.files.Count + " messages");
                    break;
                default:
                    this.Send("-ERR Not logged in");
                    break;
            }
        }

        private void Transaction(string verb, string argument)
        {
            int number;
            switch (verb)
            {
                case "CAPA":
                    this.Send("+OK Capability list follows");
                    this.Send("UIDL");
                    this.Send(".");
                    break;
                case "STAT":
                    this.Send("+OK " + this.Live().Count() + " " + this.Live().Sum(n => this.Size(n)));
                    break;
                case "LIST":
                case "UIDL":
                    if (argument.Length == 0)
                    {
                        this.Send("+OK");
                        foreach (int n in this.Live())
                        {
                            this.Send(n + " " + (verb == "LIST" ? this.Size(n).ToString() : this.Uid(n)));
                        }
                        this.Send(".");
                    }
                    else if (this.Message(argument, out number))
                    {
                        this.Send("+OK " + number + " " + (verb == "LIST" ? this.Size(number).ToString() : this.Uid(number)));
                    }
                    break;
                case "RETR":
                    if (this.Message(argument, out number))
                    {
                        byte[] content = this.Content(number);
                        this.Send("+OK " + content.Length + " octets");
                        this.SendRaw(content);
                        this.Send(".");
                    }
                    break;
                case "DELE":
                    if (this.Message(argument, out number))
                    {
                        this.deleted.Add(number);
                        this.Send("+OK Marked for deletion");
                    }
                    break;
                case "RSET":
                    this.deleted.Clear();
                    this.Send("+OK");
                    break;
                case "NOOP":
                    this.Send("+OK");
                    break;
                default:
                    // TOP, which RFC 1939 lists as optional, is not offered and gets this error
                    // like any other unknown command.
                    this.Send("-ERR Unknown command");
                    break;
            }
        }

        private IEnumerable<int> Live()
        {
            return Enumerable.Range(1, this.files.Count).Where(n => !this.deleted.Contains(n));
        }

        private bool Message(string argument, out int number)
        {
            if (int.TryParse(argument, out number) && number >= 1 && number <= this.files.Count && !this.deleted.Contains(number))
            {
                return true;
            }
            this.Send("-ERR No such message");
            return false;
        }

        private long Size(int number)
        {
            return this.Content(number).Length;
        }

        /// <summary>The file name, with anything outside printable ASCII replaced, is the UID.</summary>
        private string Uid(int number)
        {
            char[] name = Path.GetFileName(this.files[number - 1]).ToCharArray();
            for (int i = 0; i < name.Length; i++)
            {
                if (name[i] < 0x21 || name[i] > 0x7E)
                {
                    name[i] = '_';
                }
            }
            string uid = new string(name);
            return uid.Length > 70 ? uid.Substring(0, 70) : uid;
        }

        /// <summary>The file with CRLF line ends and dot-stuffed lines, ending in CRLF.</summary>
        private byte[] Content(int number)
        {
            string text = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(this.files[number - 1]));
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            StringBuilder builder = new StringBuilder();
            int count = lines.Length > 0 && lines[lines.Length - 1].Length == 0 ? lines.Length - 1 : lines.Length;
            for (int i = 0; i < count; i++)
            {
                builder.Append(lines[i].StartsWith(".") ? "." + lines[i] : lines[i]).Append("\r\n");
            }
            return Bytes(builder.ToString());
        }

        /// <summary>The UPDATE state: deletes the marked files.</summary>
        private void Commit()
        {
            if (this.files == null)
            {
                return;
            }
            foreach (int number in this.deleted)
            {
                File.Delete(this.files[number - 1]);
                Console.WriteLine("POP3 deleted " + Path.GetFileName(this.files[number - 1]));
            }
        }
    }
}
