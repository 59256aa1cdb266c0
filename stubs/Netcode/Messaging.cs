// A small working replacement for Unity.Netcode's named messages and its byte buffers: a message
// goes to the other process's handler for its name, with the sender's id (the host's is 0).
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode;

public enum NetworkDelivery { Unreliable, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

public sealed class CustomMessagingManager
{
    private readonly NetworkManager _nm;
    private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();

    internal CustomMessagingManager(NetworkManager nm) => _nm = nm;

    // An IL2CPP delegate as the interop shows it: a class made from a managed Action.
    public sealed class HandleNamedMessageDelegate
    {
        private readonly Action<ulong, FastBufferReader> _f;
        public HandleNamedMessageDelegate(Action<ulong, FastBufferReader> f) => _f = f;
        public void Invoke(ulong sender, FastBufferReader reader) => _f(sender, reader);
        public static implicit operator HandleNamedMessageDelegate(Action<ulong, FastBufferReader> f) => f == null ? null : new(f);
    }

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => _handlers[name] = handler;

    public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) =>
        _nm.Send(clientId, name, writer.ToArray());

    internal void Receive(string name, ulong sender, byte[] data)
    {
        if (_handlers.TryGetValue(name, out var h)) h.Invoke(sender, new FastBufferReader(data));
    }
}

public sealed class FastBufferWriter : IDisposable
{
    private readonly byte[] _buffer;
    private int _length;

    public FastBufferWriter(int size, Allocator allocator) => _buffer = new byte[size];

    // Past the size given, as in Netcode, it throws.
    public void WriteByteSafe(byte b) => _buffer[_length++] = b;

    internal byte[] ToArray() => _buffer.AsSpan(0, _length).ToArray();

    public void Dispose() { }
}

public sealed class FastBufferReader
{
    private readonly byte[] _data;

    internal FastBufferReader(byte[] data) => _data = data;

    public int Length => _data.Length;
    public int Position { get; private set; }

    public void ReadByteSafe(out byte b) => b = _data[Position++];
}
