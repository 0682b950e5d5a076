// Stand-in for the MQTTnet 3.x library (not available here): the client options and their
// builder, and the disconnected event, as PORTechModem uses them.
using System;

namespace MQTTnet.Client.Options
{
    public interface IMqttClientOptions
    {
        string ClientId { get; }
        string Server { get; }
        int Port { get; }
        bool UseTls { get; }
        string UserName { get; }
        string Password { get; }
        TimeSpan CommunicationTimeout { get; }
        bool CleanSession { get; }
        TimeSpan KeepAlivePeriod { get; }
    }

    public class MqttClientOptions : IMqttClientOptions
    {
        public string ClientId { get; set; } = Guid.NewGuid().ToString("N");
        public string Server { get; set; }
        public int Port { get; set; } = 1883;
        public bool UseTls { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public TimeSpan CommunicationTimeout { get; set; } = TimeSpan.FromSeconds(10);
        public bool CleanSession { get; set; } = true;
        public TimeSpan KeepAlivePeriod { get; set; } = TimeSpan.FromSeconds(15);
    }

    public class MqttClientOptionsBuilder
    {
        private readonly MqttClientOptions _options = new MqttClientOptions();

        public MqttClientOptionsBuilder WithClientId(string clientId)
        {
            _options.ClientId = clientId;
            return this;
        }

        public MqttClientOptionsBuilder WithTcpServer(string server, int port)
        {
            _options.Server = server;
            _options.Port = port;
            return this;
        }

        public MqttClientOptionsBuilder WithTls()
        {
            _options.UseTls = true;
            return this;
        }

        public MqttClientOptionsBuilder WithCredentials(string userName, string password)
        {
            _options.UserName = userName;
            _options.Password = password;
            return this;
        }

        public MqttClientOptionsBuilder WithCommunicationTimeout(TimeSpan timeout)
        {
            _options.CommunicationTimeout = timeout;
            return this;
        }

        public MqttClientOptionsBuilder WithCleanSession(bool value)
        {
            _options.CleanSession = value;
            return this;
        }

        public IMqttClientOptions Build()
        {
            // This stub does not check that a server was set, so Build succeeds without
            // WithTcpServer; MQTTnet 3.x throws an InvalidOperationException when no channel is
            // set.
            return _options;
        }
    }
}

namespace MQTTnet.Client.Disconnecting
{
    public class MqttClientDisconnectedEventArgs
    {
        public MqttClientDisconnectedEventArgs(bool clientWasConnected, Exception exception)
        {
            ClientWasConnected = clientWasConnected;
            Exception = exception;
        }

        public bool ClientWasConnected { get; }
        public Exception Exception { get; }
    }
}
