// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections: a host session on
// this machine, spawned objects, named messages and byte-for-byte buffers. A message for a remote
// client is handed to RemoteSend for the host to show; Deliver brings one in from a remote client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Collections
{
    /// <summary>
    /// Imitates Netcode for GameObjects in one process: StartHost and StartClient only record a
    /// fixed local id (0 for the host, 1 for a client) and fresh managers, and always return true.
    /// A named message sent to the local id runs its handler at once, and one sent to another
    /// connected id goes to RemoteSend.
    /// </summary>
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkPrefabs
    {
        internal readonly List<GameObject> prefabs = new List<GameObject>();
        public bool Contains(GameObject prefab) => prefabs.Contains(prefab);
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs { get; } = new NetworkPrefabs();
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
        internal ulong nextId = 1;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public NetworkConfig NetworkConfig = new NetworkConfig();
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        public NetworkSpawnManager SpawnManager { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        void Awake() => Singleton = this;

        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.prefabs.Add(prefab);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartHost()
        {
            Begin(true, ServerClientId);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartClient()
        {
            Begin(false, 1);
            return true;
        }

        void Begin(bool server, ulong id)
        {
            IsListening = true;
            IsServer = server;
            LocalClientId = id;
            ConnectedClientsIds.Add(id);
            SpawnManager = new NetworkSpawnManager();
            CustomMessagingManager = new CustomMessagingManager(this);
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        // The host shows what goes to a remote client: (channel, client, bytes).
        public static Action<string, ulong, byte[]> RemoteSend = (channel, client, data) => { };
        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) =>
            SendNamedMessage(name, new[] { clientId }, writer, delivery);

        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (var id in clientIds)
                if (id == manager.LocalClientId) Deliver(name, id, writer.ToArray());
                else if (manager.ConnectedClientsIds.Contains(id)) RemoteSend(name, id, writer.ToArray());
        }

        // A message from a client, handed to the handler registered for its name.
        public void Deliver(string name, ulong sender, byte[] data)
        {
            if (handlers.TryGetValue(name, out var handler))
                using (var r = new FastBufferReader(data)) handler(sender, r);
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public uint GlobalObjectIdHash;
        public bool AutoObjectParentSync { get; set; } = true;
        public bool IsSpawned { get; private set; }
        public ulong NetworkObjectId { get; private set; }

        /// <summary>
        /// Unlike Netcode, which throws when the manager is not listening or is not the server,
        /// Spawn checks neither; ids simply count up from 1.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            var sm = NetworkManager.Singleton.SpawnManager;
            NetworkObjectId = sm.nextId++;
            sm.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager.Singleton?.SpawnManager?.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }

        void OnDestroy()
        {
            if (IsSpawned) NetworkManager.Singleton?.SpawnManager?.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
    }

    public class FastBufferWriter : IDisposable
    {
        readonly List<byte> bytes;
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { bytes = new List<byte>(size); }
        /// <summary>
        /// Writes append without limit and the allocator is ignored, unlike Netcode, where writing
        /// past the size (or past maxSize when that is larger) throws.
        /// </summary>
        public unsafe void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T v = value;
            var p = (byte*)&v;
            for (int i = 0; i < sizeof(T); i++) bytes.Add(p[i]);
        }
        public byte[] ToArray() => bytes.ToArray();
        public void Dispose() { }
    }

    public class FastBufferReader : IDisposable
    {
        readonly byte[] bytes;
        int pos;
        public FastBufferReader(FastBufferWriter writer, Allocator allocator) : this(writer.ToArray()) { }
        public FastBufferReader(byte[] data) { bytes = data; }
        public unsafe void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            if (pos + sizeof(T) > bytes.Length) throw new OverflowException("Reading past the end of the buffer");
            fixed (byte* p = &bytes[pos]) value = *(T*)p;
            pos += sizeof(T);
        }
        public void Dispose() { }
    }
}
