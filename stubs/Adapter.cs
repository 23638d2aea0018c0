// Stand-in for the ResourceAdapter and ServiceAdapter programs that the agent starts and
// supervises; stubs/ResourceAdapter and stubs/ServiceAdapter build it under those two names. It
// keeps only the agent's side of the contract: every few seconds it writes a healthy status to the
// agent's pipe, and it answers an agent's registration on its own pipe with its status, reporting
// to that agent's pipe from then on.
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Threading;
using Bravilio.ixreRio.Admin.Message;

namespace Bravilio.ixreRio.SystemAgent.Stubs {

    public class Adapter {

        private const int HEARTBEAT_SECONDS = 2;

        private static string SERVICE_VERSION = FileVersionInfo.GetVersionInfo(typeof(MessageUtility).Assembly.Location).FileVersion;

        private bool isService = "ServiceAdapter".Equals(Assembly.GetEntryAssembly().GetName().Name);
        private string pid = Environment.ProcessId.ToString();
        private string type;
        private string agentPipeName;
        private MessageUtility messageUtility;

        /// <summary>
        /// The agent passes: base process name, configuration file, type, and its own PID. The
        /// configuration file may be empty, so the type and PID are read from the end.
        /// </summary>
        public static void Main(string[] args) {
            Adapter adapter = new Adapter(args[args.Length - 2], args[args.Length - 1]);
            new Thread(adapter.serve) { IsBackground = true }.Start();
            adapter.report();
        }

        public Adapter(string type, string agentPID) {
            this.type = type;
            this.agentPipeName = "ixreRio_Agent_" + SERVICE_VERSION + agentPID;
            this.messageUtility = new MessageUtility(type + ":" + this.pid);
        }

        private byte[] status() {
            BravilioAdminMessage message;
            MessageType messageType;
            Heartbeat heartbeat = new Heartbeat() { seconds = HEARTBEAT_SECONDS };
            if (this.isService) {
                ServiceStatusMessage status = new ServiceStatusMessage() { Heartbeat = heartbeat };
                status.ServiceStatus = new ServiceStatus() { ServiceType = this.type, process = this.pid, HealthCode = HealthCode.RESOURCE_NORMAL };
                message = status;
                messageType = MessageType.SERVICE_STATUS_MESSAGE;
            }
            else {
                ResourceStatusMessage status = new ResourceStatusMessage() { Heartbeat = heartbeat };
                status.ResourceStatus = new ResourceStatus() { ResourceType = this.type, process = this.pid, HealthCode = HealthCode.RESOURCE_NORMAL };
                message = status;
                messageType = MessageType.RESOURCE_STATUS_MESSAGE;
            }
            message.Metadata = new Metadata() { MessageType = messageType.ToString(), source = this.type + ":" + this.pid };
            return this.messageUtility.encodeBytes(message);
        }

        /// <summary>
        /// Writes the status to the agent's pipe, one message per connection, until killed. While
        /// no agent listens, the status is dropped.
        /// </summary>
        private void report() {
            while (true) {
                try {
                    using (NamedPipeClientStream client = new NamedPipeClientStream(".", this.agentPipeName, PipeDirection.InOut, PipeOptions.None)) {
                        client.Connect(1000);
                        byte[] status = this.status();
                        client.Write(status, 0, status.Length);
                    }
                }
                catch (Exception) {
                }
                Thread.Sleep(HEARTBEAT_SECONDS * 1000);
            }
        }

        /// <summary>
        /// Serves this adapter's own pipe, under the name the agent builds from the process name
        /// and PID.
        /// </summary>
        private void serve() {
            string pipeName = this.isService ? "ixreRio_ServiceAdapter_" + this.pid : "ixreRio_ResourceAdapter_" + SERVICE_VERSION + this.pid;
            NamedPipeServerStream server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
            while (true) {
                try {
                    server.EndWaitForConnection(server.BeginWaitForConnection(null, null));
                    byte[] buffer = new byte[8192];
                    int length = 0;
                    int read;
                    do {
                        read = server.Read(buffer, length, buffer.Length - length);
                        length += read;
                    } while (read > 0 && !server.IsMessageComplete);

                    AgentRegistrationMessage registration = this.messageUtility.decode(Encoding.UTF8.GetString(buffer, 0, length)) as AgentRegistrationMessage;
                    if (null != registration) {
                        this.agentPipeName = registration.pipeName;
                        byte[] status = this.status();
                        server.Write(status, 0, status.Length);
                    }
                }
                catch (Exception) {
                }
                if (server.IsConnected) {
                    server.Disconnect();
                }
            }
        }
    }
}
