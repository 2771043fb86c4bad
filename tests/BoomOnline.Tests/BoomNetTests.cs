/*
 * Exercises the BoomNet layer from its raw transports up to MessageRouter. Chat is a small message
 * registered under id 20. Routers run over TCP on a free loopback port, over an in-memory loopback
 * pair, or over a latency wrapper. Each test starts the host and then the client, and pumps their
 * ticks with Until until the expected events, messages or drops are seen. PacketWriter and
 * PacketReader are also checked on their own for every field type and for reads past the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BoomNet;
using Xunit;

namespace BoomOnline.Tests;

/// <summary>
/// Read must take the fields in the order Write produced them, int first and then string; otherwise
/// the bytes of one field would be read as the other.
/// </summary>
public sealed class Chat : IMessage
{
    public int Number;
    public string Text = "";

    public void Write(PacketWriter writer)
    {
        writer.WriteInt(Number);
        writer.WriteString(Text);
    }

    public void Read(PacketReader reader)
    {
        Number = reader.ReadInt();
        Text = reader.ReadString();
    }
}

public class BoomNetTests
{
    /// <summary>
    /// Binding to port 0 makes the OS pick a free port, which is read back and released so a
    /// transport can bind it.
    /// </summary>
    internal static ushort FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return (ushort)port;
    }

    /// <summary>Runs tick until done holds; fails after ms milliseconds.</summary>
    internal static void Until(Func<bool> done, Action tick, int ms = 5000)
    {
        // The clock starts before the first check. The timeout is asserted before each tick, so a
        // condition still false after ms fails with "timed out" and does not loop forever.
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.ElapsedMilliseconds < ms, "timed out");
            tick();
            // A 2 ms pause between passes keeps the loop from spinning while data is in flight.
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// Both ends of every test register Chat under the same id 20. That id is the first byte of a
    /// packet, as BadPacketsAreDroppedWithoutStoppingTheNext builds by hand.
    /// </summary>
    static MessageRouter Router(ITransport transport, int version = Protocol.Version)
    {
        // The version defaults to Protocol.Version. Passing another value lets a test play a
        // client of a different protocol.
        var router = new MessageRouter(transport, version);
        router.Register<Chat>(20, Channel.Events);
        return router;
    }

    [Fact]
    public void TcpHandshakeThenMessagesBothWays()
    {
        ushort port = FreePort();
        using var hostTransport = new TcpTransport(port);
        using var clientTransport = new TcpTransport("127.0.0.1", port);
        var host = Router(hostTransport);
        var client = Router(clientTransport);
        // -1 means not ready yet. PeerReady hands over the connection id that each side then uses
        // as its Send target.
        int hostReady = -1, clientReady = -1;
        Chat? atHost = null, atClient = null;
        host.PeerReady += c => hostReady = c;
        client.PeerReady += c => clientReady = c;
        host.On<Chat>((c, m) => atHost = m);
        client.On<Chat>((c, m) => atClient = m);
        hostTransport.StartHost();
        clientTransport.StartClient();
        // Each pass ticks both routers because the handshake needs each side to process the
        // other's messages.
        void Tick() { host.Tick(); client.Tick(); }

        Until(() => hostReady >= 0 && clientReady >= 0, Tick);
        client.Send(clientReady, new Chat { Number = 7, Text = "hi" });
        // The accented character makes the string take more bytes than characters, so a length
        // prefix counted in characters would fail here.
        host.Send(hostReady, new Chat { Number = -3, Text = "héllo" });
        Until(() => atHost != null && atClient != null, Tick);

        Assert.Equal((7, "hi"), (atHost!.Number, atHost.Text));
        Assert.Equal((-3, "héllo"), (atClient!.Number, atClient.Text));
    }

    [Fact]
    public void VersionMismatchIsRejectedWithReasonAndDropped()
    {
        ushort port = FreePort();
        using var hostTransport = new TcpTransport(port);
        using var clientTransport = new TcpTransport("127.0.0.1", port);
        var host = Router(hostTransport);
        // The client claims a version one higher than the host's, which must end in rejection
        // rather than a ready peer.
        var client = Router(clientTransport, Protocol.Version + 1);
        string? reason = null;
        bool hostReady = false, hostLost = false;
        client.PeerRejected += (c, r) => reason = r;
        host.PeerReady += c => hostReady = true;
        host.PeerLeft += c => hostLost = true;
        hostTransport.StartHost();
        clientTransport.StartClient();

        // The wait needs both the client's rejection reason and the host's PeerLeft, so the
        // connection must also be dropped, not only refused.
        Until(() => reason != null && hostLost, () => { host.Tick(); client.Tick(); });

        // The reason names the host's version first and the client's second, each prefixed by "v".
        Assert.Equal($"Protocol mismatch: host v{Protocol.Version}, client v{Protocol.Version + 1}", reason);
        Assert.False(hostReady);
    }

    [Fact]
    public void ClientWithoutHostGetsPeerLeft()
    {
        // Nothing listens on the freshly freed port. A failed connect must surface as PeerLeft
        // through Tick, or Until times out.
        using var clientTransport = new TcpTransport("127.0.0.1", FreePort());
        var client = Router(clientTransport);
        bool left = false;
        client.PeerLeft += c => left = true;
        clientTransport.StartClient();

        Until(() => left, client.Tick);
    }

    [Fact]
    public void LoopbackCarriesBothWaysAndDisconnectReachesPeer()
    {
        // The pair is joined in memory, with no sockets or ports. On each side the peer is
        // connection 0, which is why IsReady(0) and Disconnect(0) are used.
        var (hostTransport, clientTransport) = LoopbackTransport.CreatePair();
        var host = Router(hostTransport);
        var client = Router(clientTransport);
        var atHost = new List<string>();
        var atClient = new List<string>();
        bool hostSawLeave = false;
        host.On<Chat>((c, m) => atHost.Add(m.Text));
        client.On<Chat>((c, m) => atClient.Add(m.Text));
        host.PeerLeft += c => hostSawLeave = true;
        hostTransport.StartHost();
        clientTransport.StartClient();
        void Tick() { host.Tick(); client.Tick(); }
        Until(() => client.IsReady(0), Tick);

        // Broadcast takes no connection id. With a single peer each side gets exactly one message,
        // which the exact list asserts check.
        client.Broadcast(new Chat { Text = "up" });
        host.Broadcast(new Chat { Text = "down" });
        Until(() => atHost.Count == 1 && atClient.Count == 1, Tick);
        // The client drops the link at the transport level. The host only learns of it through its
        // own Tick, which must raise PeerLeft.
        clientTransport.Disconnect(0);
        Until(() => hostSawLeave, Tick);

        Assert.Equal(new[] { "up" }, atHost);
        Assert.Equal(new[] { "down" }, atClient);
    }

    [Fact]
    public void SimulatedLatencyDelaysInOrderAndLosesOnlyUnreliable()
    {
        var (hostInner, clientInner) = LoopbackTransport.CreatePair();
        // The wrappers are driven directly with Poll, Send and Receive, with no router, so the raw
        // byte sent is the byte received. The host side carries the 60 ms delay with up to 30 ms
        // jitter, and the client side carries 100% loss.
        var host = new SimulatedLatencyTransport(hostInner) { OneWayDelayMs = 60, JitterMs = 30 };
        var client = new SimulatedLatencyTransport(clientInner) { LossPercent = 100 };
        host.StartHost();
        client.StartClient();
        host.Poll();
        client.Poll();

        var clock = Stopwatch.StartNew();
        for (byte i = 0; i < 5; i++)
        {
            // Reliable bytes 0 to 4 are interleaved with unreliable bytes 100 to 104. Only the
            // reliable ones may arrive, and they must arrive in send order despite the jitter.
            client.Send(0, new[] { i }, 1, SendMode.Reliable);
            client.Send(0, new[] { (byte)(100 + i) }, 1, SendMode.Unreliable);
        }
        var got = new List<byte>();
        Until(() => got.Count == 5, () =>
        {
            foreach (NetworkMessage m in host.Receive())
            {
                // No message may come before the fixed 60 ms delay; jitter only adds to it.
                Assert.True(clock.ElapsedMilliseconds >= 60);
                got.Add(m.Data[0]);
            }
        });
        // 120 ms is past the worst case of 60 + 30 ms, so any unreliable byte that survived would
        // be due by now. Receive must then be empty.
        Thread.Sleep(120);

        Assert.Empty(host.Receive());
        Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, got);
    }

    [Fact]
    public void PacketRoundTripOfEveryType()
    {
        var writer = new PacketWriter(4);
        writer.WriteByte(250);
        writer.WriteBool(true);
        writer.WriteUShort(65000);
        writer.WriteShort(-1234);
        writer.WriteUInt(4000000000);
        writer.WriteInt(-56789);
        writer.WriteFloat(-1.5f);
        writer.WriteString("");
        writer.WriteString("ボム ✓");
        // A null string is written so that it reads back as an empty string, as the matching read
        // below checks.
        writer.WriteString(null);
        // Offset 1 and count 2 write only 8 and 7 out of {9, 8, 7}.
        writer.WriteBytes(new byte[] { 9, 8, 7 }, 1, 2);

        // The reader is limited to writer.Length because Buffer can be longer than the bytes
        // written.
        var reader = new PacketReader(writer.Buffer, writer.Length);
        Assert.Equal(250, reader.ReadByte());
        Assert.True(reader.ReadBool());
        Assert.Equal(65000, reader.ReadUShort());
        Assert.Equal(-1234, reader.ReadShort());
        Assert.Equal(4000000000u, reader.ReadUInt());
        Assert.Equal(-56789, reader.ReadInt());
        Assert.Equal(-1.5f, reader.ReadFloat());
        Assert.Equal("", reader.ReadString());
        Assert.Equal("ボム ✓", reader.ReadString());
        Assert.Equal("", reader.ReadString());
        Assert.Equal(new byte[] { 8, 7 }, reader.ReadBytes(2));
        // All bytes are consumed exactly, and one more read must throw rather than return a
        // default.
        Assert.Equal(0, reader.Remaining);
        Assert.ThrowsAny<Exception>(() => reader.ReadByte());
    }

    [Fact]
    public void BadPacketsAreDroppedWithoutStoppingTheNext()
    {
        var (hostTransport, clientTransport) = LoopbackTransport.CreatePair();
        var host = Router(hostTransport);
        var got = new List<int>();
        host.On<Chat>((c, m) => got.Add(m.Number));
        hostTransport.StartHost();
        clientTransport.StartClient();
        // This builds a valid Chat packet by hand: id byte 20, int 5, string "ok".
        var writer = new PacketWriter();
        writer.WriteByte(20);
        writer.WriteInt(5);
        writer.WriteString("ok");

        // Only the first 3 bytes are sent, which cuts the packet off inside the int, so decoding
        // it must fail.
        clientTransport.Send(0, writer.Buffer, 3, SendMode.Reliable);
        // 200 is an id no handler is registered for.
        clientTransport.Send(0, new byte[] { 200, 1, 2 }, 3, SendMode.Reliable);
        clientTransport.Send(0, Array.Empty<byte>(), 0, SendMode.Reliable);
        // The full packet is the only one that should reach the handler.
        clientTransport.Send(0, writer.Buffer, writer.Length, SendMode.Reliable);
        // A single Tick drains all four packets. Expecting exactly {5} proves that each bad packet
        // is dropped and the good one after them is still handled.
        host.Tick();

        Assert.Equal(new[] { 5 }, got);
    }
}
