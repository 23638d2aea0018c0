using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Bravilio.ixreRio.SystemAgent;

namespace Bravilio.ixreRio.Admin.Message {
    /// <summary>
    /// Creates the messages a component sends, with its identifier as their source, and converts
    /// messages to and from the XML text that travels over pipes and as bus bodies.
    /// </summary>
    public class MessageUtility {

        private readonly XmlSerializer serializer = new XmlSerializer(typeof(BravilioAdminMessage));

        private string parentID;

        public MessageUtility(string parentID) {
            this.parentID = parentID;
        }

        /// <summary>
        /// Gives back the concrete message class named by the root's xsi:type; text that is not a
        /// message throws InvalidOperationException.
        /// </summary>
        public BravilioAdminMessage decode(string message) {
            return (BravilioAdminMessage)this.serializer.Deserialize(new StringReader(message));
        }

        /// <summary>
        /// The text carries no XML declaration, so it reads the same as a string or as UTF-8 bytes.
        /// </summary>
        public string encode(BravilioAdminMessage message) {
            StringWriter sw = new StringWriter();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            using (XmlWriter writer = XmlWriter.Create(sw, settings)) {
                this.serializer.Serialize(writer, message);
            }
            return sw.ToString();
        }

        public byte[] encodeBytes(BravilioAdminMessage message) {
            return Encoding.UTF8.GetBytes(this.encode(message));
        }

        public BravilioAdminMessage createAgentStatusMessage(string version, Heartbeat heartbeat,
                ConfiguredResource[] configuredResources, ResourceStatus[] resourceStatuses,
                ConfiguredService[] configuredServices, ServiceStatus[] serviceStatuses) {

            AgentStatusMessage message = new AgentStatusMessage();
            message.Metadata = this.createMetadata(MessageType.AGENT_STATUS_MESSAGE);
            message.version = version;
            message.Heartbeat = heartbeat;
            message.ConfiguredResources = configuredResources;
            message.ResourceStatuses = resourceStatuses;
            message.ConfiguredServices = configuredServices;
            message.ServiceStatuses = serviceStatuses;
            return message;
        }

        public BravilioAdminMessage createAgentRegistrationMessage(string pipeName) {

            AgentRegistrationMessage message = new AgentRegistrationMessage();
            message.Metadata = this.createMetadata(MessageType.AGENT_REGISTRATION_MESSAGE);
            message.pipeName = pipeName;
            return message;
        }

        private Metadata createMetadata(MessageType type) {
            Metadata metadata = new Metadata();
            metadata.MessageType = type.ToString();
            metadata.source = this.parentID;
            return metadata;
        }
    }
}
