/*
 * One background thread owns every connection attempt: it connects, publishes the writer under the
 * lock, reads lines until the peer closes, then either retries after a second or stops. Send can
 * run on any thread and writes under the same lock, so lines from different callers never
 * interleave, and it returns false unless the state is Connected. Status changes are raised on the
 * reading thread after the state is stored.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NetsClientSocket
{
    // TCP client towards the Baxi agent service: connects in the background, sends and receives lines,
    // and connects again when the link drops while AutoReconnect is on.
    public class AsyncClientSocket
    {
        public enum ConnectionStatus { Connecting, Connected, Disconnected, ConnectFailed }

        public event Action<string> OnLineReceived;
        public event Action<AsyncClientSocket, ConnectionStatus> OnStatusChanged;
        public bool AutoReconnect { get; set; }
        public ConnectionStatus ConnectionState { get; private set; }

        private readonly IPAddress address;
        private readonly int port;
        private readonly object sync = new object();
        private StreamWriter writer;
        private Socket connection;
        private bool running;

        public AsyncClientSocket(IPAddress address, int port, bool autoReconnect)
        {
            this.address = address;
            this.port = port;
            AutoReconnect = autoReconnect;
            ConnectionState = ConnectionStatus.Disconnected;
        }

        public void Connect()
        {
            lock (sync)
            {
                // A second Connect while the thread runs does nothing; running is cleared only
                // when the thread ends, so a later Connect starts a new one.
                if (running)
                    return;
                running = true;
            }
            new Thread(Run) { IsBackground = true }.Start();
        }

        // ends the link for good: the reading thread sees it end and does not connect again
        public void Disconnect()
        {
            lock (sync)
            {
                AutoReconnect = false;
                // Outside Connected only AutoReconnect changes: a connection the thread is still
                // making is then read until the peer closes, and the thread stops after it.
                if (ConnectionState == ConnectionStatus.Connected)
                    connection.Shutdown(SocketShutdown.Both);
            }
        }

        public bool Send(string line)
        {
            lock (sync)
            {
                if (ConnectionState != ConnectionStatus.Connected)
                    return false;
                try
                {
                    writer.Write(line + "\n");
                    writer.Flush();
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            }
        }

        private void Run()
        {
            // Never reset, so after one success even failed reconnects keep looping; a failed
            // first attempt ends the thread with ConnectFailed.
            bool wasConnected = false;
            while (true)
            {
                SetState(ConnectionStatus.Connecting);
                using (TcpClient client = new TcpClient())
                {
                    try
                    {
                        client.Connect(address, port);
                        wasConnected = true;
                        lock (sync)
                        {
                            // UTF8Encoding(false) writes no byte order mark ahead of the first
                            // line.
                            writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false));
                            connection = client.Client;
                        }
                        SetState(ConnectionStatus.Connected);
                        var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                        // Lines are handled one at a time on this thread, so a slow OnLineReceived
                        // handler delays reading the next.
                        for (string line; (line = reader.ReadLine()) != null;)
                            OnLineReceived?.Invoke(line);
                        SetState(ConnectionStatus.Disconnected);
                    }
                    catch (SocketException)
                    {
                        // A refused or failed connect lands here; an IOException while reading
                        // reports Disconnected instead.
                        SetState(ConnectionStatus.ConnectFailed);
                    }
                    catch (IOException)
                    {
                        SetState(ConnectionStatus.Disconnected);
                    }
                }
                lock (sync)
                {
                    if (!wasConnected || !AutoReconnect)
                    {
                        running = false;
                        return;
                    }
                }
                // Waits one second between attempts so a missing peer is not retried in a tight
                // loop.
                Thread.Sleep(1000);
            }
        }

        private void SetState(ConnectionStatus status)
        {
            // Stored under the lock so Send sees it at once; the event is raised after the lock is
            // released, so handlers run without holding it.
            lock (sync)
                ConnectionState = status;
            OnStatusChanged?.Invoke(this, status);
        }
    }
}
