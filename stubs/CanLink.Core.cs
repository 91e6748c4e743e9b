// Stand-in for CanLink.Core, the CAN library that no registry serves: only the members this
// project calls.
namespace CanLink.Core;

/// <summary>
/// One CAN frame: its identifier and payload (at most 8 bytes, or 64 for CAN FD).
/// </summary>
public readonly struct CanFrame
{
    public uint Id { get; }
    public ReadOnlyMemory<byte> Data { get; }
    public int DataLength => Data.Length;

    private CanFrame(uint id, byte[] data)
    {
        Id = id;
        Data = data;
    }

    public static CanFrame Create(uint id, byte[] data, bool isCanFd)
    {
        if (data.Length > (isCanFd ? 64 : 8))
        {
            throw new ArgumentException($"CAN 报文长度 {data.Length} 超出上限", nameof(data));
        }
        return new CanFrame(id, data);
    }
}

public enum CanBaudRate
{
    Kbps125,
    Kbps250,
    Kbps500,
    Mbps1,
}

/// <summary>
/// An open CAN channel. A receive loop raises FrameReceived for each frame from the bus.
/// </summary>
public interface ICanChannel
{
    event EventHandler<CanFrame>? FrameReceived;
    Task SendAsync(CanFrame frame);
    Task UpdateBaudRateAsync(CanBaudRate baudRate);
}
