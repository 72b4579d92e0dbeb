/*
 * Broadcasts text to every connected TCP client. Open starts a listener and one background thread,
 * Run. On each pass, Run accepts pending clients, writes each client's next due message and checks
 * the other clients for a closed connection. It sleeps IdleTime ms when nothing was done. Send
 * only enqueues the text on the connections present at that moment, and the worker writes it
 * later. The connection list, each queue and the listener field are all guarded by locking the
 * connections list. OnConnect and OnDisconnect run on thread-pool threads, not on the caller's
 * thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace tcpServer
{
    public delegate void tcpServerConnectionChanged(TcpServerConnection connection);

    public delegate void tcpServerConnectionDisConnected(int port, string addr);

    public class TcpServerConnection
    {
        /// <summary>
        /// Messages waiting for this client, oldest first. The head message stays queued until a
        /// write succeeds, so a failed write is retried.
        /// </summary>
        internal readonly Queue<string> Messages = new Queue<string>();
        internal readonly string Address;
        /// <summary>
        /// MinValue makes the first queued message due at once.
        /// </summary>
        internal DateTime LastSent = DateTime.MinValue;
        /// <summary>
        /// Starting at creation time puts the first liveness check VerifyConnectionInterval ms
        /// after accept.
        /// </summary>
        internal DateTime LastVerified = DateTime.UtcNow;
        /// <summary>
        /// Failed writes of the current head message in a row; reset to 0 after a success.
        /// </summary>
        internal int SendAttempts = 0;

        public TcpServerConnection(TcpClient socket, int serverPort)
        {
            Socket = socket;
            GetServerPort = serverPort;
            // Taken at accept time because OnDisconnect reports it after the socket is closed,
            // when RemoteEndPoint can no longer be read.
            Address = socket.Client.RemoteEndPoint.ToString();
        }

        public TcpClient Socket { get; private set; }

        public int GetServerPort { get; private set; }
    }

    // Listens on Port and sends what Send queues to every client connected there.
    public class TcpServer : Component
    {
        private readonly List<TcpServerConnection> connections = new List<TcpServerConnection>();
        private TcpListener listener;
        private Thread worker;
        private SemaphoreSlim callbackSlots;

        public event tcpServerConnectionChanged OnConnect;
        public event tcpServerConnectionDisConnected OnDisconnect;

        /// <summary>
        /// -1 until set. TcpListener rejects it with ArgumentOutOfRangeException, so Open and
        /// testPort need Port set first.
        /// </summary>
        public int Port { get; set; } = -1;
        public Encoding Encoding { get; set; } = Encoding.UTF8;
        public int IdleTime { get; set; } = 50;
        public int MaxCallbackThreads { get; set; } = 100;
        public int MaxSendAttempts { get; set; } = 3;
        public int VerifyConnectionInterval { get; set; } = 100;
        /// <summary>
        /// Minimum ms between two writes to one connection. With 100 and three messages queued, the
        /// third goes out at least 200 ms after the first.
        /// </summary>
        public uint SendInterval { get; set; } = 100;
        public DateTime LastSendTime { get; private set; }

        public bool IsOpen
        {
            get { return listener != null; }
            set
            {
                if (value)
                {
                    Open();
                }
                else
                {
                    Close();
                }
            }
        }

        public void Open()
        {
            lock (connections)
            {
                // Calling Open again while open does nothing.
                if (listener != null)
                {
                    return;
                }
                TcpListener newListener = new TcpListener(IPAddress.Any, Port);
                // Start throws SocketException when the port is taken. The field is set only after
                // Start succeeds, so IsOpen stays false then.
                newListener.Start();
                listener = newListener;
                // A new semaphore for each open. Callback captures whichever one is current.
                callbackSlots = new SemaphoreSlim(MaxCallbackThreads);
                worker = new Thread(Run);
                worker.IsBackground = true;
                worker.Start();
            }
        }

        // Stops listening, sends what is still queued and closes every client.
        public void Close()
        {
            lock (connections)
            {
                if (listener == null)
                {
                    return;
                }
                // Setting listener to null under the lock is what makes Run return on its next
                // pass. Join must run outside the lock, because Run needs the lock to see the
                // null.
                listener.Stop();
                listener = null;
            }
            // Waits for the worker to exit, so the flush below never runs alongside a worker
            // write.
            worker.Join();
            lock (connections)
            {
                foreach (TcpServerConnection connection in connections)
                {
                    // Flushes each queue in order, ignoring SendInterval, and stops at the first
                    // failed write. The rest of that queue is dropped. Clients closed here raise
                    // no OnDisconnect.
                    while (connection.Messages.Count > 0 && Write(connection, connection.Messages.Dequeue()))
                    {
                    }
                    connection.Socket.Close();
                }
                connections.Clear();
            }
        }

        public void Send(string message)
        {
            lock (connections)
            {
                foreach (TcpServerConnection connection in connections)
                {
                    connection.Messages.Enqueue(message);
                }
                // Updated even when no client is connected and nothing was queued.
                LastSendTime = DateTime.UtcNow;
            }
        }

        // Throws when Port can't be listened on; leaves nothing open.
        public void testPort()
        {
            TcpListener test = new TcpListener(IPAddress.Any, Port);
            test.Start();
            test.Stop();
        }

        private void Run()
        {
            while (true)
            {
                bool busy = false;
                lock (connections)
                {
                    if (listener == null)
                    {
                        return;
                    }
                    // Pending is true only while a client waits, so AcceptTcpClient here doesn't
                    // block.
                    while (listener.Pending())
                    {
                        TcpServerConnection connection = new TcpServerConnection(listener.AcceptTcpClient(), Port);
                        connections.Add(connection);
                        // The lambda captures this iteration's connection. OnConnect may run after
                        // the worker has already written to it.
                        Callback(() => OnConnect?.Invoke(connection));
                        busy = true;
                    }
                    DateTime now = DateTime.UtcNow;
                    // Iterates a copy because Drop removes entries from the list during the loop.
                    foreach (TcpServerConnection connection in connections.ToArray())
                    {
                        // At most one message per connection per pass. A connection whose message
                        // isn't due yet still gets the liveness check below.
                        if (connection.Messages.Count > 0 && (now - connection.LastSent).TotalMilliseconds >= SendInterval)
                        {
                            busy = true;
                            if (Write(connection, connection.Messages.Peek()))
                            {
                                connection.Messages.Dequeue();
                                connection.SendAttempts = 0;
                                connection.LastSent = now;
                            }
                            else if (++connection.SendAttempts >= MaxSendAttempts)
                            {
                                Drop(connection);
                            }
                        }
                        else if ((now - connection.LastVerified).TotalMilliseconds >= VerifyConnectionInterval)
                        {
                            connection.LastVerified = now;
                            if (!IsConnected(connection.Socket.Client))
                            {
                                Drop(connection);
                            }
                        }
                    }
                }
                if (!busy)
                {
                    Thread.Sleep(IdleTime);
                }
            }
        }

        private bool Write(TcpServerConnection connection, string message)
        {
            try
            {
                // The text is sent with no delimiter added, so any separators must already be in
                // the message.
                byte[] bytes = Encoding.GetBytes(message);
                connection.Socket.GetStream().Write(bytes, 0, bytes.Length);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is ObjectDisposedException)
            {
                return false;
            }
        }

        // A socket that is readable with nothing to read has been closed by the client; what clients send is dropped.
        private static bool IsConnected(Socket socket)
        {
            try
            {
                // A zero timeout makes Poll return at once. False means nothing to read and no
                // close seen, so the client counts as connected.
                if (!socket.Poll(0, SelectMode.SelectRead))
                {
                    return true;
                }
                if (socket.Available == 0)
                {
                    return false;
                }
                // Reading and discarding the pending bytes keeps them from making the next check
                // see the socket as readable again.
                socket.Receive(new byte[socket.Available]);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private void Drop(TcpServerConnection connection)
        {
            // Called from Run while the connections lock is held.
            connections.Remove(connection);
            connection.Socket.Close();
            Callback(() => OnDisconnect?.Invoke(Port, connection.Address));
        }

        // Runs a OnConnect or OnDisconnect callback, MaxCallbackThreads of them at once at most.
        private void Callback(Action callback)
        {
            // Copied to a local so Wait and Release use the same semaphore even if a Close and
            // Open replace the field meanwhile.
            SemaphoreSlim slots = callbackSlots;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // When all slots are taken, Wait blocks this pool thread, so extra callbacks wait
                // rather than run at once.
                slots.Wait();
                try
                {
                    callback();
                }
                finally
                {
                    slots.Release();
                }
            });
        }
    }
}
