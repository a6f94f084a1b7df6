// A stand-in for the engine's networking package (Unity.Netcode, Unity.Collections), not the package:
// one machine's session, whose named messages go to an outbox that a run can read, and come in through
// the stand-in-only CustomMessagingManager.Deliver. Other machines are not run.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2,
    }
}

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        private void Awake()
        {
            Singleton = this;
        }

        /// <summary>
        /// Stand-in: otherClients are the clients connected to this host.
        /// </summary>
        public bool StartHost(params ulong[] otherClients)
        {
            Begin(ServerClientId, true);
            ConnectedClientsIds.AddRange(otherClients);
            return true;
        }

        /// <summary>
        /// Stand-in: localClientId is the id that the server gave this machine.
        /// </summary>
        public bool StartClient(ulong localClientId)
        {
            Begin(localClientId, false);
            return true;
        }

        private void Begin(ulong localClientId, bool server)
        {
            LocalClientId = localClientId;
            IsServer = server;
            IsListening = true;
            ConnectedClientsIds.Clear();
            ConnectedClientsIds.Add(localClientId);
            CustomMessagingManager = new CustomMessagingManager();
        }

        public void Shutdown()
        {
            IsServer = IsListening = false;
            ConnectedClientsIds.Clear();
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        /// <summary>
        /// Stand-in only: every named message sent, with its receiver and a copy of its bytes.
        /// </summary>
        public readonly List<(string name, ulong clientId, byte[] bytes)> Outbox = new List<(string, ulong, byte[])>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream) =>
            Outbox.Add((messageName, clientId, messageStream.ToArray()));

        /// <summary>
        /// Stand-in only: a named message from sender arrives on this machine. False when no handler takes it.
        /// </summary>
        public bool Deliver(string name, ulong sender, byte[] bytes)
        {
            if (!handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
            {
                return false;
            }
            handler(sender, new FastBufferReader(bytes));
            return true;
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly byte[] buffer;
        private int position;

        public FastBufferWriter(int size, Allocator allocator) => buffer = new byte[size];

        public void WriteBytesSafe(byte[] value)
        {
            if (position + value.Length > buffer.Length)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            value.CopyTo(buffer, position);
            position += value.Length;
        }

        public byte[] ToArray() => buffer[..position];

        public void Dispose()
        {
        }
    }

    public class FastBufferReader
    {
        private readonly byte[] buffer;

        public FastBufferReader(byte[] bytes) => buffer = bytes;

        public int Length => buffer.Length;
        public int Position { get; private set; }

        public void ReadBytesSafe(ref byte[] value, int size)
        {
            if (Position + size > Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
            Array.Copy(buffer, Position, value, 0, size);
            Position += size;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Stand-in: set by the run for the objects this machine owns.
        /// </summary>
        public bool IsOwner { get; set; }
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool AutoObjectParentSync = true;
    }
}
