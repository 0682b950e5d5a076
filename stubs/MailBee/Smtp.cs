// Stand-in for the MailBee library (not available here): namespace MailBee.SmtpMail, the SMTP client
// with its server list. The protocol work is done by MailKit's SmtpClient.
using System;
using System.Collections.Generic;
using System.Threading;
using MailBee.Mime;
using MailBee.Security;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace MailBee.SmtpMail
{
    [Flags]
    public enum ExtendedSmtpOptions
    {
        None = 0,
        /// <summary>Never use BDAT (CHUNKING), always DATA.</summary>
        NoChunking = 1
    }

    /// <summary>One SMTP server with its account and connection settings.</summary>
    public class SmtpServer
    {
        internal SmtpServer(string name, string accountName, string password)
        {
            this.Name = name;
            this.AccountName = accountName;
            this.Password = password;
            this.Port = 25;
            this.AuthMethods = AuthenticationMethods.None;
        }

        public string Name { get; set; }

        public string AccountName { get; set; }

        public string Password { get; set; }

        public int Port { get; set; }

        /// <summary>The methods the client may log in with; None sends no AUTH.</summary>
        public AuthenticationMethods AuthMethods { get; set; }

        public ExtendedSmtpOptions SmtpOptions { get; set; }

        public SslStartupMode SslMode { get; set; }

        public SecurityProtocol SslProtocol { get; set; }

        /// <summary>Timeout of each network operation in milliseconds; 0 keeps MailKit's default.</summary>
        public int Timeout { get; set; }

        /// <summary>How many mails one connection carries before Send opens a new one; 0 for no limit.</summary>
        public int MaxSendPerSession { get; set; }
    }

    public class SmtpServerCollection
    {
        private readonly List<SmtpServer> items = new List<SmtpServer>();

        public int Count
        {
            get { return this.items.Count; }
        }

        public SmtpServer this[int index]
        {
            get { return this.items[index]; }
        }

        public void Add(string name, string accountName, string password)
        {
            this.items.Add(new SmtpServer(name, accountName, password));
        }
    }

    /// <summary>MailKit's client, sending with BDAT whenever the server offers CHUNKING (unless NoChunking removes it).</summary>
    internal class ChunkingSmtpClient : SmtpClient
    {
        internal ChunkingSmtpClient(IProtocolLogger logger) : base(logger)
        {
        }

        protected override bool PreferSendAsBinaryData
        {
            get { return true; }
        }
    }

    /// <summary>
    /// Sends Message to the first server of SmtpServers. Connect opens the connection (with EHLO),
    /// Hello logs in with the server's AuthMethods; Send does both itself when needed and keeps the
    /// connection open. Failures throw, except a mail the server refuses, for which Send returns false.
    /// </summary>
    public class Smtp : MailClient<SmtpClient>
    {
        private const AuthenticationMethods AllMethods = AuthenticationMethods.Regular | AuthenticationMethods.SaslLogin
            | AuthenticationMethods.SaslPlain | AuthenticationMethods.SaslCramMD5 | AuthenticationMethods.SaslNtlm;

        private AuthenticationMethods serverMethods = AllMethods;
        private bool loggedIn;
        private int sentInSession;

        public Smtp()
        {
            this.SmtpServers = new SmtpServerCollection();
            this.Message = new MailMessage();
        }

        public SmtpServerCollection SmtpServers { get; private set; }

        public MailMessage Message { get; private set; }

        /// <summary>
        /// The methods the server offered at the last connection. Before any connection, every
        /// method this client knows, so that choosing "what the server supports" leaves the pick to
        /// the login, which uses what the server then offers.
        /// </summary>
        public AuthenticationMethods GetSupportedAuthMethods()
        {
            return this.serverMethods;
        }

        public void Connect()
        {
            SmtpServer server = this.Server;
            this.DropClient();
            this.client = new ChunkingSmtpClient(this.Log.CreateProtocolLogger());
            MailKitBridge.Configure(this.client, server.Timeout, server.SslProtocol, this.certificateCheck);
            this.Run(() => this.client.Connect(server.Name, server.Port, MailKitBridge.SocketOptions(server.SslMode), this.cancel.Token));
            AuthenticationMethods methods = MailKitBridge.FromSasl(this.client.AuthenticationMechanisms);
            if ((methods & (AuthenticationMethods.SaslLogin | AuthenticationMethods.SaslPlain)) != 0)
            {
                methods |= AuthenticationMethods.Regular;
            }
            this.serverMethods = methods;
            this.loggedIn = false;
            this.sentInSession = 0;
        }

        public void Hello()
        {
            SmtpServer server = this.Server;
            if (!this.IsConnected)
            {
                throw new InvalidOperationException("Not connected.");
            }
            if (server.AuthMethods != AuthenticationMethods.None && !string.IsNullOrEmpty(server.AccountName))
            {
                if ((this.client.Capabilities & SmtpCapabilities.Authentication) == 0)
                {
                    this.Log.WriteLine("The server offers no AUTH; sending without login.");
                }
                else
                {
                    HashSet<string> allowed = MailKitBridge.AllowedSasl(server.AuthMethods);
                    if ((server.AuthMethods & AuthenticationMethods.Regular) != 0)
                    {
                        allowed.Add("LOGIN");
                        allowed.Add("PLAIN");
                    }
                    this.client.AuthenticationMechanisms.RemoveWhere(m => !allowed.Contains(m));
                    this.Run(() => this.client.Authenticate(server.AccountName, server.Password ?? string.Empty, this.cancel.Token));
                }
            }
            this.loggedIn = true;
        }

        public bool Send()
        {
            SmtpServer server = this.Server;
            if (this.IsConnected && server.MaxSendPerSession > 0 && this.sentInSession >= server.MaxSendPerSession)
            {
                this.Disconnect();
            }
            if (!this.IsConnected)
            {
                this.Connect();
            }
            if (!this.loggedIn)
            {
                this.Hello();
            }
            if ((server.SmtpOptions & ExtendedSmtpOptions.NoChunking) != 0)
            {
                this.client.Capabilities &= ~SmtpCapabilities.Chunking;
            }
            try
            {
                this.Run(() => this.client.Send(this.Message.ToMime(), this.cancel.Token));
            }
            catch (SmtpCommandException ex)
            {
                this.Log.WriteLine("Refused: " + ex.Message);
                return false;
            }
            this.sentInSession++;
            return true;
        }

        /// <summary>Starts a new, empty Message.</summary>
        public void ResetMessage()
        {
            this.Message = new MailMessage();
        }

        private SmtpServer Server
        {
            get
            {
                if (this.SmtpServers.Count == 0)
                {
                    throw new InvalidOperationException("No SMTP server set.");
                }
                return this.SmtpServers[0];
            }
        }

        protected override void DropClient()
        {
            base.DropClient();
            this.loggedIn = false;
        }
    }
}
