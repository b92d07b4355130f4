// Stand-in for the game (not the game): its network session over TCP on loopback, its RPC
// packages, and a tameable animal that counts down, as far as the plugin and its host use them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

public sealed class ZPackage
{
    readonly MemoryStream stream = new MemoryStream();

    public ZPackage()
    {
    }

    public ZPackage(byte[] bytes)
    {
        stream.Write(bytes, 0, bytes.Length);
        stream.Position = 0;
    }

    public void Write(int value)
    {
        new BinaryWriter(stream).Write(value);
    }

    public void Write(float value)
    {
        new BinaryWriter(stream).Write(value);
    }

    public int ReadInt()
    {
        return new BinaryReader(stream).ReadInt32();
    }

    public float ReadSingle()
    {
        return new BinaryReader(stream).ReadSingle();
    }

    public int Size()
    {
        return (int)stream.Length;
    }

    public byte[] GetArray()
    {
        return stream.ToArray();
    }
}

// One connection. Each message is the RPC name and the package's bytes.
public sealed class ZRpc
{
    readonly Socket socket;
    readonly BinaryReader reader;
    readonly BinaryWriter writer;
    readonly Dictionary<string, Action<ZRpc, ZPackage>> handlers =
        new Dictionary<string, Action<ZRpc, ZPackage>>();
    internal bool Closed;

    internal ZRpc(Socket socket)
    {
        this.socket = socket;
        socket.NoDelay = true;
        var stream = new NetworkStream(socket, true);
        reader = new BinaryReader(stream);
        writer = new BinaryWriter(stream);
    }

    public void Register<T>(string name, Action<ZRpc, T> handler)
    {
        handlers[name] = (rpc, package) => handler(rpc, (T)(object)package);
    }

    public void Unregister(string name)
    {
        handlers.Remove(name);
    }

    public void Invoke(string name, params object[] parameters)
    {
        Send(name, ((ZPackage)parameters[0]).GetArray());
    }

    // A send on a closed connection is dropped.
    internal void Send(string name, byte[] bytes)
    {
        try
        {
            if (!Closed)
            {
                writer.Write(name);
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
        }
        catch (IOException)
        {
            Close();
        }
    }

    // The messages that have arrived, each as its name and bytes.
    internal List<KeyValuePair<string, byte[]>> Receive()
    {
        var messages = new List<KeyValuePair<string, byte[]>>();
        try
        {
            while (!Closed && socket.Poll(0, SelectMode.SelectRead))
            {
                if (socket.Available == 0)
                {
                    Close();
                    break;
                }
                messages.Add(new KeyValuePair<string, byte[]>(reader.ReadString(),
                    reader.ReadBytes(reader.ReadInt32())));
            }
        }
        catch (IOException)
        {
            Close();
        }
        return messages;
    }

    // A name with no handler is dropped.
    internal void Dispatch(string name, byte[] bytes)
    {
        Action<ZRpc, ZPackage> handler;
        if (handlers.TryGetValue(name, out handler))
        {
            handler(this, new ZPackage(bytes));
        }
    }

    internal void Close()
    {
        Closed = true;
        socket.Close();
    }
}

public sealed class ZNetPeer
{
    public ZRpc m_rpc;
    public bool m_server;
    public string m_playerName;

    // A client's peer is ready once its first message has named the player.
    public bool IsReady()
    {
        return m_playerName != null;
    }
}

public sealed class ZNet
{
    public static ZNet instance;
    readonly TcpListener listener;
    readonly List<ZNetPeer> peers = new List<ZNetPeer>();

    // A server listening on loopback; port 0 takes a free one.
    public ZNet(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
    }

    // A client connected to host:port under a player name.
    public ZNet(string host, int port, string playerName)
    {
        var server = new ZNetPeer {
            m_rpc = new ZRpc(new TcpClient(host, port).Client),
            m_server = true,
            m_playerName = host
        };
        server.m_rpc.Send(playerName, new byte[0]);
        peers.Add(server);
    }

    public int Port
    {
        get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
    }

    public bool IsServer()
    {
        return listener != null;
    }

    public List<ZNetPeer> GetPeers()
    {
        return new List<ZNetPeer>(peers);
    }

    public ZNetPeer GetServerPeer()
    {
        return peers.Find(peer => peer.m_server);
    }

    public void Disconnect(ZNetPeer peer)
    {
        peer.m_rpc.Close();
        peers.Remove(peer);
    }

    // One frame: accepts new clients, dispatches what arrived and drops closed connections.
    public void Update()
    {
        while (listener != null && listener.Pending())
        {
            peers.Add(new ZNetPeer { m_rpc = new ZRpc(listener.AcceptSocket()) });
        }
        foreach (var peer in GetPeers())
        {
            foreach (var message in peer.m_rpc.Receive())
            {
                if (peer.IsReady())
                {
                    peer.m_rpc.Dispatch(message.Key, message.Value);
                }
                else
                {
                    peer.m_playerName = message.Key;
                }
            }
            if (peer.m_rpc.Closed)
            {
                peers.Remove(peer);
            }
        }
    }

    public void Stop()
    {
        foreach (var peer in GetPeers())
        {
            Disconnect(peer);
        }
        if (listener != null)
        {
            listener.Stop();
        }
    }
}

public sealed class Tameable
{
    public float m_tamingTime;
    public float m_remainingTime;

    public Tameable(float tamingTime)
    {
        m_tamingTime = tamingTime;
        m_remainingTime = tamingTime;
    }

    // The game's taming tick, every 3 s.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TamingUpdate()
    {
        DecreaseRemainingTime(3f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void DecreaseRemainingTime(float time)
    {
        m_remainingTime = Math.Max(0f, m_remainingTime - time);
    }
}
