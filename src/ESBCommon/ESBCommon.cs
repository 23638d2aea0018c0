using System;

namespace Bravilio.ixreRio.ESBCommon {

    /// <summary>
    /// Receives each message that an ESBConnectionHandler takes from its queue.
    /// </summary>
    public interface IMessageProcessor {

        void processMessage(ESBDeliveryEventArgs ea);
    }

    /// <summary>
    /// The properties a message was delivered with.
    /// </summary>
    public interface IESBEventProperties {

        string CorrelationId { get; }
    }

    public class ESBDeliveryEventArgs : EventArgs {

        private byte[] body;

        private IESBEventProperties basicProperties;

        public ESBDeliveryEventArgs(byte[] body, IESBEventProperties basicProperties) {
            this.body = body;
            this.basicProperties = basicProperties;
        }

        public byte[] Body {
            get {
                return this.body;
            }
        }

        public IESBEventProperties BasicProperties {
            get {
                return this.basicProperties;
            }
        }
    }

    public static class GlobalNames {

        public const string COMPONENT_NAME_RESOURCE_AGENT = "ResourceAgent";
    }

    public static class ESBCommonUtility {

        /// <summary>
        /// The line a component logs at start to say what it is and which broker it uses.
        /// </summary>
        public static string generateConfigurationLog(string component, string version, string address, string port) {
            return String.Format("{0} version {1} configured for the broker at {2}:{3}.", component, version, address, port);
        }
    }
}
