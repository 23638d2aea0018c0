/*
 * Sets up console logging, builds the agent from the first argument, then blocks the main thread
 * on an event that either signal handler sets, and calls shutdownAgent once it is released.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using log4net;
using log4net.Config;

namespace Bravilio.ixreRio.SystemAgent
{
    /*
     * Starts the agent with the configuration file named as the first argument, and shuts it down
     * on Ctrl+C or SIGTERM.
     */
    public class Program
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(Program));

        public static void Main(string[] args)
        {
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));

            cybeVel agent = new cybeVel(args[0]);

            ManualResetEvent stop = new ManualResetEvent(false);
            Action<PosixSignalContext> stopAgent = context =>
            {
                // Cancelling the default action keeps the process alive, so Main goes on to
                // shutdownAgent instead of the runtime ending the process at once.
                context.Cancel = true;
                stop.Set();
            };
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, stopAgent))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, stopAgent))
            {
                // Leaving the using blocks unregisters both handlers, so a second signal during
                // shutdown gets the default action.
                stop.WaitOne();
            }

            logger.Info("Shutting down the agent.");
            agent.shutdownAgent();
        }
    }
}
