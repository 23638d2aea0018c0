// Stand-in for Windows named pipes in message mode, compiled into the agent only off Windows (see
// src/SystemAgent.csproj), where .NET rejects PipeTransmissionMode.Message. It defines only what
// src/ calls. Each pipe name is a Unix domain socket file in the temp folder; each Write travels
// as one message, framed by its length.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace System.IO.Pipes {

    internal class PipeStream : Stream {

        protected Socket socket;

        /// <summary>
        /// The bytes of the current message that have not been read yet.
        /// </summary>
        private int remaining;

        public PipeTransmissionMode ReadMode { get; set; }

        public bool IsConnected {
            get {
                return this.socket != null && this.socket.Connected;
            }
        }

        public bool IsMessageComplete {
            get {
                return 0 == this.remaining;
            }
        }

        protected static string socketPath(string pipeName) {
            return Path.Combine(Path.GetTempPath(), "pipe_" + pipeName);
        }

        /// <summary>
        /// Never returns bytes of two messages; returns 0 once the peer has closed.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) {
            try {
                if (0 == this.remaining) {
                    byte[] header = new byte[4];
                    for (int read = 0; read < header.Length; ) {
                        int received = this.socket.Receive(header, read, header.Length - read, SocketFlags.None);
                        if (0 == received) {
                            return 0;
                        }
                        read += received;
                    }
                    this.remaining = BitConverter.ToInt32(header, 0);
                }
                int length = this.socket.Receive(buffer, offset, Math.Min(count, this.remaining), SocketFlags.None);
                this.remaining = (0 == length) ? 0 : this.remaining - length;
                return length;
            }
            catch (SocketException) {
                // A connection the peer has reset reads as closed, as a broken pipe does.
                this.remaining = 0;
                return 0;
            }
        }

        public override void Write(byte[] buffer, int offset, int count) {
            byte[] message = new byte[4 + count];
            BitConverter.GetBytes(count).CopyTo(message, 0);
            Array.Copy(buffer, offset, message, 4, count);
            this.socket.Send(message);
        }

        /// <summary>
        /// Writes go straight to the socket, and the reply a caller waits for next can only come
        /// after the peer has read them, so there is nothing to wait for.
        /// </summary>
        public void WaitForPipeDrain() {
        }

        public override void Flush() {
        }

        protected override void Dispose(bool disposing) {
            if (null != this.socket) {
                this.socket.Close();
                this.socket = null;
            }
            base.Dispose(disposing);
        }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// All the server instances of one name in this process share one listening socket; each
    /// connection goes to one waiting instance, which sends one byte to tell the client.
    /// </summary>
    internal class NamedPipeServerStream : PipeStream {

        private class Listener {
            public Socket socket;
            public int instances;
        }

        private static Dictionary<string, Listener> listeners = new Dictionary<string, Listener>();

        private string pipeName;
        private Listener listener;
        private CancellationTokenSource closing = new CancellationTokenSource();

        public NamedPipeServerStream(string pipeName, PipeDirection direction, int maxNumberOfServerInstances, PipeTransmissionMode transmissionMode, PipeOptions options) {
            this.pipeName = pipeName;
            lock (listeners) {
                if (!listeners.TryGetValue(pipeName, out this.listener)) {
                    // A socket file left behind by a process that has ended is replaced.
                    File.Delete(socketPath(pipeName));
                    Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                    socket.Bind(new UnixDomainSocketEndPoint(socketPath(pipeName)));
                    socket.Listen(16);
                    this.listener = new Listener() { socket = socket };
                    listeners.Add(pipeName, this.listener);
                }
                this.listener.instances++;
            }
        }

        public IAsyncResult BeginWaitForConnection(AsyncCallback callback, object state) {
            TaskCompletionSource<bool> connection = new TaskCompletionSource<bool>(state);
            this.accept().ContinueWith(accepted => {
                if (accepted.IsCompletedSuccessfully) {
                    connection.SetResult(true);
                }
                else {
                    connection.SetException(accepted.IsCanceled ? new ObjectDisposedException(this.pipeName) : accepted.Exception.InnerException);
                }
                if (null != callback) {
                    callback(connection.Task);
                }
            });
            return connection.Task;
        }

        public void EndWaitForConnection(IAsyncResult asyncResult) {
            ((Task)asyncResult).GetAwaiter().GetResult();
        }

        private async Task accept() {
            this.socket = await this.listener.socket.AcceptAsync(this.closing.Token);
            this.socket.Send(new byte[1]);
        }

        public void Disconnect() {
            this.socket.Close();
            this.socket = null;
        }

        /// <summary>
        /// Closing the last instance of a name frees the name.
        /// </summary>
        protected override void Dispose(bool disposing) {
            this.closing.Cancel();
            lock (listeners) {
                if (null != this.listener && 0 == --this.listener.instances) {
                    this.listener.socket.Close();
                    listeners.Remove(this.pipeName);
                    File.Delete(socketPath(this.pipeName));
                }
                this.listener = null;
            }
            base.Dispose(disposing);
        }
    }

    internal class NamedPipeClientStream : PipeStream {

        private string pipeName;

        public NamedPipeClientStream(string serverName, string pipeName, PipeDirection direction, PipeOptions options) {
            this.pipeName = pipeName;
        }

        /// <summary>
        /// Waits up to the timeout, in milliseconds, for a server instance to take the connection.
        /// </summary>
        public void Connect(int timeout) {
            using (CancellationTokenSource timer = new CancellationTokenSource(timeout)) {
                while (true) {
                    Socket candidate = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                    try {
                        candidate.ConnectAsync(new UnixDomainSocketEndPoint(socketPath(this.pipeName)), timer.Token).AsTask().GetAwaiter().GetResult();
                        if (1 == candidate.ReceiveAsync(new byte[1], SocketFlags.None, timer.Token).AsTask().GetAwaiter().GetResult()) {
                            this.socket = candidate;
                            return;
                        }
                    }
                    catch (SocketException) {
                    }
                    catch (OperationCanceledException) {
                    }
                    candidate.Close();
                    if (timer.IsCancellationRequested) {
                        throw new TimeoutException("No server took the connection on pipe " + this.pipeName + ".");
                    }
                    Thread.Sleep(10);
                }
            }
        }
    }
}
