/*
 * Wraps a MailBee MailMessage with flags for the protocol it belongs to and status fields for
 * sending, reading and errors. The constructor derives the protocol flags from a Mailtype value
 * and resets the status fields. After that, every property is a plain get/set with no checks, so
 * callers must keep the flags consistent themselves.
 */
using MailBee.Mime;
using System;

namespace MailTools
{
    public class MailMsg
    {
        private MailMessage message;

        private string error;

        private bool isSent;

        private bool isPop3;

        private bool isSmtp;

        private bool isImap;

        private bool isRead;

        private bool hasError;

        private DateTime sentTime;

        /// <summary>
        /// For a defined Mailtype exactly one protocol flag ends up true; for example, imap gives
        /// IsPOP3 false, IsSMTP false and IsIMAP true. A value cast outside the three members
        /// leaves all three false.
        /// </summary>
        public MailMsg(MailMessage mail, Mailtype type)
        {
            this.mailmessage = mail;
            // IsRead and IsSent already default to false, so the pop3 branch changes nothing for a
            // new object. HasError is never assigned here and stays false.
            if (type == Mailtype.pop3)
            {
                this.IsPOP3 = true;
                this.IsRead = false;
                this.IsSent = false;
            }
            else
            {
                this.IsPOP3 = false;
            }
            this.IsSMTP = (type == Mailtype.smtp);
            this.IsIMAP = (type == Mailtype.imap);
            this.Error = null;
            this.SentTime = DateTime.MinValue;
        }

        public MailMessage mailmessage
        {
            get
            {
                return this.message;
            }
            set
            {
                this.message = value;
            }
        }

        public string Error
        {
            get
            {
                return this.error;
            }
            set
            {
                this.error = value;
            }
        }

        public bool IsSent
        {
            get
            {
                return this.isSent;
            }
            set
            {
                this.isSent = value;
            }
        }

        public bool IsPOP3
        {
            get
            {
                return this.isPop3;
            }
            set
            {
                this.isPop3 = value;
            }
        }

        public bool IsSMTP
        {
            get
            {
                return this.isSmtp;
            }
            set
            {
                this.isSmtp = value;
            }
        }

        public bool IsIMAP
        {
            get
            {
                return this.isImap;
            }
            set
            {
                this.isImap = value;
            }
        }

        public bool IsRead
        {
            get
            {
                return this.isRead;
            }
            set
            {
                this.isRead = value;
            }
        }

        /// <summary>
        /// HasError is independent of Error: assigning an error message does not set this flag, and
        /// clearing the flag does not clear the message.
        /// </summary>
        public bool HasError
        {
            get
            {
                return this.hasError;
            }
            set
            {
                this.hasError = value;
            }
        }

        public DateTime SentTime
        {
            get
            {
                return this.sentTime;
            }
            set
            {
                this.sentTime = value;
            }
        }

        /// <summary>
        /// This enum is nested in MailMsg, so code outside the class writes MailMsg.Mailtype.pop3.
        /// </summary>
        public enum Mailtype
        {
            smtp,
            pop3,
            imap
        }
    }
}
