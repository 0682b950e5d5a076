// Stand-in for the MailBee library (not available here): namespace MailBee.Pop3Mail, the POP3 client.
// The protocol work is done by MailKit's Pop3Client. Message indexes count from 1, as on the wire.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using MailBee.Mime;
using MailBee.Security;
using MailKit;
using MailKit.Net.Pop3;
using MailKit.Security;

namespace MailBee.Pop3Mail
{
    /// <summary>
    /// A POP3 session. Connect and Login return false when the server can't be reached or refuses the
    /// login (the reason goes to the log); other failures throw. Deletions take effect at Disconnect.
    /// </summary>
    public class Pop3 : MailClient<Pop3Client>
    {
        private IList<string> uids;

        /// <summary>Timeout of each network operation in milliseconds; 0 keeps MailKit's default.</summary>
        public int Timeout { get; set; }

        public SslStartupMode SslMode { get; set; }

        public SecurityProtocol SslProtocol { get; set; }

        public bool Connect(string serverName, int port)
        {
            this.DropClient();
            this.client = new Pop3Client(this.Log.CreateProtocolLogger());
            MailKitBridge.Configure(this.client, this.Timeout, this.SslProtocol, this.certificateCheck);
            try
            {
                this.Run(() => this.client.Connect(serverName, port, MailKitBridge.SocketOptions(this.SslMode), this.cancel.Token));
                return true;
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException || ex is ProtocolException || ex is Pop3CommandException)
            {
                this.Log.WriteLine("Connect failed: " + ex.Message);
                this.DropClient();
                return false;
            }
        }

        /// <summary>The methods the connected server offers; USER/PASS (Regular) counts as always offered.</summary>
        public AuthenticationMethods GetSupportedAuthMethods()
        {
            this.RequireConnection();
            AuthenticationMethods methods = AuthenticationMethods.Regular | MailKitBridge.FromSasl(this.client.AuthenticationMechanisms);
            if ((this.client.Capabilities & Pop3Capabilities.Apop) != 0)
            {
                methods |= AuthenticationMethods.Apop;
            }
            return methods;
        }

        /// <summary>Logs in with one of the given methods (APOP first, then SASL, then USER/PASS); None skips the login.</summary>
        public bool Login(string accountName, string password, AuthenticationMethods methods)
        {
            this.RequireConnection();
            if (methods == AuthenticationMethods.None)
            {
                return true;
            }
            if ((methods & AuthenticationMethods.Apop) == 0)
            {
                this.client.Capabilities &= ~Pop3Capabilities.Apop;
            }
            HashSet<string> allowed = MailKitBridge.AllowedSasl(methods);
            this.client.AuthenticationMechanisms.RemoveWhere(m => !allowed.Contains(m));
            if ((methods & AuthenticationMethods.Regular) == 0 && (this.client.Capabilities & Pop3Capabilities.Apop) == 0
                && this.client.AuthenticationMechanisms.Count == 0)
            {
                this.Log.WriteLine("The server offers none of the methods " + methods + ".");
                return false;
            }
            try
            {
                this.Run(() => this.client.Authenticate(accountName, password ?? string.Empty, this.cancel.Token));
                return true;
            }
            catch (AuthenticationException ex)
            {
                this.Log.WriteLine("Login failed: " + ex.Message);
                return false;
            }
        }

        public string[] GetMessageUids()
        {
            this.RequireConnection();
            IList<string> list = null;
            this.Run(() => list = this.client.GetMessageUids(this.cancel.Token));
            this.uids = list;
            string[] result = new string[list.Count];
            list.CopyTo(result, 0);
            return result;
        }

        /// <summary>The message number (from 1) of a UID, or -1 when the server has no such message.</summary>
        public int GetMessageIndexFromUid(string uid)
        {
            if (this.uids == null)
            {
                this.GetMessageUids();
            }
            int position = this.uids.IndexOf(uid);
            return position < 0 ? -1 : position + 1;
        }

        public MailMessage DownloadEntireMessage(int index)
        {
            this.RequireConnection();
            MimeKit.MimeMessage mime = null;
            this.Run(() => mime = this.client.GetMessage(index - 1, this.cancel.Token));
            if (this.uids == null && (this.client.Capabilities & Pop3Capabilities.UIDL) != 0)
            {
                this.GetMessageUids();
            }
            string uid = this.uids != null && index >= 1 && index <= this.uids.Count ? this.uids[index - 1] : null;
            return MailMessage.FromMime(mime, index, uid);
        }

        /// <summary>Marks a message (numbered from 1) for deletion; the server removes it at Disconnect.</summary>
        public void DeleteMessage(int index)
        {
            this.RequireConnection();
            this.Run(() => this.client.DeleteMessage(index - 1, this.cancel.Token));
        }

        private void RequireConnection()
        {
            if (!this.IsConnected)
            {
                throw new InvalidOperationException("Not connected.");
            }
        }

        protected override void DropClient()
        {
            base.DropClient();
            this.uids = null;
        }
    }
}
