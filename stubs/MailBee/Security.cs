// Stand-in for the MailBee library (not available here): namespace MailBee.Security, the TLS settings
// and the certificate validation exception. TLS itself is done by MailKit.
using System;

namespace MailBee.Security
{
    /// <summary>How TLS starts: Manual leaves the connection plain, UseStartTls upgrades it with STARTTLS.</summary>
    public enum SslStartupMode
    {
        Manual = 0,
        UseStartTls = 1
    }

    /// <summary>TLS protocol choice; Auto leaves it to the system.</summary>
    public enum SecurityProtocol
    {
        Auto = 0
    }

    /// <summary>Why a server certificate was refused; several can be set at once.</summary>
    [Flags]
    public enum CertificateValidationFlags
    {
        None = 0,
        UntrustedRoot = 1,
        Expired = 2,
        NameMismatch = 4,
        Revoked = 8,
        NotAvailable = 16,
        Other = 32
    }

    /// <summary>Thrown when a server certificate fails validation; Status tells why.</summary>
    public class MailBeeCertificateValidationException : Exception
    {
        public MailBeeCertificateValidationException(CertificateValidationFlags status, Exception inner)
            : base("The server certificate was refused: " + status, inner)
        {
            this.Status = status;
        }

        public CertificateValidationFlags Status { get; private set; }
    }
}
