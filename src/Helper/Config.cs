/*
 * Holds the program's settings as public read/write properties and moves them to and from XML with
 * XmlSerializer. ExportAsXML turns the current instance into an XML string. ImportFromFile reads
 * ProviderDispatcher.xml from the application base folder into a new instance and fills in a
 * default for PageControlPort. Both methods catch every exception and return null instead of
 * throwing, so callers must check for null. The public parameterless constructor is what lets
 * XmlSerializer create instances.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using MailBee;

namespace Helper
{
  /// <summary>
  /// Every property is a plain pass-through to its private field with no validation. XmlSerializer
  /// maps each one to an XML element of the same name, so renaming a property changes the element
  /// name, and older files would no longer fill it in. A property with no matching element keeps
  /// its type default: null for strings, false for bools and 0 for ints.
  /// </summary>
  public class Config
  {
    /// <summary>
    /// The private fields are not serialized directly. They reach the XML only through the public
    /// properties below.
    /// </summary>
    private string _DBServer;
    private string _DBName;
    private string _DBUser;
    private string _DBPass;
    private string _VMDBServer;
    private string _VMDBName;
    private string _VMDBUser;
    private string _VMDBPass;
    /// <summary>
    /// This value is kept as text, and this class does no conversion or range check on it.
    /// </summary>
    private string _FAXDelay;
    private string _SMSListenIP;
    private string _SMSPassword;
    private bool _AllowCRLF;
    private bool _SMSUseHTTP;
    /// <summary>
    /// These int fields have no range check. A value missing from the file reads as 0, and only
    /// PageControlPort is given a default on import.
    /// </summary>
    private int _SMSCommandPort;
    private int _SMSSendTimeout;
    /// <summary>
    /// This value is a string, unlike the int ports in this class, so any text is accepted here.
    /// </summary>
    private string _ListenServerPort;
    private bool _TranslateMailBody;
    /// <summary>
    /// TranslateMailMarkerBegin and TranslateMailMarkerLength are stored as given. Nothing here
    /// checks that they are non-negative or consistent with each other.
    /// </summary>
    private int _TranslateMailMarkerBegin;
    private int _TranslateMailMarkerLength;
    private bool _NoChunking;
    private bool _EnableMailAttachmentForward;
    private bool _OldMailReturnCode;
    private bool _RemoveMailAfterWork;
    private int _MaxQueueMessagesPerSMTPSession;
    private int _PageControlPort;
    private string _PageControlUser;
    private bool _ForceFAXToMail;

    /// <summary>
    /// The StaticMail settings follow the same rules as the fields above. Missing strings stay null
    /// and missing ints stay 0.
    /// </summary>
    private string _StaticMailServer;
    private int _StaticMailServerPort;
    private string _StaticMailServerUser;
    private string _StaticMailServerPass;
    private int _StaticMailServerTimeout;
    private string _StaticMailFrom;
    private string _StaticMailSubject;
    /// <summary>
    /// This setting is stored as a bare number, and no mapping to a mode is done in this class.
    /// </summary>
    private int _StaticMailSSLMode;
    private string _StaticMailAuth;
    private string _StaticMailToDomain;

    public string DBServer
    {
      get
      {
        return _DBServer;
      }
      set
      {
        _DBServer = value;
      }
    }

    public string DBName
    {
      get
      {
        return _DBName;
      }
      set
      {
        _DBName = value;
      }
    }

    public string DBUser
    {
      get
      {
        return _DBUser;
      }
      set
      {
        _DBUser = value;
      }
    }

    public string DBPass
    {
      get
      {
        return _DBPass;
      }
      set
      {
        _DBPass = value;
      }
    }

    public string VMDBServer
    {
      get
      {
        return _VMDBServer;
      }
      set
      {
        _VMDBServer = value;
      }
    }

    public string VMDBName
    {
      get
      {
        return _VMDBName;
      }
      set
      {
        _VMDBName = value;
      }
    }

    public string VMDBUser
    {
      get
      {
        return _VMDBUser;
      }
      set
      {
        _VMDBUser = value;
      }
    }

    public string VMDBPass
    {
      get
      {
        return _VMDBPass;
      }
      set
      {
        _VMDBPass = value;
      }
    }

    public string FAXDelay
    {
      get
      {
        return _FAXDelay;
      }
      set
      {
        _FAXDelay = value;
      }
    }

    public string SMSListenIP
    {
      get
      {
        return _SMSListenIP;
      }
      set
      {
        _SMSListenIP = value;
      }
    }

    public string SMSPassword
    {
      get
      {
        return _SMSPassword;
      }
      set
      {
        _SMSPassword = value;
      }
    }

    public bool AllowCRLF
    {
      get
      {
        return _AllowCRLF;
      }
      set
      {
        _AllowCRLF = value;
      }
    }

    public bool SMSUseHTTP
    {
      get
      {
        return _SMSUseHTTP;
      }
      set
      {
        _SMSUseHTTP = value;
      }
    }

    public int SMSCommandPort
    {
      get
      {
        return _SMSCommandPort;
      }
      set
      {
        _SMSCommandPort = value;
      }
    }

    public int SMSSendTimeout
    {
      get
      {
        return _SMSSendTimeout;
      }
      set
      {
        _SMSSendTimeout = value;
      }
    }

    public string ListenServerPort
    {
      get
      {
        return _ListenServerPort;
      }
      set
      {
        _ListenServerPort = value;
      }
    }

    public bool TranslateMailBody
    {
      get
      {
        return _TranslateMailBody;
      }
      set
      {
        _TranslateMailBody = value;
      }
    }

    public int TranslateMailMarkerBegin
    {
      get
      {
        return _TranslateMailMarkerBegin;
      }
      set
      {
        _TranslateMailMarkerBegin = value;
      }
    }

    public int TranslateMailMarkerLength
    {
      get
      {
        return _TranslateMailMarkerLength;
      }
      set
      {
        _TranslateMailMarkerLength = value;
      }
    }

    public bool NoChunking
    {
      get
      {
        return _NoChunking;
      }
      set
      {
        _NoChunking = value;
      }
    }

    public bool EnableMailAttachmentForward
    {
      get
      {
        return _EnableMailAttachmentForward;
      }
      set
      {
        _EnableMailAttachmentForward = value;
      }
    }

    public bool OldMailReturnCode
    {
      get
      {
        return _OldMailReturnCode;
      }
      set
      {
        _OldMailReturnCode = value;
      }
    }

    public bool RemoveMailAfterWork
    {
      get
      {
        return _RemoveMailAfterWork;
      }
      set
      {
        _RemoveMailAfterWork = value;
      }
    }

    public int MaxQueueMessagesPerSMTPSession
    {
      get
      {
        return _MaxQueueMessagesPerSMTPSession;
      }
      set
      {
        _MaxQueueMessagesPerSMTPSession = value;
      }
    }

    /// <summary>
    /// On import, 0 here is replaced with 4567, so this property never comes back as 0 from
    /// ImportFromFile.
    /// </summary>
    public int PageControlPort
    {
      get
      {
        return _PageControlPort;
      }
      set
      {
        _PageControlPort = value;
      }
    }

    public string PageControlUser
    {
      get
      {
        return _PageControlUser;
      }
      set
      {
        _PageControlUser = value;
      }
    }

    public bool ForceFAXToMail
    {
      get
      {
        return _ForceFAXToMail;
      }
      set
      {
        _ForceFAXToMail = value;
      }
    }

    public string StaticMailServer 
    {
      get
      { 
        return _StaticMailServer;
      }
      set
      {
        _StaticMailServer = value;
      }
    }

    public int StaticMailServerPort
    {
      get
      {
        return _StaticMailServerPort;
      }
      set
      {
        _StaticMailServerPort = value;
      }
    }

    public string StaticMailServerUser 
    {
      get 
      { 
        return _StaticMailServerUser ; 
      }
      set 
      { 
        _StaticMailServerUser = value; 
      }    
    }

    public string StaticMailServerPass 
    {
      get 
      { 
        return _StaticMailServerPass ; 
      }
      set 
      { 
        _StaticMailServerPass = value; 
      }    
    }

    public int StaticMailServerTimeout
    {
      get
      {
        return _StaticMailServerTimeout;
      }
      set
      {
        _StaticMailServerTimeout = value;
      }
    }

    public string StaticMailFrom
    {
      get
      {
        return _StaticMailFrom;
      }
      set
      {
        _StaticMailFrom = value;
      }

    }

    public string StaticMailSubject
    {
      get
      {
        return _StaticMailSubject;
      }
      set
      {
        _StaticMailSubject = value;
      }

    }

    public int StaticMailSSLMode
    {
      get
      {
        return _StaticMailSSLMode;
      }
      set
      {
        _StaticMailSSLMode = value;
      }

    }

    public string StaticMailAuth
    {
        get
        {
            return _StaticMailAuth;
        }
        set
        {
            _StaticMailAuth = value;
        }
    }

        public string StaticMailToDomain
        {
            get
            {
                return _StaticMailToDomain;
            }
            set
            {
                _StaticMailToDomain = value;
            }
        }

        /// <summary>
        /// Keep this public parameterless constructor. XmlSerializer needs it, and without it both
        /// methods below would fail inside their try blocks and return null.
        /// </summary>
        public Config() { }

    /// <summary>
    /// Returns the whole configuration as an XML string. Because it writes to a StringWriter, the
    /// XML declaration names utf-16 encoding. Any serialization error yields null, so the caller
    /// cannot tell why it failed.
    /// </summary>
    public string ExportAsXML()
    {
      try
      {
        // this.GetType() is the runtime type. A subclass instance would therefore be serialized
        // under its own type's root element, not under Config.
        XmlSerializer ConfigSer = new XmlSerializer(this.GetType());
        StringWriter ConfigText = new StringWriter();

        // By default, string properties that are null are left out rather than written as empty
        // elements. After a re-import they therefore come back as null, not as an empty string.
        ConfigSer.Serialize(ConfigText, this);
        return ConfigText.ToString();
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// Builds and returns a fresh Config from ProviderDispatcher.xml in the program's base
    /// folder; the instance it is called on is left unchanged. Returns null on any failure: a
    /// missing or locked file, malformed XML, or a root that does not map to Config.
    /// </summary>
    public Config ImportFromFile()
    {
      try
      {
        // This first instance is needed only for its type when the serializer is built. It is
        // replaced right away by the deserialized object.
        Config newConfig = new Config();
        // The serializer is created inside the try block, so a type that XmlSerializer cannot
        // handle also ends in a null result rather than an exception.
        XmlSerializer ConfigSer = new XmlSerializer(newConfig.GetType());
        // The path depends on the application's base folder, so the file is looked up beside the
        // executable (also under mono-service), not in the current working directory.
        using (StreamReader reader = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + "\\ProviderDispatcher.xml"))
          newConfig = ConfigSer.Deserialize(reader) as Config;
        // If the cast yields null, the next line throws and the catch turns it into a null result.
        // A missing PageControlPort element leaves the int at 0, so 0 is read as "not set" and
        // replaced with the default. An explicit 0 in the file is indistinguishable and also
        // becomes 4567.
        if (newConfig.PageControlPort == 0)
          newConfig.PageControlPort = 4567;
        // The returned instance is always non-null, and its PageControlPort is always non-zero.
        return newConfig;
      }
      catch (Exception)
      {
        return null;
      }
    }
  }
}
