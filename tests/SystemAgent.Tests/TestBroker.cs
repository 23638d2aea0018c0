using System;
using System.Diagnostics;
using System.IO;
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
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end) {
                BasicGetResult result = this.Channel.BasicGet(this.ControllerQueue, true);
                if (null != result) {
                    return result;
                }
                Thread.Sleep(50);
            }
            return null;
        }

        /// <summary>
        /// The next status on the controller route that fits the condition, or null after the
        /// timeout.
        /// </summary>
        public AgentStatusMessage waitForStatus(Func<AgentStatusMessage, bool> condition, int seconds) {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            for (BasicGetResult result; null != (result = this.waitForStatus((int)(end - DateTime.Now).TotalSeconds + 1)) && DateTime.Now < end; ) {
                AgentStatusMessage status = (AgentStatusMessage)new MessageUtility("test").decode(Encoding.UTF8.GetString(result.Body.ToArray()));
                if (condition(status)) {
                    return status;
                }
            }
            return null;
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
