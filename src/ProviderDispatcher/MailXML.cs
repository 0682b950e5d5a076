/*
 * Carries sixteen values as plain read/write properties, each backed by one private field,
 * extending REQ with nothing but storage. No setter checks, trims or converts its input, so the
 * code that fills an instance decides what counts as valid. Any property left unset reads back as
 * null for strings or 0 for integers.
 */
namespace ProviderDispatcher
{
    /// <summary>
    /// Represents an Mail XML.
    /// </summary>
    public class MailXML : REQ
    {
        #region Fields
        /// <summary>
        /// These fields are touched only through the matching properties below, and none has an
        /// initializer, so a new instance starts with every string null and every integer 0.
        /// </summary>
        private string _server;
        private int _port;
        private string _user;
        /// <summary>
        /// Read and written through the Pass property, not a property named after the field.
        /// </summary>
        private string _passwd;
        private int _timeout;
        private int _sslMode;
        /// <summary>
        /// Exposed as Auth; it is a string, unlike the integer SSLMode beside it, so any text is
        /// accepted.
        /// </summary>
        private string _authMode;
        private string _to;
        private string _from;
        private string _subject;
        private string _body;
        private string _token;
        private string _serverKey;
        /// <summary>
        /// An integer rather than a flag: RemoveMail passes any value through, so callers must
        /// agree on what nonzero values mean.
        /// </summary>
        private int _removeMail;
        /// <summary>
        /// Kept as a string, while ScriptThread takes its page server port as an int, so a caller
        /// moving the value between them has to convert it.
        /// </summary>
        private string _pageServerPort;
        /// <summary>
        /// One string for all attachments; nothing here splits it or checks that the named files
        /// exist.
        /// </summary>
        private string _attachmentFiles;
        #endregion

        #region Properties
        public string Server
        {
            get
            {
                return _server;
            }

            set
            {
                this._server = value;
            }
        }

        public int Port
        {
            get
            {
                return _port;
            }

            set
            {
                _port = value;
            }
        }

        public string User
        {
            get
            {
                return _user;
            }

            set
            {
                _user = value;
            }
        }

        public string Pass
        {
            get
            {
                return _passwd;
            }

            set
            {
                _passwd = value;
            }
        }

        public int Timeout
        {
            get
            {
                return _timeout;
            }

            set
            {
                _timeout = value;
            }
        }

        public int SSLMode
        {
            get
            {
                return _sslMode;
            }

            set
            {
                _sslMode = value;
            }
        }

        public string Auth
        {
            get
            {
                return _authMode;
            }
            set
            {
                _authMode = value;
            }
        }

        public string To
        {
            get
            {
                return _to;
            }

            set
            {
                _to = value;
            }
        }

        public string From
        {
            get
            {
                return _from;
            }

            set
            {
                _from = value;
            }
        }

        public string Subject
        {
            get
            {
                return _subject;
            }

            set
            {
                _subject = value;
            }
        }

        public string Body
        {
            get
            {
                return _body;
            }

            set
            {
                _body = value;
            }
        }

        public string Token
        {
            get
            {
                return _token;
            }

            set
            {
                _token = value;
            }
        }

        public string ServerKey
        {
            get
            {
                return _serverKey;
            }

            set
            {
                _serverKey = value;
            }
        }

        public int RemoveMail
        {
            get
            {
                return _removeMail;
            }

            set
            {
                _removeMail = value;
            }
        }

        public string PageServerPort
        {
            get
            {
                return _pageServerPort;
            }

            set
            {
                _pageServerPort = value;
            }
        }

        public string AttachmentFiles
        {
            get
            {
                return _attachmentFiles;
            }

            set
            {
                this._attachmentFiles = value;
            }
        }

        #endregion
    }
}
