// Stand-in for the MailBee library (not available here): namespace MailBee.Mime, the mail message with
// its addresses and attachments. MIME building and parsing is done by MimeKit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MimeKit;
using MimeKit.Utils;

namespace MailBee.Mime
{
    /// <summary>One mail: addresses, subject, plain and HTML body, attachments, and where it lies on a POP3 server.</summary>
    public class MailMessage
    {
        public MailMessage()
        {
            this.From = new EmailAddress();
            this.To = new EmailAddressCollection();
            this.Subject = string.Empty;
            this.BodyPlainText = string.Empty;
            this.BodyHtmlText = string.Empty;
            this.Attachments = new AttachmentCollection();
            this.Date = DateTime.Now;
            this.DateReceived = DateTime.Now;
            this.UidOnServer = string.Empty;
        }

        public EmailAddress From { get; private set; }

        public EmailAddressCollection To { get; private set; }

        public string Subject { get; set; }

        public string BodyPlainText { get; set; }

        public string BodyHtmlText { get; set; }

        public AttachmentCollection Attachments { get; private set; }

        public bool HasAttachments
        {
            get { return this.Attachments.Count > 0; }
        }

        /// <summary>The Date header: the time the mail was written (sent, for outgoing mail).</summary>
        public DateTime Date { get; set; }

        /// <summary>When the receiving server got the mail (its topmost Received header), else when it was downloaded.</summary>
        public DateTime DateReceived { get; set; }

        /// <summary>The POP3 UID, empty for a mail not read from a server.</summary>
        public string UidOnServer { get; internal set; }

        /// <summary>The POP3 message number, counted from 1; 0 for a mail not read from a server.</summary>
        public int IndexOnServer { get; internal set; }

        internal MimeMessage ToMime()
        {
            MimeMessage mime = new MimeMessage();
            mime.From.AddRange(InternetAddressList.Parse(this.From.AsString));
            mime.To.AddRange(InternetAddressList.Parse(this.To.AsString));
            mime.Subject = this.Subject;
            this.Date = DateTime.Now;
            mime.Date = this.Date;
            BodyBuilder builder = new BodyBuilder();
            if (this.BodyPlainText.Length > 0)
            {
                builder.TextBody = this.BodyPlainText;
            }
            if (this.BodyHtmlText.Length > 0)
            {
                builder.HtmlBody = this.BodyHtmlText;
            }
            foreach (Attachment attachment in this.Attachments)
            {
                builder.Attachments.Add(attachment.Filename, attachment.Data, ContentType.Parse(MimeTypes.GetMimeType(attachment.Filename)));
            }
            mime.Body = builder.ToMessageBody();
            return mime;
        }

        internal static MailMessage FromMime(MimeMessage mime, int index, string uid)
        {
            MailMessage message = new MailMessage();
            message.From.AsString = mime.From.ToString();
            message.To.AsString = mime.To.ToString();
            message.Subject = mime.Subject ?? string.Empty;
            message.BodyPlainText = mime.TextBody ?? string.Empty;
            message.BodyHtmlText = mime.HtmlBody ?? string.Empty;
            if (mime.Date != DateTimeOffset.MinValue)
            {
                message.Date = mime.Date.LocalDateTime;
            }
            string received = mime.Headers[HeaderId.Received];
            DateTimeOffset receivedDate;
            if (received != null && received.LastIndexOf(';') >= 0
                && DateUtils.TryParse(received.Substring(received.LastIndexOf(';') + 1), out receivedDate))
            {
                message.DateReceived = receivedDate.LocalDateTime;
            }
            foreach (MimeEntity entity in mime.Attachments)
            {
                message.Attachments.Add(Attachment.FromMime(entity));
            }
            message.IndexOnServer = index;
            message.UidOnServer = uid ?? string.Empty;
            return message;
        }
    }

    /// <summary>A single address field, read and written as text ("Name &lt;user@host&gt;").</summary>
    public class EmailAddress
    {
        public EmailAddress()
        {
            this.AsString = string.Empty;
        }

        public string AsString { get; set; }

        public override string ToString()
        {
            return this.AsString;
        }
    }

    /// <summary>An address list, read and written as comma-separated text.</summary>
    public class EmailAddressCollection
    {
        public EmailAddressCollection()
        {
            this.AsString = string.Empty;
        }

        public string AsString { get; set; }

        public override string ToString()
        {
            return this.AsString;
        }
    }

    /// <summary>One attached file, held in memory.</summary>
    public class Attachment
    {
        internal Attachment(string filename, string name, byte[] data)
        {
            this.Filename = filename ?? string.Empty;
            this.Name = name ?? this.Filename;
            this.Data = data;
        }

        /// <summary>The file name from the Content-Disposition header.</summary>
        public string Filename { get; private set; }

        /// <summary>The name from the Content-Type header, else the file name.</summary>
        public string Name { get; private set; }

        internal byte[] Data { get; private set; }

        /// <summary>Writes the content to a file; false when the file exists and overwrite is not set.</summary>
        public bool Save(string filename, bool overwrite)
        {
            if (!overwrite && File.Exists(filename))
            {
                return false;
            }
            File.WriteAllBytes(filename, this.Data);
            return true;
        }

        internal static Attachment FromMime(MimeEntity entity)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                MimePart part = entity as MimePart;
                if (part != null)
                {
                    part.Content.DecodeTo(stream);
                    return new Attachment(part.FileName, part.ContentType.Name, stream.ToArray());
                }
                ((MessagePart)entity).Message.WriteTo(stream);
                string filename = entity.ContentDisposition != null ? entity.ContentDisposition.FileName : null;
                return new Attachment(filename, entity.ContentType.Name, stream.ToArray());
            }
        }
    }

    /// <summary>The attachments of a mail.</summary>
    public class AttachmentCollection : IEnumerable<Attachment>
    {
        private readonly List<Attachment> items = new List<Attachment>();

        public int Count
        {
            get { return this.items.Count; }
        }

        /// <summary>Attaches a file from disk, read at once.</summary>
        public void Add(string filename)
        {
            this.items.Add(new Attachment(Path.GetFileName(filename), null, File.ReadAllBytes(filename)));
        }

        internal void Add(Attachment attachment)
        {
            this.items.Add(attachment);
        }

        public IEnumerator<Attachment> GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.items.GetEnumerator();
        }
    }
}
