// Stand-in for the MQTTnet 3.x library (not available here): the factory, the application
// message, its builder and the quality-of-service levels, as PORTechModem uses them.
using System.Text;
using MQTTnet.Client;
using MQTTnet.Protocol;

namespace MQTTnet.Protocol
{
    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce = 0,
        AtLeastOnce = 1,
        ExactlyOnce = 2
    }
}

namespace MQTTnet
{
    public class MqttFactory
    {
        public IMqttClient CreateMqttClient()
        {
            return new MqttClient();
        }
    }

    public class MqttApplicationMessage
    {
        public string Topic { get; set; }
        public byte[] Payload { get; set; }
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
        public bool Retain { get; set; }
    }

    public class MqttApplicationMessageBuilder
    {
        private readonly MqttApplicationMessage _message = new MqttApplicationMessage { Payload = new byte[0] };

        public MqttApplicationMessageBuilder WithTopic(string topic)
        {
            _message.Topic = topic;
            return this;
        }

        public MqttApplicationMessageBuilder WithPayload(string payload)
        {
            _message.Payload = payload == null ? new byte[0] : Encoding.UTF8.GetBytes(payload);
            return this;
        }

        public MqttApplicationMessageBuilder WithQualityOfServiceLevel(MqttQualityOfServiceLevel level)
        {
            _message.QualityOfServiceLevel = level;
            return this;
        }

        public MqttApplicationMessageBuilder WithRetainFlag(bool value)
        {
            _message.Retain = value;
            return this;
        }

        public MqttApplicationMessage Build()
        {
            // Every Build call returns the same message object that the builder keeps editing,
            // whereas MQTTnet 3.x creates a new message on each Build.
            return _message;
        }
    }

    public class MqttApplicationMessageReceivedEventArgs
    {
        public MqttApplicationMessageReceivedEventArgs(MqttApplicationMessage message)
        {
            ApplicationMessage = message;
        }

        public MqttApplicationMessage ApplicationMessage { get; }
    }
}
