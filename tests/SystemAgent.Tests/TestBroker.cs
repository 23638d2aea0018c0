using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Bravilio.ixreRio.Admin.Message;
using System.Threading;
using Bravilio.ixreRio.SystemAgent;
using RabbitMQ.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bravilio.ixreRio.SystemAgent.Tests {
    /// <summary>
    /// Plays the controller on the local RabbitMQ broker, and writes the configurations the tests
    /// start agents with.
    /// </summary>
    public class TestBroker : IDisposable {

        public IConnection Connection = new ConnectionFactory() { HostName = "localhost" }.CreateConnection();
        public IModel Channel;
        public string ControllerExchange = "test.co." + Guid.NewGuid();
        public string ControllerQueue;

        /// <summary>
        /// The tests block pool threads while the agent's pipes need pool threads to take a
        /// connection, so the pool starts with enough of them.
        /// </summary>
        static TestBroker() {
            ThreadPool.SetMinThreads(16, 16);
        }

        public TestBroker() {
            this.Channel = this.Connection.CreateModel();
            this.Channel.ExchangeDeclare(this.ControllerExchange, ExchangeType.Direct, false, true, null);
            this.ControllerQueue = this.Channel.QueueDeclare().QueueName;
            this.Channel.QueueBind(this.ControllerQueue, this.ControllerExchange, "status.route");
        }

        /// <summary>
        /// The next message on the controller route, or null after the timeout.
        /// </summary>
        public BasicGetResult waitForStatus(int seconds) {
            BasicGetResult result = null;
            waitFor(() => null != (result = this.Channel.BasicGet(this.ControllerQueue, true)), seconds);
            return result;
        }

        /// <summary>
        /// The next status on the controller route that fits the condition, or null after the
        /// timeout.
        /// </summary>
        public AgentStatusMessage waitForStatus(Func<AgentStatusMessage, bool> condition, int seconds) {
            AgentStatusMessage status = null;
            return waitFor(() => {
                BasicGetResult result = this.Channel.BasicGet(this.ControllerQueue, true);
                status = (null == result) ? null : (AgentStatusMessage)new MessageUtility("test").decode(Encoding.UTF8.GetString(result.Body.ToArray()));
                return null != status && condition(status);
            }, seconds) ? status : null;
        }

        public static bool waitFor(Func<bool> condition, int seconds) {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(50)) {
                if (condition()) {
                    return true;
                }
            }
            return condition();
        }

        /// <summary>
        /// Writes one message to a pipe, as a child writes its status.
        /// </summary>
        public static void send(string pipe, byte[] message) {
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.None)) {
                client.Connect(1000);
                client.Write(message, 0, message.Length);
            }
        }

        public static bool alive(int pid) {
            return File.Exists("/proc/" + pid + "/stat");
        }

        public Configuration configuration(int heartbeatSeconds) {
            Configuration configuration = new Configuration();
            configuration.Heartbeat = new Heartbeat() { seconds = heartbeatSeconds };
            configuration.brokerAddress = "localhost";
            configuration.brokerPort = "5672";
            configuration.managerExchange = "test.rm." + Guid.NewGuid();
            configuration.controllerExchange = this.ControllerExchange;
            configuration.controllerRoute = "status.route";
            configuration.services = new ServiceConfig[0];
            configuration.resources = new ResourceConfig[0];
            return configuration;
        }

        public static string write(Configuration configuration) {
            string file = Path.GetTempFileName();
            new ConfigurationUtility().encodeFile(configuration, file);
            return file;
        }

        public static string AgentQueue {
            get {
                return "ra.command.in." + Process.GetCurrentProcess().Id;
            }
        }

        public void Dispose() {
            this.Connection.Close();
        }
    }
}
