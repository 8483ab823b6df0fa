// Stand-in for the FishNet networking library (FishNet.Runtime), a small working replacement: a
// server and clients over UDP on loopback addresses only. The server sends its broadcasts to every
// connected client and replicates spawned objects (type, ObjectId, position) to them; each
// connection counts as authenticated, and loopback delivery stands in for the reliable channel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager { get { return NetworkManager.Instances.FirstOrDefault(); } }
        public static ServerManager ServerManager { get { return NetworkManager?.ServerManager; } }
        public static bool IsServerStarted { get { return NetworkManager && NetworkManager.IsServerStarted; } }
    }
}

namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}

namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable, Unreliable }
}

namespace FishNet.Connection
{
    public sealed class NetworkConnection
    {
        internal NetworkConnection(IPEndPoint endPoint) { EndPoint = endPoint; }
        internal IPEndPoint EndPoint { get; }
    }
}

namespace FishNet.Serializing
{
    public class Writer
    {
        readonly BinaryWriter writer = new BinaryWriter(new MemoryStream());
        public void WriteInt32(int value) { writer.Write(value); }
        public void WriteUInt8Unpacked(byte value) { writer.Write(value); }
        public void WriteString(string value) { writer.Write(value); }
        public void WriteVector3(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        internal byte[] ToArray() { return ((MemoryStream)writer.BaseStream).ToArray(); }
    }

    public class Reader
    {
        readonly BinaryReader reader;
        internal Reader(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        public int ReadInt32() { return reader.ReadInt32(); }
        public byte ReadUInt8Unpacked() { return reader.ReadByte(); }
        public string ReadString() { return reader.ReadString(); }
        public Vector3 ReadVector3() { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
    }

    public static class GenericWriter<T>
    {
        public static Action<Writer, T> Write;
        public static void SetWrite(Action<Writer, T> write) { Write = write; }
    }

    public static class GenericReader<T>
    {
        public static Func<Reader, T> Read;
        public static void SetRead(Func<Reader, T> read) { Read = read; }
    }
}

namespace FishNet.Object
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public int ObjectId { get; internal set; }
        public bool IsServerInitialized { get; internal set; }
        /// <summary>
        /// This is true only once the component has been destroyed in this stub, unlike FishNet,
        /// where it is set while the object is being despawned and deinitialized, before it is
        /// destroyed.
        /// </summary>
        public bool IsDeinitializing { get { return !this; } }
        public virtual void OnStartClient() { }
    }
}

namespace FishNet.Object.Synchronizing
{
    public class SyncVar<T>
    {
        public SyncVar(T value) { Value = value; }
        /// <summary>
        /// This is a plain property here: setting it raises no change callback and never reaches
        /// clients, unlike FishNet, whose SyncVar sends server-side changes to observing clients.
        /// </summary>
        public T Value { get; set; }
    }
}

namespace FishNet.Managing
{
    public sealed class NetworkManager : MonoBehaviour
    {
        static readonly List<NetworkManager> instances = new List<NetworkManager>();
        public static IReadOnlyList<NetworkManager> Instances { get { return instances; } }
        public ServerManager ServerManager { get; } = new ServerManager();
        public ClientManager ClientManager { get; } = new ClientManager();
        public bool IsServerStarted { get { return ServerManager.Started; } }
        public bool IsClientStarted { get { return ClientManager.Started; } }
        void Awake() { instances.Add(this); }
        void Update() { ServerManager.Poll(); ClientManager.Poll(); }
        void OnDestroy() { instances.Remove(this); ServerManager.StopConnection(); ClientManager.StopConnection(); }
    }

    /// <summary>One end of the UDP transport: packets start with one of the kinds below.</summary>
    public abstract class Peer
    {
        protected const byte Hello = 0, Welcome = 1, Spawned = 2, Broadcasted = 3;
        UdpClient socket;
        public bool Started { get; protected set; }
        protected bool Open { get { return socket != null; } }
        protected void Bind(string address, int port)
        {
            var ip = IPAddress.Parse(address);
            if (!IPAddress.IsLoopback(ip)) throw new ArgumentException("Only loopback addresses are served: " + address);
            socket = new UdpClient(new IPEndPoint(ip, port));
        }
        public virtual void StopConnection() { socket?.Close(); socket = null; Started = false; }
        internal virtual void Poll()
        {
            while (socket != null && socket.Available > 0)
            {
                var from = new IPEndPoint(IPAddress.Loopback, 0);
                byte[] data;
                try { data = socket.Receive(ref from); } catch (SocketException) { continue; }
                Handle(new Reader(data), from);
            }
        }
        protected abstract void Handle(Reader reader, IPEndPoint from);
        protected void Send(Writer writer, IPEndPoint to) { var data = writer.ToArray(); socket.Send(data, data.Length, to); }
        protected static Writer Packet(byte kind) { var writer = new Writer(); writer.WriteUInt8Unpacked(kind); return writer; }
    }

    public sealed class ServerManager : Peer
    {
        readonly List<NetworkBehaviour> spawned = new List<NetworkBehaviour>();
        int lastId;
        float nextSync;
        public List<NetworkConnection> Clients { get; } = new List<NetworkConnection>();
        public void StartConnection(string address, ushort port) { Bind(address, port); Started = true; }
        public override void StopConnection() { base.StopConnection(); Clients.Clear(); }
        public void Spawn(NetworkBehaviour networkBehaviour)
        {
            // Spawning here only assigns the id and the initialized flag, and no OnStartServer or
            // other start callback runs, unlike FishNet, where spawning starts the object's
            // network callbacks on the server.
            networkBehaviour.ObjectId = ++lastId;
            networkBehaviour.IsServerInitialized = true;
            spawned.Add(networkBehaviour);
            foreach (var client in Clients) Replicate(networkBehaviour, client);
        }
        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            var writer = Packet(Broadcasted);
            writer.WriteString(typeof(T).FullName);
            writer.WriteUInt8Unpacked((byte)channel);
            GenericWriter<T>.Write(writer, message);
            foreach (var client in Clients) Send(writer, client.EndPoint);
        }
        /// <summary>Spawned objects are sent again four times a second, so clients follow their positions.</summary>
        internal override void Poll()
        {
            base.Poll();
            if (!Open || Time.unscaledTime < nextSync) return;
            nextSync = Time.unscaledTime + .25f;
            spawned.RemoveAll(n => !n);
            foreach (var client in Clients) foreach (var networkBehaviour in spawned) Replicate(networkBehaviour, client);
        }
        protected override void Handle(Reader reader, IPEndPoint from)
        {
            if (reader.ReadUInt8Unpacked() != Hello) return;
            var client = Clients.FirstOrDefault(c => c.EndPoint.Equals(from));
            if (client == null) Clients.Add(client = new NetworkConnection(from));
            Send(Packet(Welcome), from);
            foreach (var networkBehaviour in spawned) if (networkBehaviour) Replicate(networkBehaviour, client);
        }
        void Replicate(NetworkBehaviour networkBehaviour, NetworkConnection client)
        {
            var writer = Packet(Spawned);
            writer.WriteInt32(networkBehaviour.ObjectId);
            writer.WriteString(networkBehaviour.GetType().AssemblyQualifiedName);
            writer.WriteVector3(networkBehaviour.transform.position);
            Send(writer, client.EndPoint);
        }
    }

    public sealed class ClientManager : Peer
    {
        readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
        readonly Dictionary<string, Action<Reader, Channel>> readers = new Dictionary<string, Action<Reader, Channel>>();
        readonly Dictionary<int, NetworkBehaviour> objects = new Dictionary<int, NetworkBehaviour>();
        IPEndPoint server;
        float nextHello;
        public void StartConnection(string address, ushort port) { Bind(address, 0); server = new IPEndPoint(IPAddress.Parse(address), port); }
        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            var key = typeof(T).FullName;
            handlers.TryGetValue(key, out var existing);
            handlers[key] = Delegate.Combine(existing, handler);
            readers[key] = (reader, channel) =>
            {
                var message = GenericReader<T>.Read(reader);
                (handlers[key] as Action<T, Channel>)?.Invoke(message, channel);
            };
        }
        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            if (handlers.TryGetValue(typeof(T).FullName, out var existing)) handlers[typeof(T).FullName] = Delegate.Remove(existing, handler);
        }
        /// <summary>Until the server welcomes it, the client says hello twice a second.</summary>
        internal override void Poll()
        {
            if (Open && !Started && Time.unscaledTime >= nextHello) { nextHello = Time.unscaledTime + .5f; Send(Packet(Hello), server); }
            base.Poll();
        }
        protected override void Handle(Reader reader, IPEndPoint from)
        {
            if (!from.Equals(server)) return;
            var kind = reader.ReadUInt8Unpacked();
            if (kind == Welcome) Started = true;
            else if (kind == Spawned)
            {
                int id = reader.ReadInt32();
                var type = Type.GetType(reader.ReadString(), true);
                var position = reader.ReadVector3();
                var known = objects.TryGetValue(id, out var networkBehaviour) && networkBehaviour;
                // Each replicated object becomes a new bare GameObject holding only that one
                // component, even in a process that also runs the server. FishNet instead
                // instantiates the networked prefab, and on a host it reuses the server's own
                // object.
                if (!known) objects[id] = networkBehaviour = (NetworkBehaviour)new GameObject(type.Name).AddComponent(type);
                networkBehaviour.ObjectId = id;
                networkBehaviour.transform.position = position;
                if (!known) networkBehaviour.OnStartClient();
            }
            else if (kind == Broadcasted)
            {
                var key = reader.ReadString();
                var channel = (Channel)reader.ReadUInt8Unpacked();
                // A message that cannot be read is dropped, and the packets after it still are.
                try { if (readers.TryGetValue(key, out var read)) read(reader, channel); }
                catch (Exception e) { Debug.LogError("Dropped a " + key + " broadcast: " + e.Message); }
            }
        }
    }
}
