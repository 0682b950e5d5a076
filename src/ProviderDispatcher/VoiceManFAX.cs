namespace ProviderDispatcher
{
    /// <summary>
    /// Represents a fax request stored in the fax server's database.
    /// </summary>
    public class VoiceManFAX : REQ
    {
        public string Server { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string LineAccess { get; set; }
        public int LAMinLength { get; set; }
        public string FaxFile { get; set; }
        public string Body { get; set; }
        public int PageServerPort { get; set; }
    }
}
