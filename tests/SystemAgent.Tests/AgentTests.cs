/*
 * Runs the agent inside this test process against a TestBroker, with real ResourceAdapter and
 * ServiceAdapter child processes. Each test builds its configuration through configuration() and
 * starts agents through start(), so that Dispose can shut every agent down and kill the children
 * it leaves behind. The tests drive the agent through its pools, events and methods, and through
 * controller commands published to its queue. They then read its heartbeats from the broker, or
 * wait with time limits for its pools to change. Children are killed or paused with SIGSTOP to
 * make them gone or silent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Bravilio.ixreRio.Admin.Message;
using RabbitMQ.Client;
using Xunit;

namespace Bravilio.ixreRio.SystemAgent.Tests {
    /// <summary>
    /// The agent as Program creates it, with RabbitMQ and the adapter stand-ins as its children.
    /// </summary>
    public class AgentTests : IDisposable {

        /// <summary>
        /// Each test instance gets its own broker, and type names with a random six-character
        /// suffix.
        /// </summary>
        private TestBroker broker = new TestBroker();
        private string resourceType = "worker" + Guid.NewGuid().ToString("N").Substring(0, 6);
        private string serviceType = "monitor" + Guid.NewGuid().ToString("N").Substring(0, 6);
        private List<cybeVel> agents = new List<cybeVel>();
        /// <summary>
        /// Set by start, so publish and cancel go to the exchange of the agent started last.
        /// </summary>
        private string managerExchange;
        private MessageUtility utility = new MessageUtility("controller:1");

        /// <summary>
        /// A budget of 5 points for resources that cost 2 each.
        /// </summary>
        private Configuration configuration(int resourceStart, int serviceStart, int heartbeatSeconds) {
            Configuration configuration = this.broker.configuration(heartbeatSeconds);
            // With a cost of 2 and 5 points, at most two resources fit. For example, resourceStart
            // 3 asks for 6 points, so the agent is expected to run two and keep 1 point free.
            configuration.resourcePoints = 5;
            configuration.resources = new ResourceConfig[] { new ResourceConfig() {
                ResourceType = this.resourceType, resourceCost = 2, start = resourceStart, baseProcessName = "ResourceAdapter",
                executable = Path.Combine(AppContext.BaseDirectory, "ResourceAdapter"), configurationFileName = "adapter.config" } };
            configuration.services = new ServiceConfig[] { new ServiceConfig() {
                ServiceType = this.serviceType, start = serviceStart, baseProcessName = "ServiceAdapter",
                executable = Path.Combine(AppContext.BaseDirectory, "ServiceAdapter"), configurationFileName = "adapter.config" } };
            return configuration;
        }

        private cybeVel start(Configuration configuration) {
            // The agent takes the path of the written file, just as Program passes args[0].
            cybeVel agent = new cybeVel(TestBroker.write(configuration));
            this.agents.Add(agent);
            this.managerExchange = configuration.managerExchange;
            return agent;
        }

        public void Dispose() {
            // shutdownAgent leaves the children running, as the restart test shows, so each listed
            // PID is killed here. A child that has already ended throws, and it is skipped.
            foreach (cybeVel agent in this.agents) {
                agent.shutdownAgent();
                foreach (string pid in agent.Resources.Processes.Concat(agent.Services.Processes)) {
                    try {
                        Process.GetProcessById(Convert.ToInt32(pid)).Kill();
                    }
                    catch (Exception) {
                    }
                }
            }
            this.broker.Dispose();
        }

        private void cancel(string type, string pid) {
            TerminateProcessMessage message = new TerminateProcessMessage() { pid = pid };
            // MessageType carries the command name as text, either CancelResource or
            // CancelService.
            message.Metadata = new Metadata() { MessageType = type, source = "controller:1" };
            this.publish(this.utility.encodeBytes(message));
        }

        private void publish(byte[] body) {
            // The routing key is the agent's queue name because the handler binds its queue with
            // its own name as key. No properties are sent.
            this.broker.Channel.BasicPublish(this.managerExchange, TestBroker.AgentQueue, null, body);
        }

        /// <summary>
        /// Plays a child's last words on the agent's pipe, then stops the child so that it neither
        /// reports nor answers any more.
        /// </summary>
        private void silence(int pid, BravilioAdminMessage lastStatus) {
            Process.Start("kill", "-STOP " + pid).WaitForExit();
            // The agent runs in this process, so its pipe name is built the way the adapters build
            // it: the prefix, then the assembly's file version, then this process's ID.
            string version = FileVersionInfo.GetVersionInfo(typeof(cybeVel).Assembly.Location).FileVersion;
            TestBroker.send("ixreRio_Agent_" + version + Environment.ProcessId, this.utility.encodeBytes(lastStatus));
        }

        private ResourceStatusMessage resourceStatus(int pid, HealthCode health, Heartbeat heartbeat) {
            ResourceStatusMessage status = new ResourceStatusMessage() { Heartbeat = heartbeat };
            status.Metadata = new Metadata() { MessageType = "RESOURCE_STATUS_MESSAGE", source = this.resourceType + ":" + pid };
            status.ResourceStatus = new ResourceStatus() { ResourceType = this.resourceType, process = pid.ToString(), HealthCode = health };
            return status;
        }

        [Fact]
        public void startFillsThePoolsAndTheHeartbeatReportsWhatTheChildrenReported() {
            // Children that cannot be started leave the pools empty, and the start still ends.
            Configuration broken = this.configuration(3, 1, 60);
            // Both executables point at a path that does not exist. The start runs on a task that
            // must end within 10 seconds, so a start that keeps retrying failed launches fails the
            // test instead of hanging it.
            broken.resources[0].executable = broken.services[0].executable = "/nonexistent/Adapter";
            Task<cybeVel> brokenStart = Task.Run(() => this.start(broken));
            Assert.True(brokenStart.Wait(10000));
            Assert.Empty(brokenStart.Result.Resources.ResourceList);
            Assert.Empty(brokenStart.Result.Services.ServiceList);
            brokenStart.Result.shutdownAgent();

            cybeVel agent = this.start(this.configuration(3, 1, 1));
            Assert.Equal(2, agent.Resources.ResourceList.Count);
            Assert.Single(agent.Services.ServiceList);
            Assert.Equal(1, agent.AvailableResources);

            // The statuses come from the children's own reports, so this waits for a heartbeat
            // that lists both resources and the service.
            AgentStatusMessage status = this.broker.waitForStatus(s => 2 == s.ResourceStatuses.Length && 1 == s.ServiceStatuses.Length, 15);
            Assert.NotNull(status);
            // The order of the statuses is not fixed, so the PIDs are compared sorted.
            Assert.Equal(agent.Resources.Processes.OrderBy(p => p), status.ResourceStatuses.Select(s => s.process).OrderBy(p => p));
            Assert.All(status.ResourceStatuses, s => Assert.Equal(this.resourceType, s.ResourceType));
            Assert.All(status.ResourceStatuses, s => Assert.Equal(HealthCode.RESOURCE_NORMAL, s.HealthCode));
            Assert.Equal(agent.Services.Processes[0], status.ServiceStatuses[0].process);
            Assert.Equal(this.serviceType, status.ServiceStatuses[0].ServiceType);
            // The configured count stays 3 even though only two resources fit and run.
            Assert.Equal(3, status.ConfiguredResources[0].count);

            // A beat that fails on a listed service that has already exited leaves the beats going.
            Process exited = Process.Start("true");
            exited.WaitForExit();
            agent.Services.add(new Service() { PID = exited.Id, ServiceType = this.serviceType, ServiceProcess = exited, IsRunning = true });
            // The first status may come from a beat that started before the service was added.
            // Only the second status proves that a beat completed after it.
            this.broker.waitForStatus(s => true, 5);
            Assert.NotNull(this.broker.waitForStatus(s => true, 5));
            agent.Services.remove(exited.Id);
        }
    
        [Fact]
        public void cancelCommandsReplaceTheirChildAndAnUnknownPidChangesNothing() {
            cybeVel agent = this.start(this.configuration(1, 1, 2));
            int resourcesStarted = 0;
            agent.ResourceStarted += (sender, e) => Interlocked.Increment(ref resourcesStarted);
            int resource = agent.Resources.ResourceList[0].PID;
            int service = agent.Services.ServiceList[0].PID;

            // A two-byte body goes first. The later asserts expect the agent to go on handling the
            // commands that follow it.
            this.publish(new byte[] { 60, 33 });
            // No child has this PID, so only the two real cancels may start anything, and
            // resourcesStarted must end at 1.
            this.cancel("CancelResource", "999999");
            this.cancel("CancelResource", resource.ToString());
            this.cancel("CancelService", service.ToString());
            Assert.True(TestBroker.waitFor(() => 1 == agent.Services.ServiceList.Count && service != agent.Services.ServiceList[0].PID, 20));
            Assert.False(TestBroker.alive(resource) || TestBroker.alive(service));
            Assert.Equal(1, resourcesStarted);
            Assert.NotEqual(resource, agent.Resources.ResourceList.Single().PID);
            // The replacement again uses 2 of the 5 points, so 3 are free.
            Assert.Equal(3, agent.AvailableResources);

            // A whole heartbeat later, exactly as many instances run as before the commands.
            this.broker.waitForStatus(s => true, 5);
            Assert.NotNull(this.broker.waitForStatus(s => true, 5));
            Assert.Single(agent.Services.ServiceList);
            Assert.Single(agent.Resources.ResourceList);
        }

        [Fact]
        public void childrenThatExitOrFallSilentAreReplacedOnTheNextHeartbeat() {
            cybeVel agent = this.start(this.configuration(1, 1, 2));
            List<ResourceTerminationEventArgs> terminated = new List<ResourceTerminationEventArgs>();
            agent.ResourceTerminated += (sender, e) => terminated.Add(e);

            int exited = agent.Resources.ResourceList[0].PID;
            // The kill should raise one ResourceTerminated naming the PID. The 2 freed points show
            // as 5 available until the replacement takes them back to 3.
            Process.GetProcessById(exited).Kill();
            Assert.True(TestBroker.waitFor(() => 1 == terminated.Count, 5));
            Assert.Contains(exited.ToString(), terminated[0].Message);
            Assert.Equal(5, agent.AvailableResources);
            Assert.True(TestBroker.waitFor(() => 1 == agent.Resources.ResourceList.Count, 5));
            Assert.Equal(3, agent.AvailableResources);

            // A resource reported hung that still answers on its own pipe is kept.
            Resource answering = agent.Resources.ResourceList[0];
            Assert.True(TestBroker.waitFor(() => null != answering.Status, 5));
            // The status is marked abnormal with a one-minute heartbeat, and capacity is checked
            // at once. The adapter still answers a registration on its own pipe, so the same PID
            // must stay.
            agent.Resources.update(this.resourceStatus(answering.PID, HealthCode.RESOURCE_ABNORMAL, new Heartbeat() { minutes = 1 }));
            agent.ensureResourceCapacity();
            Assert.Equal(answering.PID, agent.Resources.ResourceList.Single().PID);

            int silent = agent.Resources.ResourceList[0].PID;
            // The resource's last status is normal with an empty Heartbeat; the service's is
            // abnormal with a one-minute heartbeat. Both children are paused, and both are
            // expected to be replaced within the wait.
            this.silence(silent, this.resourceStatus(silent, HealthCode.RESOURCE_NORMAL, new Heartbeat()));

            int hung = agent.Services.ServiceList[0].PID;
            ServiceStatusMessage lastServiceStatus = new ServiceStatusMessage() { Heartbeat = new Heartbeat() { minutes = 1 } };
            lastServiceStatus.Metadata = new Metadata() { MessageType = "SERVICE_STATUS_MESSAGE", source = this.serviceType + ":" + hung };
            lastServiceStatus.ServiceStatus = new ServiceStatus() { ServiceType = this.serviceType, process = hung.ToString(), HealthCode = HealthCode.RESOURCE_ABNORMAL };
            this.silence(hung, lastServiceStatus);

            Assert.True(TestBroker.waitFor(() => agent.Resources.ResourceList.Any(r => silent != r.PID) && agent.Services.ServiceList.Any(s => hung != s.PID), 15));
            // The pools then go back to one child each, and the paused processes must be gone.
            Assert.True(TestBroker.waitFor(() => 1 == agent.Resources.ResourceList.Count && 1 == agent.Services.ServiceList.Count, 5));
            Assert.False(TestBroker.alive(silent) || TestBroker.alive(hung));
            // Replacing silent or hung children raises no further ResourceTerminated; only the one
            // from the kill is counted.
            Assert.Single(terminated);
        }

        [Fact]
        public void poolCallsKeepToTheBudget() {
            cybeVel agent = this.start(this.configuration(1, 2, 60));
            // One resource already uses 2 points and leaves 3, so one more fits and leaves 1. A
            // third one, needing 2, is refused.
            Assert.True(agent.addResource(this.resourceType));
            Assert.False(agent.addResource(this.resourceType));
            Assert.Equal(2, agent.Resources.ResourceList.Count);
            Assert.Equal(1, agent.AvailableResources);

            string type;
            // The index is the PID's place in the list, and the type comes back through out. An
            // unknown PID gives -1 and an empty type.
            Assert.Equal(1, agent.findResourceIndex(agent.Resources.ResourceList[1].PID, out type));
            Assert.Equal(this.resourceType, type);
            Assert.Equal(-1, agent.findResourceIndex(999999, out type));
            Assert.Equal("", type);

            // A removed service is not started again on the next heartbeat.
            Assert.Equal(2, agent.Services.ServiceList.Count);
            // removeService takes a list index. After one of the two services is removed, the next
            // availability check is expected to leave it at one rather than restore the configured
            // 2.
            Assert.True(agent.removeService(0));
            agent.ensureServiceAvailability();
            Assert.Single(agent.Services.ServiceList);
        }

        [Fact]
        public void aRestartedAgentAdoptsTheChildrenThatKeptRunning() {
            Configuration configuration = this.configuration(1, 1, 60);
            cybeVel first = this.start(configuration);
            List<string> children = first.Resources.Processes.Concat(first.Services.Processes).ToList();
            first.shutdownAgent();
            // Shutting down the agent must leave every child alive, so the next agent can find
            // them.
            Assert.All(children, pid => Assert.True(TestBroker.alive(Convert.ToInt32(pid))));

            // A fresh configuration carries the same type names. The second agent is expected to
            // adopt the same PIDs in the same order, and the adopted resource counts against the
            // budget, leaving 3 points.
            cybeVel second = this.start(this.configuration(1, 1, 60));
            Assert.Equal(children, second.Resources.Processes.Concat(second.Services.Processes));
            Assert.Equal(3, second.AvailableResources);
        }
    }
}
