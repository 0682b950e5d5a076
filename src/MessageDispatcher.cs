/*
 * Routes an incoming XML request string to a handler chosen by which marker text it contains,
 * checked in the order mail, then voice/fax, then SMPP page. Mail requests are deserialized and
 * handed to a MailWorker cached per connection key, and the request's function name picks the
 * operation. The voice/fax and SMPP providers are created on first use and kept in static fields
 * shared by every later call. The result is a response XML, a mail text, or an empty string.
 */
using System;
using Alarm;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using ProviderDispatcher;

internal static class MessageDispatcher
{
    /// <summary>
    /// Mail workers keyed by server, port and user joined with no separator, for example "mail", 25
    /// and "bob" give "mail25bob". Entries are added here and never removed, so each key reuses one
    /// worker.
    /// </summary>
    static Dictionary<string, MailWorker> htProviders;

    static VoiceManFaxProv voiceman;
    static SMPPProv Page_server;
    static Stack<string> s_Email;

    /// <summary>
    /// Runs once before the first Dispatch, so the dictionary exists before any lookup.
    /// </summary>
    static MessageDispatcher()
    {
        Initialize();
    }

    static void Initialize()
    {
        htProviders = new Dictionary<string, MailWorker>();
    }

    internal static string Dispatch(string e)
    {
        MailXML xmlMail = null;
        string prov_idf = null; //Variable welche den Clienr einer Existiernede Sitzung mit Client Verknüpft)
        MailWorker provider = null;
        // Because the mail marker is tested first, a string that also holds another marker is
        // still handled as mail.
        int mailTagIndex = e.IndexOf(StringTable.bai(8060));
        if (mailTagIndex > -1)
        {
            Global.WriteLog(StringTable.bai(7966));
            xmlMail = new MailXML();
            XmlSerializer mailSerializer = new XmlSerializer(xmlMail.GetType());
            using (var objectXml = new StringReader(e))
            {
                xmlMail = mailSerializer.Deserialize(objectXml) as MailXML;
            }
            prov_idf = string.Concat(xmlMail.Server, xmlMail.Port.ToString(), xmlMail.User);
            // When the joined text equals this fixed value, the request's ServerKey is used as the
            // cache key instead.
            if (string.Equals(prov_idf, StringTable.bai(7958)))
            {
                prov_idf = xmlMail.ServerKey;
            }

            // On a miss, provider stays null and a new worker is created and cached for the next
            // request with the same key.
            htProviders.TryGetValue(prov_idf, out provider);

            if (provider == null)
            {
                provider = new MailWorker();

                Global.WriteLog(string.Format(StringTable.bai(7956), prov_idf));

                if (!htProviders.ContainsKey(prov_idf))
                {
                    Global.WriteLog(string.Format(StringTable.bai(7413), prov_idf));
                    htProviders.Add(prov_idf, provider);
                }
            }

            // Each function name is compared in turn, and a name that matches none falls through
            // to an empty reply.
            if (string.Equals(xmlMail.FKTName, StringTable.bai(7390)))
            {
                provider.Enqueue(xmlMail);
                // The configuration flag decides whether the reply carries a looked-up code or -1.
                if (Global.Cfg.OldMailReturnCode)
                {
                    return Global.GetResponseXML(ArrayLookup.GetInt(90), StringTable.bai(7381));
                }

                return Global.GetResponseXML(-1, StringTable.bai(7381));
            }

            if (string.Equals(xmlMail.FKTName, StringTable.bai(7342)))
            {
                return Global.GetResponseXML(provider.ReceiveMail(xmlMail), "");
            }

            if (string.Equals(xmlMail.FKTName, StringTable.bai(7331)))
            {
                string mailText = provider.GetUnreadMail(xmlMail);
                // When no unread mail is found, a -1 result is returned.
                if (string.IsNullOrEmpty(mailText))
                {
                    return Global.GetResponseXML(-1, StringTable.bai(7346));
                }

                return mailText;
            }

            if (string.Equals(xmlMail.FKTName, StringTable.bai(7303)))
            {
                return Global.GetResponseXML(provider.MarkAsRead(xmlMail), "");
            }

            if (string.Equals(xmlMail.FKTName, StringTable.bai(7321)))
            {
                // The count comes back as the worker's own string, without the response wrapper.
                return provider.GetUnreadCount(xmlMail);
            }

            return "";
        }

        if (e.IndexOf(StringTable.bai(7267)) > -1)
        {
            if (voiceman == null)
            {
                voiceman = new VoiceManFaxProv();
            }
            // The request is read first, then its own number gets the line access and the
            // number correction.
            VoiceManFAX voiceManFax = new VoiceManFAX();
            XmlSerializer voiceManSerializer = new XmlSerializer(voiceManFax.GetType());
            using (var objectXml = new StringReader(e))
            {
                voiceManFax = voiceManSerializer.Deserialize(objectXml) as VoiceManFAX;
            }
            // Line access is worked out from the whole request, and its result then goes through
            // number correction.
            voiceManFax.To = Global.CheckLineAccess(voiceManFax);
            voiceManFax.To = Global.CorrectNumber(voiceManFax.To);
            voiceman.Add(voiceManFax);
            return "";
        }

        // A string with no known marker gets an empty reply.
        if (e.IndexOf(StringTable.bai(7247)) <= -1)
        {
            return "";
        }

        if (Page_server == null)
        {
            Page_server = new SMPPProv();
        }

        SMPPXML sMPPXML = new SMPPXML();
        XmlSerializer sMPPXMLSerializer = new XmlSerializer(sMPPXML.GetType());
        // Any exception while reading, correcting or queuing is logged and an empty string is
        // returned, the same reply as on success.
        using (var objectXml = new StringReader(e))
        {
            try
            {
                sMPPXML = sMPPXMLSerializer.Deserialize(objectXml) as SMPPXML;
                sMPPXML.Destination = Global.CorrectNumber(sMPPXML.Destination);
                sMPPXML.Source = Global.CorrectNumber(sMPPXML.Source);
                Page_server.Add(sMPPXML);
                // The call result goes back to the page server only while the provider reports a
                // connection, and the GUID text is upper-cased first.
                if (Page_server.IsConnected)
                {
                    Global.SendCallResultToPageServer(sMPPXML.PageServerPort, sMPPXML.GUID.ToString(StringTable.bai(7238)).ToUpper(), StringTable.bai(7236), ArrayLookup.GetInt(3));
                }
            }
            catch (Exception ex)
            {
                Global.WriteException(StringTable.bai(7260), ex);
                return "";
            }
        }
        return "";
    }
}
