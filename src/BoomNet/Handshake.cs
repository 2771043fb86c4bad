namespace BoomNet;

/// <summary>
/// First thing every client sends on connect. A mismatched version pair must refuse to proceed
/// rather than silently simulate two different games.
/// </summary>
public sealed class Hello : IMessage
{
    /// <summary>
    /// Compared for exact equality on the host; any difference at all gets a Reject.
    /// </summary>
    public int ProtocolVersion;

    public void Write(PacketWriter writer)
    {
        writer.WriteInt(ProtocolVersion);
    }

    public void Read(PacketReader reader)
    {
        ProtocolVersion = reader.ReadInt();
    }
}

/// <summary>Host accepts the client. Carries nothing.</summary>
public sealed class Welcome : IMessage
{
    public void Write(PacketWriter writer)
    {
    }

    public void Read(PacketReader reader)
    {
    }
}

/// <summary>Host refuses the client (e.g. version mismatch). The client surfaces the
/// reason to the player instead of just hanging at "Connecting…" forever.</summary>
public sealed class Reject : IMessage
{
    public string? Reason;

    public void Write(PacketWriter writer)
    {
        // A null reason is sent as an empty string, so a client always receives a non-null Reason.
        writer.WriteString(Reason ?? string.Empty);
    }

    public void Read(PacketReader reader)
    {
        Reason = reader.ReadString();
    }
}
