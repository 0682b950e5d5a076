// Stand-in for the MailBee library (not available here): the shared MailBee types (authentication
// methods, the memory log) that the mail code uses, with the plumbing the SMTP and POP3 stand-ins share.
// The protocol work is done by MailKit/MimeKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using MailBee.Security;
using MailKit;
using MailKit.Security;

namespace MailBee
{
    /// <summary>
    /// Authentication methods as flags; a combination lets the client pick any of them.
    /// Regular is the protocol's plain login: USER/PASS on POP3, AUTH LOGIN or PLAIN on SMTP.
    /// </summary>
    [Flags]
    public enum AuthenticationMethods
    {
        None = 0,
        Regular = 1,
        Apop = 2,
        SaslLogin = 4,
        SaslPlain = 8,
        SaslCramMD5 = 16,
        SaslNtlm = 32
    }

    /// <summary>What the SMTP and POP3 clients share: the MailKit client, its cancellation, the busy flag and the log.</summary>
    public abstract class MailClient<T> : IDisposable where T : MailService
    {
        internal T client;
        internal CancellationTokenSource cancel = new CancellationTokenSource();
        internal readonly CertificateCheck certificateCheck = new CertificateCheck();
        private volatile bool busy;

        protected MailClient()
        {
            this.Log = new Logger();
        }

        public Logger Log { get; private set; }

        public bool IsConnected
        {
            get { return this.client != null && this.client.IsConnected; }
        }

        public bool IsBusy
        {
            get { return this.busy; }
        }

        public void Disconnect()
        {
            if (this.IsConnected)
            {
                this.Run(() => this.client.Disconnect(true, this.cancel.Token));
            }
            this.DropClient();
        }

        /// <summary>Cancels a running operation and drops the connection without QUIT.</summary>
        public void Abort()
        {
            this.cancel.Cancel();
            this.DropClient();
            this.cancel = new CancellationTokenSource();
            this.busy = false;
        }

        public void Dispose()
        {
            this.DropClient();
        }

        protected virtual void DropClient()
        {
            if (this.client != null)
            {
                this.client.Dispose();
                this.client = null;
            }
        }

        internal void Run(Action action)
        {
            this.busy = true;
            try
            {
                this.certificateCheck.Run(action);
            }
            finally
            {
                this.busy = false;
            }
        }
    }

    /// <summary>Session log of a client; with Enabled and MemoryLog set it keeps the protocol talk in memory.</summary>
    public class Logger
    {
        private readonly MemoryStream memory = new MemoryStream();

        public bool Enabled { get; set; }

        public bool MemoryLog { get; set; }

        public string GetMemoryLog()
        {
            lock (this.memory)
            {
                return Encoding.UTF8.GetString(this.memory.ToArray());
            }
        }

        public void ClearMemoryLog()
        {
            lock (this.memory)
            {
                this.memory.SetLength(0);
            }
        }

        internal bool Active
        {
            get { return this.Enabled && this.MemoryLog; }
        }

        internal IProtocolLogger CreateProtocolLogger()
        {
            if (!this.Active)
            {
                return new NullProtocolLogger();
            }
            return new ProtocolLogger(this.memory, true);
        }

        internal void WriteLine(string text)
        {
            if (!this.Active)
            {
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes("# " + text + "\r\n");
            lock (this.memory)
            {
                this.memory.Write(bytes, 0, bytes.Length);
            }
        }
    }

    /// <summary>Mapping between the flags above, MailKit's SASL names and its TLS options.</summary>
    internal static class MailKitBridge
    {
        private static readonly KeyValuePair<AuthenticationMethods, string>[] SaslNames =
        {
            new KeyValuePair<AuthenticationMethods, string>(AuthenticationMethods.SaslLogin, "LOGIN"),
            new KeyValuePair<AuthenticationMethods, string>(AuthenticationMethods.SaslPlain, "PLAIN"),
            new KeyValuePair<AuthenticationMethods, string>(AuthenticationMethods.SaslCramMD5, "CRAM-MD5"),
            new KeyValuePair<AuthenticationMethods, string>(AuthenticationMethods.SaslNtlm, "NTLM")
        };

        /// <summary>The SASL mechanisms the flags allow.</summary>
        internal static HashSet<string> AllowedSasl(AuthenticationMethods methods)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<AuthenticationMethods, string> pair in SaslNames)
            {
                if ((methods & pair.Key) != 0)
                {
                    names.Add(pair.Value);
                }
            }
            return names;
        }

        /// <summary>The flags for the SASL mechanisms a server offers.</summary>
        internal static AuthenticationMethods FromSasl(IEnumerable<string> mechanisms)
        {
            AuthenticationMethods methods = AuthenticationMethods.None;
            foreach (string mechanism in mechanisms)
            {
                foreach (KeyValuePair<AuthenticationMethods, string> pair in SaslNames)
                {
                    if (string.Equals(pair.Value, mechanism, StringComparison.OrdinalIgnoreCase))
                    {
                        methods |= pair.Key;
                    }
                }
            }
            return methods;
        }

        internal static SecureSocketOptions SocketOptions(SslStartupMode mode)
        {
            return mode == SslStartupMode.UseStartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None;
        }

        /// <summary>Sets timeout, TLS protocol and a certificate check that records what failed.</summary>
        internal static void Configure(MailService client, int timeout, SecurityProtocol protocol, CertificateCheck check)
        {
            if (timeout > 0)
            {
                client.Timeout = timeout;
            }
            if (protocol == SecurityProtocol.Auto)
            {
                client.SslProtocols = System.Security.Authentication.SslProtocols.None;
            }
            check.Status = CertificateValidationFlags.None;
            client.ServerCertificateValidationCallback = check.Validate;
        }
    }

    /// <summary>Remembers why the last server certificate was refused, to raise the MailBee exception.</summary>
    internal class CertificateCheck
    {
        internal CertificateValidationFlags Status;

        /// <summary>Runs a client call, turning a refused certificate into the MailBee exception.</summary>
        internal void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Exception translated = this.Translate(ex);
                if (translated != null)
                {
                    throw translated;
                }
                throw;
            }
        }

        internal bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            this.Status = CertificateValidationFlags.None;
            if ((errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
            {
                this.Status |= CertificateValidationFlags.NotAvailable;
            }
            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                this.Status |= CertificateValidationFlags.NameMismatch;
            }
            if ((errors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                CertificateValidationFlags chainFlags = CertificateValidationFlags.None;
                foreach (X509ChainStatus status in chain != null ? chain.ChainStatus : new X509ChainStatus[0])
                {
                    if ((status.Status & (X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.PartialChain)) != 0)
                    {
                        chainFlags |= CertificateValidationFlags.UntrustedRoot;
                    }
                    else if ((status.Status & X509ChainStatusFlags.NotTimeValid) != 0)
                    {
                        chainFlags |= CertificateValidationFlags.Expired;
                    }
                    else if ((status.Status & X509ChainStatusFlags.Revoked) != 0)
                    {
                        chainFlags |= CertificateValidationFlags.Revoked;
                    }
                    else if (status.Status != X509ChainStatusFlags.NoError)
                    {
                        chainFlags |= CertificateValidationFlags.Other;
                    }
                }
                this.Status |= chainFlags == CertificateValidationFlags.None ? CertificateValidationFlags.Other : chainFlags;
            }
            return this.Status == CertificateValidationFlags.None;
        }

        /// <summary>Turns MailKit's handshake failure into the MailBee exception when the certificate was the cause.</summary>
        internal Exception Translate(Exception ex)
        {
            if (ex is SslHandshakeException && this.Status != CertificateValidationFlags.None)
            {
                return new MailBeeCertificateValidationException(this.Status, ex);
            }
            return null;
        }
    }
}
