// Stand-in for the Steam client API (Steamworks): the local machinery behind it. Identity comes from
// the environment, read on every call: BOOM_STEAM_ID (SteamID64; unset = Steam not running). State
// shared by the processes of this machine lives under BOOM_STEAM_DIR (default: a folder in the temp
// dir): lobbies/<id>.json and users/<id> ("port pid": the user's UDP endpoint on 127.0.0.1).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Steamworks;

internal static class Local
{
    // One state per (dir, id), so a process may run several users, each with its own socket and queue.
    private static readonly Dictionary<string, LocalUser> Users = new Dictionary<string, LocalUser>();
    private static ulong _lastHandle;

    static Local()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            foreach (var user in Users.Values)
                try { File.Delete(UserFile(user.Dir, user.Id)); } catch (IOException) { }
        };
    }

    public static LocalUser CurrentUser() =>
        CurrentUserOrNull() ?? throw new InvalidOperationException("Steam is not running (BOOM_STEAM_ID is not set)");

    public static LocalUser? CurrentUserOrNull()
    {
        if (!ulong.TryParse(Environment.GetEnvironmentVariable("BOOM_STEAM_ID"), NumberStyles.None,
                CultureInfo.InvariantCulture, out ulong id) || id == 0)
            return null;
        string dir = Environment.GetEnvironmentVariable("BOOM_STEAM_DIR") is { Length: > 0 } d
            ? d : Path.Combine(Path.GetTempPath(), "boom-steam");
        string key = dir + "|" + id;
        if (!Users.TryGetValue(key, out var user))
            Users[key] = user = new LocalUser(key, dir, id);
        return user;
    }

    public static ulong NextHandle() => ++_lastHandle;

    public static string UserFile(string dir, ulong id) => Path.Combine(dir, "users", id.ToString(CultureInfo.InvariantCulture));

    /// <summary>The UDP port of a running user, 0 when that user isn't running.</summary>
    public static int PortOf(string dir, ulong id) => EndpointOf(dir, id).Port;

    /// <summary>Port and process of a running user; zeros when that user isn't running.</summary>
    public static (int Port, int Pid) EndpointOf(string dir, ulong id)
    {
        string[] parts;
        try { parts = File.ReadAllText(UserFile(dir, id)).Split(' '); }
        catch (IOException) { return (0, 0); }
        if (parts.Length != 2 || !int.TryParse(parts[0], out int port) || !int.TryParse(parts[1], out int pid)) return (0, 0);
        if (pid == Environment.ProcessId) return (port, pid);
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.HasExited ? (0, 0) : (port, pid);
        }
        catch (ArgumentException) { return (0, 0); }
    }

    public static IEnumerable<ulong> RunningUsers(string dir)
    {
        var folder = Path.Combine(dir, "users");
        if (!Directory.Exists(folder)) yield break;
        foreach (var file in Directory.GetFiles(folder))
            if (ulong.TryParse(Path.GetFileName(file), out ulong id) && PortOf(dir, id) != 0)
                yield return id;
    }

    /// <summary>Exclusive lock on the shared folder, between processes too.</summary>
    public static FileStream Lock(string dir)
    {
        Directory.CreateDirectory(dir);
        for (int attempt = 0; ; attempt++)
        {
            try { return new FileStream(Path.Combine(dir, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 5000) { Thread.Sleep(1); }
        }
    }
}

internal sealed class LocalUser
{
    private const byte KindPacket = 0;
    private const byte KindInvite = 1;
    private const int Header = 17; // sender id, kind, channel or lobby id

    public readonly string Key;
    public readonly string Dir;
    public readonly ulong Id;
    /// <summary>Call results and callbacks waiting for RunCallbacks.</summary>
    public readonly Queue<Action> Due = new Queue<Action>();
    public readonly List<(ulong From, int Channel, byte[] Data)> Inbox = new List<(ulong, int, byte[])>();
    /// <summary>Users with an open P2P session (sent to or accepted).</summary>
    public readonly HashSet<ulong> Sessions = new HashSet<ulong>();
    private readonly HashSet<ulong> _requested = new HashSet<ulong>();
    /// <summary>String filters for the next RequestLobbyList.</summary>
    public readonly Dictionary<string, string> Filters = new Dictionary<string, string>();
    public List<ulong> LobbyList = new List<ulong>();
    private readonly Socket _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly byte[] _buffer = new byte[65536];

    public LocalUser(string key, string dir, ulong id)
    {
        Key = key;
        Dir = dir;
        Id = id;
        _socket.ReceiveBufferSize = 1 << 20;
        _socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        Directory.CreateDirectory(Path.Combine(dir, "users"));
        File.WriteAllText(Local.UserFile(dir, id),
            ((IPEndPoint)_socket.LocalEndPoint!).Port + " " + Environment.ProcessId);
    }

    public void Queue<T>(T value) where T : struct => Due.Enqueue(() => Callback<T>.Raise(Key, value));

    public SteamAPICall_t Call<T>(T result, Action? before = null) where T : struct
    {
        ulong handle = Local.NextHandle();
        Due.Enqueue(() => { before?.Invoke(); CallResult<T>.Deliver(handle, result); });
        return new SteamAPICall_t(handle);
    }

    public bool SendPacket(ulong to, int channel, ReadOnlySpan<byte> data) => Send(to, KindPacket, (ulong)channel, data);

    public bool SendInvite(ulong to, ulong lobby) => Send(to, KindInvite, lobby, ReadOnlySpan<byte>.Empty);

    private bool Send(ulong to, byte kind, ulong value, ReadOnlySpan<byte> data)
    {
        int port = Local.PortOf(Dir, to);
        if (port == 0) return false;
        var datagram = new byte[Header + data.Length];
        BitConverter.TryWriteBytes(datagram.AsSpan(0), Id);
        datagram[8] = kind;
        BitConverter.TryWriteBytes(datagram.AsSpan(9), value);
        data.CopyTo(datagram.AsSpan(Header));
        _socket.SendTo(datagram, new IPEndPoint(IPAddress.Loopback, port));
        return true;
    }

    /// <summary>Moves arrived datagrams into the inbox and the callback queue.</summary>
    public void Pump()
    {
        EndPoint from = new IPEndPoint(IPAddress.Loopback, 0);
        while (_socket.Available > 0)
        {
            int n;
            try { n = _socket.ReceiveFrom(_buffer, ref from); }
            catch (SocketException) { break; }
            if (n < Header) continue;
            ulong sender = BitConverter.ToUInt64(_buffer, 0);
            ulong value = BitConverter.ToUInt64(_buffer, 9);
            if (_buffer[8] == KindInvite)
            {
                Queue(new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(value), m_steamIDFriend = new CSteamID(sender) });
                continue;
            }
            if (!Sessions.Contains(sender) && _requested.Add(sender))
                Queue(new P2PSessionRequest_t { m_steamIDRemote = new CSteamID(sender) });
            Inbox.Add((sender, (int)value, _buffer.AsSpan(Header, n - Header).ToArray()));
        }
    }

    public void Close(ulong remote)
    {
        Sessions.Remove(remote);
        _requested.Remove(remote);
        Inbox.RemoveAll(p => p.From == remote);
    }
}
