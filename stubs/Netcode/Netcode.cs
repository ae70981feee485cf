// Replacement for Netcode for GameObjects (Unity.Netcode) and Unity.Collections' Allocator, on the
// members the mod calls: NetworkManager as host or client, named messages carried as bytes by an
// in-process transport, buffers that write and read for real, network objects with ids on spawn.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent,
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    public class NetworkManager
    {
        public const ulong ServerClientId = 0;
        /// <summary>The transport's own message that carries a spawn to the clients.</summary>
        internal const string SpawnMessage = "__NetworkObjectSpawn";

        /// <summary>The network prefabs, by hash (their index plus one).</summary>
        internal static readonly List<GameObject> Prefabs = new List<GameObject>();

        private readonly List<ulong> connected = new List<ulong>();

        public static NetworkManager Singleton { get; set; }

        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => connected;
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        /// <summary>A host: the server, with its own client id 0, and the given remote client ids.</summary>
        public static NetworkManager StartHost(params ulong[] remoteClientIds)
        {
            NetworkManager nm = new NetworkManager { IsServer = true, LocalClientId = ServerClientId };
            nm.connected.Add(ServerClientId);
            nm.connected.AddRange(remoteClientIds);
            nm.CustomMessagingManager = new CustomMessagingManager(nm);
            return nm;
        }

        /// <summary>Registers a prefab that the server may spawn and the clients then instantiate.</summary>
        internal static void RegisterPrefab(GameObject prefab)
        {
            if (Prefabs.Contains(prefab)) return;
            Prefabs.Add(prefab);
            prefab.GetComponent<NetworkObject>().PrefabHash = (uint)Prefabs.Count;
        }

        /// <summary>A client makes the object the server spawned: the prefab's clone, with the server's id.</summary>
        internal void SpawnFromServer(FastBufferReader reader)
        {
            reader.ReadValueSafe(out int hash);
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out Vector3 position);
            GameObject made = UnityEngine.Object.Instantiate(Prefabs[hash - 1], position, Quaternion.identity);
            made.SetActive(true);
            made.GetComponent<NetworkObject>().SpawnWithId(id);
        }

        /// <summary>A remote client joins the host.</summary>
        public void ConnectClient(ulong clientId)
        {
            if (!connected.Contains(clientId)) connected.Add(clientId);
        }

        /// <summary>A client with the given client id, connected to the server.</summary>
        public static NetworkManager StartClient(ulong clientId)
        {
            NetworkManager nm = new NetworkManager { LocalClientId = clientId };
            nm.connected.Add(clientId);
            nm.CustomMessagingManager = new CustomMessagingManager(nm);
            return nm;
        }
    }

    /// <summary>
    /// The in-process transport: what one side sends reaches the other's named handler as bytes.
    /// Each endpoint is a NetworkManager; observers see every message that is sent.
    /// </summary>
    public static class InProcessTransport
    {
        public static readonly List<NetworkManager> Endpoints = new List<NetworkManager>();

        /// <summary>Sender client id, target client id, message name, bytes, delivery.</summary>
        public static event Action<ulong, ulong, string, byte[], NetworkDelivery> Sent;

        internal static void Send(NetworkManager from, ulong target, string name, byte[] payload, NetworkDelivery delivery)
        {
            Sent?.Invoke(from.LocalClientId, target, name, payload, delivery);
            foreach (NetworkManager to in Endpoints.ToArray())
            {
                if (to == from) continue;
                bool addressed = target == NetworkManager.ServerClientId ? to.IsServer : !to.IsServer && to.LocalClientId == target;
                if (addressed) to.CustomMessagingManager.Receive(name, from.LocalClientId, payload);
            }
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public bool HasHandler(string name) => handlers.ContainsKey(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            InProcessTransport.Send(owner, clientId, messageName, messageStream.ToArray(), networkDelivery);
        }

        /// <summary>An exception in a handler is logged and the next message goes on, as in Netcode.</summary>
        internal void Receive(string name, ulong sender, byte[] payload)
        {
            using FastBufferReader reader = new FastBufferReader(payload);
            try
            {
                if (name == NetworkManager.SpawnMessage) owner.SpawnFromServer(reader);
                else if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, reader);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    /// <summary>Bytes and a cursor, shared by every copy of the buffer struct (as Unity's native handle is).</summary>
    internal sealed class BufferState
    {
        internal byte[] Bytes;
        internal int Position;
    }

    public struct FastBufferWriter : IDisposable
    {
        private readonly BufferState state;

        public FastBufferWriter(int size, Collections.Allocator allocator)
        {
            state = new BufferState { Bytes = new byte[size] };
        }

        public void WriteValueSafe(byte value) => Put(new[] { value });
        public void WriteValueSafe(int value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(float value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(ulong value) => Put(BitConverter.GetBytes(value));

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0) =>
            Put(new ArraySegment<byte>(value, offset, size < 0 ? value.Length - offset : size).ToArray());

        public void WriteValueSafe(in Vector3 value)
        {
            WriteValueSafe(value.x);
            WriteValueSafe(value.y);
            WriteValueSafe(value.z);
        }

        private void Put(byte[] bytes)
        {
            if (state.Position + bytes.Length > state.Bytes.Length) throw new OverflowException("Writing past the end of the buffer");
            Array.Copy(bytes, 0, state.Bytes, state.Position, bytes.Length);
            state.Position += bytes.Length;
        }

        public byte[] ToArray()
        {
            byte[] copy = new byte[state.Position];
            Array.Copy(state.Bytes, copy, state.Position);
            return copy;
        }

        public void Dispose()
        {
        }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly BufferState state;

        public FastBufferReader(byte[] data)
        {
            state = new BufferState { Bytes = data };
        }

        public void ReadValueSafe(out byte value) => value = Take(1)[0];
        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(Take(4), 0);
        public void ReadValueSafe(out float value) => value = BitConverter.ToSingle(Take(4), 0);
        public void ReadValueSafe(out ulong value) => value = BitConverter.ToUInt64(Take(8), 0);

        public void ReadValueSafe(out Vector3 value)
        {
            ReadValueSafe(out float x);
            ReadValueSafe(out float y);
            ReadValueSafe(out float z);
            value = new Vector3(x, y, z);
        }

        private byte[] Take(int count)
        {
            if (state.Position + count > state.Bytes.Length) throw new OverflowException("Reading past the end of the buffer");
            byte[] bytes = new byte[count];
            Array.Copy(state.Bytes, state.Position, bytes, 0, count);
            state.Position += count;
            return bytes;
        }

        public void Dispose()
        {
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        private static ulong lastId;

        /// <summary>Which network prefab this object is (or was cloned from).</summary>
        public uint PrefabHash;

        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        /// <summary>The server gives the object a new id and has every connected client make it.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager nm = NetworkManager.Singleton;
            SpawnWithId(++lastId);
            if (nm == null || !nm.IsServer) return;
            foreach (ulong client in nm.ConnectedClientsIds)
            {
                if (client == nm.LocalClientId) continue;
                using FastBufferWriter writer = new FastBufferWriter(32, Collections.Allocator.Temp);
                writer.WriteValueSafe((int)PrefabHash);
                writer.WriteValueSafe(NetworkObjectId);
                writer.WriteValueSafe(transform.position);
                nm.CustomMessagingManager.SendNamedMessage(NetworkManager.SpawnMessage, client, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        internal void SpawnWithId(ulong id)
        {
            NetworkObjectId = id;
            lastId = Math.Max(lastId, id);
            IsSpawned = true;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        public virtual void OnDestroy()
        {
        }
    }
}
