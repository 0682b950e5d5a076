// Stand-in for the page server (a host program, not part of this service): listens on the page
// control port and prints every PageCmd line it receives, e.g. the SetCallResult reports.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class PageServer
{
    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 4567;
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("Page server listening on 127.0.0.1:" + port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.GetEncoding(1252)))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                    Console.WriteLine(line);
            }
        }
        client.Close();
    }
}
