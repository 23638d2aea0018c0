/*
 * Owns the pipe listeners that receive status messages from managed resources and services. Each
 * decoded message goes to the shared Resources or Services store according to its message type.
 * startup creates pipeListenerCount listeners on one pipe name, shutdown stops and discards them,
 * and refreshListeners restarts any that stopped. retrieveResourceType works as a client instead:
 * it connects to a resource's own pipe, sends a registration naming this agent's pipe and reads
 * the reply to learn the type. handleMessage is locked, so messages from concurrent listeners are
 * applied one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Bravilio.ixreRio;
using Bravilio.ixreRio.Admin.Message;
using log4net;
using System.IO.Pipes;
using System.Text;
using System.Runtime.CompilerServices;


namespace Bravilio.ixreRio.SystemAgent {
    class ResourceWorker {

        private static readonly ILog logger = LogManager.GetLogger(typeof(ResourceWorker));


        private MessageUtility messageUtility;
        private String pipeName;
        private bool running;
        private Resources resources;
        private Services services;
        /// <summary>
        /// This is the number of listeners to keep, and also the instance limit each listener
        /// passes when it opens its pipe.
        /// </summary>
        private int pipeListenerCount;

        private List<PipeListener> listeners = new List<PipeListener>();

        public ResourceWorker(String parentID, String pipeName, Resources resources, Services services, int listenerCount) {
            logger.Debug("Creating an resource worker.");

            this.resources = resources;
            this.services = services;

            this.pipeName = pipeName;
            this.messageUtility = new MessageUtility(parentID);
            this.pipeListenerCount = listenerCount;
        }



        internal void startup() {
            logger.Debug("Starting the resource worker.");

            this.running = true;
            startResourceListeners();
        }

        internal void shutdown() {
            logger.Debug("Stopping the resource worker.");

            this.running = false;

            stopResourceListeners();
        }

        internal string retrieveResourceType(string resourcePipeName) {

            // This stays empty when connecting, writing, reading or decoding throws, or when the
            // reply's source is rejected.
            String returnResourceType = "";

            AgentRegistrationMessage registrationMessage = (AgentRegistrationMessage)this.messageUtility.createAgentRegistrationMessage(this.pipeName);

            String registrationString = this.messageUtility.encode(registrationMessage);


            NamedPipeClientStream pipeClient = null;
            try {
                pipeClient = new NamedPipeClientStream(".",
                        resourcePipeName, PipeDirection.InOut, PipeOptions.None);

   
                // This waits at most 200 ms, and a timeout throws, which leads to an empty result.
                pipeClient.Connect(200);
                pipeClient.ReadMode = PipeTransmissionMode.Message;

                StreamWriter pipeWriter = new StreamWriter(pipeClient);

                pipeWriter.WriteLine(registrationString);
                pipeWriter.Flush();
                // This blocks until the resource has read everything written, so the reply is read
                // only after the request was taken.
                pipeClient.WaitForPipeDrain();

                String response = this.readMessage(pipeClient); 
                BravilioAdminMessage messageData = this.messageUtility.decode(response);
        
                pipeClient.Close();


                String source = messageData.Metadata.source;
                if (source != null && 0 < source.IndexOf(':')) {
  
                    // The reply is applied to the stores as well as read for its type, so a status
                    // sent in the reply counts as a report.
                    if (MessageType.RESOURCE_STATUS_MESSAGE.ToString().Equals(messageData.Metadata.MessageType)) {
                        ResourceStatusMessage rsm = (ResourceStatusMessage)messageData;
                        returnResourceType = rsm.ResourceStatus.ResourceType;
        
                        this.handleResourceStatus(rsm);
                    }
                    else if (MessageType.SERVICE_STATUS_MESSAGE.ToString().Equals(messageData.Metadata.MessageType)) {
                        ServiceStatusMessage ssm = (ServiceStatusMessage)messageData;
                        returnResourceType = ssm.ServiceStatus.ServiceType;
        
                        this.handleServiceStatus(ssm);
                    }

                    // A blank type falls back to the source text before its first colon:
                    // "worker:4711" gives "worker", while ":4711" was already rejected by the
                    // check above.
                    if (String.IsNullOrWhiteSpace(returnResourceType)) {
                        returnResourceType = source.Substring(0, source.IndexOf(':'));
                    }                    
                }
                else {
                    logger.Error("Invalid source name for service or resource: " + source);
                }

            }
            catch (Exception e) {
                logger.Warn("Exception retrieving the resource type.", e); 
            }
            finally {
                // The pipe is closed on every path, including a failed read or decode.
                if (pipeClient != null) {
                    pipeClient.Close();
                }
            }

            return returnResourceType;
        }


        internal void refreshListeners() {
            
            // Only listeners whose flag has dropped are touched. shutdown releases any pipe they
            // still hold before startup opens a new one, and nothing happens once the worker is
            // stopped.
            if (this.running) {              
                
                foreach (PipeListener listener in this.listeners) {
                    
                    if (!listener.IsRunning) {
                        listener.shutdown();
                        listener.startup();
                    }
                }
            }

        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void handleMessage(String messageString) {

            // An exception from decoding, or from a cast that does not match the stated type,
            // leaves this method and is logged by the calling listener. Other message types are
            // ignored.
            BravilioAdminMessage message = this.messageUtility.decode(messageString);

            if (message.Metadata.MessageType == MessageType.RESOURCE_STATUS_MESSAGE.ToString()) {

                this.handleResourceStatus((ResourceStatusMessage)message);
            }

            if (message.Metadata.MessageType == MessageType.SERVICE_STATUS_MESSAGE.ToString()) {

                this.handleServiceStatus((ServiceStatusMessage)message);
            }

        }


        private void handleResourceStatus(ResourceStatusMessage resourceStatusMessage) {
            this.resources.update(resourceStatusMessage);
        }

        private void handleServiceStatus(ServiceStatusMessage serviceStatusMessage) {
            this.services.update(serviceStatusMessage);
        }
    
 
    
        private void startResourceListeners() {
            logger.Debug("Starting the pipe listeners for: " + this.pipeName + ".");
      
            

            // A listener whose pipe fails to open is still added, because startup logs that
            // failure rather than throwing, and refreshListeners retries it later. Only an
            // exception thrown out of construction or startup skips the add, and the loop then
            // tries again.
            while (this.listeners.Count < this.pipeListenerCount) {
                try {
                
                    PipeListener newPipeListener = new PipeListener(this.pipeName, this, this.pipeListenerCount);
                    newPipeListener.startup();
                    listeners.Add(newPipeListener);
                }
                catch (Exception e) {
                    logger.Warn("Failed to start a PipeListener.",e);
                }
            }

        }

        
        private void stopResourceListeners() {
            logger.Debug("Stopping the pipe listeners for: " + this.pipeName + ".");

            foreach (PipeListener pipeListener in this.listeners) {
                pipeListener.shutdown();
            }
            // Clearing the list lets a later startup build a fresh set instead of counting the
            // stopped listeners.
            this.listeners.Clear();
        }


        /// <summary>
        /// Like the listener's reader, this stops once the reply message is complete, so a reply
        /// of exactly 256 bytes is not followed by a read that waits for more.
        /// </summary>
        private String readMessage(PipeStream pipeClient) {
            
            Decoder uniDecoder = UTF8Encoding.Default.GetDecoder();
            
            StringBuilder stringBuilder = new StringBuilder();
            
            int numBytesRead = 0;
            
            int BUFFERSIZE = 256;
            
            Byte[] byteBuffer = new Byte[BUFFERSIZE];
            Char[] charBuffer = new Char[BUFFERSIZE];
            

            do {
                
                numBytesRead = pipeClient.Read(byteBuffer, 0, BUFFERSIZE);
                
                if (numBytesRead > 0) {
                    int numCharRead = uniDecoder.GetCharCount(byteBuffer, 0, numBytesRead);
                    uniDecoder.GetChars(byteBuffer, 0, numBytesRead, charBuffer, 0, false);
                    stringBuilder.Append(charBuffer, 0, numCharRead);
                }
                
            }
            while (numBytesRead > 0 && pipeClient.IsMessageComplete == false);
            
            uniDecoder.Reset();
            
            return stringBuilder.ToString();
        }


 
    }


    /// <summary>
    /// Carries an index and a message text, both fixed at construction.
    /// </summary>
    public class ResourceTerminationEventArgs : EventArgs {

        private String message;

        private int index;

        public String Message {
            get {
                return this.message;
            }
        }

        public int Index {
            get {
                return this.index;
            }
        }
    
        public ResourceTerminationEventArgs(int index, String message) {

            this.index = index;
            this.message = message;
        }
    }



}
