/*
 * Starts a real agent with one resource and one service, each run as /bin/sh on tree.sh, and finds
 * the child each shell starts by querying WMI. It then checks that removing the resource or the
 * service ends both the shell and its child, and returns the resource's cost to the pool. Whether
 * a process is alive is read from /proc through TestBroker.alive.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;
using Xunit;

namespace Bravilio.ixreRio.SystemAgent.Tests {

    public class ProcessTreeTests {

        /// <summary>
        /// Asks WMI up to 100 times, 20 ms apart (about two seconds), for a process whose parent is
        /// pid, and returns the first one found. It throws if none appears.
        /// </summary>
        private static int firstChildOf(int pid) {
            for (int i = 0; i < 100; i++) {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid)) {
                    foreach (ManagementObject child in searcher.Get()) {
                        return Convert.ToInt32(child["ProcessID"]);
                    }
                }
                Thread.Sleep(20);
            }
            throw new Exception("No child of " + pid);
        }

        [Fact]
        public void removeStopsTheWholeTreeAndTakesTheChildOffItsPool() {
            using (TestBroker broker = new TestBroker()) {
                string script = Path.Combine(AppContext.BaseDirectory, "tree.sh");
                Configuration configuration = broker.configuration(60);
                // A pool of 5 points and one started resource of cost 2 leave 3 available, as
                // asserted below; removing the resource brings it back to 5.
                configuration.resourcePoints = 5;
                configuration.resources = new ResourceConfig[] { new ResourceConfig() {
                    ResourceType = "tree", resourceCost = 2, start = 1, executable = "/bin/sh", baseProcessName = script } };
                configuration.services = new ServiceConfig[] { new ServiceConfig() {
                    ServiceType = "treeService", start = 1, executable = "/bin/sh", baseProcessName = script } };
                cybeVel agent = new cybeVel(TestBroker.write(configuration));
                try {
                    Assert.Equal(3, agent.AvailableResources);
                    // The PIDs are read before removal because the entries leave the lists
                    // afterwards.
                    int resource = agent.Resources.ResourceList[0].PID;
                    int resourceChild = firstChildOf(resource);
                    int service = agent.Services.ServiceList[0].PID;
                    int serviceChild = firstChildOf(service);

                    Assert.True(agent.removeResource(0));
                    // Both the shell and its child must be gone, so removal has to reach the whole
                    // tree and not only the direct process.
                    Assert.False(TestBroker.alive(resource) || TestBroker.alive(resourceChild));
                    Assert.Empty(agent.Resources.ResourceList);
                    Assert.Equal(5, agent.AvailableResources);
                    // Topping up capacity after the removal must not start the removed resource
                    // again.
                    agent.ensureResourceCapacity();
                    Assert.Empty(agent.Resources.ResourceList);

                    Assert.True(agent.removeService(0));
                    // The service's tree must end the same way, parent and child alike.
                    Assert.False(TestBroker.alive(service) || TestBroker.alive(serviceChild));
                    Assert.Empty(agent.Services.ServiceList);
                }
                finally {
                    // In finally so the agent and anything it still runs are shut down when an
                    // assertion fails.
                    agent.shutdownAgent();
                }
            }
        }
    }
}
