using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ProviderDispatcher.Tests
{
    /// <summary>
    /// The service as the program starts it (SocketDispatch, with the settings file beside the
    /// program) and the page server stand-in on the page control port, shared by all tests.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public StandIn PageServer;
        internal readonly SocketDispatch Dispatch;

        public ServiceFixture()
        {
            PageServer = new StandIn("PageServer", "4567");
            Dispatch = new SocketDispatch();
            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>Sends text to a TCP port on this machine and returns the first reply.</summary>
        public static string Exchange(int port, string text, bool waitForReply = true)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                client.ReceiveTimeout = 20000;
                NetworkStream stream = client.GetStream();
                byte[] data = Encoding.UTF8.GetBytes(text);
                stream.Write(data, 0, data.Length);
                if (!waitForReply)
                    return null;
                byte[] buffer = new byte[65536];
                int read;
                try { read = stream.Read(buffer, 0, buffer.Length); }
                catch (IOException) { read = 0; }
                return Encoding.UTF8.GetString(buffer, 0, read);
            }
        }

        /// <summary>The text of the service's log so far.</summary>
        public static string Log()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", DateTime.Now.ToString("yyyy-MM-dd") + "_SocketDispatch.log");
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream, Encoding.Default).ReadToEnd();
        }

        public void Dispose()
        {
            Dispatch.Stop();
            PageServer.Dispose();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
