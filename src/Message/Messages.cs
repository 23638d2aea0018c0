using System;
using System.Xml.Serialization;
using Bravilio.ixreRio.SystemAgent;

namespace Bravilio.ixreRio.Admin.Message {

    /// <summary>
    /// The kinds of message that travel between the agent, its children and the controller. The
    /// name goes into Metadata.MessageType as text.
    /// </summary>
    public enum MessageType {
        CancelResource,
        CancelService,
        RESOURCE_STATUS_MESSAGE,
        SERVICE_STATUS_MESSAGE,
        AGENT_STATUS_MESSAGE,
        AGENT_REGISTRATION_MESSAGE,
    }

    /// <summary>
    /// The health a resource or service reports; a healthy child reports RESOURCE_NORMAL.
    /// </summary>
    public enum HealthCode {
        RESOURCE_NORMAL,
        RESOURCE_ABNORMAL,
        RESOURCE_NOT_RUNNING,
    }

    public class Metadata {

        public string MessageType { get; set; }

        /// <summary>
        /// The sender, in the form "type:...", for example "db:42" or the agent's identifier.
        /// </summary>
        public string source { get; set; }
    }

    /// <summary>
    /// The base of every message. The concrete class travels as xsi:type on the root element, so
    /// decoding gives back the class that was encoded.
    /// </summary>
    [XmlInclude(typeof(TerminateProcessMessage))]
    [XmlInclude(typeof(ResourceStatusMessage))]
    [XmlInclude(typeof(ServiceStatusMessage))]
    [XmlInclude(typeof(AgentStatusMessage))]
    [XmlInclude(typeof(AgentRegistrationMessage))]
    public class BravilioAdminMessage {

        public Metadata Metadata { get; set; }
    }

    /// <summary>
    /// A CancelResource or CancelService command from the controller.
    /// </summary>
    public class TerminateProcessMessage : BravilioAdminMessage {

        public string pid { get; set; }
    }

    public class ResourceStatusMessage : BravilioAdminMessage {

        public ResourceStatus ResourceStatus { get; set; }

        /// <summary>
        /// The interval at which the resource sends its status.
        /// </summary>
        public Heartbeat Heartbeat { get; set; }
    }

    public class ServiceStatusMessage : BravilioAdminMessage {

        public ServiceStatus ServiceStatus { get; set; }

        public Heartbeat Heartbeat { get; set; }
    }

    public class AgentStatusMessage : BravilioAdminMessage {

        public string version { get; set; }

        public Heartbeat Heartbeat { get; set; }

        public ConfiguredResource[] ConfiguredResources { get; set; }

        public ResourceStatus[] ResourceStatuses { get; set; }

        public ConfiguredService[] ConfiguredServices { get; set; }

        public ServiceStatus[] ServiceStatuses { get; set; }
    }

    /// <summary>
    /// Sent by an agent to a running adapter's own pipe; it names the pipe the adapter reports to.
    /// </summary>
    public class AgentRegistrationMessage : BravilioAdminMessage {

        public string pipeName { get; set; }
    }

    public class ResourceStatus {

        public string ResourceType { get; set; }

        /// <summary>
        /// The PID of the reporting process, as a decimal string.
        /// </summary>
        public string process { get; set; }

        public HealthCode HealthCode { get; set; }

        /// <summary>
        /// The PID of a separate worker process the resource runs, if any.
        /// </summary>
        public string resourcePID { get; set; }
    }

    public class ServiceStatus {

        public string ServiceType { get; set; }

        public string process { get; set; }

        public HealthCode HealthCode { get; set; }
    }

    public class ConfiguredResource {

        public string ResourceType { get; set; }

        public int count { get; set; }
    }

    public class ConfiguredService {

        public string ServiceType { get; set; }

        public int count { get; set; }
    }
}
