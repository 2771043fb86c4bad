namespace BoomNet;

/// <summary>
/// Delivery/ordering rules per channel. The gameplay layer sends lockstep input on
/// <see cref="Channel.Input"/> every frame — lossy, so unreliable. The reliable channels are
/// for things that must not vanish or must stay in order.
/// </summary>
internal static class Channels
{
    public static SendMode ModeOf(Channel channel)
    {
        // Input and State are the only lossy channels; any other channel, new ones included,
        // defaults to reliable.
        return channel == Channel.Input || channel == Channel.State
            ? SendMode.Unreliable
            : SendMode.Reliable;
    }
}
