namespace ProviderDispatcher
{
    /// <summary>
    /// Represents a pager request sent to an SMSC over SMPP. TON and NPI values are kept as text
    /// and parsed when the session is bound or the message is submitted.
    /// </summary>
    public class SMPPXML : REQ
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public string SystemID { get; set; }
        public string Password { get; set; }
        public string SystemType { get; set; }
        public string TON { get; set; }
        public string NPI { get; set; }
        public string Source { get; set; }
        public string SourceTON { get; set; }
        public string SourceNPI { get; set; }
        public string Destination { get; set; }
        public string DestTON { get; set; }
        public string DestNPI { get; set; }
        public int Encoding { get; set; }
        public string UserDataHeader { get; set; }
        public string Message { get; set; }
        public int PageServerPort { get; set; }
    }
}
