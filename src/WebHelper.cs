/*
 * Requests a URL and reports whether the response contains a marker string, and inserts a mail
 * record into a database through Alarm.DBManager. TryFetch passes the URL through UnescapeText
 * before requesting it. SaveRecord passes each text field through EscapeValue before formatting it
 * into a command. Failures are logged and returned as false rather than thrown.
 */
using System;
using Alarm;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

static class WebHelper
{
    public static bool TryFetch(string _URL)
    {
        return CheckUrl(_URL);
    }

    public static string UnescapeText(string _Encoded)
    {
        Encoding encoding = Encoding.GetEncoding(StringTable.bai(7613));
        // Element 0 is kept verbatim and only the parts after it are decoded. For example, an
        // input that splits into three parts keeps the first part as-is and decodes the other two.
        string[] values = _Encoded.Split(new char[] { (char)ArrayLookup.GetInt(98) });
        for (int i = 1; i < values.Length; i++)
        {
            // HTML entities are decoded before URL decoding, so percent escapes written as
            // entities still get URL-decoded. The replacements that follow run in order, and a
            // later one can act on text produced by an earlier one.
            values[i] = HttpUtility.HtmlDecode(values[i]);
            values[i] = HttpUtility.UrlDecode(values[i], encoding);
            values[i] = values[i].Replace((char)ArrayLookup.GetInt(99), (char)ArrayLookup.GetInt(54));
            values[i] = values[i].Replace(StringTable.bai(5019), StringTable.bai(6413));
            values[i] = values[i].Replace(StringTable.bai(6462), StringTable.bai(6413));
            values[i] = values[i].Replace(StringTable.bai(4993), StringTable.bai(5021));
            values[i] = values[i].Replace(StringTable.bai(6502), StringTable.bai(6496));
            values[i] = values[i].Replace(StringTable.bai(6526), StringTable.bai(6512));
            values[i] = values[i].Replace(StringTable.bai(6420), StringTable.bai(4995));
            values[i] = values[i].Replace(StringTable.bai(6474), StringTable.bai(6446));
        }
        return string.Join(StringTable.bai(4991), values);
    }

    private static bool CheckUrl(string _URL)
    {
        bool ret = false;
        try
        {
            // A null URL makes Split throw, which the catch below turns into false.
            _URL = UnescapeText(_URL);
            Global.WriteLog(StringTable.bai(4910) + _URL);
            WebRequest objRequest = WebRequest.Create(new Uri(_URL, true));
            objRequest.Timeout = ArrayLookup.GetInt(100);
            using (WebResponse objResponse = objRequest.GetResponse())
            {
                Stream objStream = objResponse.GetResponseStream();
                byte[] buffer = new byte[ArrayLookup.GetInt(81)];
                int n = 0, read;
                // Read can return fewer bytes than requested. The loop keeps reading until the
                // buffer is full or the stream ends, so only the first buffer-length bytes are
                // inspected.
                while (n < buffer.Length && (read = objStream.Read(buffer, n, buffer.Length - n)) > 0)
                    n += read;
                // ASCII decoding turns non-ASCII bytes into '?', so the marker is only found when
                // it is plain ASCII.
                string strTemp = System.Text.ASCIIEncoding.ASCII.GetString(buffer, 0, n);
                if (strTemp.IndexOf(StringTable.bai(4918)) > -1)
                {
                    Global.WriteLog(StringTable.bai(4864) + _URL);
                    Global.WriteLog(StringTable.bai(4873) + strTemp);
                    ret = true;
                }
                else
                {
                    Global.WriteLog(StringTable.bai(4332) + strTemp);
                    Global.WriteLog(StringTable.bai(4342));
                    ret = false;
                }
            }
        }
        catch (Exception ex)
        {
            // This catch covers malformed URIs, timeouts and HTTP error statuses, which
            // GetResponse raises as WebException.
            Global.WriteException(StringTable.bai(4271), ex);
            Global.WriteLog(StringTable.bai(4256) + _URL);
            ret = false;
        }

        return ret;
    }

    public static bool SaveRecord(string server, string senderMail, string subject, string attachmentFile, string body)
    {
        string cmd = null;
        try
        {
            string escapedSubject = EscapeValue(subject);
            Alarm.DBManager dbManager = new Alarm.DBManager(StringTable.bai(3854) + server, ArrayLookup.GetInt(73), false);
            // string.Format renders a null argument, such as EscapeValue's result for a null
            // field, as empty text. The fourth slot is always empty, and the fifth and sixth get
            // the same lookup number.
            cmd = string.Format(StringTable.bai(3847), EscapeValue(senderMail), escapedSubject, EscapeValue(body), "", EscapeValue(attachmentFile), ArrayLookup.GetInt(15), ArrayLookup.GetInt(15), StringTable.bai(3552));
            Global.WriteLog(StringTable.bai(4247) + cmd);
            // The returned scalar is ignored, so success only means that no exception was thrown.
            dbManager.ExecuteScalar(cmd);
            return true;
        }
        catch (Exception ex)
        {
            Global.WriteException(StringTable.bai(1679), ex);
            return false;
        }
    }

    private static string EscapeValue(string value)
    {
        // Null passes through unchanged, so the later Format call prints it as empty text.
        if (value == null)
        {
            return null;
        }
        // Two different source strings map to the same replacement, and the three Replace calls
        // apply left to right.
        return value.Replace(StringTable.bai(3529), StringTable.bai(3453)).Replace(StringTable.bai(3450), StringTable.bai(3453)).Replace(StringTable.bai(1709), StringTable.bai(1713));
    }
}
