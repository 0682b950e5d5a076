using System;
using Helper;
using Evrito.SMS;

/// <summary>
/// Sends SMS through the send page of a GoIP gateway's web server.
/// </summary>
static class GoIPSend
{
    private static string m_IP;
    private static string m_User;
    private static string m_Password;
    private static int m_Line;
    private static FileDebug m_Log;

    public static void Init(string ip, string user, string password, int timeout, int line, ref FileDebug log)
    {
        m_IP = ip;
        m_User = user;
        m_Password = password;
        m_Line = line;
        m_Log = log;
    }

    /// <summary>
    /// A line of 0 sends on the line given to Init.
    /// </summary>
    public static bool SendSMS(SMSMessage msg, int line)
    {
        string url = string.Format("http://{0}/default/en_US/send.html?u={1}&p={2}&l={3}&n={4}&m={5}",
            m_IP, Uri.EscapeDataString(m_User), Uri.EscapeDataString(m_Password), line > 0 ? line : m_Line,
            Uri.EscapeDataString(msg.Number), Uri.EscapeDataString(msg.Message));
        m_Log.WriteLine("GoIP send to " + msg.Number);
        return WebHelper.TryFetch(url);
    }
}
