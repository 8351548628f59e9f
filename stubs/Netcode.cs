// Stand-in for Unity Netcode, the networking library: an in-process replacement in which the
// managers of one process are the players of one session. For the host: StartHost, StartClient
// and Shutdown, and the Singleton's setter.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public sealed class NetworkManager
    {
        // The host is client 0; each client that joins takes the next id.
        private static readonly List<NetworkManager> Session = new List<NetworkManager>();
        private static ulong _nextClientId;

        public static NetworkManager Singleton { get; set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds { get { return Session.Select(m => m.LocalClientId).ToList(); } }

        public bool StartHost()
        {
            foreach (var m in Session.ToArray()) m.Shutdown();
            _nextClientId = 1;
            return Join(0, true);
        }

        // Joins the host of this process; false when there is none.
        public bool StartClient()
        {
            // The join completes at once here; in Netcode StartClient only begins connecting, and
            // the client counts as connected later.
            return Session.Any(m => m.IsServer) && Join(_nextClientId++, false);
        }

        private bool Join(ulong id, bool server)
        {
            LocalClientId = id;
            IsServer = server;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            Session.Add(this);
            return true;
        }

        // The host leaving ends the session for everyone.
        public void Shutdown()
        {
            if (!Session.Remove(this)) return;
            IsListening = false;
            CustomMessagingManager = null;
            if (IsServer) foreach (var m in Session.ToArray()) m.Shutdown();
        }

        internal static IEnumerable<NetworkManager> Others(NetworkManager sender) { return Session.Where(m => m != sender).ToList(); }
    }

    public sealed class CustomMessagingManager
    {
        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner) { _owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { _handlers[name] = callback; }

        /// <summary>
        /// Handlers run at once, inside this call, and any manager may send, clients included. In
        /// Netcode the message travels over the transport, is handled on a later update, and only
        /// the server may send to all clients.
        /// </summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var bytes = messageStream.ToArray();
            foreach (var m in NetworkManager.Others(_owner))
                if (m.CustomMessagingManager._handlers.TryGetValue(messageName, out var handler))
                    handler(_owner.LocalClientId, new FastBufferReader(bytes));
        }
    }

    // A string is written as its length, then its UTF-16 characters.
    public sealed class FastBufferWriter : IDisposable
    {
        private readonly byte[] _buffer;
        private int _position;

        public FastBufferWriter(int size, Allocator allocator) { _buffer = new byte[size]; }

        public static int GetWriteSize(string s) { return sizeof(int) + s.Length * sizeof(char); }

        public void WriteValueSafe(string s)
        {
            if (_position + GetWriteSize(s) > _buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            BitConverter.GetBytes(s.Length).CopyTo(_buffer, _position);
            _position += sizeof(int);
            foreach (var ch in s) { BitConverter.GetBytes(ch).CopyTo(_buffer, _position); _position += sizeof(char); }
        }

        public byte[] ToArray() { return _buffer.Take(_position).ToArray(); }

        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] _buffer;
        private int _position;

        internal FastBufferReader(byte[] buffer) { _buffer = buffer; }

        public void ReadValueSafe(out string s)
        {
            int length = BitConverter.ToInt32(_buffer, _position);
            if (length < 0 || _position + sizeof(int) + length * sizeof(char) > _buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            _position += sizeof(int);
            var chars = new char[length];
            for (int i = 0; i < length; i++, _position += sizeof(char)) chars[i] = BitConverter.ToChar(_buffer, _position);
            s = new string(chars);
        }
    }
}
