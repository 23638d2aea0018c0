/*
 * Checks the agent's two bus paths against a local RabbitMQ broker. In the first test, an agent is
 * built from a written configuration with a one-second heartbeat, and its status must turn up on
 * the controller queue that TestBroker reads. In the second, an ESBConnectionHandler wired to a
 * Recorder must go on delivering after a body that does not decode and after a publish to an
 * exchange nobody declared. Recorder passes each delivery to its AdminWorker before it notes the
 * correlation id. So the list keeps delivery order, and a delivery whose worker call throws never
 * reaches the list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Bravilio.ixreRio.Admin.Message;
using Bravilio.ixreRio.ESBCommon;
using RabbitMQ.Client;
using Xunit;

namespace Bravilio.ixreRio.SystemAgent.Tests {

    public class BusTests {

        [Fact]
        public void heartbeatPublishesTheAgentStatusToTheControllerRoute() {
            using (TestBroker broker = new TestBroker()) {
                // The agent reads its configuration from the temporary file that TestBroker.write
                // produces; the one-second heartbeat keeps the wait below short.
                cybeVel agent = new cybeVel(TestBroker.write(broker.configuration(1)));
                try {
                    // Polls the controller queue for up to ten seconds and yields null if no
                    // status arrived, which the next assertion reports.
                    BasicGetResult result = broker.waitForStatus(10);
                    Assert.NotNull(result);
                    // The agent runs inside the test process, so the queue name it puts in ReplyTo
                    // is built from this process's id, as TestBroker.AgentQueue does.
                    Assert.Equal(TestBroker.AgentQueue, result.BasicProperties.ReplyTo);
                    AgentStatusMessage status = (AgentStatusMessage)new MessageUtility("test").decode(Encoding.UTF8.GetString(result.Body.ToArray()));
                    Assert.Equal("AGENT_STATUS_MESSAGE", status.Metadata.MessageType);
                    // Only the prefix is fixed; what follows the colon is not asserted.
                    Assert.StartsWith(GlobalNames.COMPONENT_NAME_RESOURCE_AGENT + ":", status.Metadata.source);
                    Assert.Equal(1, status.Heartbeat.seconds);
                }
                finally {
                    // Sits in finally so the agent is shut down even when an assertion above
                    // fails.
                    agent.shutdownAgent();
                }
            }
        }

        [Fact]
        public void commandsOnTheAgentQueueReachTheProcessorAfterABadBody() {
            using (TestBroker broker = new TestBroker()) {
                Recorder recorder = new Recorder();
                Dictionary<string, string> args = new Dictionary<string, string>();
                args.Add("BROKER_ADDRESS", "localhost");
                args.Add("BROKER_PORT", "5672");
                // Fresh GUIDs give every run its own exchange and queue, so nothing left from
                // another run can be delivered here.
                args.Add("EXCHANGE", "test.rm." + Guid.NewGuid());
                args.Add("QUEUE", "test.queue." + Guid.NewGuid());
                args.Add("EXCHANGE_AUTO_DELETE", "true");
                args.Add("PASSWORD_ENCODING", "NONE");
                ESBConnectionHandler handler = new ESBConnectionHandler(recorder, args);
                // The worker is set after the handler exists because it takes the handler, and
                // initialize comes after that so no delivery can reach a Recorder that has no
                // worker yet.
                recorder.worker = new AdminWorker("test:1", handler, new Resources(), new Services(), null);
                handler.initialize();
                try {
                    TerminateProcessMessage cancel = new TerminateProcessMessage() { pid = "42" };
                    cancel.Metadata = new Metadata() { MessageType = "CancelResource", source = "controller:1" };
                    // Correlation id "bad" with a body that cannot decode; "good" is only recorded
                    // later if handling this one neither throws nor stops consumption.
                    handler.publish(args["EXCHANGE"], args["QUEUE"], null, "bad", null, Encoding.UTF8.GetBytes("<garbage"));
                    // A publish to an exchange that nobody declared must not stop the next one.
                    handler.publish("no.such.exchange", "x", null, null, null, new byte[1]);
                    // Gives the bad body time to arrive first, since the assertion below expects
                    // "bad" before "good".
                    Thread.Sleep(200);
                    handler.publish(args["EXCHANGE"], args["QUEUE"], null, "good", null, new MessageUtility("controller:1").encodeBytes(cancel));

                    // The result of waitFor is not checked; if fewer than two arrive, the Equal
                    // below fails and shows the list it got.
                    TestBroker.waitFor(() => 2 == recorder.ids.Count, 5);
                    Assert.Equal(new List<string>() { "bad", "good" }, recorder.ids);
                }
                finally {
                    // Runs in finally so the handler is terminated on failure as well.
                    handler.terminate();
                }
            }
        }

        private class Recorder : IMessageProcessor {
            public AdminWorker worker;
            public List<string> ids = new List<string>();

            public void processMessage(ESBDeliveryEventArgs ea) {
                this.worker.processMessage(ea);
                this.ids.Add(ea.BasicProperties.CorrelationId);
            }
        }
    }
}
