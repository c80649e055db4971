/*
 * Runs a TCP server, reachable only on loopback, that game windows connect to in order to exchange
 * JSON objects of the form {cmd, data}. Start binds the listener and runs an accept loop on the
 * thread pool. Each connection gets its own read task, which splits the stream into objects with
 * JsonFrames and raises Packet for each. Command 0 sets the client's username and raises
 * Connection, command 2020 records its server, and SendTo pushes commands to identified clients.
 * The shared client list is guarded by locking on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NroProtocol;

namespace NroAccountManager
{
    public sealed class JsonFrames : JsonObjectFrames
    {
    }

    /// <summary>
    /// Wraps one accepted socket. Username stays empty until the game sends command 0, and Server
    /// stays -1 until a 2020 message with a server field arrives.
    /// </summary>
    public sealed class ClientLink : IDisposable
    {
        private readonly TcpClient socket;
        private readonly object sendLock = new object();

        public string Username { get; internal set; }
        public int Server { get; internal set; }

        internal ClientLink(TcpClient socket)
        {
            this.socket = socket;
            Username = "";
            Server = -1;
        }

        internal NetworkStream Stream { get { return socket.GetStream(); } }

        /// <summary>
        /// Serializes {cmd, data} as one line ending in \n. It writes under sendLock so that
        /// concurrent sends cannot interleave the bytes of two messages on the stream.
        /// </summary>
        public void Send(int cmd, object data)
        {
            var serializer = new JavaScriptSerializer();
            byte[] line = Encoding.UTF8.GetBytes(serializer.Serialize(new {
                cmd = cmd, data = data
            }) + "\n");
            lock (sendLock)
            {
                Stream.Write(line, 0, line.Length);
            }
        }

        public void Dispose() { socket.Close(); }
    }

    public sealed class LinkServer : IDisposable
    {
        private readonly List<ClientLink> clients = new List<ClientLink>();
        private TcpListener listener;
        private volatile bool stopped;

        public int Port { get; private set; }
        public event Action<ClientLink, int, object> Packet;
        public event Action<string, bool> Connection;
        public event Action<string> Error;

        /// <summary>
        /// Passing port 0 lets the OS pick a free port; Port then holds the real one, read back
        /// from the bound endpoint.
        /// </summary>
        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        /// <summary>
        /// Ends on any socket error or once the listener is disposed; after Dispose sets stopped,
        /// the resulting exception is not reported.
        /// </summary>
        private void Accept()
        {
            while (!stopped)
            {
                try
                {
                    var socket = listener.AcceptTcpClient();
                    ClientLink client = new ClientLink(socket);
                    lock (clients) { clients.Add(client); }
                    Task.Run(delegate { Read(client); });
                }
                catch (SocketException)
                {
                    if (!stopped && Error != null)
                    {
                        Error("Không nhận được kết nối game.");
                    }
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Runs until the peer closes (Read returns 0), a message is malformed or the server stops;
        /// any exception ends the connection. finally removes and closes the client, and reports a
        /// disconnect only if the client had sent a username.
        /// </summary>
        private void Read(ClientLink client)
        {
            try
            {
                var frames = new JsonFrames();
                var serializer = new JavaScriptSerializer();
                var buffer = new byte[4096];
                int count;
                while (!stopped && (count = client.Stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    foreach (string json in frames.Feed(buffer, count))
                    {
                        var message = serializer.Deserialize<Dictionary<string, object>>(json);
                        // A frame missing cmd or data throws, which drops the whole connection,
                        // not just that frame.
                        if (!message.ContainsKey("cmd") || !message.ContainsKey("data"))
                        {
                            throw new InvalidDataException("Thiếu cmd/data.");
                        }
                        int cmd = Convert.ToInt32(message["cmd"]);
                        object data = message["data"];
                        if (cmd == 0)
                        {
                            client.Username = Convert.ToString(data);
                            if (Connection != null) { Connection(client.Username, true); }
                        }
                        if (cmd == 2020)
                        {
                            var room = data as Dictionary<string, object>;
                            if (room != null && room.ContainsKey("server"))
                            {
                                client.Server = Convert.ToInt32(room["server"]);
                            }
                        }
                        // Packet fires for every command, including 0 and 2020 after their fields
                        // are stored.
                        if (Packet != null) { Packet(client, cmd, data); }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!stopped && Error != null)
                {
                    Error("Kết nối game đã đóng: " + ex.GetType().Name);
                }
            }
            finally
            {
                lock (clients) { clients.Remove(client); }
                client.Dispose();
                if (!stopped && Connection != null && client.Username.Length > 0)
                {
                    Connection(client.Username, false);
                }
            }
        }

        /// <summary>
        /// Iterates a snapshot taken under the lock, so connections that join or leave mid-send do
        /// not disturb the loop. Clients with no username are skipped, and a failed send is
        /// reported and skipped. The return value counts successful sends.
        /// </summary>
        public int SendTo(Func<ClientLink, bool> predicate, int cmd, object data)
        {
            ClientLink[] snapshot;
            lock (clients) { snapshot = clients.ToArray(); }
            int sent = 0;
            foreach (ClientLink client in snapshot)
            {
                if (client.Username.Length == 0 || !predicate(client))
                {
                    continue;
                }
                try { client.Send(cmd, data); sent++; }
                catch (Exception)
                {
                    if (Error != null)
                    {
                        Error("Không gửi được lệnh tới một cửa sổ game.");
                    }
                }
            }
            return sent;
        }

        /// <summary>
        /// stopped is set before the listener closes, so the accept and read loops treat the
        /// resulting exceptions as shutdown and stay silent.
        /// </summary>
        public void Dispose()
        {
            stopped = true;
            if (listener != null) { listener.Stop(); }
            lock (clients)
            {
                foreach (ClientLink client in clients.ToArray()) { client.Dispose(); }
            }
        }
    }
}
