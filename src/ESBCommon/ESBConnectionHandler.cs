using System;
using System.Collections.Generic;
using log4net;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Bravilio.ixreRio.ESBCommon {
    /// <summary>
    /// A connection to the RabbitMQ broker: it consumes one queue, bound to one exchange with the
    /// queue's name as routing key, hands each delivery to a processor, and publishes messages.
    /// </summary>
    public class ESBConnectionHandler {

        private static readonly ILog logger = LogManager.GetLogger(typeof(ESBConnectionHandler));

        private IMessageProcessor processor;
        private Dictionary<string, string> args;
        private IConnection connection;
        private IModel channel;
        /// <summary>
        /// Publishing has its own channel: a publish to an exchange that does not exist makes the
        /// broker close the channel, and the consuming channel must stay open.
        /// </summary>
        private IModel publishChannel;

        public ESBConnectionHandler(IMessageProcessor processor, Dictionary<string, string> args) {
            this.processor = processor;
            this.args = args;
        }

        public void initialize() {
            ConnectionFactory factory = new ConnectionFactory();
            factory.HostName = this.args["BROKER_ADDRESS"];
            string value;
            if (this.args.TryGetValue("BROKER_PORT", out value) && !String.IsNullOrEmpty(value)) {
                factory.Port = Convert.ToInt32(value);
            }
            if (this.args.TryGetValue("USERNAME", out value)) {
                factory.UserName = value;
            }
            // Only the NONE encoding is supported: AT_0 and AT_1 hide the password, and this
            // handler has no decoder for them, so the password goes on as written.
            if (this.args.TryGetValue("PASSWORD", out value)) {
                factory.Password = value;
            }
            if (this.args.TryGetValue("PASSWORD_ENCODING", out value) && !"NONE".Equals(value)) {
                logger.Warn("Password encoding " + value + " is not supported; the password is used as written.");
            }

            string exchange = this.args["EXCHANGE"];
            string queue = this.args["QUEUE"];

            this.connection = factory.CreateConnection();
            this.channel = this.connection.CreateModel();
            this.channel.ExchangeDeclare(exchange, ExchangeType.Direct, false, Convert.ToBoolean(this.args["EXCHANGE_AUTO_DELETE"]), null);
            this.channel.QueueDeclare(queue, false, false, true, null);
            this.channel.QueueBind(queue, exchange, queue);

            EventingBasicConsumer consumer = new EventingBasicConsumer(this.channel);
            consumer.Received += (sender, ea) => {
                this.processor.processMessage(new ESBDeliveryEventArgs(ea.Body.ToArray(), new ESBEventProperties(ea.BasicProperties)));
            };
            this.channel.BasicConsume(queue, true, consumer);
            logger.Debug("Consuming " + queue + " bound to " + exchange + ".");
        }

        public void publish(string exchange, string route, string replyTo, string correlationId, IDictionary<string, object> properties, byte[] body) {
            lock (this) {
                try {
                    if (null == this.publishChannel || this.publishChannel.IsClosed) {
                        this.publishChannel = this.connection.CreateModel();
                    }
                    IBasicProperties basicProperties = this.publishChannel.CreateBasicProperties();
                    basicProperties.ReplyTo = replyTo;
                    basicProperties.CorrelationId = correlationId;
                    basicProperties.Headers = properties;
                    this.publishChannel.BasicPublish(exchange, route, basicProperties, body);
                }
                catch (Exception e) {
                    logger.Warn("Exception publishing to " + exchange + " with route " + route + ".", e);
                }
            }
        }

        public void terminate() {
            if (null != this.connection) {
                this.connection.Close();
                this.connection = null;
            }
        }

        private class ESBEventProperties : IESBEventProperties {

            private IBasicProperties properties;

            public ESBEventProperties(IBasicProperties properties) {
                this.properties = properties;
            }

            public string CorrelationId {
                get {
                    return this.properties.CorrelationId;
                }
            }
        }
    }
}
