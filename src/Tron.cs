/*
 * Sends trace lines to a local named-pipe trace service, but only when the mask the service
 * reports has one particular bit set. A second helper appends timestamped lines to a file. Every
 * pipe or file error is swallowed, so tracing never throws into callers.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

internal static class Tron
{
    /// <summary>
    /// Each message costs two pipe connections, one for the mask and one for the text, each waiting
    /// at most 25 ms to connect.
    /// </summary>
    public static void WriteToTron(string text)
    {
        try
        {
            if ((GetTronMask() & 0x80000u) == 0u)
            {
                return;
            }
            text = "MailLib: " + text + "\n";
            using (NamedPipeClientStream npc = new NamedPipeClientStream(".", "melnotix.TRON4", PipeDirection.InOut))
            {
                npc.Connect(25);
                if (npc.IsConnected && npc.CanWrite)
                {
                    byte[] bytText = Encoding.ASCII.GetBytes(text);
                    npc.Write(bytText, 0, bytText.Length);
                    npc.Close();
                }
            }

        }
        catch (Exception)
        {
            return;
        }
    }
    /// <summary>
    /// Requests the mask by writing a single byte 2, waits 10 ms and reads up to 8 bytes; the first
    /// four become the mask in machine byte order. No service, a short reply or any error gives 0,
    /// which turns WriteToTron off.
    /// </summary>
    public static uint GetTronMask()
    {
        try
        {
            uint mask = 0;
            using (NamedPipeClientStream npc = new NamedPipeClientStream(".", "melnotix.TRON4", PipeDirection.InOut))
            {
                npc.Connect(25);
                if (npc.IsConnected && npc.CanWrite)
                {
                    byte[] rxb = new byte[8];
                    byte[] bytText = { 2 };
                    npc.Write(bytText, 0, 1);
                    Thread.Sleep(10);
                    int n = npc.Read(rxb, 0, 8);
                    if (n >= 4)
                        mask = BitConverter.ToUInt32(rxb, 0);
                }
            }
            return mask;
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
internal static class TronHelper
{
    public static void WriteToFile(string text, string path)
    {
        try
        {
            // Prefixes each line with a local timestamp that includes milliseconds.
            text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ": " + text + "\n";
            System.IO.File.AppendAllText(path, text);
        }
        catch (Exception)
        {
            return;
        }
    }
}
