/*
 * Holds the fields of one request: an integer provider id, a Guid and two strings. Each is read
 * and written through a property with no validation, so unset strings stay null.
 */
using System;

namespace ProviderDispatcher
{
    public class REQ
    {
        private int _provId;
        private Guid _guId;
        private string _fktName;
        private string _fktType;

        public int ProvID
        {
            get { return _provId; }
            set { _provId = value; }
        }

        public Guid GUID
        {
            get { return _guId; }
            set { _guId = value; }
        }

        public string FKTName
        {
            get { return _fktName; }
            set { _fktName = value; }
        }

        public string FktType
        {
            get { return _fktType; }
            set { _fktType = value; }
        }
    }
}
