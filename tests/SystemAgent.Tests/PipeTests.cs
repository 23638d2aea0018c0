/*
 * Runs a ResourceWorker on a fresh pipe for each test, since xUnit builds a new instance per test
 * with the constructor and Dispose around it. Statuses are sent to the pipe the way a child
 * process writes them. The worker must match each status to an entry in the shared Resources and
 * Services by process id, and fill in its status and heartbeat. retrieveResourceType is checked
 * against an adapter that answerOnce plays on a second pipe. A worker that has been shut down must
 * accept no connection.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Bravilio.ixreRio.Admin.Message;
using Xunit;

namespace Bravilio.ixreRio.SystemAgent.Tests {

    public class PipeTests : IDisposable {

        private MessageUtility utility = new MessageUtility("db:4242");
        /// <summary>
        /// The GUID in "N" form keeps pipe names apart between tests.
        /// </summary>
        private string pipeName = "test_" + Guid.NewGuid().ToString("N");
        private Resources resources = new Resources();
        private Services services = new Services();
        private ResourceWorker worker;

        public PipeTests() {
            this.worker = new ResourceWorker("test:1", this.pipeName, this.resources, this.services, 1);
            this.worker.startup();
        }

        public void Dispose() {
            // In the shutdown test this is the second call to shutdown on the same worker.
            this.worker.shutdown();
        }

        private ResourceStatusMessage resourceStatus(string process, string type, int seconds) {
            ResourceStatusMessage message = new ResourceStatusMessage();
            // The source takes the form "db:<process>"; the retrieval test shows what a source
            // with no colon gives.
            message.Metadata = new Metadata() { MessageType = "RESOURCE_STATUS_MESSAGE", source = "db:" + process };
            message.ResourceStatus = new ResourceStatus() { ResourceType = type, process = process, HealthCode = HealthCode.RESOURCE_ABNORMAL };
            message.Heartbeat = new Heartbeat() { seconds = seconds };
            return message;
        }

        private void send(string pipe, BravilioAdminMessage message) {
            TestBroker.send(pipe, this.utility.encodeBytes(message));
        }

        [Fact]
        public void statusFromChildrenReachesTheirEntriesOneMessageAfterAnother() {
            // Only pids 4242 and 4343 are registered, so the status from 9999 below has no entry
            // to update.
            this.resources.add(new Resource() { PID = 4242, ResourceType = "db" });
            this.services.add(new Service() { PID = 4343, ServiceType = "mail" });

            // Every send opens its own connection, writes one message and closes it again.
            this.send(this.pipeName, this.resourceStatus("9999", "db", 7));
            this.send(this.pipeName, this.resourceStatus("4242", "db", 5));
            ServiceStatusMessage serviceStatus = new ServiceStatusMessage();
            serviceStatus.Metadata = new Metadata() { MessageType = "SERVICE_STATUS_MESSAGE", source = "mail:4343" };
            serviceStatus.ServiceStatus = new ServiceStatus() { ServiceType = "mail", process = "4343" };
            serviceStatus.Heartbeat = new Heartbeat() { minutes = 2 };
            this.send(this.pipeName, serviceStatus);

            // Both entries are taken before the wait, so the wait polls the same objects the
            // worker updates in place.
            Resource resource = this.resources.ResourceList[0];
            Service service = this.services.get("4343");
            TestBroker.waitFor(() => null != resource.Status && null != service.Status, 2);
            Assert.Equal(HealthCode.RESOURCE_ABNORMAL, resource.Status.HealthCode);
            // A heartbeat of seconds = 5 becomes TimeSpan 5 s, and the service's minutes = 2 below
            // becomes 2 minutes, so both units are used.
            Assert.Equal(TimeSpan.FromSeconds(5), resource.Heartbeat);
            Assert.Equal(TimeSpan.FromMinutes(2), service.Heartbeat);
            // The status from 9999 did not add a process; only the registered 4242 is listed.
            Assert.Equal(new[] { "4242" }, this.resources.Processes);

            // A child that keeps its connection open after its message is heard all the same.
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", this.pipeName, PipeDirection.InOut, PipeOptions.None)) {
                client.Connect(1000);
                byte[] message = this.utility.encodeBytes(this.resourceStatus("4242", "db", 9));
                client.Write(message, 0, message.Length);
                // The client is still connected while this waits, so the heartbeat of 9 s must
                // come from the message alone and not from the connection closing.
                Assert.True(TestBroker.waitFor(() => TimeSpan.FromSeconds(9) == resource.Heartbeat, 2));
            }
        }

        /// <summary>
        /// Plays a running adapter: answers one registration on its own pipe with the given status.
        /// </summary>
        private Task answerOnce(string pipe, BravilioAdminMessage reply) {
            // One instance in message mode, so IsMessageComplete marks where the registration
            // ends; Asynchronous is needed for the Begin/End wait.
            NamedPipeServerStream server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
            return Task.Run(() => {
                // Blocks a pool thread until the worker connects, which is why TestBroker raises
                // the pool's minimum thread count.
                server.EndWaitForConnection(server.BeginWaitForConnection(null, null));
                byte[] buffer = new byte[4096];
                int length = 0;
                // Reads until the message is complete, adding to the offset each time; a
                // registration is assumed to fit in 4096 bytes.
                do {
                    length += server.Read(buffer, length, buffer.Length - length);
                } while (!server.IsMessageComplete);
                // An assertion failing inside the task comes back out at adapter.Wait().
                Assert.IsType<AgentRegistrationMessage>(this.utility.decode(Encoding.UTF8.GetString(buffer, 0, length)));
                byte[] bytes = this.utility.encodeBytes(reply);
                server.Write(bytes, 0, bytes.Length);
                // Closing frees the pipe name, so the next answerOnce can create it again.
                server.Close();
            });
        }

        [Fact]
        public void retrieveResourceTypeAsksTheAdapterOverItsOwnPipe() {
            string adapterPipe = this.pipeName + "_adapter";
            Task adapter = this.answerOnce(adapterPipe, this.resourceStatus("4242", "db", 5));
            Assert.Equal("db", this.worker.retrieveResourceType(adapterPipe));
            adapter.Wait();

            adapter = this.answerOnce(adapterPipe, this.resourceStatus("4242", null, 5));
            // ResourceType is null this time, yet "db" still comes back, so here it can only come
            // from the source "db:4242".
            Assert.Equal("db", this.worker.retrieveResourceType(adapterPipe));
            adapter.Wait();

            ResourceStatusMessage noSource = this.resourceStatus("4242", "db", 5);
            noSource.Metadata.source = "db";
            adapter = this.answerOnce(adapterPipe, noSource);
            // A source without a colon yields an empty string instead of a type.
            Assert.Equal("", this.worker.retrieveResourceType(adapterPipe));
            adapter.Wait();

            DateTime start = DateTime.Now;
            Assert.Equal("", this.worker.retrieveResourceType(adapterPipe));
            // No adapter is listening now: the call returns an empty string, but only after at
            // least 190 ms.
            Assert.True(DateTime.Now - start >= TimeSpan.FromMilliseconds(190));
        }

        [Fact]
        public void afterShutdownThePipeTakesNoConnections() {
            this.worker.shutdown();
            // Once shut down, nothing accepts the connection, so the one-second Connect in
            // TestBroker.send times out.
            Assert.Throws<TimeoutException>(() => this.send(this.pipeName, this.resourceStatus("4242", "db", 5)));
        }
    }
}
