/*
 * Checks that MessageUtility decodes every admin message type back to the exact class that was
 * encoded, judging equality by encoding both sides again. It also checks that AdminWorker drops
 * two kinds of body without adding resources: one that is not a message, and one whose MessageType
 * names no command. The worker is given a null handler and fresh, empty Resources and Services.
 */
using System;
using System.Text;
using Bravilio.ixreRio.Admin.Message;
using Bravilio.ixreRio.ESBCommon;
using Xunit;

namespace Bravilio.ixreRio.SystemAgent.Tests {

    public class MessageTests {

        /// <summary>
        /// This string is what the registration check below finds in Metadata.source.
        /// </summary>
        private MessageUtility utility = new MessageUtility("ResourceAgent:1.0:host:7");

        [Fact]
        public void decodeGivesBackTheConcreteClassThatWasEncoded() {
            BravilioAdminMessage[] messages = {
                this.utility.createAgentRegistrationMessage("pipe_1"),
                this.utility.createAgentStatusMessage("1.0", new Heartbeat() { seconds = 10 },
                    new ConfiguredResource[] { new ConfiguredResource() { ResourceType = "db", count = 2 } },
                    new ResourceStatus[0], new ConfiguredService[0], new ServiceStatus[0]),
                new TerminateProcessMessage() { pid = "42" },
                new ResourceStatusMessage() { ResourceStatus = new ResourceStatus() { ResourceType = "db", HealthCode = HealthCode.RESOURCE_ABNORMAL } },
                new ServiceStatusMessage() { ServiceStatus = new ServiceStatus() { ServiceType = "mail" } },
            };
            foreach (BravilioAdminMessage message in messages) {
                // Goes through bytes and back to a UTF-8 string, the form a body has when it comes
                // off the bus.
                BravilioAdminMessage decoded = this.utility.decode(Encoding.UTF8.GetString(this.utility.encodeBytes(message)));
                // IsType requires the exact type, so decoding into a base class or a sibling class
                // fails.
                Assert.IsType(message.GetType(), decoded);
                Assert.Equal(this.utility.encode(message), this.utility.encode(decoded));
            }

            AgentRegistrationMessage registration = (AgentRegistrationMessage)messages[0];
            Assert.Equal("AGENT_REGISTRATION_MESSAGE", registration.Metadata.MessageType);
            Assert.Equal("ResourceAgent:1.0:host:7", registration.Metadata.source);
            Assert.Equal("pipe_1", registration.pipeName);
            // Text that is not a message must throw InvalidOperationException rather than yield
            // null.
            Assert.Throws<InvalidOperationException>(() => this.utility.decode("not a message"));
        }

        [Fact]
        public void adminWorkerDropsBodiesThatAreNoCommandItKnows() {
            Resources resources = new Resources();
            AdminWorker worker = new AdminWorker("test:1", (ESBConnectionHandler)null, resources, new Services(), null);
            TerminateProcessMessage unknownType = new TerminateProcessMessage() { pid = "42" };
            // TerminateProcessMessage only carries the metadata here; the MessageType is one the
            // worker has no command for.
            unknownType.Metadata = new Metadata() { MessageType = "RestartEverything", source = "controller:1" };

            worker.processMessage(new ESBDeliveryEventArgs(Encoding.UTF8.GetBytes("not a message"), new Properties()));
            worker.processMessage(new ESBDeliveryEventArgs(this.utility.encodeBytes(unknownType), new Properties()));
            // Neither call may throw, and the worker must not have added a resource.
            Assert.Empty(resources.ResourceList);
        }

        /// <summary>
        /// Stub delivery properties whose correlation id is fixed.
        /// </summary>
        private class Properties : IESBEventProperties {
            public string CorrelationId {
                get {
                    return "cid";
                }
            }
        }
    }
}
