// Stand-in for Unity Netcode for GameObjects: a small working replacement over TCP on loopback. The host
// listens, players join it, and named messages (strings) travel between them. Spawned objects are
// only tracked on the machine that spawned them; nothing is copied to the players.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableFragmentedSequenced }

    public class FastBufferWriter : IDisposable
    {
        internal string Text = "";

        /// <summary>
        /// Size and allocator are ignored and the text grows without limit, unlike Netcode's
        /// writer, whose capacity is fixed here and whose safe writes throw when they do not fit.
        /// </summary>
        public FastBufferWriter(int size, Collections.Allocator allocator) { }

        /// <summary>
        /// The string is kept as text, not serialized to bytes, so oneByteChars changes nothing.
        /// </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false) => Text += s;

        public void Dispose() { }
    }

    public class FastBufferReader
    {
        readonly string text;

        internal FastBufferReader(string text) { this.text = text; }

        public void ReadValueSafe(out string s, bool oneByteChars = false) => s = text;
    }

    public class CustomMessagingManager : Il2CppObjectBase
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => handlers[name] = handler;

        public void SendNamedMessageToAll(string name, FastBufferWriter writer, NetworkDelivery delivery)
        {
            // The delivery mode is ignored, and the message goes in order over TCP to every open
            // connection; on a joined player, that connection is the host.
            foreach (var peer in manager.peers) peer.Send(name, writer.Text);
        }

        internal void Receive(ulong sender, string name, string text)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(text));
        }
    }

    /// <summary>One connection: a reader thread queues what arrives; the manager's Update hands it on.</summary>
    sealed class Peer
    {
        readonly TcpClient client;
        readonly BinaryWriter writer;
        internal readonly ulong Id;
        internal readonly ConcurrentQueue<(string, string)> Inbox = new ConcurrentQueue<(string, string)>();
        internal volatile bool Closed;

        internal Peer(TcpClient client, ulong id)
        {
            this.client = client;
            Id = id;
            writer = new BinaryWriter(client.GetStream());
            new Thread(() =>
            {
                try
                {
                    var reader = new BinaryReader(client.GetStream());
                    while (true) Inbox.Enqueue((reader.ReadString(), reader.ReadString()));
                }
                catch (Exception) { Closed = true; }
            }) { IsBackground = true }.Start();
        }

        internal void Send(string name, string text)
        {
            try { writer.Write(name); writer.Write(text); writer.Flush(); }
            catch (Exception) { Closed = true; }
        }

        internal void Close() { Closed = true; client.Close(); }
    }

    public class NetworkSpawnManager
    {
        public Il2CppSystem.Collections.Generic.Dictionary<ulong, NetworkObject> SpawnedObjects { get; } =
            new Il2CppSystem.Collections.Generic.Dictionary<ulong, NetworkObject>();
    }

    public class NetworkManager : MonoBehaviour
    {
        // Settings of the stand-in's transport: where the host listens and players connect.
        public string Address = "127.0.0.1";
        public int Port = 7777;

        internal readonly List<Peer> peers = new List<Peer>();
        TcpListener listener;
        ulong lastClientId;

        public NetworkManager() { Singleton = this; }

        // Like the real one, it outlives scene changes.
        internal override void Added() => DontDestroyOnLoad(gameObject);

        public static NetworkManager Singleton { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        public bool StartHost()
        {
            listener = new TcpListener(IPAddress.Parse(Address), Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            return Started(true);
        }

        public bool StartClient()
        {
            try { peers.Add(new Peer(new TcpClient(Address, Port), 0)); }
            catch (SocketException) { return false; }
            return Started(false);
        }

        bool Started(bool server)
        {
            IsListening = true;
            IsServer = server;
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        public void Shutdown()
        {
            foreach (var peer in peers) peer.Close();
            peers.Clear();
            listener?.Stop();
            listener = null;
            IsListening = IsServer = false;
            CustomMessagingManager = null;
        }

        void Update()
        {
            while (listener != null && listener.Pending()) peers.Add(new Peer(listener.AcceptTcpClient(), ++lastClientId));
            foreach (var peer in peers.ToArray())
            {
                while (peer.Inbox.TryDequeue(out var m)) CustomMessagingManager?.Receive(peer.Id, m.Item1, m.Item2);
                if (!peer.Closed) continue;
                peers.Remove(peer);
                if (!IsServer) Shutdown();    // the host is gone
            }
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        static ulong lastId;

        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        public void Spawn()
        {
            NetworkObjectId = ++lastId;
            IsSpawned = true;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Add(NetworkObjectId, this);
        }

        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Anyone can set it here, unlike Netcode, where IsOwner is read-only and follows the
        /// NetworkObject's owner.
        /// </summary>
        public bool IsOwner { get; set; }
        public bool IsSpawned => GetComponent<NetworkObject>()?.IsSpawned == true;
    }

    public class NetworkVariable<T>
    {
        public NetworkVariable(T value = default) { Value = value; }

        /// <summary>
        /// This holds a plain value, with no change event and nothing sent to other machines,
        /// unlike Netcode's NetworkVariable.
        /// </summary>
        public T Value { get; set; }
    }
}
