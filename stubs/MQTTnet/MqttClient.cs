// Stand-in for the MQTTnet 3.x library (not available here): the MQTT client PORTechModem uses,
// a small MQTT 3.1.1 client over TCP, optionally TLS. It connects with client id, credentials
// and clean-session flag, subscribes (QoS 0), publishes at QoS 0 or 1 with the retain flag,
// hands received publishes to its handler, reports a lost connection to its disconnected handler
// and sends PINGREQ when it has been quiet for half the keep-alive period.
// The one-argument calls are instance methods here, so callers need no using directive.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Options;
using MQTTnet.Protocol;

namespace MQTTnet.Client
{
    public interface IMqttClient : IDisposable
    {
        bool IsConnected { get; }
        Task ConnectAsync(IMqttClientOptions options);
        Task SubscribeAsync(string topic);
        Task PublishAsync(MqttApplicationMessage message);
    }

    public class MqttClient : IMqttClient
    {
        private const byte Connect = 1, ConnAck = 2, Publish = 3, PubAck = 4, Subscribe = 8, SubAck = 9, PingReq = 12, PingResp = 13;

        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        private readonly Dictionary<ushort, TaskCompletionSource<byte[]>> _pending = new Dictionary<ushort, TaskCompletionSource<byte[]>>();
        private IMqttClientOptions _options;
        private TcpClient _tcp;
        private Stream _stream;
        private Timer _keepAliveTimer;
        private DateTime _lastSent;
        private ushort _lastPacketId;
        private volatile bool _connected;
        private volatile bool _disposed;
        private Func<MqttApplicationMessageReceivedEventArgs, Task> _receivedHandler;
        private Func<MqttClientDisconnectedEventArgs, Task> _disconnectedHandler;

        public bool IsConnected
        {
            get { return _connected; }
        }

        public IMqttClient UseApplicationMessageReceivedHandler(Func<MqttApplicationMessageReceivedEventArgs, Task> handler)
        {
            _receivedHandler = handler;
            return this;
        }

        public IMqttClient UseDisconnectedHandler(Func<MqttClientDisconnectedEventArgs, Task> handler)
        {
            _disconnectedHandler = handler;
            return this;
        }

        public async Task ConnectAsync(IMqttClientOptions options)
        {
            if (_connected)
            {
                throw new InvalidOperationException("The MQTT client is already connected.");
            }
            _options = options;
            _tcp = new TcpClient();
            try
            {
                await WithTimeout(_tcp.ConnectAsync(options.Server, options.Port), "connect");
                _stream = _tcp.GetStream();
                if (options.UseTls)
                {
                    var ssl = new SslStream(_stream, false);
                    await WithTimeout(ssl.AuthenticateAsClientAsync(options.Server), "TLS handshake");
                    _stream = ssl;
                }

                await WriteAsync(BuildConnect(options));
                var reply = await WithTimeout(ReadPacketAsync(), "CONNACK");
                if (reply.Header >> 4 != ConnAck || reply.Body.Length < 2)
                {
                    throw new IOException("The MQTT server did not answer CONNECT with CONNACK.");
                }
                if (reply.Body[1] != 0)
                {
                    throw new IOException("The MQTT server refused the connection, return code " + reply.Body[1] + ".");
                }
            }
            catch
            {
                // A failed connect here only closes the socket and rethrows; MQTTnet 3.x also
                // calls the disconnected handler, with ClientWasConnected false, which this stub
                // never does for a connect that fails.
                _tcp.Close();
                throw;
            }

            _connected = true;
            _ = Task.Run(() => ReadLoopAsync());
            TimeSpan tick = TimeSpan.FromTicks(options.KeepAlivePeriod.Ticks / 2);
            if (tick > TimeSpan.Zero)
            {
                _keepAliveTimer = new Timer(OnKeepAlive, null, tick, tick);
            }
        }

        public async Task SubscribeAsync(string topic)
        {
            ushort id = NextPacketId();
            byte[] body = Concat(UInt16(id), String(topic), new[] { (byte)MqttQualityOfServiceLevel.AtMostOnce });
            byte[] ack = await SendAndWaitAsync(id, Packet((Subscribe << 4) | 0x02, body));
            // A refused subscription (return code 0x80) throws an IOException here, whereas
            // MQTTnet 3.x reports the refusal in the result codes of the subscribe result it
            // returns.
            if (ack.Length < 3 || ack[2] == 0x80)
            {
                throw new IOException("The MQTT server refused the subscription to " + topic + ".");
            }
        }

        public async Task PublishAsync(MqttApplicationMessage message)
        {
            int qos = (int)message.QualityOfServiceLevel;
            // QoS 2 (ExactlyOnce) is refused with NotSupportedException in this stub, while
            // MQTTnet 3.x publishes at QoS 2 as well.
            if (qos > 1)
            {
                throw new NotSupportedException("Only QoS 0 and 1 are supported.");
            }
            int header = (Publish << 4) | (qos << 1) | (message.Retain ? 1 : 0);
            byte[] payload = message.Payload ?? new byte[0];
            if (qos == 0)
            {
                await WriteAsync(Packet(header, Concat(String(message.Topic), payload)));
                return;
            }
            ushort id = NextPacketId();
            await SendAndWaitAsync(id, Packet(header, Concat(String(message.Topic), UInt16(id), payload)));
        }

        public void Dispose()
        {
            _disposed = true;
            Close();
        }

        private async Task ReadLoopAsync()
        {
            Exception error = null;
            try
            {
                while (true)
                {
                    var packet = await ReadPacketAsync();
                    switch (packet.Header >> 4)
                    {
                        case Publish:
                            await OnPublishAsync(packet.Header, packet.Body);
                            break;
                        case PubAck:
                        case SubAck:
                            Complete((ushort)(packet.Body[0] << 8 | packet.Body[1]), packet.Body);
                            break;
                        case PingResp:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            Close();
            if (!_disposed && _disconnectedHandler != null)
            {
                await _disconnectedHandler(new MqttClientDisconnectedEventArgs(true, error));
            }
        }

        private async Task OnPublishAsync(byte header, byte[] body)
        {
            int qos = (header >> 1) & 3;
            int topicLength = body[0] << 8 | body[1];
            int pos = 2 + topicLength;
            if (qos > 0)
            {
                // The subscription is at QoS 0, so the server only sends QoS 0; a QoS 1 publish is acknowledged anyway.
                if (qos == 1)
                {
                    await WriteAsync(Packet(PubAck << 4, new[] { body[pos], body[pos + 1] }));
                }
                pos += 2;
            }
            var message = new MqttApplicationMessage
            {
                Topic = Encoding.UTF8.GetString(body, 2, topicLength),
                Payload = new byte[body.Length - pos],
                QualityOfServiceLevel = (MqttQualityOfServiceLevel)qos,
                Retain = (header & 1) != 0
            };
            Buffer.BlockCopy(body, pos, message.Payload, 0, message.Payload.Length);

            var handler = _receivedHandler;
            if (handler != null)
            {
                // Run apart from the reader, so a handler that publishes can still get its PUBACK.
                var args = new MqttApplicationMessageReceivedEventArgs(message);
                _ = Task.Run(() => handler(args));
            }
        }

        private void OnKeepAlive(object state)
        {
            if (_connected && DateTime.UtcNow - _lastSent >= TimeSpan.FromTicks(_options.KeepAlivePeriod.Ticks / 2))
            {
                WriteAsync(Packet(PingReq << 4, new byte[0])).ContinueWith(t => Close(), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        private async Task<byte[]> SendAndWaitAsync(ushort id, byte[] packet)
        {
            var done = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_pending)
            {
                _pending[id] = done;
            }
            try
            {
                await WriteAsync(packet);
                return await WithTimeout(done.Task, "acknowledgement");
            }
            finally
            {
                lock (_pending)
                {
                    _pending.Remove(id);
                }
            }
        }

        private void Complete(ushort id, byte[] body)
        {
            TaskCompletionSource<byte[]> done;
            lock (_pending)
            {
                _pending.TryGetValue(id, out done);
            }
            done?.TrySetResult(body);
        }

        private void Close()
        {
            _connected = false;
            _keepAliveTimer?.Dispose();
            _tcp?.Close();
            lock (_pending)
            {
                foreach (var done in _pending.Values)
                {
                    done.TrySetException(new IOException("The MQTT connection is closed."));
                }
            }
        }

        private async Task WithTimeout(Task task, string what)
        {
            if (await Task.WhenAny(task, Task.Delay(_options.CommunicationTimeout)) != task)
            {
                throw new TimeoutException("MQTT " + what + " timed out.");
            }
            await task;
        }

        private async Task<T> WithTimeout<T>(Task<T> task, string what)
        {
            await WithTimeout((Task)task, what);
            return task.Result;
        }

        private ushort NextPacketId()
        {
            lock (_pending)
            {
                _lastPacketId = (ushort)(_lastPacketId == ushort.MaxValue ? 1 : _lastPacketId + 1);
                return _lastPacketId;
            }
        }

        private async Task WriteAsync(byte[] packet)
        {
            Stream stream = _stream;
            if (stream == null)
            {
                throw new InvalidOperationException("The MQTT client is not connected.");
            }
            await _writeLock.WaitAsync();
            try
            {
                await stream.WriteAsync(packet, 0, packet.Length);
                await stream.FlushAsync();
                _lastSent = DateTime.UtcNow;
            }
            finally
            {
                _writeLock.Release();
            }
        }

        private async Task<(byte Header, byte[] Body)> ReadPacketAsync()
        {
            byte header = (await ReadExactAsync(1))[0];
            int length = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = (await ReadExactAsync(1))[0];
                length |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    break;
                }
            }
            return (header, await ReadExactAsync(length));
        }

        private async Task<byte[]> ReadExactAsync(int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int n = await _stream.ReadAsync(buffer, done, count - done);
                if (n == 0)
                {
                    throw new EndOfStreamException("The MQTT server closed the connection.");
                }
                done += n;
            }
            return buffer;
        }

        private static byte[] BuildConnect(IMqttClientOptions options)
        {
            int flags = options.CleanSession ? 0x02 : 0;
            var payload = new List<byte[]> { String(options.ClientId) };
            if (options.UserName != null)
            {
                flags |= 0x80;
                payload.Add(String(options.UserName));
                if (options.Password != null)
                {
                    flags |= 0x40;
                    payload.Add(String(options.Password));
                }
            }
            byte[] header = Concat(String("MQTT"), new byte[] { 4, (byte)flags }, UInt16((ushort)options.KeepAlivePeriod.TotalSeconds));
            payload.Insert(0, header);
            return Packet(Connect << 4, Concat(payload.ToArray()));
        }

        private static byte[] Packet(int header, byte[] body)
        {
            var packet = new List<byte> { (byte)header };
            int length = body.Length;
            do
            {
                byte b = (byte)(length % 128);
                length /= 128;
                packet.Add(length > 0 ? (byte)(b | 0x80) : b);
            }
            while (length > 0);
            packet.AddRange(body);
            return packet.ToArray();
        }

        private static byte[] String(string value)
        {
            byte[] text = Encoding.UTF8.GetBytes(value ?? "");
            return Concat(UInt16((ushort)text.Length), text);
        }

        private static byte[] UInt16(ushort value)
        {
            return new[] { (byte)(value >> 8), (byte)value };
        }

        private static byte[] Concat(params byte[][] parts)
        {
            var all = new List<byte>();
            foreach (byte[] part in parts)
            {
                all.AddRange(part);
            }
            return all.ToArray();
        }
    }
}
