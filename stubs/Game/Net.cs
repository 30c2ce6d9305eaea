// Stand-in for the game's network: ZNet runs a server or a client over TCP on 127.0.0.1, each
// connection a ZSocket that carries ZRpc calls, one line a call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion }

    public static ZNet instance;
    private readonly bool m_isServer, m_isDedicated;
    internal readonly List<string> m_adminList = new List<string>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<ZSocket> m_accepted = new ConcurrentQueue<ZSocket>();
    private TcpListener m_listener;

    public ZNet(bool server, bool dedicated)
    {
        instance = this;
        m_isServer = server;
        m_isDedicated = dedicated;
    }

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isDedicated; }

    // The server listens; the port it got is returned.
    internal int Listen(int port)
    {
        m_listener = ZSocket.Listen(port, m_accepted);
        return ((IPEndPoint)m_listener.LocalEndpoint).Port;
    }

    // The client connects, and only then sends its PeerInfo, as the game's handshake does.
    internal void Connect(int port, string id)
    {
        var peer = new ZNetPeer(ZSocket.Connect(port, id));
        OnNewConnection(peer);
        peer.m_rpc.Invoke("PeerInfo");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register("PeerInfo", RPC_PeerInfo);
        if (!m_isServer) peer.m_rpc.Register<int>("Error", RPC_Error);
    }

    // The server admits the player and answers; the client's character is spawned by that answer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc)
    {
        if (!m_isServer) { Game.instance.SpawnPlayer(); return; }
        System.Console.WriteLine("player " + rpc.GetSocket().GetHostName() + " joined");
        rpc.Invoke("PeerInfo");
    }

    private void RPC_Error(ZRpc rpc, int status)
    {
        System.Console.WriteLine("the server refused the connection: error " + status + (status == (int)ConnectionStatus.ErrorVersion ? " (incompatible version)" : ""));
        rpc.GetSocket().Close();
    }

    // Once a frame: new connections first, then every call that arrived, in the order sent.
    internal void Update()
    {
        while (m_accepted.TryDequeue(out ZSocket socket)) OnNewConnection(new ZNetPeer(socket));
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer.m_rpc.Update()) continue;
            m_peers.Remove(peer);
            if (m_isServer) System.Console.WriteLine("player " + peer.m_rpc.GetSocket().GetHostName() + " left");
            else
            {
                System.Console.WriteLine("the connection to the server ended");
                Game.instance.Leave(true);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnDestroy()
    {
        m_listener?.Stop();
        foreach (ZNetPeer peer in m_peers) peer.m_rpc.GetSocket().Close();
        m_peers.Clear();
        if (instance == this) instance = null;
    }
}

public class ZNetPeer
{
    public readonly ZRpc m_rpc;
    public ZNetPeer(ZSocket socket) { m_rpc = new ZRpc(socket); }
}

public interface ISocket
{
    string GetHostName();
    void Close();
}

public class ZSocket : ISocket
{
    private readonly TcpClient m_tcp;
    private readonly StreamWriter m_writer;
    private string m_host;
    internal readonly ConcurrentQueue<string> m_received = new ConcurrentQueue<string>();
    internal volatile bool m_closed;

    // A server's socket reads the client's id first and only then is handed to the server.
    private ZSocket(TcpClient tcp, string host, ConcurrentQueue<ZSocket> accepted)
    {
        m_tcp = tcp;
        m_host = host;
        m_writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };
        var reader = new StreamReader(tcp.GetStream());
        new Thread(() =>
        {
            try
            {
                if (accepted != null && (m_host = reader.ReadLine()) != null) accepted.Enqueue(this);
                for (string line; (line = reader.ReadLine()) != null;) m_received.Enqueue(line);
            }
            catch (Exception) { } // a broken connection ends like a closed one
            m_closed = true;
        }) { IsBackground = true }.Start();
    }

    public static ZSocket Connect(int port, string id)
    {
        var tcp = new TcpClient();
        tcp.Connect(IPAddress.Loopback, port);
        var socket = new ZSocket(tcp, "127.0.0.1:" + port, null);
        socket.Send(id);
        return socket;
    }

    public static TcpListener Listen(int port, ConcurrentQueue<ZSocket> accepted)
    {
        // Listens only on the loopback address, so only programs on this machine can connect.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            try { while (true) new ZSocket(listener.AcceptTcpClient(), null, accepted); }
            catch (Exception) { } // the listener was stopped
        }) { IsBackground = true }.Start();
        return listener;
    }

    public string GetHostName() { return m_host; }

    internal void Send(string line)
    {
        try { lock (m_writer) m_writer.WriteLine(line); }
        catch (Exception) { m_closed = true; }
    }

    public void Close()
    {
        m_closed = true;
        try { m_tcp.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
        m_tcp.Close();
    }
}

public class ZRpc
{
    private readonly ZSocket m_socket;
    private readonly Dictionary<string, Delegate> m_handlers = new Dictionary<string, Delegate>();

    public ZRpc(ZSocket socket) { m_socket = socket; }

    public ISocket GetSocket() { return m_socket; }
    public bool IsConnected() { return !m_socket.m_closed; }

    public void Register(string name, Action<ZRpc> f) { m_handlers[name] = f; }
    public void Register<T>(string name, Action<ZRpc, T> f) { m_handlers[name] = f; }
    public void Register<T1, T2>(string name, Action<ZRpc, T1, T2> f) { m_handlers[name] = f; }
    public void Register<T1, T2, T3>(string name, Action<ZRpc, T1, T2, T3> f) { m_handlers[name] = f; }

    // The name and each argument, escaped, separated by spaces.
    public void Invoke(string method, params object[] parameters)
    {
        // Arguments travel as escaped text, whereas the game's ZRpc writes them into a binary
        // ZPackage, so a handler here receives only the types that Convert.ChangeType can make
        // from a string.
        IEnumerable<string> fields = parameters.Select(p => Convert.ToString(p, CultureInfo.InvariantCulture)).Prepend(method);
        m_socket.Send(string.Join(" ", fields.Select(Uri.EscapeDataString)));
    }

    // Runs the calls that arrived; false once the connection has ended and nothing is left.
    public bool Update()
    {
        bool closed = m_socket.m_closed;
        while (m_socket.m_received.TryDequeue(out string line)) Handle(line.Split(' ').Select(Uri.UnescapeDataString).ToArray());
        return !closed;
    }

    private void Handle(string[] call)
    {
        if (!m_handlers.TryGetValue(call[0], out Delegate handler))
        {
            System.Console.WriteLine("no handler for the call " + call[0] + ", dropped");
            return;
        }
        try
        {
            ParameterInfo[] types = handler.GetType().GetMethod("Invoke").GetParameters();
            object[] args = types.Select((p, i) => i == 0 ? this : Convert.ChangeType(call[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            handler.DynamicInvoke(args);
        }
        catch (Exception e) { System.Console.WriteLine("the call " + call[0] + " failed: " + (e.InnerException ?? e).Message); }
    }
}
