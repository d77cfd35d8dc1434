// Small working replacement for Netcode for GameObjects: the listening NetworkManagers of one process form
// one session, in which a named message waits until DeliverMessages, then reaches the handler registered
// under that name on the manager whose LocalClientId it was sent to, or is dropped. Each peer spawns its
// own replica of every network object.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        static readonly List<NetworkManager> session = [];
        internal static readonly Queue<Action> inFlight = new();
        static ulong lastClientId;

        public ulong LocalClientId { get; private set; }
        public bool IsListening { get; private set; }
        // Shutdown completes at once here.
        public bool ShutdownInProgress => false;
        public bool IsHost { get; private set; }
        public bool IsConnectedClient => IsListening;
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new();

        public bool StartHost() => Start(true, ServerClientId);
        /// <summary>
        /// Client ids are handed out at start, counting up from 1 per process; Netcode gives a
        /// client its id only once the server accepts its connection.
        /// </summary>
        public bool StartClient() => Start(false, ++lastClientId);

        bool Start(bool host, ulong clientId)
        {
            IsHost = host;
            LocalClientId = clientId;
            IsListening = true;
            CustomMessagingManager = new(this);
            session.Add(this);
            return true;
        }

        public void Shutdown()
        {
            session.Remove(this);
            IsListening = false;
            CustomMessagingManager = null;
        }

        /// <summary>Delivers the messages sent so far, and those their handlers send, as a frame's network update does.</summary>
        public static void DeliverMessages()
        {
            while (inFlight.TryDequeue(out var deliver)) deliver();
        }

        internal static NetworkManager Peer(ulong clientId) => session.FirstOrDefault(peer => peer.LocalClientId == clientId);
    }

    public sealed class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = [];
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; set; }
        public ulong OwnerClientId { get; set; }
        public NetworkManager NetworkManager { get; private set; }
        public bool IsSpawned => NetworkManager?.SpawnManager.SpawnedObjects.GetValueOrDefault(NetworkObjectId) == this;

        /// <summary>Spawns this replica on one peer.</summary>
        public void Spawn(NetworkManager peer)
        {
            NetworkManager = peer;
            peer.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }

        /// <summary>
        /// Only calls OnNetworkDespawn and unregisters the object; Netcode's Despawn by default
        /// also destroys the game object, which stays here.
        /// </summary>
        public void Despawn()
        {
            foreach (var behaviour in gameObject.Components.OfType<NetworkBehaviour>()) behaviour.OnNetworkDespawn();
            NetworkManager?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public NetworkManager NetworkManager => NetworkObject.NetworkManager;
        public bool IsSpawned => NetworkObject.IsSpawned;
        public bool IsOwner => NetworkManager?.LocalClientId == OwnerClientId;
        public ulong OwnerClientId => NetworkObject.OwnerClientId;
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public virtual void OnNetworkDespawn() { }
    }

    public sealed class CustomMessagingManager(NetworkManager manager)
    {
        readonly Dictionary<string, Action<ulong, FastBufferReader>> handlers = [];

        public void RegisterNamedMessageHandler(string name, Action<ulong, FastBufferReader> callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream)
        {
            var (target, sender, reader) = (NetworkManager.Peer(clientId), manager.LocalClientId, new FastBufferReader(messageStream, Allocator.Temp));
            NetworkManager.inFlight.Enqueue(() =>
            {
                if (target?.CustomMessagingManager?.handlers.TryGetValue(messageName, out var handler) == true) handler(sender, reader);
            });
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        readonly List<byte> bytes;
        public FastBufferWriter(int size, Allocator allocator) => bytes = new(size);
        /// <summary>
        /// The list grows past the size given to the constructor, whereas Netcode's writer throws
        /// once its capacity is used up.
        /// </summary>
        public readonly void WriteByteSafe(byte value) => bytes.Add(value);
        public readonly byte[] ToArray() => [.. bytes];
        /// <summary>
        /// Netcode's Dispose frees the writer's native buffer; here there is nothing to free.
        /// </summary>
        public readonly void Dispose() { }
    }

    public struct FastBufferReader
    {
        readonly byte[] bytes;
        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator) => bytes = writer.ToArray();
        public readonly int Length => bytes.Length;
        public int Position { get; private set; }
        public readonly bool TryBeginRead(int bytes) => Position + bytes <= Length;
        public void ReadByte(out byte value) => value = bytes[Position++];
    }
}
