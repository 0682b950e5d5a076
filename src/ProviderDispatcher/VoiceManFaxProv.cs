using Alarm;

namespace ProviderDispatcher
{
    /// <summary>
    /// Hands fax jobs to the fax server's database and reports each outcome to the page server.
    /// </summary>
    class VoiceManFaxProv
    {
        public void Add(VoiceManFAX fax)
        {
            string callId = fax.GUID.ToString("N").ToUpper();
            Global.WriteLog("Fax " + callId + " to " + fax.To);
            // The destination number travels as the record's subject.
            bool ok = WebHelper.SaveRecord(fax.Server, fax.From, fax.To, fax.FaxFile, fax.Body);
            Global.SendCallResultToPageServer(fax.PageServerPort, callId, "", ok ? 0 : ArrayLookup.GetInt(89));
        }
    }
}
