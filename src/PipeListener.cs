/*
 * Serves one instance of a message-mode named pipe. It waits asynchronously for a client, reads
 * one whole message and passes it to the shared ResourceWorker. It then closes that instance and
 * opens a new one to wait again. The running flag is checked by the connection callback, so a
 * callback after shutdown returns without reopening. Any failure while opening or reopening the
 * pipe clears the flag, and the worker's refreshListeners restarts listeners in that state.
 */
using System;
using Bravilio.ixreRio;
using Bravilio.ixreRio.Admin.Message;
using log4net;
using System.IO.Pipes;
using System.Text;
using System.Runtime.CompilerServices;

namespace Bravilio.ixreRio.SystemAgent {
    class PipeListener {

        private static readonly ILog logger = LogManager.GetLogger(typeof(PipeListener));

        private string pipeName;
        private bool running;
        private NamedPipeServerStream pipeServer; 
        private ResourceWorker worker;
        /// <summary>
        /// This is passed as the instance limit for pipeName, which several listeners open at once.
        /// </summary>
        private int maxPipes;

        public bool IsRunning {
            get {
                return this.running;
            }
        }

        public PipeListener(string pipeName, ResourceWorker worker, int maxPipes) {
            logger.Debug("Creating a pipe listener.");

            this.pipeName = pipeName;
            this.worker = worker;
            this.maxPipes = maxPipes;

        }

  
        internal void startup() {
            logger.Debug("Starting the pipe listener with pipe name " + this.pipeName + " .");

            // The flag is set before the pipe opens because the callback can run as soon as the
            // wait begins, and it does nothing while the flag is false.
            this.running = true;
            this.startResourceListener();
        }

        internal void shutdown() {

            logger.Debug("Stopping the pipe listener with pipe name " + this.pipeName + " .");
            this.running = false;

            // A callback for a wait that is still pending finds running false, so it does not
            // reopen the pipe.
            if (this.pipeServer != null) {
                if (this.pipeServer.IsConnected) {
                    this.pipeServer.Disconnect();
                }
                this.pipeServer.Close();
                this.pipeServer = null;
            }
        }

        private void startResourceListener() {
            logger.Debug("Starting the named pipe listener " + this.pipeName + ".");

            try {
                this.pipeServer = new NamedPipeServerStream(this.pipeName, PipeDirection.InOut, this.maxPipes, PipeTransmissionMode.Message, PipeOptions.Asynchronous);

                this.pipeServer.ReadMode = PipeTransmissionMode.Message;

                this.pipeServer.BeginWaitForConnection(new AsyncCallback(this.listenForResource), this.pipeServer);

            }
            catch (Exception e) {
                logger.Warn("Exception starting the named pipe listener with pipename " + this.pipeName + " .", e);
                this.running = false;
            }

        }


        private void listenForResource (IAsyncResult result) {
            try {

                if (this.pipeServer != null && this.running) {
                    this.pipeServer.EndWaitForConnection(result);

                    try {

                        // An exception from reading or from handleMessage is logged here, so the
                        // pipe is still reopened below and the listener keeps serving.
                        String message = this.readMessage(this.pipeServer);


                        this.worker.handleMessage(message);
                    }

                    catch (Exception e) {
                        logger.Warn("Exception processing message from the resource.", e);

                    }


                    // Each connection carries one message, after which the client is disconnected
                    // and a new instance waits.
                    if (this.pipeServer.IsConnected) {
                        this.pipeServer.Disconnect();
                    }
                    this.pipeServer.Close();

                    this.pipeServer = null;


                    // wait again...................
                    this.pipeServer = new NamedPipeServerStream(this.pipeName, PipeDirection.InOut, this.maxPipes, PipeTransmissionMode.Message, PipeOptions.Asynchronous);

                    this.pipeServer.ReadMode = PipeTransmissionMode.Message;

                    this.pipeServer.BeginWaitForConnection(new AsyncCallback(this.listenForResource), this.pipeServer);
                }
            }
            catch (Exception e) {
                // The listener then stays stopped until refreshListeners restarts it.
                logger.Warn("Exception resetting the pipe listening connection. Pipename : " + this.pipeName + ". \n"+e.Message);
                logger.Warn(e.StackTrace);
                this.running = false;
            }

        }



        /// <summary>
        /// Reads 256-byte chunks until Read returns 0 or the message is complete. For example, a
        /// 600-byte message comes in as reads of 256, 256 and 88 bytes, and the last read sets
        /// IsMessageComplete. The decoder keeps its state across chunks, so a character whose bytes
        /// straddle two reads is still decoded.
        /// </summary>
        private String readMessage(PipeStream pipeServer) {
       
            Decoder uniDecoder = UTF8Encoding.Default.GetDecoder();
            
            StringBuilder stringBuilder = new StringBuilder();
            
            int numBytesRead = 0;
            
            int BUFFERSIZE = 256;
            
            Byte[] byteBuffer = new Byte[BUFFERSIZE];
            
            Char[] charBuffer = new Char[BUFFERSIZE];


            do {
                
                numBytesRead = pipeServer.Read(byteBuffer, 0, BUFFERSIZE);
                
                if (numBytesRead > 0) {
                    int numCharRead = uniDecoder.GetCharCount(byteBuffer, 0, numBytesRead);
                    uniDecoder.GetChars(byteBuffer, 0, numBytesRead, charBuffer, 0, false);
                    stringBuilder.Append(charBuffer, 0, numCharRead);
                }
                
            }
            while (numBytesRead > 0 && (pipeServer.IsMessageComplete == false));
            
            uniDecoder.Reset();

  

            return stringBuilder.ToString();
        }



    }
}
