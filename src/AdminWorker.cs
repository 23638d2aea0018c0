/*
 * Runs the agent's admin side. It opens a broker connection, reacts to cancel messages for
 * resources and services, and on a timer publishes the agent's status to a controller. One
 * constructor builds broker settings from a Configuration and creates its own ESBConnectionHandler
 * with itself as the processor. The other takes a ready handler and uses a fixed ten-second beat.
 * startup must run first, since it initializes the handler and creates the timer. Deliveries go
 * from processMessage to handleMessage, which calls the cybeVel agent, while each beat reads the
 * shared Resources and Services lists.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using Bravilio.ixreRio.ESBCommon;
using Bravilio.ixreRio.Admin.Message;
using log4net;
using log4net.Appender;
using System.Reflection;

namespace Bravilio.ixreRio.SystemAgent
{
    /// <summary>
    /// Implements IMessageProcessor, so the handler hands each delivery to processMessage, while
    /// heartbeat work runs separately on timer threads.
    /// </summary>
    public class AdminWorker : IMessageProcessor
    {
        //Get the logger for this class
        private static readonly ILog logger = LogManager.GetLogger(typeof(AdminWorker));

        private Resources resources;
        private Services services;
        private MessageUtility messageUtility;
        private ESBConnectionHandler handler;
        private cybeVel agent;

        private Timer heartbeatTimer;
        private ConfiguredResource[] configuredResources;
        private ConfiguredService[] configuredServices;
        private Heartbeat heartbeatConfiguration;

        /// <summary>
        /// Default controller exchange and route, replaced only by non-empty configuration values.
        /// </summary>
        private string controllerExchange = "bravilio.vision.co.exchange";
        private string controllerRoute = "rc.agent.status.in";
        /// <summary>
        /// Set only by the configuration constructor and left null by the handler constructor.
        /// </summary>
        private string replyTo = null;
        /// <summary>
        /// Read once per instance as the executing assembly's four-part version string and sent in
        /// every status message.
        /// </summary>
        private string _componentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// Copies configuration into worker state and builds the broker argument dictionary; the
        /// handler is created here but does not connect until startup calls initialize.
        /// </summary>
        public AdminWorker( string parentID, Configuration configuration, Resources resources, Services services, cybeVel agent )
        {
            logger.Debug("Creating an admin worker.");
            this.resources = resources;
            this.services = services;
            this.messageUtility = new MessageUtility( parentID );


            if (!String.IsNullOrEmpty(configuration.controllerExchange))
            {
                this.controllerExchange = configuration.controllerExchange;
            }

            if ( !String.IsNullOrEmpty( configuration.controllerRoute ) )
            {
                this.controllerRoute = configuration.controllerRoute;
            }

            //Read Resource and Service configurations

            if ( null != configuration.resources && 0 < configuration.resources.Length )
            {
                // Each resource type keeps its configured start value as its count.
                this.configuredResources = new ConfiguredResource[configuration.resources.Length];
                for ( int i = 0; i < configuration.resources.Length; i++ )
                {
                    //get the name and starting count for each resource type
                    this.configuredResources[i] = new ConfiguredResource();
                    this.configuredResources[i].ResourceType = configuration.resources[i].ResourceType;
                    this.configuredResources[i].count = configuration.resources[i].start;
                }
            }
            else
            {
                // An empty array rather than null, so a configuration without resources still
                // hands an array to the status message.
                this.configuredResources = new ConfiguredResource[0];
            }

            if ( null != configuration.services && 0 < configuration.services.Length )
            {
                // Unlike resources, every service type gets a count of 1 whatever the
                // configuration says.
                this.configuredServices = new ConfiguredService[configuration.services.Length];
                for ( int i = 0; i < configuration.services.Length; i++ )
                {
                    //get the name and starting count for each service type
                    this.configuredServices[i] = new ConfiguredService();
                    this.configuredServices[i].ServiceType = configuration.services[i].ServiceType;
                    this.configuredServices[i].count = 1;
                }
            }
            else
            {
                this.configuredServices = new ConfiguredService[0];
            }           


            //Get heartbeat event interval
            this.heartbeatConfiguration = new Heartbeat();
            // Only the parts are copied here; startup turns them into the timer interval.
            this.heartbeatConfiguration.hours = configuration.Heartbeat.hours;
            this.heartbeatConfiguration.minutes = configuration.Heartbeat.minutes;
            this.heartbeatConfiguration.seconds = configuration.Heartbeat.seconds;

            //Setup the connection handler
            Dictionary<string, string> args = new Dictionary<string, string>();
            args.Add("BROKER_ADDRESS", configuration.brokerAddress);
            args.Add("BROKER_PORT", configuration.brokerPort);

            string exchange = "bravilio.vision.rm.exchange";
            if ( !String.IsNullOrEmpty( configuration.managerExchange ) )
            {
                exchange = configuration.managerExchange;
            }
            args.Add("EXCHANGE", exchange);

            //setup reply queue name - use route+pid
            string route = "ra.command.in";
            if ( !String.IsNullOrEmpty(configuration.agentServerRoute) )
            {
                route = configuration.agentServerRoute;
            }
            // The process id keeps each agent's queue distinct, e.g. route "ra.command.in" in
            // process 4120 gives "ra.command.in.4120", which becomes both QUEUE and replyTo.
            route += "." + Process.GetCurrentProcess().Id;
            this.replyTo = route;
            args.Add("QUEUE", route);

            //Set this exchange to non-auto-delete so that it stays available
            //when agent goes offline.  Client will try to queue jobs
            //for agent until it times out. 
            args.Add("EXCHANGE_AUTO_DELETE", "false");
 
            // Credentials are added only when non-empty, so an empty value leaves the key out of
            // the dictionary entirely.
            if ( !String.IsNullOrEmpty(configuration.username) )
            {
                args.Add("USERNAME", configuration.username);
            }

            if ( !String.IsNullOrEmpty(configuration.password) )
            {
                args.Add("PASSWORD", configuration.password);
            }

            // The encoding is always passed, as the enum's name string.
            args.Add("PASSWORD_ENCODING", configuration.passwordEncoding.ToString());

            
	        //Start the connection handler
	        handler = new ESBConnectionHandler( this, args );

            // Assigned after the handler exists, but before any delivery can arrive, since the
            // connection opens only in startup.
            this.agent = agent;
        }


        /// <summary>
        /// Takes a ready handler instead of configuration. The controller exchange and route stay
        /// at their defaults, replyTo and both configured arrays stay null, and the beat is fixed
        /// at ten seconds.
        /// </summary>
        public AdminWorker( string parentID, ESBConnectionHandler handler, Resources resources, Services services, cybeVel agent )
        {
            logger.Debug("Creating an admin worker.");
            this.resources = resources;
            this.services = services;
            this.messageUtility = new MessageUtility(parentID);

            // Get heartbeat event interval
            this.heartbeatConfiguration = new Heartbeat();
            this.heartbeatConfiguration.hours = 0;
            this.heartbeatConfiguration.minutes = 0;
            this.heartbeatConfiguration.seconds = 10;

            this.handler = handler;
            this.agent = agent;
        }

        #region IMessageProcessor Members

        /// <summary>
        /// Any failure is logged as a warning and not rethrown: decoding, an unknown message type,
        /// a wrong cast or a failed agent call. The handler therefore never sees an exception from
        /// a bad message.
        /// </summary>
        public void processMessage( ESBDeliveryEventArgs ea )
        {
            byte[] messageBody = ea.Body;
            IESBEventProperties properties = ea.BasicProperties;

            logger.Debug("Client worker received: Processing w/CID:" + properties.CorrelationId);
            try
            {
                // The body is read as UTF-8 text before decoding into an admin message.
                string message = Encoding.UTF8.GetString( messageBody );
                logger.Debug(" [.] " + message);

                BravilioAdminMessage incoming = messageUtility.decode( message );
                handleMessage( incoming, properties );
            }
            catch ( Exception e )
            {
                logger.Warn("Exception processing message: [.] " + e);
            }
        }

        #endregion

        #region eventhandling


        /// <summary>
        /// Each beat sends status first, then asks the agent to check resources and then services.
        /// The status therefore reflects the lists before any replacements made in the same beat.
        /// </summary>
        private void HeartbeatCallback( Object state )
        {
            logger.Debug("Heartbeat - beat.");
            // Any failure ends in the catch below, so one bad beat never ends the agent and the
            // next beat runs as usual.
            try
            {
                //send pulse to controller
                sendStatusToController();

                //check for any missing resources
                agent.ensureResourceCapacity();

                //check for any missing services
                agent.ensureServiceAvailability();
            }
            catch ( Exception e )
            {
                logger.Warn("Exception during the heartbeat: [.] " + e);
            }
        }
        #endregion




        /// <summary>
        /// Must follow construction and precede any beat. The handler is initialized before the
        /// timer exists, so the first status publish has a live connection.
        /// </summary>
        internal void startup()
        {
            handler.initialize();

            //start heartbeat timer
            TimerCallback callback = new TimerCallback( HeartbeatCallback );
            TimeSpan timeout = new TimeSpan( heartbeatConfiguration.hours, 
                                             heartbeatConfiguration.minutes, 
                                             heartbeatConfiguration.seconds );
            // The first beat fires one interval after startup and then repeats, e.g. 0h 0m 10s
            // gives a beat every ten seconds. A zero interval fires once at once and never
            // repeats. Beats run on thread-pool threads and may overlap if one outlasts the
            // interval.
            heartbeatTimer = new Timer( callback, this, timeout, timeout );
        }

        /// <summary>
        /// Terminates the handler unconditionally; the null check lets shutdown run even if startup
        /// never created a timer, and clearing the field makes a second call skip disposal.
        /// </summary>
        internal void shutdown()
        {
            handler.terminate();
            if ( null != heartbeatTimer )
            {
                heartbeatTimer.Dispose();
                heartbeatTimer = null;
            }
        }


        #region privateMethods

        private void handleMessage( BravilioAdminMessage incoming, IESBEventProperties props )
        {
            // The metadata string must match a MessageType name exactly, since Enum.Parse is
            // case-sensitive here; an unknown name throws and ends in processMessage's warning.
            MessageType type = (MessageType)Enum.Parse(typeof(MessageType), incoming.Metadata.MessageType);

            switch ( type )
            {
                case MessageType.CancelResource: //resource was cancelled
                    // A cancel message of any other class throws InvalidCastException here, which
                    // processMessage catches.
                    TerminateProcessMessage terminateRes = (TerminateProcessMessage)incoming;
                    string resType; //resource type we need to start a replacement for
                    // The pid is converted to int before lookup; -1 means no tracked resource has
                    // that pid, and the type comes back through the out parameter.
                    int resIndex = agent.findResourceIndex( Convert.ToInt32( terminateRes.pid ), out resType );
                    // Removal happens before adding, and the replacement uses the removed entry's
                    // type, so the count of that type is restored. A pid not found changes
                    // nothing.
                    if ( resIndex != -1 )
                    {
                        //remove the resource
                        agent.removeResource( resIndex );
                        //ensure that there is a replacement resource (of the same type)
                        agent.addResource( resType );
                    }
                    break;

                case MessageType.CancelService: //a service was cancelled
                    TerminateProcessMessage terminateService = (TerminateProcessMessage)incoming;
                    string serviceType; //service type we need to start a replacement for
                    // Same lookup as for resources, but against the agent's service list.
                    int serviceIndex = agent.findServiceIndex( Convert.ToInt32( terminateService.pid ), out serviceType );
                    if ( serviceIndex != -1 )
                    {
                        //remove the service
                        agent.removeService( serviceIndex );
                        //ensure that there is a replacement service (of the same type)
                        agent.addService( serviceType );
                    }
                    break;

                // Any message type other than the two cancels is dropped silently.
                default: //we ignore all other messages
                    break;
            }
        }

        private void sendStatusToController()
        {
            logger.Debug("Sending Agent Resources Status.");

            List<ResourceStatus> statuses = new List<ResourceStatus>();
            // Entries with a null Status are skipped, so the arrays sent can be shorter than the
            // lists.
            foreach ( Resource res in resources.ResourceList )
            {
                if ( null != res.Status )
                    statuses.Add( res.Status );
            }
            ResourceStatus[] resourceStatuses = statuses.ToArray();

            List<ServiceStatus> svcStatuses = new List<ServiceStatus>();
            foreach ( Service svc in services.ServiceList )
            {
                if ( null != svc.Status )
                    svcStatuses.Add( svc.Status );
            }
            ServiceStatus[] serviceStatuses = svcStatuses.ToArray();

            // The configured counts go beside the live statuses, so the controller receives both
            // the target and the current state in one message.
            AgentStatusMessage statusMsg =
                (AgentStatusMessage)messageUtility.createAgentStatusMessage(
                    this._componentVersion,
                    this.heartbeatConfiguration,
                    this.configuredResources,
                    resourceStatuses,
                    this.configuredServices,
                    serviceStatuses
                    );

            byte[] statusBytes = messageUtility.encodeBytes( statusMsg );
            // replyTo is sent as the reply route. In the configuration constructor it equals the
            // QUEUE name the handler listens on, and the two extra arguments are passed as null.
            this.handler.publish(this.controllerExchange, this.controllerRoute, this.replyTo, null, null, statusBytes);
        }

       
        #endregion
    }
}
